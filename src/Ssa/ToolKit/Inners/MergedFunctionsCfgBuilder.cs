using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Immutable;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.FlowAnalysis;
using Microsoft.CodeAnalysis.Operations;

using PeltaRo.Ssa.ToolKit.LocalFunctions;
using PeltaRo.Logging;
using PeltaRo.Utils;

namespace PeltaRo.Ssa.ToolKit.Inners;

/// <summary>
/// Collects local functions declared in a CFG graph.
/// Creates a mapping from IMethodSymbol to ControlFlowGraph for each local function.
/// </summary>
/// <remarks>
/// This tool creates CFG for both local and anonymous functions, because fully analyzing
/// a top-level function would not be possible without analyzing sub-functions as well.
/// </remarks>
internal sealed class MergedFunctionsCfgBuilder
{
    /// <summary>
    /// Holds the semantic model that the default symbol and operation factories use, so it must be
    /// assigned before those lambdas ever run.
    /// </summary>
    private readonly SemanticModel _semanticModel;
    private readonly ControlFlowGraph _cfgTopLevelMethod;
    private readonly IMethodSymbol _topLevelMethod;
    private readonly SyntaxNode _topLevelSyntax;
    private readonly Func<ControlFlowGraph, IMethodSymbol, ControlFlowGraph> _localFunctionCfgFactory;
    private readonly Func<ControlFlowGraph, IFlowAnonymousFunctionOperation, ControlFlowGraph> _anonymousFunctionCfgFactory;
    private readonly Func<LocalFunctionStatementSyntax, IMethodSymbol?> _localFunctionSymbolFactory;
    private readonly Func<LocalFunctionStatementSyntax, IOperation?> _localFunctionOperationFactory;

    public MergedFunctionsCfgBuilder(
        ControlFlowGraph cfgTopLevelMethod,
        IMethodSymbol topLevelMethod,
        SyntaxNode topLevelSyntax,
        SemanticModel semanticModel,
        Func<ControlFlowGraph, IMethodSymbol, ControlFlowGraph>? localFunctionCfgFactory = null,
        Func<ControlFlowGraph, IFlowAnonymousFunctionOperation, ControlFlowGraph>? anonymousFunctionCfgFactory = null,
        Func<LocalFunctionStatementSyntax, IMethodSymbol?>? localFunctionSymbolFactory = null,
        Func<LocalFunctionStatementSyntax, IOperation?>? localFunctionOperationFactory = null)
    {
        _semanticModel = semanticModel ?? throw new ArgumentNullException(nameof(semanticModel));
        _cfgTopLevelMethod = cfgTopLevelMethod ?? throw new ArgumentNullException(nameof(cfgTopLevelMethod));
        _topLevelMethod = topLevelMethod ?? throw new ArgumentNullException(nameof(topLevelMethod));
        _topLevelSyntax = topLevelSyntax ?? throw new ArgumentNullException(nameof(topLevelSyntax));
        // Each factory may be replaced by the caller; when one is null, the matching Roslyn call
        // on the parent graph or semantic model is used instead.
        _localFunctionCfgFactory = localFunctionCfgFactory
            ?? ((parentCfg, localFunction) => parentCfg.GetLocalFunctionControlFlowGraph(localFunction));
        _anonymousFunctionCfgFactory = anonymousFunctionCfgFactory
            ?? ((parentCfg, anonymousFunction) => parentCfg.GetAnonymousFunctionControlFlowGraph(anonymousFunction));
        // The cast with "as" yields null for any declared symbol that is not a method, and the
        // caller then skips that local function.
        _localFunctionSymbolFactory = localFunctionSymbolFactory
            ?? (localFunction => _semanticModel.GetDeclaredSymbol(localFunction) as IMethodSymbol);
        _localFunctionOperationFactory = localFunctionOperationFactory
            ?? (localFunction => _semanticModel.GetOperation(localFunction));
    }

