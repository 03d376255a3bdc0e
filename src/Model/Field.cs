/*
 * Serialized class field, written with its own field_name attribute. Its value properties fall
 * back to the initial ones.
 */
namespace PeltaRo.Model;

using System.Xml.Serialization;

public class Field : VariableFormalOrField
{
    private ValueProperties? _valueProperties;


    [XmlAttribute(AttributeName = "field_name")]
    public string Name { get; set; } = string.Empty;


    /// <summary>
    /// Returns InitialValueProperties until a value is set. Setting null brings the fallback back.
    /// </summary>
    [XmlElement(Type = typeof(ValueProperties))]
    public new ValueProperties? ValueProperties
    {
        get => _valueProperties ?? InitialValueProperties;
        set => _valueProperties = value;
    }

    public override string GetName() => Name;
    public void AddArgumentReference(int referenceId)
    {
    }
}
