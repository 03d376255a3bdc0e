/*
 * Reference to a field by string id, written as reference_id.
 */
namespace PeltaRo.Model;

using System.Xml.Serialization;

public class FieldReference : AbstractItem
{
    [XmlAttribute(AttributeName = "reference_id")]
    public string? ReferenceId { get; set; }
}
