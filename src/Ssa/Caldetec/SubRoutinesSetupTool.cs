/*
 * Turns the local functions and lambdas inside a top-level method into separate routines. If the
 * method passes the size threshold, a composite CFG provider supplies one graph per local or
 * anonymous function, plus a dependency tree that is walked with ReverseTreeIterator. For each
 * tree node with a matching graph, the builder's current routine is temporarily replaced, the
 * subgraph is visited and its operations are added, and the previous routine is restored. Lambdas
 * are also registered in AnonymousFunctionRegistry under their signature, their holding local,
 * their delegate type and their creation operation, so that later invocations can be resolved.
 */
using PeltaRo.Converters;
using PeltaRo.Factories;
using PeltaRo.Factories.Lambdas;
using PeltaRo.Logging;
using PeltaRo.Model;
using PeltaRo.Ssa.Environment;
using PeltaRo.Ssa.ToolKit;
using PeltaRo.Ssa.ToolKit.Inners;
using PeltaRo.Utils;
using PeltaRo.Visitors;
using PeltaRo.Visitors.Registries;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.FlowAnalysis;
using Microsoft.CodeAnalysis.Operations;

using System;
using System.Collections.Generic;
using System.Linq;

namespace PeltaRo.Ssa.Caldetec;

internal class SubRoutinesSetupTool
{
    /// <summary>
    /// These four values are passed together to ToolingFactory to build the composite graph.
    /// </summary>
    private readonly ControlFlowGraph _cfgTopLevelMethod;
    private readonly IMethodSymbol _topLevelMethod;
    private readonly SyntaxNode _topLevelSyntax;
    private readonly SemanticModel _semanticModel;
    private readonly IFieldRetargetedHelper _fieldRetargetedHelper;

    public SubRoutinesSetupTool(ControlFlowGraph cfgTopLevelMethod, IMethodSymbol topLevelMethod, SyntaxNode topLevelSyntax, SemanticModel semanticModel, IFieldRetargetedHelper retargetHelper)
    {
        _cfgTopLevelMethod = cfgTopLevelMethod;
        _topLevelMethod = topLevelMethod;
        _topLevelSyntax = topLevelSyntax;
        _semanticModel = semanticModel;
        _fieldRetargetedHelper = retargetHelper;
    }

