/*
 * Value range with minimum and maximum as int attributes, plus two enum kinds that qualify the
 * range.
 */
namespace PeltaRo.Model;

using System.Xml.Serialization;

public class Data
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
