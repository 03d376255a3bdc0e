/*
 * Length range with the same min, max and kind attributes as Data, written in the same shape.
 */
namespace PeltaRo.Model;

using System.Xml.Serialization;

public class Length
{
    [XmlAttribute(AttributeName = "max_val")]
    public int MaxValue { get; set; }

    [XmlAttribute(AttributeName = "min_val")]
    public int MinValue { get; set; }

    [XmlAttribute(AttributeName = "properties_range_kind")]
    public PropertiesRangeKind PropertiesRangeKind { get; set; }

    [XmlAttribute(AttributeName = "range_kind")]
    public RangeKind RangeKind { get; set; }
}
