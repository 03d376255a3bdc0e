namespace PeltaRo.Model;

using System.Xml.Serialization;

/// <summary>
/// List item with a name. It is not serialized: fields, formals and variables, which hide it,
/// write their own name attributes, and XmlSerializer refuses a hiding member whose attributes
/// differ.
/// </summary>
public abstract partial class AbstractListItem : AbstractItem
{
    [XmlIgnore]
    public new string Name { get; set; } = string.Empty;
}
