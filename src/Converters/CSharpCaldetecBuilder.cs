/*
 * Walks every syntax tree of a Roslyn compilation and turns each eligible source file into File
 * and CSC records, plus routines and fields registered with CaldetecBuilder. InternalVisit drives
 * the run. Shared registries are reset before any tree. Each tree is then walked twice: a
 * field-capturing pass, then a pass for everything but fields. The registries are finalized only
 * after all trees, so call data can refer to routines from any file. Method-like declarations go
 * through CreateRoutine, which builds a Roslyn control flow graph and lets CfgVisitor produce
 * operations; properties and indexers are handed to CSharpPropertyAccessorHandler, which receives
 * this builder.
 */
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
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using CaldetecBuilderContext = PeltaRo.Converters.Context.CaldetecBuilderContext;

namespace PeltaRo.Converters;

public class CSharpCaldetecBuilder : CSharpSyntaxWalker, ICaldetecBuilder
{
    /// <summary>
    /// Source of the syntax trees that are walked and of the type lookups done by GetNamedMethod.
    /// </summary>
    private Compilation _compilation;
    private readonly List<Model.File> _files;
    private readonly List<CSC> _cscs;
    /// <summary>
    /// Semantic model of the tree currently being walked; it is replaced for each visited tree and
    /// stays null until the first one, so GetSemanticModel returns null before VisitCodeUnit.
    /// </summary>
    private SemanticModel _model;
    private readonly BuilderProgress _progress;
    /// <summary>
    /// Decides, per declaration node, whether a visit method goes on past its entry bookkeeping;
    /// InternalVisit swaps it between the two passes over a tree.
    /// </summary>
    private CaldetecBuilderContext.ISyntaxContext VisitContext;
    /// <summary>
    /// Counts declaration nodes entered in the current tree; it is reset around each tree, and a
    /// count of zero means the file is not recorded.
    /// </summary>
    private CaldetecBuilderContext.CountVisitsListener VisitListener;
    /// <summary>
    /// Holds the file-name comparison used to detect files that were already visited.
    /// </summary>
    private CscHelper _fileAndCscMerge;

    /// <summary>
    /// SyntaxWalkerDepth.Node makes the walker descend into nodes but not into tokens or trivia.
    /// </summary>
    public CSharpCaldetecBuilder(Compilation compilation) : base(SyntaxWalkerDepth.Node)
    {
        _compilation = compilation;
        _files = new List<Model.File>();
        _cscs = new();
        // Progress is sized by the total number of syntax trees, including those that later turn
        // out to be skipped.
        _progress = new BuilderProgress(_compilation.SyntaxTrees.Count());
        VisitContext = new CaldetecBuilderContext.DoAllSyntaxContext();
        VisitListener = new CaldetecBuilderContext.CountVisitsListener();
        _fileAndCscMerge = new CscHelper(CscHelper.GetDefaultComparisonToUseForFileNames());
    }

    protected SemanticModel Model
    {
        get { return _model; }
    }

    public SemanticModel GetSemanticModel()
    {
        return _model;
    }

    public IProgress GetProgressTracker()
    {
        return this._progress;
    }

    public void VisitCodeUnit()
    {
        InternalVisit();
    }

    public IEnumerable<Model.File> GetFiles()
    {
        return this._files;
    }

    public IEnumerable<CSC> GetCsCs()
    {
        return this._cscs;
    }

    public LanguageType GetLanguageType()
    {
        return LanguageType.CSharp;
    }

    /// <summary>
    /// typeName is a metadata name such as "Namespace.Outer+Inner"; the first member with the given
    /// name whose parameter types pass HasParams is returned, otherwise null.
    /// </summary>
    public IMethodSymbol? GetNamedMethod(string typeName, string methodName, List<string>? paramTypes = null)
    {
        INamedTypeSymbol? type = _compilation.GetTypeByMetadataName(typeName);
        if (type is null)
        {
            return null;
        }

        foreach (ISymbol member in type.GetMembers(methodName))
        {
            if (member is IMethodSymbol ms && HasParams(ms, paramTypes))
            {
                return ms;
            }
        }

        return null;
    }

