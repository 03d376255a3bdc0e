/*
 * Builds ValueProperties records that describe a single entry: whether it is an argument or a
 * variable, formal or field, plus its kinds and its numeric data and length ranges. Two
 * dispatchers map a type name, either taken from a Roslyn symbol through TypeUtil or passed in as
 * text, to one of three builders: "int" goes to numeric, "bool" to boolean and every other name to
 * complex. The string and type builders are not reached through the dispatchers and are called
 * directly. Each call returns a fresh object and no state is shared between calls.
 */
using PeltaRo.Model;
using PeltaRo.Utils;
using Microsoft.CodeAnalysis;

namespace PeltaRo.Factories;

public static class ValuePropertiesFactory {
    /// <summary>
    /// The symbol is turned into text by TypeUtil and then dispatched like the string overload, so
    /// a name such as "long" or "string" falls to the complex block case rather than to the string
    /// builder.
    /// </summary>
    public static ValueProperties CreateValueProperties(ISymbol symbol, int entryId, bool isArgument = false) {
        var typeAsString = TypeUtil.GetTypeAsString(symbol);

        // isArgument is passed by name because the numeric builder's second parameter is value;
        // passing it by position would set the value and leave the entry marked as a variable.
        return typeAsString switch {
            "int" => CreateNumericValueProperties(entryId, isArgument: isArgument),
            "bool" => CreateBooleanValueProperties(entryId, isArgument),
            _ => CreateComplexValueProperties(entryId, isArgument)
        };
    }

    /// <summary>
    /// The match is exact and case-sensitive, so "Int32" or "Bool" is described as complex.
    /// </summary>
    public static ValueProperties CreateValueProperties(string theType, int entryId, bool isArgument = false) {
        return theType switch {
            "int" => CreateNumericValueProperties(entryId, isArgument: isArgument),
            "bool" => CreateBooleanValueProperties(entryId, isArgument),
            _ => CreateComplexValueProperties(entryId, isArgument)
        };
    }

    /// <summary>
    /// The data range collapses to the single given value, which defaults to 0, so value 5 gives a
    /// minimum and a maximum of 5. The length is fixed at 0..0 with the Low range kind.
    /// </summary>
    public static ValueProperties CreateNumericValueProperties(int entryId, int value = 0, bool isArgument = false) {
        return new() {
            EntryKind = isArgument ? ValueEntryKind.Argument : ValueEntryKind.VariableFormalOrField,
            ValueEntryId = entryId,
            PropertiesKind = ValuePropertiesKind.Integer,
            MemoryKind = ValuePropertiesMemoryKind.Undefined,
            NullTerminatedKind = ValuePropertiesNullTerminatedKind.Undefined,
            OriginKind = ValuePropertiesOriginKind.High,
            StringKind = ValuePropertiesStringKind.Undefined,
            Data = new() {
                MaxValue = value,
                MinValue = value,
                PropertiesRangeKind = PropertiesRangeKind.High,
                RangeKind = RangeKind.Unknown
            },
            Length = new() {
                MaxValue = 0,
                MinValue = 0,
                PropertiesRangeKind = PropertiesRangeKind.Low,
                RangeKind = RangeKind.Unknown
            }
        };
    }

    /// <summary>
    /// Booleans share the Integer properties kind with numbers, but they take no value. The data
    /// range is always the known span 0..1.
    /// </summary>
    public static ValueProperties CreateBooleanValueProperties(int entryId, bool isArgument = false) {
        return new() {
            EntryKind = isArgument ? ValueEntryKind.Argument : ValueEntryKind.VariableFormalOrField,
            ValueEntryId = entryId,
            PropertiesKind = ValuePropertiesKind.Integer,
            MemoryKind = ValuePropertiesMemoryKind.Undefined,
            NullTerminatedKind = ValuePropertiesNullTerminatedKind.Undefined,
            OriginKind = ValuePropertiesOriginKind.High,
            StringKind = ValuePropertiesStringKind.Undefined,
            Data = new() {
                MaxValue = 1,
                MinValue = 0,
                PropertiesRangeKind = PropertiesRangeKind.Known,
                RangeKind = RangeKind.Known
            },
            Length = new() {
                MaxValue = 0,
                MinValue = 0,
                PropertiesRangeKind = PropertiesRangeKind.Low,
                RangeKind = RangeKind.Unknown
            }
        };
    }

