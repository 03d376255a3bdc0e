using System.Collections.Concurrent;
using System.Diagnostics;
using PeltaRo.Logging;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.MSBuild;
using Microsoft.CodeAnalysis.VisualBasic;
using PeltaRo.Loaders.Sln;

using static PeltaRo.Loaders.Sln.MSSlnBuilderTool;
using static PeltaRo.Loaders.Sln.SlnDependencies;

namespace PeltaRo.Loaders;

/// <summary>
///     Represents a solution loader that can properly manage
///     different targetFrmeworks for each project within a Solution file
/// </summary>
/// <param name="solutionPath"> Solution .sln file path </param>
public class SolutionLoader(string solutionPath) : ILoader
{
    string fi = solutionPath;
    private List<string> _loadedProjects = new();

    /// <summary>
    ///     Creates compilations grouping by language and framework
    ///     
    ///     Use this method if you are targeting multiple framework versions.
    /// </summary>
    public List<Compilation> CreateCompilations()
    {
        List<Compilation> result = new();

        // MSBuild workspace used to load the solution and its projects.
        using MSBuildWorkspace workspace = MSBuildWorkspace.Create();

        // Workspace diagnostics, including load failures, are logged at Info severity only; they
        // never stop the load.
        workspace.WorkspaceFailed += (sender, e) => LogManager.Instance.Log(new Message(Severity.Info, "Workspace_event_information", [e.Diagnostic.Kind.ToString(), e.Diagnostic.Message]));


        // Skip projects that MSBuild cannot process instead of failing the whole solution load.
        workspace.SkipUnrecognizedProjects = true;

        LogManager.Instance.Log(new Message(Severity.Info,
             "Loading_solution",
             [this.fi]));

        Stopwatch stopwatch = Stopwatch.StartNew();

        try
        {


            // Open the MSBuild solution and wait synchronously for project loading to complete.
            Solution solution =
                workspace.OpenSolutionAsync(fi, new SolutionLoadProgress()).Result;

            stopwatch.Stop();
            LogManager.Instance.Log(new Message(Severity.Info, "Loaded_solution_in_ms", [this.fi, stopwatch.ElapsedMilliseconds.ToString()]));

            // Select C# projects first.
            // Projects are grouped and built separately because each language
            // requires a different builder strategy.
            List<Project> csharpProjects = solution.Projects.Where(p => p.Language == LanguageNames.CSharp).ToList();

            // C# and Visual Basic projects are never merged together, because each language goes
            // through its own LoadProjects call with its own compilation factory.
            if (csharpProjects.Count != 0)
            {
                result.AddRange(LoadCSharpProjects(csharpProjects));
            }

            // Then select Visual Basic projects and process them with the
            // Visual Basic-specific compilation/builder configuration.
            List<Project> vbProjects = solution.Projects.Where(p => p.Language == LanguageNames.VisualBasic).ToList();

            if (vbProjects.Count != 0)
            {
                result.AddRange(LoadVbProjects(vbProjects));
            }
        }
        catch (Exception e)
        {
            LogManager.Instance.Log(new Message(Severity.Critical, "Cannot_open_the_solution", [this.fi]), e);
        }

        return result;
    }

    /// <summary>
    ///     Load a list of C# projects inside a MSBuild solution
    /// </summary>
    /// <param name="csharpProjects"> List of C# projects that you want to load from solution </param>
    /// <returns> Compilation list </returns>
    private List<Compilation> LoadCSharpProjects(IEnumerable<Project> csharpProjects)
    {
        return LoadProjects<CSharpCompilation, Converters.CSharpCaldetecBuilder, CSharpCompilationOptions>(csharpProjects, CSharpOptionsMerger, CSharpCompilation.Create);
    }

    /// <summary>
    ///     Load a list of Visual Basic projects inside a MSBuild solution
    /// </summary>
    /// <param name="vbProjects"> List of Visual Basic projects that you want to load from solution </param>
    private List<Compilation> LoadVbProjects(IEnumerable<Project> vbProjects)
    {
        return LoadProjects<VisualBasicCompilation, Converters.VbCaldetecBuilder, VisualBasicCompilationOptions>(vbProjects, VisualBasicOptionsMerger, VisualBasicCompilation.Create);
    }

    // Each language needs different compilation options after project discovery:
    // C# uses CSharpCompilationOptions + CSharpParseOptions, VB uses the VB equivalents.

