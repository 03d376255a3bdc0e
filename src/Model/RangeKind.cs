/*
 * Enumerates levels of range knowledge; Count, which is 4, equals the number of members before it.
 */
using System.Xml.Serialization;

namespace PeltaRo.Model;
public enum RangeKind
{
    [XmlEnum("undefined")] Undefined = 0,
    [XmlEnum("unknown")] Unknown,
    [XmlEnum("known")] Known,
    [XmlEnum("knownminimumfromtype")] KnownMinimumFromType,
    [XmlEnum] Count
};
