/*
 * Candidate target of a virtual call: the dynamic type name, the routine name and a refining flag.
 * Both names default to empty, so both attributes are always written.
 */
namespace PeltaRo.Model;

using System.Xml.Serialization;

public partial class VirtualRoutineReference : AbstractItem
{
    [XmlAttribute(AttributeName = "dynamic_type_name")]
    public string DynamicTypeName { get; set; } = string.Empty;

    [XmlAttribute(AttributeName = "routine_name")]
    public string RoutineName { get; set; } = string.Empty;

    [XmlAttribute(AttributeName = "is_refining")]
    public bool IsRefining { get; set; }
}
