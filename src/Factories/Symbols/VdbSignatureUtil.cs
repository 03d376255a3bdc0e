using System.Collections.Immutable;
using PeltaRo.Visitors.Inners;
using Microsoft.CodeAnalysis;

namespace PeltaRo.Factories.Symbols;

/// <summary>
/// Vulnerability Definition Builder - Method Signature Utility
/// Utility class for generating method signatures by extracting components from a method symbol.
/// Handles class names, method names, parameters and return types.
/// </summary>
internal sealed class VdbSignatureUtil
{
    /// <summary>
    /// Separates parameter types inside the parentheses of a signature, so a method taking int and
    /// string lists as "int;string" rather than with commas, which already separate generic
    /// arguments.
    /// </summary>
    private const string ParameterSeparator = ";";

    public enum SignaturePart
    {
        ClassName,
        MethodName,
        Parameters,
        ReturnType,
    }

    /// <summary>
    /// Produces "Class.Method" without parameters; when there is no containing type the dot is left
    /// out and only the method name is returned.
    /// </summary>
    public static string GetRoutineName(IMethodSymbol method, bool preserveEscape = false)
    {
        var name = GetClassName(method, preserveEscape);
        if (name.Length > 0)
        {
            name += ".";
        }

        return name + GetMethodName(method, preserveEscape);
    }

    public static string GetNamespace(ISymbol symbol)
    {
        // The global namespace is skipped so top-level types get no leading "<global namespace>."
        // (C#) or "Global." (VB) prefix; otherwise the namespace always ends with a dot ready for
        // concatenation.
        var ns = symbol.ContainingNamespace != null && !symbol.ContainingNamespace.IsGlobalNamespace
                ? symbol.ContainingNamespace + "."
                : string.Empty;
        return ns;
    }

    public static string GetClassName(ISymbol symbol, bool preserveEscape = false)
    {
        // The type that contains a Global Method
        var className = symbol.ContainingType != null
                ? GetFullyQualifiedType(symbol.ContainingType, preserveEscape)
                : string.Empty;
        return className;
    }

    public static string GetMethodName(IMethodSymbol symbol, bool preserveEscape = false)
    {
        // Anonymous and local functions have compiler-assigned names, so a unique generated name
        // is used instead to keep signatures distinct.
        if (symbol.IsAnonymousFunction())
        {
            return symbol.GetUniqueAnonymousFunctionName();
        }

        if (symbol.IsLocalFunction())
        {
            return symbol.GetUniqueLocalFunctionName();
        }

        // The constructor has no name, so we use the type name instead.
        var methodName = symbol.MethodKind.Equals(MethodKind.Constructor) ? symbol.ContainingType.Name : symbol.Name;
        if (preserveEscape && PeltaRo.Utils.EscapedUtil.IsEscapedIdentifier(symbol.Name, symbol.Language))
        {
            methodName = PeltaRo.Utils.EscapedUtil.GetDisplayName(symbol);
        }

        // If it's not a generic method, then we don't need to do anything else.
        return symbol.IsGenericMethod is false
                ? methodName
                : methodName + AddTypeArguments(symbol.TypeArguments, preserveEscape);
    }

    /// <summary>
    /// Always places a dot after the class name, even when it is empty, so ParseSignature can still
    /// find the last dot before the parenthesis.
    /// </summary>
    public static string GetSignature(IMethodSymbol method, bool preserveEscape = false)
    {
        var name = GetMethodName(method, preserveEscape);
        var parameters = GetParametersList(method, preserveEscape);
        var returnType = GetReturnType(method, preserveEscape);
        var signature = $"{GetClassName(method, preserveEscape)}.{name}({parameters}):{returnType}";

        // Format: Namespace.Type.Method(ParamType1;ParamType2):ReturnType

        return signature;
    }

