/*
 * Enumerates the kinds of operation, each with a lowercase XML name, starting from Undefined at
 * zero.
 */
using System.Xml.Serialization;

namespace PeltaRo.Model;
public enum OperationKind
{

    [XmlEnum("undefined")] Undefined = 0,
    [XmlEnum("simplecall")] SimpleCall,
    [XmlEnum("virtualcall")] VirtualCall,
    [XmlEnum("fullmerge")] FullMerge,
    [XmlEnum("return")] Return,
    [XmlEnum("taintedmerge")] TaintedMerge,
    [XmlEnum("fieldload")] FieldLoad,
    [XmlEnum("fieldstore")] FieldStore,
    [XmlEnum("propagate")] Propagate,
    [XmlEnum("fieldpropagate")] FieldPropagate,
    /// <summary>
    /// Count's XmlEnum has no name, so it serializes as its member name; its value, 10, equals the
    /// number of members before it.
    /// </summary>
    [XmlEnum] Count
};
