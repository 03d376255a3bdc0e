/*
 * Locates the exit block of a control flow graph and tests whether a block falls straight through
 * to it.
 */
using Microsoft.CodeAnalysis.FlowAnalysis;

namespace PeltaRo.SSA.ToolKit;

sealed class ExitStatementsAnalyzer {
    static BasicBlock GetExitNode(ControlFlowGraph cfg) {
        foreach (var block in cfg.Blocks) {
            if (IsExitNode(block)) {
                return block;
            }
        }
        // Reached only when no block has kind Exit.
        throw new NotSupportedException();
    }

    static bool IsExitNode(BasicBlock block) {
        return block.Kind == BasicBlockKind.Exit;
    }

    public static bool FallThrough(BasicBlock block, BasicBlock Exit)
    {
        return block.FallThroughSuccessor is not null && block.FallThroughSuccessor.Destination == Exit;
    }

    /// <summary>
    /// Throws if the exit block has no entry in nodeMap.
    /// </summary>
    internal static Model.CfgNode GetExitNode(ControlFlowGraph cfg, Dictionary<BasicBlock, Model.CfgNode> nodeMap) {
        var exitBlock = GetExitNode(cfg);
        return nodeMap[exitBlock];
    }
}
