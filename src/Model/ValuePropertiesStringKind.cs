/*
 * Enumerates string value kinds between Low and High, with Count at 4.
 */
using System.Xml.Serialization;

namespace PeltaRo.Model;
public enum ValuePropertiesStringKind
{
    [XmlEnum("undefined")] Undefined = 0,
    [XmlEnum("low")] Low,
    [XmlEnum("value")] Value,
    [XmlEnum("high")] High,
    [XmlEnum] Count
};
