/*
 * Enumerates how well a property range is known, with XML names, starting from Undefined at zero.
 */
using System.Xml.Serialization;

namespace PeltaRo.Model;
public enum PropertiesRangeKind
{
    [XmlEnum("undefined")] Undefined = 0,
    [XmlEnum("low")] Low,
    [XmlEnum("knownbutindeterminate")] KnownButIndeterminate,
    [XmlEnum("unknown")] Unknown,
    [XmlEnum("knownminimumfromtype")] KnownMinimumFromType,
    [XmlEnum("high")] High,
    [XmlEnum] Count,
    /// <summary>
    /// Known is declared after Count, so Count is 6 and Known is 7.
    /// </summary>
    [XmlEnum("known")] Known
}
