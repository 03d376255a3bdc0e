using PeltaRo.Converters;
using PeltaRo.Loaders.Dependencies;
using PeltaRo.Logging;
using PeltaRo.Settings;
using PeltaRo.Utils;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.VisualBasic;
using System.Text;
using System.Text.RegularExpressions;

namespace PeltaRo.Loaders;

public class SourceCodeLoader : ILoader
{

    private readonly List<string> _csFiles = new();
    private readonly List<string> _vbFiles = new();

    private ApplicationTaintDiscovery.ApplicationNature _natureSelected;

    public SourceCodeLoader(List<string> sourceFiles)
    {
        // Files with other extensions are silently dropped. This constructor applies no unit-test
        // filter.
        foreach (string sourceFile in sourceFiles)
        {
            switch (FileUtil.GetFileExtension(sourceFile))
            {
                case ".cs":
                case ".cshtml":
                    _csFiles.Add(sourceFile);
                    break;
                case ".vb":
                    _vbFiles.Add(sourceFile);
                    break;
            }
        }
        ExtractNatures();
    }

    public SourceCodeLoader(string directory)
    {
        _csFiles.AddRange(GetSourceFiles(directory, ".cs"));
        _csFiles.AddRange(GetSourceFiles(directory, ".cshtml"));
        _vbFiles.AddRange(GetSourceFiles(directory, ".vb"));

        ExtractNatures();
    }

    private void ExtractNatures()
    {
        bool atLeastOneCSharpFile = _csFiles.Count > 0;
        bool atLeastOneVbFile = _vbFiles.Count > 0;

        // Both natures are computed even when a list is empty, so both can be logged. When C# and
        // VB files are both present, the C# nature wins.
        var natureCs = ApplicationTaintDiscovery.DetermineApplicationNature(_csFiles);
        var natureVb = ApplicationTaintDiscovery.DetermineApplicationNature(_vbFiles);

        if (atLeastOneCSharpFile)
        {
            _natureSelected = natureCs;
        }
        else if (atLeastOneVbFile)
        {
            _natureSelected = natureVb;
        }

        LogManager.Instance.Log(new Message(Severity.Debug, "Application_Nature_Promoted", _natureSelected.ToString(), natureCs.ToString(), natureVb.ToString()));
    }


    public List<Compilation> CreateCompilations()
    {
        var compilations = new List<Compilation>();
        if (_csFiles.Count != 0)
        {
            compilations.Add(CreateCSharpCompilation(_csFiles));
        }
        if (_vbFiles.Count != 0)
        {
            compilations.Add(CreateVbCompilation(_vbFiles));
        }

        return compilations;
    }

    private IEnumerable<SyntaxTree> LoadSourceCode<TParseOptions>(List<string> sourceFiles, Func<string, TParseOptions, string, SyntaxTree> parseText) where TParseOptions : ParseOptions
    {
        List<SyntaxTree> syntaxTrees = [];
        foreach (string sourceFile in sourceFiles)
        {

            string sourceCode;

            // .cshtml files are stored with the C# files and reach the C# compilation as generated
            // C# source.
            if (IsRazorViewFile(sourceFile))
            {
                sourceCode = RazorCSharpGenerator.GenerateCSharpFromCshtml(sourceFile);
            }
            else
            {
                sourceCode = File.ReadAllText(sourceFile, Encoding.UTF8);
            }

            // For VB the options argument is default, so null is passed and the parser uses its
            // defaults. The C# lambdas ignore this argument and use the captured parseOptions
            // instead.
            syntaxTrees.Add(parseText(sourceCode, default, sourceFile));
        }

        return syntaxTrees;
    }

    private Compilation CreateCompilation(
        IEnumerable<SyntaxTree> syntaxTrees,
        IEnumerable<MetadataReference> defaultReferences,
        Func<string, IEnumerable<SyntaxTree>, IEnumerable<MetadataReference>, Compilation> createCompilation)
    {
        // The assembly name is fixed, and deterministic output keeps repeated runs comparable.
        Compilation compilation = createCompilation("Analysis", syntaxTrees, defaultReferences);

        // A null result skips error filtering here. Only errors are logged, and the compilation is
        // returned even when it contains them.
        IEnumerable<Diagnostic>? diags = LoaderUtil.GetCompilationDiagnosticsOrLog(compilation, GetCompilationDiagnostics);
        if (diags is not null)
        {
            List<Diagnostic> errorDiagnostics = diags.Where(d => d.Severity == DiagnosticSeverity.Error).ToList();

            if (errorDiagnostics.Count > 0)
            {
                LoaderUtil.LogErrorDiagnostics(errorDiagnostics);
                LogManager.Instance.Log(new Message(Severity.Debug, "Compilation_contains_errors", null));
            }
        }

        LoaderUtil.LogLanguageVersion(compilation);

        return compilation;
    }