    public void SetupSubRoutines()
    {
        // A method whose graph fails the threshold gets a warning naming it, and none of its inner
        // functions become routines.
        if (!ThresholdUtil.Analysis.ShouldAnalyze(_cfgTopLevelMethod))
        {
            LogManager.Instance.Log(new Message(Severity.Warning, "Skipped_Method_Too_Large", _topLevelMethod.Name));
            return;
        }

        var compositeCfg = ToolingFactory.GetControlFlowGraphProvider(_cfgTopLevelMethod, _topLevelMethod, _topLevelSyntax, _semanticModel);
        Dictionary<IMethodSymbol, ControlFlowGraph> localCfgGraphs = compositeCfg.getLocalFunctionGraphs();
        Dictionary<IFlowAnonymousFunctionOperation, ControlFlowGraph> anonymousCfgGraphs = compositeCfg.getAnonymousGraphs();
        var depencyCfgGraph = compositeCfg.getDependencies();

        // With no local or anonymous functions there is nothing to set up, so the tree is not
        // walked.
        if (localCfgGraphs.Count > 0 || anonymousCfgGraphs.Count > 0)
        {
            ReverseTreeIterator it = new ReverseTreeIterator(compositeCfg.getDependencies());
            foreach (TreeNode node in it)
            {
                IMethodSymbol symbol = node.Symbol as IMethodSymbol;
                // A method symbol with no entry in localCfgGraphs is skipped. The else branch is
                // taken only when Symbol is not a method symbol.
                if (symbol != null)
                {
                    ControlFlowGraph graph = null;

                    if (localCfgGraphs.TryGetValue(symbol, out graph))
                    {
                        // The builder's current routine is shared state. It is saved here,
                        // replaced while the new routine's operations are produced, and restored
                        // at the end, so the caller finds it unchanged.
                        Routine previousRoutine = CaldetecBuilder.CurrentRoutine;
                        Routine routine = RoutineFactory.CreateRoutine(symbol);
                        CaldetecBuilder.ForceCurrentRoutine(routine);
                        // AddRoutine is called twice, here before the body is visited and again
                        // with true once operations are added. Each time, the returned instance
                        // replaces routine, so later steps work on whatever the builder keeps.
                        routine = CaldetecBuilder.AddRoutine(routine);

                        //Evaluate retargetec operations of parameters in the current frame
                        RoutineFactory.AddOperations(OperationFactory.CreateParameterFieldStoresIfNecessary(symbol), routine);

                        // The visitor walks the local function's own graph, not the top-level one,
                        // and collects the results in visitor.Operations.
                        CfgVisitor visitor = new CfgVisitor(_semanticModel, graph) { Model = _semanticModel };
                        visitor.Visit();

                        RoutineFactory.AddOperations(visitor.Operations, routine);

                        routine = CaldetecBuilder.AddRoutine(routine, true);
                        // Normalization runs after the second AddRoutine, so it sees the routine
                        // with its full operation list.
                        CaldetecBuilder.NormalizeDefinedRoutineFormalArgumentReferences(routine);
                        CaldetecBuilder.ForceCurrentRoutine(previousRoutine);
                    }
                }
                else
                {
                    // Lambdas and AnonymousMethods both 
                    // Check if it's an IFlowAnonymousFunctionOperation and find the corresponding graph
                    IFlowAnonymousFunctionOperation anonymousFunctionOperation = node.Symbol as IFlowAnonymousFunctionOperation;
                    // An anonymous node without a matching graph is skipped in the same way as an
                    // unmatched local function.
                    if (anonymousFunctionOperation != null && anonymousCfgGraphs.TryGetValue(anonymousFunctionOperation, out ControlFlowGraph anonymousGraph))
                    {
                        Routine previousRoutine = CaldetecBuilder.CurrentRoutine;
                        // The routine is created from the lambda's method symbol and follows the
                        // same sequence as above: save, force, add, visit, add again, normalize.
                        Routine routine = RoutineFactory.CreateRoutine(anonymousFunctionOperation.Symbol);
                        CaldetecBuilder.ForceCurrentRoutine(routine);
                        routine = CaldetecBuilder.AddRoutine(routine);

                        //Evaluate retargetec operations of parameters in the current frame
                        RoutineFactory.AddOperations(OperationFactory.CreateParameterFieldStoresIfNecessary(anonymousFunctionOperation.Symbol), routine);

                        CfgVisitor visitor = new CfgVisitor(_semanticModel, anonymousGraph) { Model = _semanticModel };
                        visitor.Visit();

                        RoutineFactory.AddOperations(visitor.Operations, routine);

                        routine = CaldetecBuilder.AddRoutine(routine, true);
                        CaldetecBuilder.NormalizeDefinedRoutineFormalArgumentReferences(routine);

                        IMethodSymbol methodSymbol = anonymousFunctionOperation.Symbol;
                        // The signature text of the registered routine is bound to the lambda
                        // symbol, so later lookups by symbol yield this routine's signature.
                        string v = routine.VdbSignatureText;
                        AnonymousFunctionRegistry.Instance.BindSymbolToSignature(methodSymbol, v);

                        // Bind the local variable symbol (or property/field) that holds this lambda,
                        // so invocations can be recognized as lambda calls rather than nested method calls
                        if (LambdaFactoryTool.TryResolveLocalSymbolForLambda(anonymousFunctionOperation, out ILocalSymbol localSymbol))
                        {
                            AnonymousFunctionRegistry.Instance.BindLocalSymbolToLambda(localSymbol, methodSymbol);
                        }

                        // The debug entry records the formatted symbol, its signature and its hash
                        // code.
                        LogManager.Instance.Log(new Message(Severity.Debug, "Lambda_Symbol_Registered", $"Symbol={FormatMethodSymbol(methodSymbol)}", $"Signature={v}", $"SymbolHashCode={methodSymbol.GetHashCode()}"));

                        // Bind the symbol to its delegate type when available so invocations of
                        // lambdas assigned to variables can be resolved reliably.
                        IDelegateCreationOperation delegateCreationOperation = anonymousFunctionOperation.Parent as IDelegateCreationOperation;
                        // When the parent is not a delegate creation, no delegate-type or
                        // creation-operation binding is made and an advisory is logged instead.
                        if (delegateCreationOperation != null)
                        {
                            var delegateType = delegateCreationOperation.Type;
                            // A delegate creation with a null type still has its creation
                            // operation bound; only the type binding is skipped.
                            if (delegateType != null)
                            {
                                AnonymousFunctionRegistry.Instance.BindSymbolToDelegateType(methodSymbol, delegateType);
                                LogManager.Instance.Log(new Message(Severity.Debug, "Lambda_DelegateType_Registered", $"DelegateType={delegateType.ToDisplayString()}", $"Signature={v}"));
                            }
                            AnonymousFunctionRegistry.Instance.BindSymbolToDelegateCreationOperation(methodSymbol, delegateCreationOperation);
                        }
                        else
                        {
                            LogManager.Instance.Log(new Message(Severity.Advisory, "Lambda_No_DelegateCreationOperation_Parent", v));
                        }

                        // The previous routine is restored only after every registry binding, so
                        // all of them run while the lambda's routine is current.
                        CaldetecBuilder.ForceCurrentRoutine(previousRoutine);
                    }
                }
            }

        }
    }

    /// <summary>
    /// Format a method symbol into a readable string (name + parameter types)
    /// </summary>
    private static string FormatMethodSymbol(IMethodSymbol symbol)
    {
        // A null symbol is formatted as the text null instead of being dereferenced.
        if (symbol == null)
            return "null";
        // For example, a lambda with one parameter int x that returns bool formats as its name
        // followed by (int x) : bool.
        string parameters = string.Join(", ", symbol.Parameters.Select(p => $"{p.Type.ToDisplayString()} {p.Name}"));
        return $"{symbol.Name}({parameters}) : {symbol.ReturnType.ToDisplayString()}";
    }
}
