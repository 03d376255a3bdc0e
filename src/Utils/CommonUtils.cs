/*
 * Holds independent helpers over Roslyn and the file system: resolving a node's source path,
 * preferring the #line-mapped path when that file exists with exact case; checking a node's file
 * extension against its language; counting non-blank, non-comment lines; loading a Caldetec from
 * XML; formatting constant values and keyword-escaped identifiers; and telling whether a local or
 * parameter sits in a static context. IsRegularSourceFile is the one helper here that relies on
 * another, calling the path resolution in DirectiveUtil.LineAndFile.
 */
using PeltaRo.Converters.FilesAndCscs;
using PeltaRo.Logging;
using PeltaRo.Model;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.VisualBasic;
using System.Xml.Serialization;
using File = System.IO.File;

namespace PeltaRo.Utils;

internal sealed class DirectiveUtil
{
    internal static class LineAndFile
    {
        /// <summary>
        /// Check if the node location is mapped.
        /// </summary>
        internal static bool IsMappedLocation(Location location)
        {
            if (location == null)
            {
                return false;
            }

            var mappedSpan = location.GetMappedLineSpan();
            var originalSpan = location.GetLineSpan();
            // A location counts as mapped when its mapped path (compared case-insensitively),
            // start line or start column differs from the physical one; end positions are not
            // compared. E.g. a #line directive naming another file changes the mapped path and
            // line.
            if (!string.Equals(mappedSpan.Path, originalSpan.Path, StringComparison.OrdinalIgnoreCase))
                return true;

            if (mappedSpan.StartLinePosition.Line != originalSpan.StartLinePosition.Line)
                return true;

            if (mappedSpan.StartLinePosition.Character != originalSpan.StartLinePosition.Character)
                return true;

            return false;
        }

        internal static string GetPathFromMappedValueIfExist(Location location)
        {
            if (location == null)
            {
                return string.Empty;
            }

            // Some CS file could have the wrong path name with true current path.
            // which results to nonworking compilation-wide scenarios.
            string path = GetMappedPath(location);
            // The mapped path is kept only if a file with exactly that casing exists; otherwise
            // the physical path of the syntax tree is returned.
            if (CscHelper.FileExistsWithExactCase(path))
            {
                return path;
            }
            return GetRealPath(location);
        }
        private static string GetRealPath(Location location)
        {
            if (location == null)
            {
                return string.Empty;
            }
            return location.GetLineSpan().Path;
        }
        
        private static string GetMappedPath(Location location)
        {
            if (location == null)
            {
                return string.Empty;
            }

            return location.GetMappedLineSpan().Path;
        }
    }
}

public sealed class DynamicFileDetection
{
    internal static string CS_EXTENSION = "cs";
    internal static string VB_EXTENSION = "vb";

    public static string GetCanonicalSourceFileExtensionFor(SyntaxNode node)
    {
        var language = node.Language;

        // Compared case-insensitively; any language other than C# or Visual Basic falls back to
        // "cs". The returned extensions carry no dot, which IsRegularSourceFile adds.
        if (string.Equals(language, LanguageNames.CSharp, StringComparison.OrdinalIgnoreCase))
            return CS_EXTENSION;
        
        if (string.Equals(language, LanguageNames.VisualBasic, StringComparison.OrdinalIgnoreCase))
            return VB_EXTENSION;
        
        return CS_EXTENSION;
    }

    public static bool IsRegularSourceFile(SyntaxNode syntax, string extension)
    {
        var location = syntax.GetLocation();
        // Nodes without a source-file location, such as metadata or no location at all, are never
        // regular source files.
        if (location == null || location.Kind != LocationKind.SourceFile)
        {
            return false;
        }
        
        var path = DirectiveUtil.LineAndFile.GetPathFromMappedValueIfExist(location);
        
        // Normalizes the expected extension to a lowercase dotted form, so "cs", ".CS" and "Cs"
        // all become ".cs"; the actual extension is lowercased too, so Foo.CS matches.
        var normalizedExtension =
            extension.StartsWith(".") ? extension.ToLowerInvariant() : "." + extension.ToLowerInvariant();
        var actualExtension = Path.GetExtension(path).ToLowerInvariant();

        if (actualExtension != normalizedExtension)
        {
            LogManager.Instance.Log(new Message(Severity.Debug, "DynamicFileDetection_IsRegularSourceFile", $"Syntax: {syntax.ToString()}",
                $"Path: {path}", $"Discovered extension: {actualExtension}", $"Expected extension: {normalizedExtension}"));
        }
        
        return actualExtension == normalizedExtension;
    }
}

public static class FileUtil
{
    public static List<string> GetFilesByExtension(string directory, string extension)
    {
        // The pattern is "*" plus the extension as given, e.g. ".cs" gives "*.cs"; subdirectories
        // are searched too.
        return Directory.GetFiles(directory, "*" + extension, SearchOption.AllDirectories).ToList();
    }

