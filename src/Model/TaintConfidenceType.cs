/*
 * Enumerates taint confidence from Undefined and None up through Low, Medium and High, each with
 * an XML name.
 */
using System.Xml.Serialization;

namespace PeltaRo.Model;
public enum TaintConfidenceType
{
    [XmlEnum("undefined")] Undefined = 0,
    [XmlEnum("none")] None,
    [XmlEnum("low")] Low,
    [XmlEnum("medium")] Medium,
    [XmlEnum("high")] High
};
