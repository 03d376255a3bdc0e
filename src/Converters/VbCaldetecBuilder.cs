/*
 * Walks every syntax tree of a VB.NET compilation and turns each into File and CSC records plus
 * routines whose operations come from Roslyn control flow graphs. InternalVisit drives the run: it
 * clears the global registries, filters each tree, stores that tree's semantic model in _model and
 * walks the root twice under different visit contexts. A tree's File and CSC are kept only if the
 * visit listener counted at least one entered node. Per-tree registry state is reset after each
 * walked tree, and data gathered across all trees is completed once at the end. The method,
 * constructor and operator visitors funnel into CreateRoutine, which builds operations through
 * CreateOperationsInternal.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.FlowAnalysis;
using Microsoft.CodeAnalysis.VisualBasic;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;
using PeltaRo.Converters.Context;
using PeltaRo.Converters.FilesAndCscs;
using PeltaRo.Converters.Handlers;
using PeltaRo.Factories;
using PeltaRo.Frameworks;
using PeltaRo.Logging;
using PeltaRo.Logging.Progress;
using PeltaRo.Model;
using PeltaRo.Ssa.Environment;
using PeltaRo.Ssa.Caldetec;
using PeltaRo.Utils;
using PeltaRo.Visitors;
using PeltaRo.Visitors.Inners;
using PeltaRo.Visitors.Registries;

using File = PeltaRo.Model.File;
using CaldetecBuilderContext = PeltaRo.Converters.Context.CaldetecBuilderContext;

using NAMING = PeltaRo.Utils.NamingUtil;

namespace PeltaRo.Converters;

public class VbCaldetecBuilder(Compilation compilation)
    : VisualBasicSyntaxWalker(SyntaxWalkerDepth.Node), ICaldetecBuilder
{
    /// <summary>
    /// Both lists grow only through AddCscAndFileData, once per kept tree, and GetFiles and GetCsCs
    /// hand back these same list objects.
    /// </summary>
    private readonly List<File> _files = new List<File>();
    private readonly List<CSC> _cscs = new List<CSC>();
    /// <summary>
    /// Reassigned for each tree before filtering and walking, so every visitor and CreateOperations
    /// reads the model of the tree currently being walked.
    /// </summary>
    private SemanticModel _model = null!;

    /// <summary>
    /// The progress total is the compilation's tree count, and InternalVisit calls StartUnit once
    /// per tree.
    /// </summary>
    private readonly BuilderProgress _progress = new BuilderProgress(compilation.SyntaxTrees.Count());
    /// <summary>
    /// Each visitor asks this context through HasToDoVisit whether to do its work; InternalVisit
    /// swaps it between the two passes over a tree.
    /// </summary>
    private CaldetecBuilderContext.ISyntaxContext VisitContext = new CaldetecBuilderContext.DoAllSyntaxContext();
    /// <summary>
    /// Counts nodes passed to OnEnterMethod; it is reset before and after each walked tree, and a
    /// count of zero means the tree's File and CSC are dropped.
    /// </summary>
    private CaldetecBuilderContext.CountVisitsListener VisitListener = new CaldetecBuilderContext.CountVisitsListener();
    /// <summary>
    /// Its Comparison also decides whether the file index in InternalVisit matches names
    /// case-insensitively.
    /// </summary>
    private CscHelper _fileAndCscMerge = new CscHelper(CscHelper.GetDefaultComparisonToUseForFileNames());
    protected SemanticModel Model => _model;

    public SemanticModel GetSemanticModel()
    {
        return _model;
    }

    public IProgress GetProgressTracker()
    {
        return _progress;
    }

    public void VisitCodeUnit()
    {
        InternalVisit();
    }

    public IEnumerable<File> GetFiles()
    {
        return _files;
    }

    public IEnumerable<CSC> GetCsCs()
    {
        return _cscs;
    }

    public LanguageType GetLanguageType()
    {
        return LanguageType.VbNet;
    }

    /// <summary>
    /// Looks the type up by metadata name and returns the first member named methodName that is a
    /// method whose parameters pass HasParams. It returns null when the type is missing or nothing
    /// matches. A null paramTypes also gives null, because HasParams rejects it.
    /// </summary>
    public IMethodSymbol? GetNamedMethod(string typeName, string methodName, List<string>? paramTypes)
    {
        var type = compilation.GetTypeByMetadataName(typeName);
        if (type == null)
            return null;

        var methods = type.GetMembers(methodName);
        foreach (var member in methods)
        {
            if (member is not IMethodSymbol candidate)
                continue;
            if (HasParams(candidate, paramTypes))
                return candidate;
        }

        return null;
    }

    private void InternalVisit()
    {
        PreAllVisits();

        var fileFiles = _files;
        // Index of already kept files by FileName, with a case-insensitive comparer only when the
        // helper's comparison is OrdinalIgnoreCase.
        var fileFilesIndex = fileFiles.ToDictionary(
            f => f.FileName,
            f => f,
            _fileAndCscMerge.Comparison == StringComparison.OrdinalIgnoreCase
                ? StringComparer.OrdinalIgnoreCase
                : StringComparer.Ordinal);

        foreach (var tree in compilation.SyntaxTrees)
        {
            var fileName = Path.GetFileName(tree.FilePath);
            var filePath = tree.FilePath;
            _progress.StartUnit(fileName);

            if (SkippedFileFilter.ShouldSkipFile(fileName))
            {
                _progress.CompleteUnit(fileName);
                continue;
            }

            // A tree is walked only when its path exists on disk with exactly that case and the
            // index has not seen it. Otherwise it is logged with the duplicate-file warning.
            if (CscHelper.FileExistsWithExactCase(filePath) && !_fileAndCscMerge.FileAlreadyVisited(fileFilesIndex, filePath))
            {
                var (csc, file) = GetCscAndFileData(filePath);
                // Set before the VB filter and the walk, since both read this model.
                _model = compilation.GetSemanticModel(tree);

                if (VBFileFilters.ShouldSkipSyntaxTreeForAnalysis(tree, _model))
                {
                    _progress.CompleteUnit(fileName);
                    logSkipped(filePath);
                    continue;
                }

                // Resets the listener and registers the tree, so the count and context refer to
                // this tree alone.
                PreSingleVisit(tree);
                LogManager.Instance.Log(new Message(Severity.Debug, "Build_File", file.FileName));

                var root = tree.GetCompilationUnitRoot();

                // OnEnterMethod runs in each visitor before the HasToDoVisit check, so the
                // listener counts entries from both passes. What each pass handles is left
                // entirely to the context objects.
                VisitContext = new CaldetecBuilderContext.CaptureFieldContext();
                Visit(root);

                VisitContext = new CaldetecBuilderContext.DoAllButFieldsContext();
                Visit(root);

                if (VisitListener.Count == 0)
                {
                    LogManager.Instance.Log(new Message(Severity.Info, "Nothing_Visited_For", tree.FilePath));
                }
                else
                {
                    AddCscAndFileData(csc, file);
                    // Updating the index makes a later tree whose name matches under the comparer
                    // count as already visited.
                    fileFilesIndex[file.FileName] = file;
                }

                // Runs only for trees that were walked; trees skipped by either filter never reach
                // it.
                PostSingleVisit();
            }
            else
            {
                logSkipped(filePath);
                continue;
            }

            _progress.CompleteUnit(fileName);
        }

        PostAllVisits();
    }

    private void PreAllVisits()
    {
        // we don't really need these to be here, since it will be cleaned or re registered at every pass
        CompilationContextRegistry.Instance.Register(compilation);
        // Clearing here means a repeated VisitCodeUnit starts from emptied registries and
        // factories, whatever an earlier run left behind.
        TieRegistry.Instance.CleanAll();
        RoutineReferenceRegistry.Instance.Clean();
        AnonymousFunctionRegistry.Instance.Clean();
        InnerToolFactory.Clean();
        InnersTools.Clean();
    }

    private void PreSingleVisit(SyntaxTree tree)
    {
        VisitListener.Reset();
        CompilationContextRegistry.Instance.RegisterSyntaxTree(tree);
    }

    private void PostSingleVisit()
    {
        CompilationContextRegistry.Instance.ClearSyntaxTree();
        VisitListener.Reset();
        // Only the CSC-based part of TieRegistry is cleaned per tree. Its CleanAll waits for
        // PostAllVisits, after CompleteCallOperationData has used the records gathered from every
        // tree.
        OrdinalFactory.resetStatics();
        AnonymousFunctionRegistry.Instance.Clean();
        TieRegistry.Instance.CleanCSCBasedInformation();
    }

    private void PostAllVisits()
    {
        // Compute TIE.Calling from CallOperation records gathered during the walk.
        TieRegistry.Instance.CompleteCallOperationData();

        // Routine references are completed once, after every tree is walked, and only then are the
        // registries and helpers cleared.
        RoutineReferenceRegistry.Instance.CompleteAll();
        TieRegistry.Instance.CleanAll();
        RoutineReferenceRegistry.Instance.Clean();
        AnonymousFunctionRegistry.Instance.Clean();
        CompilationContextRegistry.Instance.Clear();
        InnerToolFactory.Clean();
        InnersTools.Clean();
        CscHelper.Clean();
    }

    /// <summary>
    /// The parameter holds the full tree path, which becomes FileName and TargetPath. The line
    /// count is read from the file on disk.
    /// </summary>
    private (CSC csc, File file) GetCscAndFileData(string fileName)
    {
        var fileFile = new File { FileName = fileName };
        var csc = new CSC
        {
            FileName = fileName,
            TargetPath = fileName,
            LineCount = FileUtil.GetLineCount(fileName)
        };
        return (csc, fileFile);
    }

    private void AddCscAndFileData(CSC csc, File file)
    {
        _files.Add(file);
        _cscs.Add(csc);
    }

    /// <summary>
    /// The duplicate-file warning is logged both for the exact-case or already-visited case and for
    /// trees rejected by the VB analysis filter.
    /// </summary>
    private void logSkipped(string fileName)
    {
        LogManager.Instance.Log(new Message(Severity.Warning, "Skipped_duplicate_file", fileName));
    }


    // Visitors

    public override void VisitClassBlock(ClassBlockSyntax cbs)
    {
        // Entry is counted before the context check, so a class block counts even in a pass that
        // skips it.
        OnEnterMethod(cbs);

        if (!VisitContext.HasToDoVisit(cbs))
            return;

        // Children are visited in the order RootCreationSorter returns rather than source order,
        // and the base walker's own descent is not used here.
        var childNodes = new RootCreationSorter().Sort(cbs.ChildNodes());
        foreach (var syntaxNode in childNodes)
            Visit(syntaxNode);

        /*
        * Some scenarios, such as a call to an overriden method where the parameters were marked optional
        * will not register a callOperation in the tree! Consequently, the argument values will not be proper
        * and that tie counter will be missed. Note that Microsoft does not seem to care: https://github.com/dotnet/roslyn/issues/56297.
        * So to cover this, we will visit frameworks, i.e. have frameworks visit the class and unearth hidden calls.
        * Frameworks extensions will unearth them, and visit them like normal calling operations.
        */
        FrameworksHandler.Run(_model.GetDeclaredSymbol(cbs), cbs);
    }

    /// <summary>
    /// Takes any node, so classes, fields and property statements are counted alongside method-like
    /// blocks.
    /// </summary>
    private void OnEnterMethod(object cds)
    {
        VisitListener.Visited(cds);
    }

    public override void VisitConstructorBlock(ConstructorBlockSyntax cbs)
    {
        OnEnterMethod(cbs);
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_constructor", cbs.ToString()));

        if (!VisitContext.HasToDoVisit(cbs))
            return;

        // A null symbol is tolerated here; CreateRoutine logs it and returns.
        var symbol = _model.GetDeclaredSymbol(cbs);
        CreateRoutine(symbol, cbs);
    }

    public override void VisitOperatorBlock(OperatorBlockSyntax obs)
    {
        OnEnterMethod(obs);
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_operator", obs.ToString()));

        if (!VisitContext.HasToDoVisit(obs))
            return;

        var symbol = _model.GetDeclaredSymbol(obs);
        CreateRoutine(symbol, obs);
    }

    public override void VisitMethodBlock(MethodBlockSyntax mbs)
    {
        OnEnterMethod(mbs);
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_method", mbs.ToString()));

        if (!VisitContext.HasToDoVisit(mbs))
            return;

        var symbol = _model.GetDeclaredSymbol(mbs);
        CreateRoutine(symbol, mbs);
    }

    public override void VisitFieldDeclaration(FieldDeclarationSyntax fds)
    {
        OnEnterMethod(fds);

        if (!VisitContext.HasToDoVisit(fds))
            return;

        // One declarator can name several variables, as in Dim a, b As Integer, so symbols are
        // flattened across declarators and their names.
        var symbols = from declarator in fds.Declarators
            from name in declarator.Names
            select _model.GetDeclaredSymbol(name);

        foreach (var symbol in symbols)
        {
            if (symbol == null) continue;
            var fieldName = NAMING.Fields.GetQualifiedSymbolName(symbol);
            // The returned field is discarded; only the get-or-create registration matters.
            _ = CaldetecBuilder.GetOrCreateField(symbol, fieldName);
        }
    }

    public override void VisitPropertyStatement(PropertyStatementSyntax pss)
    {
        OnEnterMethod(pss);

        if (!VisitContext.HasToDoVisit(pss))
            return;

        // The handler receives this builder along with the current model.
        var handler = new VbPropertyAccessorHandler(_model, this);
        handler.HandlePropertyDeclaration(pss);
    }

    // This function is responsible for generating a routine (for use with the backend) from a routine
    // that is declared in VB.Net code
    private void CreateRoutine(IMethodSymbol? symbol, MethodBlockBaseSyntax syntax)
    {
        if (symbol == null)
        {
            LogManager.Instance.Log(
                new Message(
                    Severity.Debug,
                    "Skipped_routine_since_no_symbol",
                    SyntaxUtil.SyntaxCutter(syntax, 30)
                )
            );
            return;
        }

        // For partial methods the general rule is overridden: a body is expected only on the
        // implementation part.
        var shouldExpectNonNullBody = TypeUtil.Routine.IsSupposedToHaveABody(symbol);
        if (TypeUtil.Routine.IsPartialMethod(symbol!))
        {
            shouldExpectNonNullBody = TypeUtil.Routine.IsPartialImplementation(symbol!);
        }

        var routine = RoutineFactory.CreateRoutine(symbol!, shouldExpectNonNullBody);

        // This occurs when overload operations are defined; they were previously defined as stubs and now has
        // been defined with their implementation
        if (CaldetecBuilder.IsRoutineDefined(routine))
        {
            return;
        }

        // The routine returned by AddRoutine is the one used from here on, not necessarily the one
        // just created.
        routine = CaldetecBuilder.AddRoutine(routine, shouldExpectNonNullBody);

        // Create operation set for this routine
        // We must (1) determine HOW we must make these operations
        // (2) Create the operation (some operations call CreateRoutine recursively)
        var operations = CreateOperations(symbol!, syntax);
        // Parameter field stores are added before the body's operations, and formal argument
        // references are normalized only once both sets are in the routine.
        RoutineFactory.AddOperations(OperationFactory.CreateParameterFieldStoresIfNecessary(symbol!), routine);
        RoutineFactory.AddOperations(operations, routine);
        CaldetecBuilder.NormalizeDefinedRoutineFormalArgumentReferences(routine);
    }

    /* This function is responsible for setting up a statement level analyzer in such a
    * way that operations may be generated from each statement as it is fed
    * This is critical to the functioning of the plugins, which are calling this function
    * in such a way as to not compromise the plugins ability to set their evaluation
    * stack
    */
    public List<Operation> CreateOperations(IMethodSymbol symbol, MethodBlockBaseSyntax method)
    {
        return CreateOperationsInternal(symbol, method);
    }

    protected virtual List<Operation> CreateOperationsInternal(IMethodSymbol symbol, SyntaxNode methodOrAccessor)
    {
        // Diagnostics are written before the graph is built, so they appear even when creation
        // fails.
        RoslynCfgDiagnosticLogger.WriteCfgCreationDiagnostics(_model, symbol, methodOrAccessor);

        // Create the control flow graph for the method
        ControlFlowGraph? cfg;
        try
        {
            // Only an InvalidCastException is caught; it is logged and the method yields no
            // operations. Any other exception propagates to the caller.
            cfg = CreateControlFlowGraph(methodOrAccessor);
        }
        catch (InvalidCastException cce)
        {
            LogManager.Instance.Log(
                new Message(
                    Severity.Warning,
                    "Roslyn_CFG_Failed_to_create_control_flow_graph",
                    symbol.ToDisplayString(),
                    cce.Message,
                    SyntaxUtil.SyntaxCutter(methodOrAccessor, 30)
                ),
                cce
            );
            return [];
        }

        if (cfg is null)
        {
            return [];
        }

        // Avoid doing analysis on the biggest cfgs
        if (!ThresholdUtil.Analysis.ShouldAnalyze(cfg))
        {
            // The routine was already added by CreateRoutine, so an oversized method keeps its
            // parameter stores but gets no body operations.
            LogManager.Instance.Log(
                new Message(
                    Severity.Warning,
                    "Skipped_Method_Too_Large",
                    symbol.Name
                )
            );
            return [];
        }

        LogManager.Instance.Log(new Message(Severity.Debug, "Creation_for_method", symbol.Name));

        IFieldRetargetedHelper retargettedHelper;
        try
        {
            // Helper creation can fail the same way as graph creation and is handled the same way,
            // with an empty result.
            retargettedHelper = CreateFieldRetargetedHelper(methodOrAccessor);
        }
        catch (InvalidCastException cce)
        {
            LogManager.Instance.Log(
                new Message(
                    Severity.Warning,
                    "Roslyn_Semantic_Binding_Failed",
                    symbol.ToDisplayString(),
                    "capture discovery",
                    cce.Message,
                    SyntaxUtil.SyntaxCutter(methodOrAccessor, 30)
                ),
                cce
            );
            return [];
        }

        // Before any capture/environment discovery, turn defined-but-unassigned local
        // variables (VB.Net) into self-referential subroutine formals. This keeps raw
        // `x = x + args.A` init code from polluting the lambda body's capture set, so the
        // body routine looks like an ordinary subroutine candidate to omega.
        retargettedHelper.PromoteCapturedSymbols();

        // Subroutine setup runs on the same graph after symbol promotion and before CfgVisitor
        // walks the graph.
        var subRoutinesSetupTool = new SubRoutinesSetupTool(
            cfg,
            symbol,
            methodOrAccessor,
            _model,
            retargettedHelper
        );
        subRoutinesSetupTool.SetupSubRoutines();

        var cfgVisitor = new CfgVisitor(_model, cfg)
        {
            Model = _model
        };
        cfgVisitor.Visit();
        // The result is the visitor's collected Operations list.
        return cfgVisitor.Operations;
    }

    /// <summary>
    /// Protected virtual, so a derived builder can supply the graph; CreateOperationsInternal
    /// treats a null return as no operations.
    /// </summary>
    protected virtual ControlFlowGraph? CreateControlFlowGraph(SyntaxNode methodOrAccessor)
    {
        return ControlFlowGraph.Create(methodOrAccessor, _model);
    }

    /// <summary>
    /// Also overridable; the helper is created for the generic analysis client kind.
    /// </summary>
    protected virtual IFieldRetargetedHelper CreateFieldRetargetedHelper(SyntaxNode methodOrAccessor)
    {
        return InnerToolFactory.CreateFieldRetargetedHelper(
            methodOrAccessor,
            _model,
            InnerToolFactory.ClientKind.GENERIC_ANALYZE
        );
    }
    /// <summary>
    /// Compares parameters by position, using TypeUtil.TranslateType on each parameter type's
    /// simple Name. A null list or a count mismatch fails at once. A parameterless method matches
    /// an empty list, and a two-parameter method never matches a one-element list.
    /// </summary>
    private bool HasParams(IMethodSymbol method, List<string>? paramTypes)
    {
        if (paramTypes == null || method.Parameters.Length != paramTypes.Count)
            return false;

        for (var i = 0; i < method.Parameters.Length; i++)
        {
            if (TypeUtil.TranslateType(method.Parameters[i].Type.Name) != paramTypes[i])
                return false;
        }

        return true;
    }
}
