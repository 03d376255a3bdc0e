/*
 * Numbers model items for the XML "id" attribute from one static counter and gives list items an
 * "index" that starts at -1.
 */
using System.Xml.Serialization;

namespace PeltaRo.Model;

public class AbstractItem
{
    private static int _counter;

    public AbstractItem()
    {
        _counter++;
    }

    /// <summary>
    /// This initializer runs before the constructor body increments the counter, so the first item
    /// created gets 0.
    /// </summary>
    [XmlAttribute(AttributeName = "id")] 
    public int Id { get; set; } = _counter;
}

public partial class AbstractListItem : AbstractItem
{
    [XmlAttribute(AttributeName = "index")]
    public int Index { get; set; } = -1;
}