    /// <summary>
    /// Builds the CFG for both local functions and anonymous functions iteratively
    /// </summary>
    public (Dictionary<IMethodSymbol, ControlFlowGraph> LocalFunctionsResults, 
            Dictionary<IFlowAnonymousFunctionOperation, ControlFlowGraph> anonymousResults, 
            TreeNode root) 
        BuildSubCompositeFlowGraph()
    {
        var topLevelMethodSymbol = this._topLevelMethod;
        var topLevelGraph = this._cfgTopLevelMethod;
        var localFunctionsResults = new Dictionary<IMethodSymbol, ControlFlowGraph>();
        var anonymousResults = new Dictionary<IFlowAnonymousFunctionOperation, ControlFlowGraph>();
        // The root node stands for the top-level method, and every nested function is attached
        // beneath it by processSubFunctions.
        var root = new TreeNode(topLevelMethodSymbol, topLevelGraph);

        // Recursively process and build all nested local functions 
        processSubFunctions(root, this._cfgTopLevelMethod, this._topLevelSyntax, localFunctionsResults, anonymousResults);

        return (localFunctionsResults, anonymousResults, root);
    }

    /// <summary>
    /// Determines if the function is top-level i.e. not embedded within another local function or anonymous function.
    /// </summary>
    private bool IsTopLevelFunction<T>(T func, SyntaxNode containerNode) where T : SyntaxNode
    {
        // Get ancestors that are function declarations
        var ancestors = func.Ancestors().OfType<LocalFunctionStatementSyntax>();
        var anonymousAncestors = func.Ancestors().OfType<AnonymousFunctionExpressionSyntax>().ToList();

        // An ancestor that does not contain the container lies between the container and the
        // function, so the function belongs to that inner function and is left for its own pass.
        var funcEmbedded = ancestors.ToList().Any(ancestor => !ancestor.Contains(containerNode));
        var anonFuncEmbedded = anonymousAncestors.ToList().Any(ancestor => !ancestor.Contains(containerNode));

        // A top-level function is not embedded within another local function or anonymous function
        return !funcEmbedded && !anonFuncEmbedded;
    }

    /// <summary>
    /// Finds all flow anonymous functions in the operations and branch values of a graph's blocks.
    /// </summary>
    internal static List<IFlowAnonymousFunctionOperation> GetAllFlowAnonymousFunctions(ControlFlowGraph graph)
    {
        // Lambdas are searched for both in the block operations and in the branch values, since a
        // lambda can appear in a condition or a returned value rather than in a statement.
        var result = new List<IFlowAnonymousFunctionOperation>();
        foreach (var block in graph.Blocks)
        {
            foreach (var operation in block.Operations)
            {
                result.AddRange(FindAllAnonymousLambdas(operation));
            }

            if (block.BranchValue != null)
            {
                result.AddRange(FindAllAnonymousLambdas(block.BranchValue));
            }
        }

        return result;
    }

