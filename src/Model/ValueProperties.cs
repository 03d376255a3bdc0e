/*
 * Describes a value for XML output: the kind enums and the string value become attributes of the
 * element, while Data and Length are written as child elements. Routine finds the variable that
 * owns one through the Id it inherits from Reference.
 */
using System.Xml.Serialization;

namespace PeltaRo.Model;

public class ValueProperties : Reference
{
    [XmlAttribute(AttributeName = "kind")]
    public ValuePropertiesKind PropertiesKind { get; set; }

    [XmlAttribute(AttributeName = "memory_kind")]
    public ValuePropertiesMemoryKind MemoryKind { get; set; }

    [XmlAttribute(AttributeName = "null_terminated_kind")]
    public ValuePropertiesNullTerminatedKind NullTerminatedKind { get; set; }

    [XmlAttribute(AttributeName = "origin_kind")]
    public ValuePropertiesOriginKind OriginKind { get; set; }

    [XmlAttribute(AttributeName = "string_kind")]
    public ValuePropertiesStringKind StringKind { get; set; }

    [XmlAttribute(AttributeName = "string_value")]
    public string StringValue { get; set; }
    
    public Data Data { get; set; }

    public Length Length { get; set; }
}