    // Delegate describing the actual method used to create a compilation
    // depending on the language type.
    private delegate (CompilationOptions? compilationOptions, ParseOptions? parseOptions) ProjectOptionsMerger(Project project, string targetFramework);

    /// <summary>
    ///     The task for the csharp solution merger 
    /// </summary>
    private static (CompilationOptions? compilationOptions, ParseOptions? parseOptions) CSharpOptionsMerger(Project project, string targetFramework)
    {
        CompilationOptions? updatedCompilationOptions = project.CompilationOptions;
        ParseOptions? updatedParseOptions = project.ParseOptions;

        if (project.CompilationOptions is CSharpCompilationOptions csharpOptions)
        {
            // Every project is forced to a class library, so merging sources from executables does
            // not require an entry point. The language version is reset to the compiler default,
            // which ignores any version the project file sets.
            updatedCompilationOptions = csharpOptions.WithOutputKind(OutputKind.DynamicallyLinkedLibrary);
        }

        if (project.ParseOptions is CSharpParseOptions parseOptions)
        {
            updatedParseOptions = parseOptions.WithLanguageVersion(Microsoft.CodeAnalysis.CSharp.LanguageVersion.Default);
        }

        return (updatedCompilationOptions, updatedParseOptions);
    }
    /// <summary>
    ///     The task for the Visual Basic solution merger 
    /// </summary>
    private static (CompilationOptions? compilationOptions, ParseOptions? parseOptions) VisualBasicOptionsMerger(Project project, string targetFramework)
    {
        CompilationOptions? updatedCompilationOptions = project.CompilationOptions;
        ParseOptions? updatedParseOptions = project.ParseOptions;

        if (project.CompilationOptions is VisualBasicCompilationOptions vbOptions)
        {
            updatedCompilationOptions = vbOptions.WithOutputKind(OutputKind.DynamicallyLinkedLibrary);
        }

        if (project.ParseOptions is VisualBasicParseOptions parseOptions)
        {
            updatedParseOptions = parseOptions.WithLanguageVersion(Microsoft.CodeAnalysis.VisualBasic.LanguageVersion.Default);
        }

        return (updatedCompilationOptions, updatedParseOptions);
    }