    private void InternalVisit()
    {
        PreAllVisits();

        // The dictionary uses the same case rule as the merge helper, so under OrdinalIgnoreCase
        // "A.cs" and "a.cs" count as the same file.
        Dictionary<string, Model.File> filesByName = _files.ToDictionary(
            f => f.FileName,
            f => f,
            _fileAndCscMerge.Comparison == StringComparison.OrdinalIgnoreCase
                ? StringComparer.OrdinalIgnoreCase
                : StringComparer.Ordinal);

        foreach (var tree in _compilation.SyntaxTrees)
        {
            // Only the bare file name is used for progress and for the skip filter, while the full
            // path is used for the records.
            var skipUnitName = Path.GetFileName(tree.FilePath);
            _progress.StartUnit(skipUnitName);
            // Filtered files are still reported as completed so progress reaches its total.
            if (SkippedFileFilter.ShouldSkipFile(skipUnitName))
            {
                _progress.CompleteUnit(skipUnitName);
                continue;
            }

            PreSingleVisit(tree);
            var fileName = tree.FilePath;
            // A tree is converted only if its path exists on disk with exactly this casing and its
            // name is not yet in filesByName; otherwise it is logged as a skipped duplicate.
            if (CscHelper.FileExistsWithExactCase(fileName) &&
                !_fileAndCscMerge.FileAlreadyVisited(filesByName, fileName))
            {
                (CSC csc, Model.File file) = GetCscAndFileData(fileName);
                // The semantic model must be set before Visit, because every visit method resolves
                // symbols through _model.
                _model = _compilation.GetSemanticModel(tree);
                LogManager.Instance.Log(new Message(Severity.Debug, "Build_File", new string[] { file.FileName }));
                CompilationUnitSyntax? root = tree.GetCompilationUnitRoot();

                // The first pass registers fields through VisitFieldDeclaration before the second
                // pass builds routines, so fields exist before any routine body is converted.
                VisitContext = new CaldetecBuilderContext.CaptureFieldContext();
                Visit(root);
                VisitContext = new CaldetecBuilderContext.DoAllButFieldsContext();
                Visit(root);
                // If no declaration was entered in either pass, the file gets no CSC or File
                // record.
                if (VisitListener.Count == 0)
                {
                    LogManager.Instance.Log(new Message(Severity.Debug, "Nothing_Visited_For", new string[] { tree.FilePath }));
                }
                else
                {
                    AddCscAndFileData(csc, file);
                    // Recording the name here makes a later tree with the same name be treated as
                    // already visited.
                    filesByName[file.FileName] = file;
                }

                PostSingleVisit();
            }
            else
            {
                this.logSkipped(fileName);
                continue;
            }

            _progress.CompleteUnit(skipUnitName);
        }

        PostAllVisits();
    }