    /// <summary>
    /// Returns empty when any of '(', ')' or ':' is missing. The first ')' and ':' are used, so a
    /// ':' or ')' appearing earlier in the class or parameter text would shift the split points.
    /// </summary>
    public static string ParseSignature(string signature, SignaturePart part)
    {
        if (string.IsNullOrEmpty(signature))
        {
            return string.Empty;
        }

        var openParenIndex = signature.IndexOf('(');
        var closeParenIndex = signature.IndexOf(')');
        var colonIndex = signature.IndexOf(':');

        if (openParenIndex < 0 || closeParenIndex < 0 || colonIndex < 0)
        {
            return string.Empty;
        }

        // The search runs backwards from the open parenthesis so dots inside parameter types do
        // not count; for "N.C.M(int):void" the class is "N.C" and the method is "M".
        var lastDotIndex = -1;
        var depth = 0;
        for (var i = openParenIndex - 1; i >= 0; i--)
        {
            if (signature[i] == '>')
            {
                depth++;
            }
            else if (signature[i] == '<')
            {
                depth--;
            }
            else if (signature[i] == '.' && depth == 0)
            {
                lastDotIndex = i;
                break;
            }
        }

        if (lastDotIndex < 0)
        {
            return string.Empty;
        }

        var className = signature.Substring(0, lastDotIndex);
        var methodName = signature.Substring(lastDotIndex + 1, openParenIndex - lastDotIndex - 1);
        var parameters = signature.Substring(openParenIndex + 1, closeParenIndex - openParenIndex - 1);
        var returnType = signature.Substring(colonIndex + 1);
        var result = part switch
        {
            SignaturePart.ClassName  => className,
            SignaturePart.MethodName => methodName,
            SignaturePart.Parameters => parameters,
            SignaturePart.ReturnType => returnType,
            _                        => string.Empty
        };

        return result;
    }

    /// <summary>
    /// Returns an empty string for a parameterless method; otherwise each type is followed by ';'
    /// and the final one is trimmed.
    /// </summary>
    public static string GetParametersList(IMethodSymbol method, bool preserveEscape = false)
    {
        var result = string.Empty;
        foreach (var parameter in method.Parameters)
        {
            result += GetFullyQualifiedType(parameter.Type, preserveEscape) + ParameterSeparator;
        }

        // Remove the last separator if any.
        if (result.EndsWith(ParameterSeparator[0]))
        {
            result = result[..^1];
        }

        return result;
    }

    public static string GetReturnType(IMethodSymbol method, bool preserveEscape = false)
    {
        var returnType = GetFullyQualifiedType(method.ReturnType, preserveEscape);
        return returnType;
    }

    /// <summary>
    /// Arrays are unwrapped to their element type and "[]" is appended at the end, so int[] becomes
    /// "int[]". Only one array level is unwrapped.
    /// </summary>
    public static string GetFullyQualifiedType(ISymbol symbol, bool preserveEscape = false)
    {
        var isArray = false;
        if (symbol is IArrayTypeSymbol arrayTypeSymbol)
        {
            symbol = arrayTypeSymbol.ElementType;
            isArray = true;
        }

        // Get the type name.
        var result = PeltaRo.Utils.TypeUtil.TranslateType(symbol.Name);

        // Primitive types don't have their namespaces.
        if (result.Equals(symbol.Name))
        {
            var name = preserveEscape ? PeltaRo.Utils.EscapedUtil.GetDisplayName(symbol) : symbol.Name;
            result = GetNamespace(symbol) + GetContainingTypes(symbol, preserveEscape) + name;
        }

        if (symbol is INamedTypeSymbol { IsGenericType: true } t)
        {
            result += AddTypeArguments(t.TypeArguments, preserveEscape);
        }

        if (isArray)
        {
            result += "[]";
        }

        return result;
    }

    /// <summary>
    /// Walks outward and prepends each enclosing type, so Outer.Inner.T yields "Outer.Inner." with
    /// a trailing dot for the type name to follow.
    /// </summary>
    private static string GetContainingTypes(ISymbol symbol, bool preserveEscape = false)
    {
        var containingType = symbol.ContainingType;
        var containingTypeSofar = string.Empty;
        while (containingType != null)
        {
            containingTypeSofar = (preserveEscape ? PeltaRo.Utils.EscapedUtil.GetDisplayName(containingType) : containingType.Name) + "." + containingTypeSofar;
            containingType = containingType.ContainingType;
        }

        return containingTypeSofar;
    }

    // The symbol doesn't contain the generic type argument information, so we need to consider that we are an actual generic type, then, it has type argument information.
    private static string AddTypeArguments(ImmutableArray<ITypeSymbol> arguments, bool preserveEscape = false)
    {
        // An empty argument list still marks the name as generic with "<>".
        if (arguments.Length == 0)
        {
            return "<>";
        }

        var genericArguments = "<";
        foreach (var argument in arguments)
        {
            // Arguments are formatted recursively, so nested generics expand fully, for example
            // "List<Dictionary<string,int>>".
            genericArguments += $"{GetFullyQualifiedType(argument, preserveEscape)},";
        }

        // Removes the last comma and closes the generic type argument symbol.
        return genericArguments[..^1] + ">";
    }
}
