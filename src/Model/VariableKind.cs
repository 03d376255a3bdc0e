/*
 * Separates non-temporary from temporary variables; NonTemp is the default zero value.
 */
using System.Xml.Serialization;

namespace PeltaRo.Model;
public enum VariableKind { NonTemp, Temp };