    /// <summary>
    /// Unlike the other builders, the caller supplies the entry kind directly instead of an
    /// isArgument flag. Both the data and length ranges equal value.Length, so "abc" gives 3..3 for
    /// each. value must not be null because its Length is read.
    /// </summary>
    public static ValueProperties CreateStringValueProperties(string value, int entryId, ValueEntryKind kind) {
        return new() {
            ValueEntryId = entryId,
            EntryKind = kind,
            PropertiesKind = ValuePropertiesKind.Block,
            MemoryKind = ValuePropertiesMemoryKind.Constant,
            NullTerminatedKind = ValuePropertiesNullTerminatedKind.NotNullTerminated,
            OriginKind = ValuePropertiesOriginKind.Internal,
            StringKind = ValuePropertiesStringKind.Value,
            StringValue = value,
            Data = new() {
                MaxValue = value.Length,
                MinValue = value.Length,
                PropertiesRangeKind = PropertiesRangeKind.Known,
                RangeKind = RangeKind.Known
            },
            Length = new() {
                MaxValue = value.Length,
                MinValue = value.Length,
                PropertiesRangeKind = PropertiesRangeKind.Known,
                RangeKind = RangeKind.Known
            },
        };
    }

    /// <summary>
    /// The data range is 0..0 and unknown. The length range has a minimum of 0 and a maximum of -1,
    /// below the minimum, and both of its kind fields are KnownMinimumFromType.
    /// </summary>
    public static ValueProperties CreateComplexValueProperties(int entryId, bool isArgument = false) {
        return new() {
            EntryKind = isArgument ? ValueEntryKind.Argument : ValueEntryKind.VariableFormalOrField,
            ValueEntryId = entryId,
            PropertiesKind = ValuePropertiesKind.Block,
            MemoryKind = ValuePropertiesMemoryKind.High,
            NullTerminatedKind = ValuePropertiesNullTerminatedKind.High,
            OriginKind = ValuePropertiesOriginKind.High,
            StringKind = ValuePropertiesStringKind.High,
            Data = new() {
                MaxValue = 0,
                MinValue = 0,
                PropertiesRangeKind = PropertiesRangeKind.High,
                RangeKind = RangeKind.Unknown
            },
            Length = new() {
                MaxValue = -1,
                MinValue = 0,
                PropertiesRangeKind = PropertiesRangeKind.KnownMinimumFromType,
                RangeKind = RangeKind.KnownMinimumFromType
            }
        };
    }

    /// <summary>
    /// The entry kind is always Argument, with Internal origin. The data range is one fixed known
    /// number with the minimum equal to the maximum, and the length is 0..0 as in the numeric
    /// builder.
    /// </summary>
    public static ValueProperties CreateTypeValueProperties(int entryId) {
        return new() {
            EntryKind = ValueEntryKind.Argument,
            ValueEntryId = entryId,
            PropertiesKind = ValuePropertiesKind.Integer,
            MemoryKind = ValuePropertiesMemoryKind.Undefined,
            NullTerminatedKind = ValuePropertiesNullTerminatedKind.Undefined,
            OriginKind = ValuePropertiesOriginKind.Internal,
            StringKind = ValuePropertiesStringKind.Undefined,
            Data = new() {
                MaxValue = 16_777_235,
                MinValue = 16_777_235,
                PropertiesRangeKind = PropertiesRangeKind.Known,
                RangeKind = RangeKind.Known
            },
            Length = new() {
                MaxValue = 0,
                MinValue = 0,
                PropertiesRangeKind = PropertiesRangeKind.Low,
                RangeKind = RangeKind.Unknown
            }
        };
    }
}