    /// <summary>
    /// Clears registry state left over from any earlier run and registers the compilation for the
    /// visitors.
    /// </summary>
    private void PreAllVisits()
    {
        CompilationContextRegistry.Instance.Register(_compilation);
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

    /// <summary>
    /// Per-tree cleanup resets ordinal counters, anonymous functions and CSC-based tie data, while
    /// routine references and call data stay in place until PostAllVisits.
    /// </summary>
    private void PostSingleVisit()
    {
        CompilationContextRegistry.Instance.ClearSyntaxTree();

        VisitListener.Reset();
        OrdinalFactory.resetStatics();
        AnonymousFunctionRegistry.Instance.Clean();
        TieRegistry.Instance.CleanCSCBasedInformation();
    }

    private void PostAllVisits()
    {
        // Call operation data and routine references rely on all routines being constructed before finalization.
        TieRegistry.Instance.CompleteCallOperationData();
        RoutineReferenceRegistry.Instance.CompleteAll();
        // Once completion has consumed the accumulated data, the registries are emptied so that a
        // later run starts clean.
        TieRegistry.Instance.CleanAll();

        RoutineReferenceRegistry.Instance.Clean();
        AnonymousFunctionRegistry.Instance.Clean();
        CompilationContextRegistry.Instance.Clear();
        InnerToolFactory.Clean();
        InnersTools.Clean();
        CscHelper.Clean();
    }

    /// <summary>
    /// Both records are keyed by the same full path, and the line count is read from the file on
    /// disk.
    /// </summary>
    private (CSC csc, Model.File file) GetCscAndFileData(string fileName)
    {
        Model.File file = new()
        {
            FileName = fileName,
        };

        CSC csc = new()
        {
            FileName = fileName,
            TargetPath = fileName,
            LineCount = FileUtil.GetLineCount(fileName),
        };
        return (csc, file);
    }

    private void AddCscAndFileData(CSC csc, Model.File file)
    {
        this._files.Add(file);
        this._cscs.Add(csc);
    }

    private void logSkipped(string fileName)
    {
        LogManager.Instance.Log(new Message(Severity.Warning, "Skipped_duplicate_file", new[] { fileName }));
    }

    /// <summary>
    /// Children are visited in the order produced by RootCreationSorter rather than in source
    /// order. The frameworks handler then runs on the class symbol after all members have been
    /// visited.
    /// </summary>
    public override void VisitClassDeclaration(ClassDeclarationSyntax cds)
    {
        // The entry is counted before the context check, so a declaration counts as visited even
        // when the current pass skips its work.
        OnEnterMethod(cds);
        if (!VisitContext.HasToDoVisit(cds))
        {
            return;
        }

        var creationSorter = new RootCreationSorter();
        var sortedNodes = creationSorter.Sort(cds.ChildNodes());
        foreach (var child in sortedNodes)
        {
            Visit(child);
        }

        FrameworksHandler.Run(_model.GetDeclaredSymbol(cds), cds);
    }

    /// <summary>
    /// Takes any node, despite the parameter name; it only feeds the per-tree visit counter.
    /// </summary>
    private void OnEnterMethod(object cds)
    {
        VisitListener.Visited(cds);
    }

    /// <summary>
    /// Constructors, operators, destructors, conversion operators and methods all follow the same
    /// steps: count, log, check the pass context, then resolve the symbol and build a routine.
    /// </summary>
    public override void VisitConstructorDeclaration(ConstructorDeclarationSyntax cds)
    {
        OnEnterMethod(cds);
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_constructor", new string[] { cds.Identifier.Text }));
        
        if (!VisitContext.HasToDoVisit(cds))
        {
            return;
        }

        var symbol = this._model.GetDeclaredSymbol(cds);
        CreateRoutine(symbol, cds);
    }

    public override void VisitOperatorDeclaration(OperatorDeclarationSyntax ods)
    {
        OnEnterMethod(ods);
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_operator", new string[] { ods.OperatorToken.Text }));
        if (!VisitContext.HasToDoVisit(ods))
        {
            return;
        }

        var symbol = this._model.GetDeclaredSymbol(ods);
        CreateRoutine(symbol, ods);
    }

    public override void VisitDestructorDeclaration(DestructorDeclarationSyntax dds)
    {
        OnEnterMethod(dds);
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_destructor", new string[] { dds.Identifier.Text }));
        if (!VisitContext.HasToDoVisit(dds))
        {
            return;
        }

        var symbol = this._model.GetDeclaredSymbol(dds);
        CreateRoutine(symbol, dds);
    }

    public override void VisitConversionOperatorDeclaration(ConversionOperatorDeclarationSyntax cods)
    {
        OnEnterMethod(cods);
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_operator", new string[] { cods.ToString() }));
        if (!VisitContext.HasToDoVisit(cods))
        {
            return;
        }

        var symbol = this._model.GetDeclaredSymbol(cods);
        CreateRoutine(symbol, cods);
    }

    public override void VisitMethodDeclaration(MethodDeclarationSyntax mds)
    {
        OnEnterMethod(mds);
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_method", new string[] { mds.Identifier.Text }));
        if (!VisitContext.HasToDoVisit(mds))
        {
            return;
        }

        var symbol = this._model.GetDeclaredSymbol(mds);
        CreateRoutine(symbol, mds);
    }

    public override void VisitFieldDeclaration(FieldDeclarationSyntax fds)
    {
        OnEnterMethod(fds);
        if (!VisitContext.HasToDoVisit(fds))
        {
            return;
        }

        // A declaration like "int a, b;" has two declarators, and each one gets its own field.
        foreach (var variable in fds.Declaration.Variables)
        {
            var symbol = _model.GetDeclaredSymbol(variable);
            var fieldName = NamingUtil.Fields.GetQualifiedSymbolName(symbol);
            CaldetecBuilder.GetOrCreateField(symbol, fieldName);
        }
    }

    public override void VisitPropertyDeclaration(PropertyDeclarationSyntax pds)
    {
        OnEnterMethod(pds);
        if (!VisitContext.HasToDoVisit(pds))
        {
            return;
        }

        CSharpPropertyAccessorHandler handler = new(this._model, this);
        handler.HandlePropertyDeclaration(pds);
    }

    public override void VisitIndexerDeclaration(IndexerDeclarationSyntax pds)
    {
        OnEnterMethod(pds);
        if (!VisitContext.HasToDoVisit(pds))
        {
            return;
        }

        CSharpPropertyAccessorHandler handler = new(this._model, this);
        handler.HandlePropertyDeclaration(pds);
    }

    /// <summary>
    /// A null symbol is logged and ignored. For partial methods, only the implementing part is
    /// treated as having a body, so the declaring part does not receive operations.
    /// </summary>
    private void CreateRoutine(IMethodSymbol? symbol, BaseMethodDeclarationSyntax syntax)
    {
        if (symbol == null)
        {
            LogManager.Instance.Log(new Message(Severity.Debug, "Skipped_routine_since_no_symbol",
                new string[] { SyntaxUtil.SyntaxCutter(syntax) }));
            return;
        }

        var supposedToHaveBody = TypeUtil.Routine.IsSupposedToHaveABody(symbol);
        if (TypeUtil.Routine.IsPartialMethod(symbol))
        {
            supposedToHaveBody = TypeUtil.Routine.IsPartialImplementation(symbol);
        }

        Routine routine = PeltaRo.Factories.RoutineFactory.CreateRoutine(symbol, supposedToHaveBody);
        // A routine that is already defined is left untouched, so revisiting the same declaration
        // adds no operations twice.
        if (CaldetecBuilder.IsRoutineDefined(routine))
        {
            return;
        }

        // AddRoutine's return value replaces the local, and operations are attached to that
        // returned instance.
        routine = CaldetecBuilder.AddRoutine(routine, supposedToHaveBody);
        var operations = CreateOperations(symbol, syntax);

        // Parameter field stores are added before the body operations, so they come first in the
        // routine.
        RoutineFactory.AddOperations(OperationFactory.CreateParameterFieldStoresIfNecessary(symbol), routine);
        RoutineFactory.AddOperations(operations, routine);
        CaldetecBuilder.NormalizeDefinedRoutineFormalArgumentReferences(routine);
    }

    public List<Operation> CreateOperations(IMethodSymbol? symbol, BaseMethodDeclarationSyntax method)
    {
        return CreateOperationsInternal(symbol, method);
    }

    public List<Operation> CreateOperations(IMethodSymbol? symbol, ArrowExpressionClauseSyntax method)
    {
        return CreateOperationsInternal(symbol, method);
    }

    public List<Operation> CreateOperations(IMethodSymbol? symbol, AccessorDeclarationSyntax accessor)
    {
        return CreateOperationsInternal(symbol, accessor);
    }

    /// <summary>
    /// Builds the Roslyn control flow graph, applies the size threshold, promotes captured symbols,
    /// sets up subroutines, and then converts the graph into operations with CfgVisitor. Each
    /// failure or skip yields an empty list instead of an exception.
    /// </summary>
    protected virtual List<Operation> CreateOperationsInternal(IMethodSymbol? symbol, SyntaxNode methodOrAccessor)
    {
        RoslynCfgDiagnosticLogger.WriteCfgCreationDiagnostics(_model, symbol, methodOrAccessor);
        
        Microsoft.CodeAnalysis.FlowAnalysis.ControlFlowGraph? cfg;
        // An InvalidCastException raised while the graph is built is logged with the symbol and a
        // cut of the syntax, and the routine ends up with no operations.
        try
        {
            cfg = CreateControlFlowGraph(methodOrAccessor);
        }
        catch (InvalidCastException ice)
        {
            LogManager.Instance.Log(new Message(Severity.Warning, "Roslyn_CFG_Failed_to_create_control_flow_graph",
                new[] { symbol!.ToDisplayString(), ice.Message, SyntaxUtil.SyntaxCutter(methodOrAccessor) }), ice);
            return new List<Operation>();
        }

        if (cfg == null)
        {
            return new List<Operation>();
        }

        // Graphs that the threshold rejects are skipped with a warning.
        if (!ThresholdUtil.Analysis.ShouldAnalyze(cfg))
        {
            LogManager.Instance.Log(new Message(Severity.Warning, "Skipped_Method_Too_Large",
                new[] { symbol!.Name }));
            return new List<Operation>();
        }

        LogManager.Instance.Log(new Message(Severity.Debug, "Creation_for_method", new [] { symbol!.Name }));

        IFieldRetargetedHelper retargeted;
        try
        {
            retargeted = CreateFieldRetargetedHelper(methodOrAccessor);
        }
        catch (InvalidCastException ice)
        {
            LogManager.Instance.Log(new Message(Severity.Warning, "Roslyn_Semantic_Binding_Failed",
                new[] { symbol!.ToDisplayString(), "capture discovery", ice.Message, SyntaxUtil.SyntaxCutter(methodOrAccessor) }), ice);
            return new List<Operation>();
        }

        // Captured symbols are promoted before the subroutine setup and the graph visit, which
        // both receive or run after this helper.
        retargeted.PromoteCapturedSymbols();
        SubRoutinesSetupTool subRoutinesTool = new(cfg, symbol, methodOrAccessor, _model, retargeted);
        subRoutinesTool.SetupSubRoutines();

        CfgVisitor cfgVisitor = new(this._model, cfg) { Model = _model };
        cfgVisitor.Visit();

        return cfgVisitor.Operations;
    }

    /// <summary>
    /// Virtual, so a subclass can supply a different graph or helper without changing the pipeline.
    /// </summary>
    protected virtual Microsoft.CodeAnalysis.FlowAnalysis.ControlFlowGraph? CreateControlFlowGraph(SyntaxNode methodOrAccessor)
    {
        return Microsoft.CodeAnalysis.FlowAnalysis.ControlFlowGraph.Create(methodOrAccessor, _model);
    }

    protected virtual IFieldRetargetedHelper CreateFieldRetargetedHelper(SyntaxNode methodOrAccessor)
    {
        return InnerToolFactory.CreateFieldRetargetedHelper(methodOrAccessor, _model, InnerToolFactory.ClientKind.GENERIC_ANALYZE);
    }

    /// <summary>
    /// Compares by position: parameter i's simple type name (for example "Int32" for System.Int32)
    /// goes through TypeUtil.TranslateType and must equal paramTypes[i]; a count mismatch fails at
    /// once.
    /// </summary>
    private bool HasParams(IMethodSymbol method, List<string>? paramTypes)
    {
        if (paramTypes == null || method.Parameters.Length != paramTypes.Count)
        {
            return false;
        }

        for (int i = 0; i < method.Parameters.Length; i++)
        {
            if (TypeUtil.TranslateType(method.Parameters[i].Type.Name) != paramTypes[i])
            {
                return false;
            }
        }

        return true;
    }
}
