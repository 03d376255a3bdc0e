/*
 * Enumerates whether a value is null-terminated, between Low and High bounds; Count is 5 and
 * serializes under its member name.
 */
using System.Xml.Serialization;

namespace PeltaRo.Model;
public enum ValuePropertiesNullTerminatedKind
{
    [XmlEnum("undefined")] Undefined = 0,
    [XmlEnum("low")] Low,
    [XmlEnum("nullterminated")] NullTerminated,
    [XmlEnum("notnullterminated")] NotNullTerminated,
    [XmlEnum("high")] High,
    [XmlEnum] Count
};
