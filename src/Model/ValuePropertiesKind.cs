/*
 * Enumerates value property kinds placed between Low and High, with Count at 5 after them.
 */
using System.Xml.Serialization;

namespace PeltaRo.Model;
public enum ValuePropertiesKind
{
    [XmlEnum("undefined")] Undefined = 0,
    [XmlEnum("low")] Low,
    [XmlEnum("integer")] Integer,
    [XmlEnum("block")] Block,
    [XmlEnum("high")] High,
    [XmlEnum] Count
};
