/*
 * Declares a provider of control flow graphs, keyed by local function symbol and by anonymous
 * function operation, plus a TreeNode of dependencies.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.FlowAnalysis;
using PeltaRo.Ssa.Assignements;

namespace PeltaRo.Ssa.ToolKit.Inners;

internal interface IControlFlowGraphProvider
{
    Dictionary<IMethodSymbol, ControlFlowGraph> getLocalFunctionGraphs();
    Dictionary<IFlowAnonymousFunctionOperation, ControlFlowGraph> getAnonymousGraphs();
    TreeNode getDependencies();
}
