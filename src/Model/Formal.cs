/*
 * Serialized formal parameter with pointer and special-formal flags, a formal_name attribute and
 * an optional reference to its value.
 */
namespace PeltaRo.Model;

using System.Xml.Serialization;

public class Formal : VariableFormalOrField
{
    [XmlAttribute(AttributeName = "pointer_non_const")]
    public bool PointerNonConst { get; set; }

    [XmlAttribute(AttributeName = "special_formal")]
    public bool SpecialFormal { get; set; }

    [XmlAttribute(AttributeName = "formal_name")]
    public string? Name { get; set; }

    [XmlElement(Type = typeof(ValueReference))]
    public ValueReference? ValueReference { get; set; }

    public override string GetName() => Name!;
}
