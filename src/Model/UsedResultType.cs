/*
 * Enumerates whether a result is used, each value with a lowercase XML name.
 */
using System.Xml.Serialization;

namespace PeltaRo.Model;
public enum UsedResultType
{
    [XmlEnum("undefined")] Undefined = 0,
    [XmlEnum("unknown")] Unknown,
    [XmlEnum("unused")] Unused,
    [XmlEnum("used")] Used
};
