/*
 * Enumerates value entry kinds. Undefined and Count set their XML names through the Name property,
 * which has the same effect as the positional form used by the others.
 */
using System.Xml.Serialization;

namespace PeltaRo.Model;
public enum ValueEntryKind
{
    [XmlEnum(Name = "undefined")] Undefined = 0,
    [XmlEnum("none")] None,
    [XmlEnum("variableformalorfield")] VariableFormalOrField,
    [XmlEnum("argument")] Argument,
    [XmlEnum(Name = "count")] Count
};