    // Process sub-functions iteratively 
    private void processSubFunctions(TreeNode parentNode,
        ControlFlowGraph topLevel,
        SyntaxNode containerNode,
        Dictionary<IMethodSymbol, ControlFlowGraph> localFunctionsResults,
        Dictionary<IFlowAnonymousFunctionOperation, ControlFlowGraph> anonymousResults)
    {
        // Find all local function declarations
        foreach (var localFunc in containerNode.DescendantNodes()
                                       .OfType<LocalFunctionStatementSyntax>()
                                       .Where(localFunc => IsTopLevelFunction(localFunc, containerNode)))
        {
            // Skip functions with empty implementations
            if (localFunc.Body == null && localFunc.ExpressionBody == null)
            {
                // A local function with neither a block body nor an expression body has no graph
                // to build.
                continue;
            }

            //test for InvalidCastException inside block, handle case gracefully
            IMethodSymbol? methodSymbol;
            ILocalFunctionOperation? op;
            try
            {
                methodSymbol = this._localFunctionSymbolFactory(localFunc);
                // A symbol that is already recorded is skipped, so a local function reached along
                // two paths is processed only once and Dictionary.Add never throws on a duplicate.
                if (methodSymbol == null || localFunctionsResults.ContainsKey(methodSymbol))
                {
                    continue;
                }

                // Any operation that is not an ILocalFunctionOperation becomes null here, and the
                // function is then skipped without logging.
                op = this._localFunctionOperationFactory(localFunc) as ILocalFunctionOperation;
            }
            catch (InvalidCastException ice)
            {
                // Log RC2 error: local function (to be processed)
                LogManager.Instance.Log(new Message(
                    Severity.Error,
                    "Roslyn_Semantic_Binding_Failed",
                    localFunc.Identifier.ValueText, "local-function discovery", ice.Message, 
                    SyntaxUtil.SyntaxCutter(localFunc, 30)), 
                    ice);
                // Continue to other local functions, ignoring problematic ones
                continue;
            }

            // Past this check methodSymbol is non-null, because the null case continued inside the
            // try block.
            if (op != null)
            {
                //test for InvalidCastException inside block, handle case gracefully
                ControlFlowGraph? localGraph = GetLocalFunctionControlFlowGraph(topLevel, methodSymbol, localFunc);
                // A null graph means that building it failed and was already logged, so this
                // function and everything nested in it are skipped.
                if (localGraph is null)
                {
                    continue;
                }

                localFunctionsResults.Add(methodSymbol, localGraph);

                // Add child to parent's children
                var childNode = new TreeNode(methodSymbol, localGraph);
                parentNode.Children.Add(childNode);

                // Recursively process any nested local functions
                processSubFunctions(childNode, localGraph, localFunc, localFunctionsResults, anonymousResults);
            }
        }

        // Process local functions declared as Func<T> type using flow analysis
        var anonFunctionQueue = new Queue<(IFlowAnonymousFunctionOperation symbol, ControlFlowGraph? graph, SyntaxNode syntax, TreeNode parentNode)>();

        // Call the static method to find all flow anonymous functions using flow analysis
        var anonymousLambdas = GetAllFlowAnonymousFunctions(topLevel);
        
        // Only lambdas found directly in this graph are queued here; lambdas nested inside them
        // are found as each queued graph is processed.
        foreach (var lambda in anonymousLambdas)
        {
            var lambdaGraph = GetAnonymousFunctionControlFlowGraph(topLevel, lambda);

            // Lambdas that are already recorded or whose graph could not be built are never
            // queued, so the null-graph branch below does not occur with the current callers.
            if (lambdaGraph != null && !anonymousResults.ContainsKey(lambda))
            {
                anonFunctionQueue.Enqueue((lambda, lambdaGraph, lambda.Syntax, parentNode));
            }
        }
        // Process the queue
        while (anonFunctionQueue.Count > 0)
        {
            var (symbol, graph, syntax, currentParentNode) = anonFunctionQueue.Dequeue();

            LogManager.Instance.Log(new Message(
                Severity.Debug,
                "Processing_Anonymous_Function",
                "Syntax=" + syntax.ToString().Substring(0, Math.Min(50, syntax.ToString().Length))));

            // If we couldn't get a graph, skip this one
            if (graph == null)
            {
                LogManager.Instance.Log(new Message(
                    Severity.Advisory,
                    "Lambda_CFG_Not_Available",
                    "Target_Symbol=" + (symbol.Symbol?.ToDisplayString() ?? "unknown")));
                continue;
            }
            // debug print lambda successfully added to anonymousResults
            if (!anonymousResults.ContainsKey(symbol))
            {
                LogManager.Instance.Log(new Message(
                    Severity.Debug,
                    "Lambda_Successfully_Added_To_Anonymous_Functions",
                    "Symbol=" + (symbol.Symbol?.ToDisplayString() ?? "unknown")));

                anonymousResults.Add(symbol, graph);

                // Add child to parent's children
                var childNode = new TreeNode(symbol, graph);
                currentParentNode.Children.Add(childNode);

                // Recursively check for anonymous functions in this graph
                var subAnonymousLambdas = GetAllFlowAnonymousFunctions(graph);
                foreach (var subLambda in subAnonymousLambdas)
                {
                    // A sub-lambda's graph is requested from the lambda's own graph, not from the
                    // top-level graph.
                    var subGraph = GetAnonymousFunctionControlFlowGraph(graph, subLambda);
                    if (subGraph != null && !anonymousResults.ContainsKey(subLambda))
                    {
                        anonFunctionQueue.Enqueue((subLambda, subGraph, subLambda.Syntax, childNode));
                    }
                }

                // Recursively process sub-functions within this anonymous function
                processSubFunctions(childNode, graph, syntax, localFunctionsResults, anonymousResults);
            }
        }
    }

