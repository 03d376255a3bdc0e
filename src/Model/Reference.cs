/*
 * Base for references that point at a value entry by id and kind, both written as attributes.
 */
namespace PeltaRo.Model;
using System.Xml.Serialization;

public abstract class Reference : AbstractItem
{
    [XmlAttribute(AttributeName = "associated_value_entry_id")]
    public int ValueEntryId { get; set; }

    [XmlAttribute(AttributeName = "associated_value_entry_kind")]
    public ValueEntryKind EntryKind { get; set; }
}
