/*
 * Converts a Roslyn ControlFlowGraph into SSA form over CfgNode objects. BuildSSA wraps the graph
 * in a CfgWrapper, takes its solver, and gathers dominance frontiers, per-target assignment blocks
 * and parameter target infos. It then inserts phi functions from the entry node, reduces them and
 * renames variables. It returns the wrapper that holds the rewritten nodes.
 */
using PeltaRo.Model;
using PeltaRo.Ssa.Assignements;
using PeltaRo.Ssa.Environment;
using PeltaRo.Ssa.Phi;
using PeltaRo.SSA.Phi;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.FlowAnalysis;

namespace PeltaRo.SSA.Builder;

internal sealed class SSABuilder
{
    private readonly ControlFlowGraph _cfg;
    private readonly SemanticModel _model;
    private IFlowReferenceSolver _solver;
    private readonly IFieldRetargetedHelper _retarget_helper;

    public SSABuilder(ControlFlowGraph cfg, SemanticModel model, IFieldRetargetedHelper helper)
    {
        _cfg = cfg;
        _model = model;
        _retarget_helper = helper;
        _solver = null;
    }

    public CfgWrapper BuildSSA()
    {
        CfgWrapper cfgWrapper = new(_cfg, _model, _retarget_helper);
        // _solver stays null from construction until this line, and the inserter and renamer below
        // both receive it.
        _solver = cfgWrapper.getSolver();

        Dictionary<CfgNode, HashSet<CfgNode>> dominanceFrontier = cfgWrapper.GetDominanceFrontier();

        var assignmentBlocks = cfgWrapper.GetAssignmentBlocksForVariables();

        var methodParametersTargetInfo = cfgWrapper.GetMethodParameterTargetInfo();

        /**
         * EACH basicBlock
         *  get the list of variables
         *          find the block concerned
         *                  find the dominanceFrontier to be updated
         * go back to the first block the variable appears
         *
         */

        var phiInserter = new PhiFunctionInserter(
            cfgWrapper.CfgNodes.FirstOrDefault(node => node.Id == 0) ?? throw new InvalidOperationException(),
            methodParametersTargetInfo,
            dominanceFrontier, _solver, _retarget_helper);
        // The entry handed to the inserter is the node with Id 0; if none exists, an
        // InvalidOperationException is thrown before any phi is inserted.
        phiInserter.InsertPhiFunctions(assignmentBlocks);

        PhiFunctionReduction.ReducePhiFunctions(cfgWrapper.CfgNodes);

        VariableRenamer renamer = new(methodParametersTargetInfo, assignmentBlocks, _solver, _retarget_helper);
        renamer.RenameVariables(cfgWrapper.CfgNodes);

        return cfgWrapper;
    }
}
