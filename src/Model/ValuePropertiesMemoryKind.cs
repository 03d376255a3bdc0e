/*
 * Enumerates where a value lives (static, constant, stack, heap, field or null), placed between
 * Low and High, so Count is 9.
 */
using System.Xml.Serialization;

namespace PeltaRo.Model;
public enum ValuePropertiesMemoryKind
{
    [XmlEnum("undefined")] Undefined = 0,
    [XmlEnum("low")] Low,
    [XmlEnum("static")] Static,
    [XmlEnum("constant")] Constant,
    [XmlEnum("stack")] Stack,
    [XmlEnum("heap")] Heap,
    [XmlEnum("field")] Field,
    [XmlEnum("null")] Null,
    [XmlEnum("high")] High,
    [XmlEnum] Count
};
