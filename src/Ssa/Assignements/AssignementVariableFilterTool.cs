/*
 * Decides which local and parameter references an SSA pass may treat as renamable values. match
 * accepts only those two operation kinds. It rejects a reference if its symbol is static, or its
 * type is an array, dynamic, a delegate or function pointer, or not judged immutable, or if
 * IsReference flags the local. Immutability is judged by special type first, then, for class
 * types, by a name set rendered through CustomFormat, and otherwise by type kind.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Operations;
using static PeltaRo.Ssa.Variables.SSATargetInfo;

namespace PeltaRo.Ssa.Assignements;

sealed class AssignementVariableFilterTool : ISSATargetFilter {
    /// <summary>
    /// Worked cases: an int local passes every type check because its special type is Int32, so it
    /// matches unless IsReference flags it. A List&lt;int&gt; local is a class whose rendered name
    /// is System.Collections.Generic.List, which is not in the set, so it is rejected. A user
    /// struct has no special type and kind Struct, so it is rejected too.
    /// </summary>
    public bool match(IOperation operation) {
        switch (operation.Kind) {
            case OperationKind.LocalReference:
            case OperationKind.ParameterReference:
                // Any single true check inside the negated group rejects the reference; the
                // immutability check is itself negated, so a mutable type is one more reason to
                // reject.
                return !(IsLocalSymbolStatic(operation)
                    || IsArray(operation)
                    || IsReferenceDynamic(operation)
                    || !IsReferenceImmutableOrPrimitive(operation)
                    || IsLocalRefenceToOther(operation)
                    || IsFunctionPointerOrDelegate(operation));
        }
        // Field, property, array element and every other operation kind never match.
        return false;
    }

    static bool IsLocalRefenceToOther(IOperation operation) {
        // Only local references reach IsReference, so parameters are never rejected here; the cast
        // cannot fail because the kind was checked first.
        return operation.Kind == OperationKind.LocalReference && IsReference(((ILocalReferenceOperation)operation).Local);
    }

    /// <summary>
    /// Reached only for non-class types; enums and type parameters count as immutable, while
    /// structs, interfaces and the other kinds listed do not.
    /// </summary>
    static bool IsImmutableTypeKind(TypeKind typeKind) {
        switch (typeKind) {
            case TypeKind.Array:
            case TypeKind.Delegate:
            case TypeKind.Dynamic:
            case TypeKind.Error:
            case TypeKind.Interface:
            case TypeKind.Module:
            case TypeKind.Pointer:
            case TypeKind.Submission:
            case TypeKind.FunctionPointer:
                return false;

            case TypeKind.Class:
            case TypeKind.Struct:
                return false;
            case TypeKind.Enum:
            case TypeKind.TypeParameter:
                return true;
            default:
                return false;
        }
    }

    static bool IsLocalSymbolStatic(IOperation operation) {
        return operation switch {
            ILocalReferenceOperation { Local: var local } => local.IsStatic,
            IParameterReferenceOperation parameter => parameter.Parameter.IsStatic,
            _ => false
        };
    }

    /// <summary>
    /// Renders a type with namespaces and containing types but no global prefix and no type
    /// arguments, so generic types of any arity collapse to their bare qualified name before the
    /// ImmutableTypes lookup.
    /// </summary>
    static readonly SymbolDisplayFormat CustomFormat = new(
            globalNamespaceStyle: SymbolDisplayGlobalNamespaceStyle.Omitted,
            typeQualificationStyle: SymbolDisplayTypeQualificationStyle.NameAndContainingTypesAndNamespaces,
            genericsOptions: SymbolDisplayGenericsOptions.None,
            memberOptions: SymbolDisplayMemberOptions.None,
            delegateStyle: SymbolDisplayDelegateStyle.NameOnly,
            extensionMethodStyle: SymbolDisplayExtensionMethodStyle.Default,
            parameterOptions: SymbolDisplayParameterOptions.None,
            propertyStyle: SymbolDisplayPropertyStyle.NameOnly,
            localOptions: SymbolDisplayLocalOptions.None,
            kindOptions: SymbolDisplayKindOptions.None,
            miscellaneousOptions: SymbolDisplayMiscellaneousOptions.None
        );

    /// <summary>
    /// Consulted only for class-kind types, through IsImmutableTypeFromList; lookups are exact,
    /// case-sensitive matches against the CustomFormat rendering.
    /// </summary>
    static readonly HashSet<string> ImmutableTypes = new() {
        "System.DateTime",
        "System.TimeSpan",
        "System.Guid",
        "System.Numerics.BigInteger",
        "System.Uri",
        "System.Drawing.Color",
        "string",
        "int", "long", "double", "float", "decimal", "bool",
        "char", "byte", "sbyte", "short", "ushort", "uint", "ulong"
    };

    /// <summary>
    /// Any operation other than a local or parameter reference gives false, which makes match
    /// reject it. Class types pass only if they are special or listed; every other type passes if
    /// it is special or its kind is allowed by IsImmutableTypeKind.
    /// </summary>
    static bool IsReferenceImmutableOrPrimitive(IOperation operation) {
        ITypeSymbol? type = operation switch {
            ILocalReferenceOperation localRef => localRef.Local.Type,
            IParameterReferenceOperation paramRef => paramRef.Parameter.Type,
            _ => null
        };
        if (type is null) {
            return false;
        }
        if (type is { TypeKind: TypeKind.Class }) {
            if (IsImmutableTypeFromSpecialType(type) || IsImmutableTypeFromList(type)) {
                return true;
            }
            return false;
        }
        return IsImmutableTypeFromSpecialType(type) || IsImmutableTypeKind(type.TypeKind);
    }

    static bool IsArray(IOperation operation) {
        ITypeSymbol? type = operation switch {
            ILocalReferenceOperation localRef => localRef.Local.Type,
            IParameterReferenceOperation paramRef => paramRef.Parameter.Type,
            _ => null
        };
        if (type is null) {
            return false;
        }
        return type is IArrayTypeSymbol;
    }

    static bool IsReferenceDynamic(IOperation operation) {
        ITypeSymbol? type = operation switch {
            ILocalReferenceOperation localRef => localRef.Local.Type,
            IParameterReferenceOperation paramRef => paramRef.Parameter.Type,
            _ => null
        };

        return type is not null && type.TypeKind == TypeKind.Dynamic;
    }

    /// <summary>
    /// Covers the built-in numeric types plus bool, char, string and DateTime; every other special
    /// type, including object, falls through to false.
    /// </summary>
    static bool IsImmutableTypeFromSpecialType(ITypeSymbol type) {
        switch (type.SpecialType) {
            case SpecialType.System_Boolean:
            case SpecialType.System_Char:
            case SpecialType.System_SByte:
            case SpecialType.System_Byte:
            case SpecialType.System_Int16:
            case SpecialType.System_UInt16:
            case SpecialType.System_Int32:
            case SpecialType.System_UInt32:
            case SpecialType.System_Int64:
            case SpecialType.System_UInt64:
            case SpecialType.System_Decimal:
            case SpecialType.System_Single:
            case SpecialType.System_Double:
            case SpecialType.System_String:
            case SpecialType.System_DateTime:
                return true;
        }
        return false;
    }

    static bool IsImmutableTypeFromList(ITypeSymbol? typeSymbol) {
        if (typeSymbol is null) {
            return false;
        }
        string displayString = typeSymbol.ToDisplayString(CustomFormat);
        return ImmutableTypes.Contains(displayString);
    }

    static bool IsFunctionPointerOrDelegate(IOperation operation) {
        ITypeSymbol? type = operation switch {
            ILocalReferenceOperation localRef => localRef.Local.Type,
            IParameterReferenceOperation paramRef => paramRef.Parameter.Type,
            _ => null
        };

        return type is not null && (type.TypeKind == TypeKind.Delegate || type.TypeKind == TypeKind.FunctionPointer);
    }
}
