/*
 * Enumerates value origins such as internal, external, likely external and validated. Here High
 * comes first, at 1, and Low later, at 8.
 */
using System.Xml.Serialization;

namespace PeltaRo.Model;
public enum ValuePropertiesOriginKind
{
    [XmlEnum("undefined")] Undefined = 0,
    [XmlEnum("high")] High,
    [XmlEnum("internal")] Internal,
    [XmlEnum("unknown")] Unknown,
    [XmlEnum("external")] External,
    [XmlEnum("likelyexternal")] LikelyExternal,
    [XmlEnum("validated")] Validated,
    [XmlEnum("validatedandexternal")] ValidatedAndExternal,
    [XmlEnum("low")] Low,
    /// <summary>
    /// SpeculativelyTainted sits after Low, at 9, which puts Count at 10.
    /// </summary>
    [XmlEnum("speculativelytainted")] SpeculativelyTainted,
    [XmlEnum] Count
};
