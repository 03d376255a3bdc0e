/*
 * Holds file-extension, folder and file-name constants, and builds the text of injected using
 * directives for C# sources. There are two forms: the Core form emits global using lines from all
 * three namespace lists, and the Framework form emits plain using lines from the shared lists
 * only. Each generated line is indented twelve spaces and prefixes the namespace with global::. A
 * separate Visual Basic import list covers the same five namespaces as the safe list.
 */
using System.Text;
using Microsoft.CodeAnalysis.VisualBasic;

namespace PeltaRo.Converters;

public static class BuilderConstants
{
    // Consts.
    public const string CsExtension = ".cs";
    public const string CsHtmlExtension = ".cshtml";
    public const string DesignerExtension = ".Designer";
    public const string GeneratedExtension = ".generated";
    public const string AutoExtension = ".auto";
    public const string AutogenExtension = ".autogen";
    public const string CodegenExtension = ".codegen";
    public const string GenExtension = ".gen";
    public const string GeneratedExtensionShortExtension = ".g";
    public const string GeneratedIntermediateShortExtension = ".g.i";
    public const string TemplateExtension = ".tt";
    public const string NorthWind = "northwind";
    public const string VbExtension = ".vb";
    public const string VbHtmlExtension = ".vbhtml";

    public const string GlobalUsingsFileName = "ElnoLinGlobalUsings.g.cs";
    public const string NETCoreExternalDependencies = "Core";
    public const string NETFrameworkExternalDependencies = "Framework";
    public const string ExternalDependenciesFolder = "ExternalDependencies";
    public const string DllPattern = "*.dll";

    public const string CsProjExtension = ".csproj";
    public const string VbProjExtension = ".vbproj";
    public const string PropsExtension = ".props";
    public const string TargetsExtension = ".targets";

    /// <summary>
    /// Shared by both generated forms and always emitted first, ahead of the broad and Core-only
    /// lists.
    /// </summary>
    private static readonly string[] SafeSharedInjectedUsings =
    [
        "System",
        "System.Collections",
        "System.Collections.Generic",
        "System.IO",
        "System.Linq"
    ];

    private static readonly string[] BroadSharedInjectedUsings =
    [
        "System.Data",
        "System.Net",
        "System.Net.Http"
    ];

    /// <summary>
    /// Appended only in the Core form, after the two shared lists.
    /// </summary>
    private static readonly string[] CoreOptionalInjectedUsings =
    [
        "Microsoft.AspNetCore.Http"
    ];

    public static string GetCoreInjectedGlobalUsingSource()
    {
        // The output keeps list order: safe, then broad, then Core-only. For example, the first
        // line reads twelve spaces followed by "global using global::System;".
        return BuildInjectedUsingSource(SafeSharedInjectedUsings
            .Concat(BroadSharedInjectedUsings)
            .Concat(CoreOptionalInjectedUsings), useGlobalUsingSyntax: true);
    }

    public static string GetFrameworkInjectedUsingPrefix()
    {
        // Leaves out the Core-only namespace and uses plain using. Plain using directives apply
        // only to the file that contains them, unlike global using.
        return BuildInjectedUsingSource(SafeSharedInjectedUsings
            .Concat(BroadSharedInjectedUsings), useGlobalUsingSyntax: false);
    }

    private static string BuildInjectedUsingSource(IEnumerable<string> namespaces, bool useGlobalUsingSyntax)
    {
        string usingKeyword = useGlobalUsingSyntax ? "global using" : "using";
        StringBuilder source = new();

        foreach (string @namespace in namespaces)
        {
            // The global:: alias makes each namespace resolve from the root, even if the project
            // declares a nested namespace with the same name. Each entry ends with a newline, so
            // an empty sequence yields an empty string.
            _ = source.Append("            ")
                .Append(usingKeyword)
                .Append(' ')
                .Append("global::")
                .Append(@namespace)
                .AppendLine(";");
        }

        return source.ToString();
    }

    /// <summary>
    /// Contains the same five namespaces as the safe C# list, in a different order. The broad and
    /// Core-only namespaces are not imported for Visual Basic.
    /// </summary>
    public static readonly GlobalImport[] GlobalImports =
    [
        GlobalImport.Parse("System"),
        GlobalImport.Parse("System.IO"),
        GlobalImport.Parse("System.Linq"),
        GlobalImport.Parse("System.Collections"),
        GlobalImport.Parse("System.Collections.Generic")
    ];
}
