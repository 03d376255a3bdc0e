/*
 * Builds the text names used to refer to properties, operations, fields, object creations and
 * return values. Accessor signatures have the form "Type.get_Name(params):Type", with every type
 * shown fully qualified without "global::" and then passed through TypeUtil.TranslateType.
 * Temporary variable names come from an operation's source text, with a leading "instance."
 * rewritten to "instance->". The nested classes Fields, ObjectCreation and Return hold the naming
 * rules for those cases.
 */
using System.Collections.Generic;
using System.Linq;
using PeltaRo.Converters;
using PeltaRo.Factories.ErrorHelper;
using PeltaRo.Model;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Operations;

namespace PeltaRo.Utils;

public class NamingUtil
{
    /// <summary>
    /// Fully qualified display with the "global::" prefix left out, so a type shows as "N.C" rather
    /// than "global::N.C".
    /// </summary>
    private static readonly SymbolDisplayFormat FullButNoGlobal =
        SymbolDisplayFormat.FullyQualifiedFormat
            .WithGlobalNamespaceStyle(SymbolDisplayGlobalNamespaceStyle.Omitted);

    public const string ME_KEYWORD_VB = "me";
    public const string THIS_KEYWORD_CS = "this";
    /// <summary>
    /// ExtractDisplayNameOrNull replaces a formal with this name by THIS_REPORT_DISPLAY.
    /// </summary>
    public const string THIS_APPSCAN = "this_formal_id_for_routine";
    public const string THIS_REPORT_DISPLAY = "this";
    public const string ToString = "ToString";
    private const string Underscore = "_";

    public enum PropertyAccessor
    {
        Getter,
        Setter
    }

    /// <summary>
    /// The target is cast directly, so a non-property target throws InvalidCastException. An
    /// assignment writes, so the setter signature is always built.
    /// </summary>
    public static string ExtractPropertyAccessorSignatureFrom(ISimpleAssignmentOperation operation)
    {
        IPropertyReferenceOperation pro = (IPropertyReferenceOperation)operation.Target;
        return ExtractAccessorVdbSignatureFrom(pro, PropertyAccessor.Setter);
    }

    public static string ExtractAccessorVdbSignatureFrom(IPropertyReferenceOperation operation, PropertyAccessor accessor)
    {
        return ExtractAccessorVdbSignatureFrom(operation.Property, accessor);
    }

    public static string GetPropertyAccessorMetadataName(IPropertySymbol symbol)
    {
        // Indexers use MetadataName, and all other properties use Name.
        return symbol.IsIndexer ? symbol.MetadataName : symbol.Name;
    }

    /// <summary>
    /// For property P of type int in class N.C, before translation, the getter is "N.C.get_P():int"
    /// and the setter is "N.C.set_P(int):void".
    /// </summary>
    public static string ExtractAccessorVdbSignatureFrom(IPropertySymbol symbol, PropertyAccessor accessor)
    {
        string accessorName = accessor == PropertyAccessor.Getter ? "get" : "set";
        string name = GetPropertyAccessorMetadataName(symbol);
        string parentClass = TypeUtil.TranslateType(symbol.ContainingType.ToDisplayString(FullButNoGlobal));

        string result = parentClass + "." + accessorName + Underscore + name + "(";

        if (symbol.IsIndexer)
        {
            // Indexer parameter types are joined with ";".
            List<string> parameterTypes = symbol.Parameters.Select(p => TypeUtil.TranslateType(p.Type.ToDisplayString(FullButNoGlobal))).ToList();
            // A setter also takes the assigned value, so the property type is appended as its last
            // parameter; e.g. "C.set_X(string;int):void".
            if (accessor == PropertyAccessor.Setter)
            {
                parameterTypes.Add(TypeUtil.TranslateType(symbol.Type.ToDisplayString(FullButNoGlobal)));
            }

            var parameters = string.Join(";", parameterTypes);
            result += parameters;
        }
        else if (accessor == PropertyAccessor.Setter)
        {
            result += TypeUtil.TranslateType(symbol.Type.ToDisplayString(FullButNoGlobal));
        }

        result += ")";
        if (accessor == PropertyAccessor.Getter)
        {
            result += ":" + TypeUtil.TranslateType(symbol.Type.ToDisplayString(FullButNoGlobal));
        }
        else
        {
            result += ":" + TypeUtil.TranslateType("void");
        }

        return result;
    }

    public static string CreateMethodInvocationReturnedVariableName(IInvocationOperation operation, string returnDefault)
    {
        // The receiver's source text is empty for a call without an instance, which leaves the
        // name unchanged below.
        string instance = operation.Instance?.Syntax?.ToString() ?? string.Empty;
        return CreateVariableName(operation, returnDefault, instance);
    }

