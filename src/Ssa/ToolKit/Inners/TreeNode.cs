/*
 * One node of a method dependency tree: a symbol paired with its control flow graph and its child
 * nodes.
 */
using Microsoft.CodeAnalysis.FlowAnalysis;

namespace PeltaRo.Ssa.ToolKit.Inners;

/// <summary>
/// Noeud representant une methode
/// </summary>
internal sealed class TreeNode
{
    /// <summary>
    /// Typed as object because it holds either an IMethodSymbol or an
    /// IFlowAnonymousFunctionOperation.
    /// </summary>
    public object Symbol { get; set; }

    public ControlFlowGraph Cfg { get; set; }

    public List<TreeNode> Children { get; set; }

    public TreeNode(object symbol, ControlFlowGraph cfg)
    {
        Symbol = symbol;
        Cfg = cfg;
        Children = [];
    }
}
