/*
 * Maps each SSA target assigned in the given CFG nodes to the nodes that assign it.
 * GetAssignmentBlocksForVariables runs a fresh DeepAssignmentVisitor over every operation of every
 * node's basic block. When an operation has assignments, ExtractVariableNamesFrom asks SSANaming,
 * built from the solver and the retarget helper, for target infos.
 * AddVariableNamesToAssignmentBlocks then appends the node under each of them. Nodes are appended
 * once per assigning operation, so two operations in one block that assign the same target put
 * that node in its list twice.
 */
using PeltaRo.Model;
using PeltaRo.Ssa.Assignements;
using PeltaRo.Ssa.Environment;
using PeltaRo.Ssa.Variables;

namespace PeltaRo.SSA.Assignements;

internal sealed class AssignementsBlockGetter
{
    private IFieldRetargetedHelper fg;
    private readonly IEnumerable<CfgNode> _nodes;
    private readonly IFlowReferenceSolver _solver;
    private readonly IFieldRetargetedHelper retarget_helper;

    public AssignementsBlockGetter(IEnumerable<CfgNode> Nodes, IFlowReferenceSolver solver,
        IFieldRetargetedHelper helper)
    {
        fg = helper;
        _nodes = Nodes;
        _solver = solver;
        retarget_helper = fg;
    }

    public Dictionary<SSATargetInfo, List<CfgNode>> GetAssignmentBlocksForVariables()
    {
        var assignmentBlocks = new Dictionary<SSATargetInfo, List<CfgNode>>();

        foreach (var node in _nodes)
        {
            foreach (var operation in node.BasicBlock.Operations)
            {
                // A new visitor per operation keeps Assignments limited to that operation, so the
                // node is recorded only for what this operation assigns.
                var visitor = new DeepAssignmentVisitor();
                visitor.Visit(operation);
                if (visitor.Assignments.Count != 0)
                {
                    AddVariableNamesToAssignmentBlocks(visitor, node, assignmentBlocks, _solver);
                }
            }
        }

        return assignmentBlocks;
    }

    private void AddVariableNamesToAssignmentBlocks(DeepAssignmentVisitor visitor,
        CfgNode node, Dictionary<SSATargetInfo, List<CfgNode>> assignmentBlocks, IFlowReferenceSolver solver)
    {
        var variableNames = ExtractVariableNamesFrom(visitor, solver);

        // Validate variableNames to ensure it's not empty
        if (variableNames == null || variableNames.Count == 0)
        {
            return; // Skip if no variables found
        }


        foreach (var name in variableNames)
        {
            // The first assignment seen for a target creates its list; later ones only append to
            // it.
            if (!assignmentBlocks.ContainsKey(name))
            {
                assignmentBlocks.Add(name, []);
            }

            if (assignmentBlocks.TryGetValue(name, out var blocks))
            {
                blocks.Add(node);
            }
        }
    }


    private List<SSATargetInfo> ExtractVariableNamesFrom(DeepAssignmentVisitor visitor, IFlowReferenceSolver solver)
    {
        var variableNames = new List<SSATargetInfo>();
        var ssaNaming = new SSANaming(solver, fg);
        var toSolver = new ToTargetSolver(solver);
        foreach (var assignment in visitor.Assignments)
        {
            // Assignments that SSANaming does not treat as SSA-relevant contribute no names.
            if (ssaNaming.IsSSAInvolvedForAssignement(assignment))
            {
                foreach (var ssaTargetInfo in ssaNaming.GetSSATargetNames(assignment))
                {
                    /** this check is added to avoid double nullvalues where for a given variable we compute a null item **/
                    if (ssaTargetInfo != null)
                    {
                        // Infos are deduplicated by VariableName within one operation only, and
                        // the first info seen with a given name is the one kept.
                        if (!variableNames.Any(info => info.VariableName == ssaTargetInfo.VariableName))
                        {
                            variableNames.Add(ssaTargetInfo);
                        }
                    }
                }
            }
        }

        return variableNames;
    }
}
