namespace PeltaRo.Model;

using System.Xml.Serialization;

/// <summary>
/// List item whose name is written as the XML attribute "name"; the new property hides the base
/// Name.
/// </summary>
public abstract partial class AbstractListItem : AbstractItem
{
    [XmlAttribute(AttributeName = "name")]
    public new string Name { get; set; } = string.Empty;
}