    /// <summary>
    ///     Load a list of projects, grouping them by target framework and merging
    ///     compilations that share the same options and references
    /// </summary>
    /// <param name="projects"> List of projects to load </param>
    private List<Compilation> LoadProjects<TCompilation, TICaldetecBuilder, TCompilationOptions>(
        IEnumerable<Project> projects,
        ProjectOptionsMerger optionsMerger,
        Func<string, IEnumerable<SyntaxTree>, IEnumerable<MetadataReference>, TCompilationOptions, TCompilation> createCompilation) where TCompilation : Compilation  where TICaldetecBuilder : Converters.ICaldetecBuilder where TCompilationOptions: CompilationOptions
    {
        #region Assembly output stage

        // Stores syntax trees grouped by unique execution key
        var syntaxTreesByKey = new Dictionary<(string targetFramework, string optionsKey, string referencesKey), List<SyntaxTree>>();

        // Stores metadata references for each group
        var referencesByKey = new Dictionary<(string targetFramework, string optionsKey, string referencesKey), HashSet<MetadataReference>>();

        // Stores compilation options for each group
        var optionsByKey = new Dictionary<(string targetFramework, string optionsKey, string referencesKey), CompilationOptions>();

        // Works initially as an auxiliary variable to the process
        // that extracts the target framework for each assembly.
        var compilationsByTargetFramework = new Dictionary<string, List<(Compilation compilation, Project project)>>();
        #endregion
        foreach (var project in projects)
        {
            LogManager.Instance.Log(new Message(Severity.Debug, "Inspecting_project_for_targetFramework", [project.Name]));

            // Initial compilation is used to detect target framework.
            // The framework is then used to regenerate the project with exact options.
            (Compilation compilation, string targetFramework) projectAnalysis = new ProjectLoader(project).ExtractTargetFrameworkUsingCompilation(Severity.Debug);
            Compilation? initialCompilation = projectAnalysis.compilation;
            string targetFramework = projectAnalysis.targetFramework;

            // Group compilations by target framework.
            // This allows later grouping by actual framework instead of project.
            if (initialCompilation != null && !string.IsNullOrWhiteSpace(targetFramework))
            {
                if (!compilationsByTargetFramework.TryGetValue(targetFramework, out var compilations))
                {
                    compilations = new List<(Compilation, Project)>();
                    compilationsByTargetFramework[targetFramework] = compilations;
                }

                compilations.Add((initialCompilation, project));
            }
            else
            {
                // Fallback group for projects where framework could not be detected.
                if (!compilationsByTargetFramework.TryGetValue("unknown", out var UnkownCompilations))
                {
                    UnkownCompilations = new List<(Compilation, Project)>();
                    compilationsByTargetFramework["unknown"] = UnkownCompilations;
                }

                // Projects without a detected framework still enter the "unknown" group with a
                // null compilation placeholder, so they are loaded later instead of dropped;
                // nothing in this method reads that null compilation.
                UnkownCompilations.Add((null!, project));
            }
        }

        // <summary>
        //     List of groups of projects organized by target framework along with the projects they represent.
        // </summary>
        var frameworkGroups = // Begin the processing of the sln dependency resolution
            SortKnownFrameworkGroupsByProjectCount(
                GroupProjectsByFrameworkCompatibility(compilationsByTargetFramework, ProjectComparer));



        #region Compilation processing and parse options separation

        List<ProjectFrameworkGroup> processedGroups =
            [];

        foreach (var EnumeratedGroup in frameworkGroups)
        {
            LogManager.Instance.Log(new Message(Severity.Info, "Processing_group", [EnumeratedGroup.TargetFramework]));
            // Get only projects not processed in previous (higher) groups.
            // Parallel processing is not currently used due to shared mutable state:
            // syntaxTreesByKey, referencesByKey and optionsByKey are not thread-safe.
            IReadOnlyList<Project> filteredProjects =
                FilterRemainingProjects(EnumeratedGroup, processedGroups, ProjectComparer);

            foreach (Project csharpProject in filteredProjects)
            {
                LogManager.Instance.Log(new Message(Severity.Debug, "Analyzing_project_for_framework", [csharpProject.Name, EnumeratedGroup.TargetFramework]));

                // Apply target-framework-specific compilation settings
                // (output kind, parse options)


                // -- Project compilation options and parse options separations ---
                (CompilationOptions? compilationOptions, ParseOptions? parseOptions) options = optionsMerger(csharpProject, EnumeratedGroup.TargetFramework);
                CompilationOptions? options_merger_tuple_compilationOptions = options.compilationOptions;
                ParseOptions? options_merger_tuple_parseOptions = options.parseOptions;
                Project modifiedProject =
                    csharpProject
                        .WithCompilationOptions(options_merger_tuple_compilationOptions)
                        .WithParseOptions(options_merger_tuple_parseOptions);
                // ----- End of compilation options and parse options separation -----


                if (!modifiedProject.Documents.Any())
                {
                    LogManager.Instance.Log(new Message(Severity.Info, "Project_has_no_documents", [csharpProject.Name])); continue;
                }

                List<Compilation> modifiedCompilations = [];
                string targetFrameworkDiscovered = "unknown";

                try
                {
                    // Create final compilation for the selected framework.
                    ProjectLoader projectLoader = new (modifiedProject);

                    modifiedCompilations = projectLoader.CreateCompilations();
                    targetFrameworkDiscovered = projectLoader.TargetFrameworkDiscovered;
                }
                catch (InvalidOperationException e)
                {
                    LogManager.Instance.Log(new Message(Severity.Error, 
                        "InvalidOperationException_in_ProjectLoader", [csharpProject.Name, e.Message]), e);
                    continue;
                }
                catch (Exception e)
                {
                    LogManager.Instance.Log(new Message(Severity.Error, 
                        "Exception_in_ProjectLoader", [csharpProject.Name, e.Message]), e);
                    continue;
                }


                // A project that produced no compilations adds no key, so it has no entry in any
                // of the three dictionaries.
                if (modifiedCompilations.Count == 0)
                    continue;

                // -- Compilation Merging by Framework --
                // Generate a compilation key based on compilation options and parse options to identify unique compilations that can be merged
                string optionsKey = GetOptionsKey(options_merger_tuple_compilationOptions,
                                                 options_merger_tuple_parseOptions);

                string referencesKey = GetReferencesKey(
                    modifiedCompilations.SelectMany(c => c.References));
                
                // Projects are merged only when framework, options and references all match. Two
                // projects on the same framework with different reference sets produce separate
                // keys and therefore separate compilations.
                var key = (targetFrameworkDiscovered, optionsKey, referencesKey);

                // Initialize storage for the current unique project profile
                EnsureProjectEntry(key, options_merger_tuple_compilationOptions!);
                var syntaxTrees = EnsureSyntaxTreesEntry(key);

                foreach (Compilation compilationToMerge in modifiedCompilations)
                {
                    syntaxTrees.AddRange(compilationToMerge.SyntaxTrees);
                }

                var references = EnsureReferencesEntry(key);

                foreach (Compilation compilationToMerge in modifiedCompilations)
                {
                    // A HashSet removes duplicate references when several projects or compilations
                    // share a key, but only for references that compare as equal.
                    references.UnionWith(compilationToMerge.References);
                }
                LogManager.Instance.Log(new Message(Severity.Info, "Loaded_project", [csharpProject.Name]));
            }

            // The group is marked processed even when some of its projects were skipped or threw,
            // so those projects are not retried under a later, smaller group.
            processedGroups.Add(EnumeratedGroup);
        }
        #endregion


        #region Compilation building by merging all compilations with same options and references
        var assemblyProjects = new List<Compilation>();

        // One compilation per unique (options + syntax profile)
        // Syntax trees are dynamically grouped by their ParseOptions
        // to ensure compatibility with each SyntaxTree's internal options
        foreach (var entry in syntaxTreesByKey.Keys)
        {
            try
            {
                // Retrieve cached data for this compilation group
                var syntaxTrees = syntaxTreesByKey[entry];
                var references = referencesByKey[entry];
                var options = (TCompilationOptions)optionsByKey[entry];

                // Group syntax trees based on their own ParseOptions
                // This prevents mismatches between compilation options and tree options
                var parseGroups = syntaxTrees.GroupBy(t => t.Options);

                foreach (var group in parseGroups)
                {
                    var parseOptions = group.Key;

                    // Get all syntax trees that share the same ParseOptions
                    var trees = group.ToList();

                    // Diagnostic message if multiple ParseOptions exist inside the same compilation group
                    if (parseGroups.Count() > 1)
                    {
                        LogManager.Instance.Log(new Message(Severity.Warning, 
                            "Inconsistent_parseOptions_detected", [parseOptions.ToString()]));
                    }

                    // Final compilation using fully merged references

                    string name = $"{typeof(TCompilation).Name}Compilation_{entry.Item1}_{entry.Item2.GetHashCode()}_{parseOptions.GetHashCode()}";
                    var assemblyProject = createCompilation
                            .Invoke(
                            name,
                            trees,
                            references,
                            options);
                    assemblyProjects.Add(assemblyProject);
                }

            }
            catch(Exception ex)
            {
                LogManager.Instance.Log(new Message(Severity.Error,
                            "Exception_in_createCompilation", [entry.Item1]), ex);

                foreach (var stree in syntaxTreesByKey[entry])
                {
                    LogManager.Instance.Log(new Message(Severity.Debug, "Syntax_tree_parse_options", [stree.Options.ToString()]));
                }
            }
        }


        // <returns> List of compilations aggregated from solution projects </returns>
        #endregion

        return assemblyProjects;

        #region Functions

        // Ensure the current compilation profile exists and store compilation options
        void EnsureProjectEntry(
            (string targetFramework, string optionsKey, string referencesKey) key,
            CompilationOptions options)
        {
            // Insertion is first-wins. Later calls with the same key leave the stored options
            // unchanged.
            if (!optionsByKey.ContainsKey(key))
            {
                optionsByKey[key] = options;
            }
        }

        // Returns (or creates) the syntax-tree container for the given profile key
        List<SyntaxTree> EnsureSyntaxTreesEntry(
            (string targetFramework, string optionsKey, string referencesKey) key)
        {
            if (!syntaxTreesByKey.TryGetValue(key, out var syntaxTrees))
            {
                syntaxTrees = new List<SyntaxTree>();
                syntaxTreesByKey[key] = syntaxTrees;
            }

            return syntaxTrees;
        }

        // Returns (or creates) the reference container for the given profile key
        HashSet<MetadataReference> EnsureReferencesEntry(
            (string targetFramework, string optionsKey, string referencesKey) key)
        {
            if (!referencesByKey.TryGetValue(key, out var references))
            {
                references = new HashSet<MetadataReference>();
                referencesByKey[key] = references;
            }

            return references;
        }

        #endregion
    }
}