    public static int GetLineCount(string filePath)
    {
        // A null, empty or missing path counts as zero lines rather than throwing.
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
        {
            return 0;
        }
        
        int count = 0;

        string[] commentPrefixes = { "//", "/*", "*" };
        foreach (var line in File.ReadLines(filePath))
        {
            var trimmedLine = line.Trim();

            if (!string.IsNullOrEmpty(trimmedLine))
            {
                bool isComment = commentPrefixes.Any(prefix => trimmedLine.StartsWith(prefix));

                if (!isComment)
                {
                    count++;
                }
            }
        }
        return count;
    }

    public static string GetFileExtension(string path)
    {
        int dotIndex = path.LastIndexOf('.');
        // The last dot anywhere in the string is used and kept in the result: "src/a.cs" gives
        // ".cs", and a name with no dot gives an empty string.
        return dotIndex < 0 ? string.Empty : path.Substring(dotIndex);
    }
}

public static class CaldetecLoader
{
    public static Caldetec?
        Load(string sourceFile)
    {
        // The using block disposes the reader even if deserialization throws.
        var xmlSerializer = new XmlSerializer(typeof(Caldetec));
        using (var r = System.Xml.XmlReader.Create(sourceFile))
        {
            return (Caldetec?)xmlSerializer.Deserialize(r);
        }
    }
}

internal class LiteralUtil
{
    public static readonly string NullStringValue = "null";

    /// <summary>
    /// Get string representation of constant value.
    /// </summary>
    public static string GetConstantValueString(IOperation operation)
    {
        // A non-constant operation and a constant null both map to "null", so the two cases look
        // the same in the result.
        if (!operation.ConstantValue.HasValue || operation.ConstantValue.Value == null)
        {
            return NullStringValue;
        }

        // Formatting follows the value's ToString(), so numbers use the current culture.
        return operation.ConstantValue.Value.ToString()!;
    }
}

internal static class EscapedUtil
{
    private const string AtSymbol = "@";

    public static bool IsEscapedIdentifier(string identifierName, string language)
    {
        if (string.IsNullOrEmpty(identifierName))
            return false;

        if (language == LanguageNames.VisualBasic)
        {
            // An identifier counts as escaped when its text is a keyword of the language; any
            // language other than Visual Basic uses the C# rules.
            return Microsoft.CodeAnalysis.VisualBasic.SyntaxFacts.IsKeywordKind(
                Microsoft.CodeAnalysis.VisualBasic.SyntaxFacts.GetKeywordKind(identifierName));
        }
        else
        {
            return Microsoft.CodeAnalysis.CSharp.SyntaxFacts.IsKeywordKind(
                Microsoft.CodeAnalysis.CSharp.SyntaxFacts.GetKeywordKind(identifierName));
        }
    }

    private static string GetDisplayName(string identifierName, string language = LanguageNames.CSharp)
    {
        if (string.IsNullOrEmpty(identifierName))
            return identifierName;

        if (!IsEscapedIdentifier(identifierName, language))
        {
            return identifierName;
        }

        // E.g. "class" in C# becomes "@class"; in Visual Basic a keyword is wrapped in square
        // brackets.
        if (language == LanguageNames.VisualBasic)
        {
            return "[" + identifierName + "]";
        }

        return AtSymbol + identifierName;
    }

    public static string? GetDisplayName(ISymbol symbol)
    {
        if (symbol == null)
            return null;

        return GetDisplayName(symbol.Name, symbol.Language);
    }

    public static string? GetFormalName(IParameterSymbol parameter)
    {
        if (parameter == null)
            return null;

        // Unlike GetDisplayName, the parameter name is returned without keyword escaping.
        return parameter.Name;
    }
}

public class FieldUtil
{
    /// <summary>
    /// Checks if a symbol (local or parameter) is declared within a static context.
    /// </summary>
    /// <param name="symbol">The Roslyn symbol to check.</param>
    /// <returns>True if the symbol's declaration context is static, otherwise false.</returns>
    public static bool IsDeclaredInStaticContext(ISymbol symbol)
    {
        // Case 1: The symbol is a method parameter.
        // We check if the method that contains this parameter is a static method.
        if (symbol is IParameterSymbol parameter)
        {
            // The ContainingSymbol of a parameter is always a method or lambda.
            return IsStaticContainer(parameter.ContainingSymbol);
        }

        // Case 2: The symbol is a local variable.
        // We check the method that contains the variable declaration.
        if (symbol is ILocalSymbol local)
        {
            // A local's ContainingSymbol is the method where it's declared.
            return IsStaticContainer(local.ContainingSymbol);
        }

        // For any other symbol type, we return false by default.
        return false;
    }

    private static bool IsStaticContainer(ISymbol? container)
    {
        // Climbs out through non-static lambdas and local functions to the symbol that encloses
        // them; a static lambda or static local function stops the climb and counts as static.
        // E.g. a lambda inside a static Main climbs to Main and yields true; if the climb ends at
        // anything other than a method, the result is false.
        while (container is IMethodSymbol { IsStatic: false, MethodKind: MethodKind.AnonymousFunction or MethodKind.LocalFunction } method)
        {
            container = method.ContainingSymbol;
        }
        return container is IMethodSymbol { IsStatic: true };
    }
}