    public static string CreateTemporaryPropertyReferenceVariableName(IPropertyReferenceOperation operation, string returnDefault)
    {
        string instance = operation.Instance?.Syntax?.ToString() ?? string.Empty;
        return CreateVariableName(operation, returnDefault, instance);
    }

    public static string CreateTemporaryPropertyReferenceVariableName(IOperation operation, string returnDefault)
    {
        return CreateVariableName(operation, returnDefault, operation.Syntax.ToString());
    }

    /// <summary>
    /// Returns returnDefault when the operation has no syntax, or when its text equals
    /// returnDefault; otherwise it returns the source text with the instance rewrite applied.
    /// </summary>
    public static string CreateVariableName(IOperation operation, string returnDefault, string instance)
    {
        string name = operation.Syntax?.ToString() ?? returnDefault;
        if (name == returnDefault)
        {
            return name;
        }
        name = ReplaceInstanceDotWithArrow(name, instance);
        return name;
    }

    private static string ReplaceInstanceDotWithArrow(string name, string instance)
    {
        // Only a leading "instance." triggers the rewrite, but Replace then changes every
        // occurrence; "a.b(a.c)" with instance "a" becomes "a->b(a->c)".
        if (!string.IsNullOrEmpty(instance) && name.StartsWith(instance + "."))
        {
            name = name.Replace(instance + ".", instance + "->");
        }

        return name;
    }

    internal static string? ExtractDisplayNameOrNull(Formal formal)
    {
        // Yields null for a missing formal or a formal without a name.
        if (formal == null || formal.Name == null)
        {
            return null;
        }

        return formal.Name.Equals(THIS_APPSCAN) ? THIS_REPORT_DISPLAY : formal.Name;
    }

    public static class Fields
    {
        public static string? GetAVarNameForField(Field field)
        {
            // Yields null when the ErrorHandler check on ValueProperties is true; otherwise the
            // name is Name, "_" and the Id, e.g. "count_7".
            return ErrorHandler.checkIfOneIsNullOrStringEmpty(field.ValueProperties)
                ? null
                : field.Name + Underscore + field.ValueProperties.Id;
        }

        public static string GetQualifiedSymbolName(ISymbol symbol)
        {
            // Shows containing types, namespaces and type parameters without "global::", and uses
            // keyword names for special types; a field f in N.C<T> shows as "N.C<T>.f".
            SymbolDisplayFormat fieldNameDisplayFormat = new(
                SymbolDisplayGlobalNamespaceStyle.Omitted,
                SymbolDisplayTypeQualificationStyle.NameAndContainingTypesAndNamespaces,
                SymbolDisplayGenericsOptions.IncludeTypeParameters,
                SymbolDisplayMemberOptions.IncludeContainingType,
                SymbolDisplayDelegateStyle.NameOnly,
                SymbolDisplayExtensionMethodStyle.Default,
                SymbolDisplayParameterOptions.None,
                SymbolDisplayPropertyStyle.NameOnly,
                SymbolDisplayLocalOptions.None,
                SymbolDisplayKindOptions.None,
                SymbolDisplayMiscellaneousOptions.UseSpecialTypes);
            return symbol.ToDisplayString(fieldNameDisplayFormat);
        }
    }

    public static class ObjectCreation
    {
        private const string NEW = "new ";

        private static string GetCreationVariableDefaultCase(ITypeSymbol? symbol)
        {
            return NEW + symbol?.ToDisplayString();
        }

        private static string GetCreationVariableNameGenerics(INamedTypeSymbol symbol)
        {
            return TypeUtil.TranslateType(symbol.Name);
        }

        /// <summary>
        /// Returns the id with the span text of the operation appended, paired with the bare id.
        /// Generic types use their translated simple name without type arguments. Other types use
        /// "new " plus the display string, and a null type gives just "new ".
        /// </summary>
        public static (string, string) GetUniqueCreationVariableNameWithDefaultAndGenericBehavior(IOperation op)
        {
            string id;
            if (op.Type is INamedTypeSymbol namedTypeSymbol && namedTypeSymbol.IsGenericType)
            {
                id = GetCreationVariableNameGenerics(namedTypeSymbol);
            }
            else
            {
                id = GetCreationVariableDefaultCase(op.Type);
            }

            return (id + SpanUtil.GetSpan(op), id);
        }
    }

    public class Return
    {
        private static int LIMIT_SIZE = 30;
        private static string returnKeyWord = "return";

        /// <summary>
        /// The argument does not affect the name, which is "Local#" plus the current
        /// CaldetecBuilder variable count; a count of 3 gives "Local#3".
        /// </summary>
        public static string getNameForTheReturn(IOperation returned)
        {
            return "Local#" + CaldetecBuilder.GetVariablesCount();
        }
    }
}