    /// <summary>
    /// Overriding this changes which diagnostics are filtered and logged, not the compilation
    /// itself.
    /// </summary>
    protected virtual IEnumerable<Diagnostic> GetCompilationDiagnostics(Compilation compilation)
    {
        return compilation.GetDiagnostics();
    }

    protected Compilation CreateCSharpCompilation(List<string> sourceFiles)
    {

        var parseOptions = new CSharpParseOptions(
            ApplicationNatureHelper.getCsLanguageVersionFromApplicationNature(_natureSelected),
            DocumentationMode.Parse,
            SourceCodeKind.Regular);

        IEnumerable<SyntaxTree> syntaxTrees;

        // Core builds get one shared tree of global usings. Other natures get the using prefix
        // prepended to every file's text, so positions in that file's diagnostics include the
        // prefix.
        if (_natureSelected == ApplicationTaintDiscovery.ApplicationNature.Core)
        {
            var implicit_usings = CSharpSyntaxTree.ParseText(BuilderConstants.GetCoreInjectedGlobalUsingSource(), parseOptions, "AppScanGlobalUsings.g.cs");

            syntaxTrees = [
                implicit_usings,
                .. LoadSourceCode<CSharpParseOptions>(sourceFiles, (sourceCode, options, filePath) => CSharpSyntaxTree.ParseText(sourceCode, parseOptions, filePath))
            ];
        }
        else
        {
            var frameworkInjectedUsingPrefix = BuilderConstants.GetFrameworkInjectedUsingPrefix();

            // The prefix is concatenated, not parsed as its own tree, so each file carries its own
            // copy.
            syntaxTrees = LoadSourceCode<CSharpParseOptions>(sourceFiles, (sourceCode, options, filePath) =>
                CSharpSyntaxTree.ParseText(frameworkInjectedUsingPrefix + sourceCode, parseOptions, filePath));
        }

        return CreateCompilation(syntaxTrees, GetDefaultReferences(_natureSelected), (name, trees, references) =>
            CSharpCompilation.Create(name, trees, references, new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, deterministic: true)));
    }

    private Compilation CreateVbCompilation(List<string> sourceFiles)
    {
        var syntaxTrees = LoadSourceCode<VisualBasicParseOptions>(sourceFiles, (sourceCode, options, filePath) =>
            VisualBasicSyntaxTree.ParseText(sourceCode, options, filePath));

        // VB references come from _natureSelected, which is the C# nature whenever any C# file is
        // loaded.
        return CreateCompilation(syntaxTrees, GetDefaultReferences(_natureSelected), (name, trees, references) =>
            VisualBasicCompilation.Create(name, trees, references, new VisualBasicCompilationOptions(OutputKind.DynamicallyLinkedLibrary, deterministic: true, globalImports: BuilderConstants.GlobalImports)));
    }

    private bool IsUnitTestFile(string filePath, string projectRoot)
    {
        // Every segment of the path relative to the root is tested, including the file name, so a
        // match in any folder name excludes the whole file.
        string[] pathParts = Path.GetRelativePath(projectRoot, filePath).Split(Path.DirectorySeparatorChar);

        var pattern = SettingsGetter.GetSetting("unitTestPathPartPattern");
        bool result = pathParts.Any(part => Regex.IsMatch(part, pattern, RegexOptions.IgnoreCase));
        if (result)
        {
            LogManager.Instance.Log(new Message(Severity.Debug, "File_Detected_As_Test", filePath));
        }
        return result;
    }

    private List<string> GetSourceFiles(string directory, string extension)
    {
        return FileUtil.GetFilesByExtension(directory, extension)
            .Where(sourceFile => !IsUnitTestFile(sourceFile, directory))
            .OrderBy(sourceFile => sourceFile)
            .ToList();
    }

    private bool IsRazorViewFile(string sourceFile)
    {
        return sourceFile.EndsWith(".cshtml", StringComparison.OrdinalIgnoreCase);
    }

    private IEnumerable<MetadataReference> GetDefaultReferences(ApplicationTaintDiscovery.ApplicationNature nature)
    {
        return ReferenceUtil.GetDefaultReferences(nature);
    }
}