    private ControlFlowGraph? GetLocalFunctionControlFlowGraph(
        ControlFlowGraph parentCfg,
        IMethodSymbol localFunction,
        SyntaxNode syntax)
    {
        try
        {
            // Only InvalidCastException is caught here; any other exception from the factory
            // reaches the caller.
            return this._localFunctionCfgFactory(parentCfg, localFunction);
        }
        catch (InvalidCastException ice)
        {
            LogSkippedNestedControlFlowGraph(localFunction.ToDisplayString(), syntax, ice);
            return null;
        }
    }

    private ControlFlowGraph? GetAnonymousFunctionControlFlowGraph(
        ControlFlowGraph parentCfg,
        IFlowAnonymousFunctionOperation anonymousFunction)
    {
        try
        {
            return this._anonymousFunctionCfgFactory(parentCfg, anonymousFunction);
        }
        catch (InvalidCastException ice)
        {
            // A lambda usually has no symbol, so a placeholder name is logged in its place.
            LogSkippedNestedControlFlowGraph(
                anonymousFunction.Symbol?.ToDisplayString() ?? "<anonymous function>",
                anonymousFunction.Syntax,
                ice);
            return null;
        }
    }

    private static void LogSkippedNestedControlFlowGraph(
        string routineName,
        SyntaxNode syntax,
        InvalidCastException exception)
    {
        // Each failure is logged at Advisory severity together with the routine name, the
        // exception message and the first 30 characters of its syntax.
        LogManager.Instance.Log(new Message(
            Severity.Advisory,
            "Roslyn_CFG_Failed_to_create_control_flow_graph",
            routineName,
            exception.Message,
            SyntaxUtil.SyntaxCutter(syntax, 30)), 
            exception);
    }

    /// <summary>
    /// Recursively finds all IFlowAnonymousFunctionOperation instances in an operation tree.
    /// </summary>
    /// <param name="operation">The operation to search</param>
    /// <returns>Enumerable of Lambda operations found</returns>
    static IEnumerable<IFlowAnonymousFunctionOperation> FindAllAnonymousLambdas(IOperation operation)
    {
        // Need to explicitly look for lambdas because otherwise, they can get missed.
        if (operation is IFlowAnonymousFunctionOperation anon)
        {
            yield return anon;
        }

        foreach (var child in operation.ChildOperations)
        {
            foreach (var lambda in FindAllAnonymousLambdas(child))
            {
                yield return lambda;
            }
        }
    }

    /// <summary>
    /// This repeats the default symbol factory; a caller-supplied factory is not used here.
    /// </summary>
    private IMethodSymbol? GetDeclaredLocalFunctionSymbol(LocalFunctionStatementSyntax localFunction)
    {
        return this._semanticModel.GetDeclaredSymbol(localFunction) as IMethodSymbol;
    }
    
    private IOperation? GetLocalFunctionOperation(LocalFunctionStatementSyntax localFunction)
    {
        return this._semanticModel.GetOperation(localFunction);
    }
}
