/*
 * Gives each assignment of a tracked variable a fresh numbered SSA name. RenameVariables seeds a
 * counter and a version stack for each variable name, then visits the nodes breadth-first along
 * Successors, starting from the first node. In each node it numbers the phi results and then the
 * assignment targets, rewriting targets through the node. Counters only grow, so versions are
 * unique per name across the method. Pushes made within a node are popped before the next node.
 * Afterwards PhiFunctionSourcesUpdater runs over the same nodes.
 */
using PeltaRo.Model;
using PeltaRo.Ssa.Assignements;
using PeltaRo.Ssa.Environment;
using PeltaRo.Ssa.Variables;
using Microsoft.CodeAnalysis;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PeltaRo.SSA.Phi
{
    internal sealed class VariableRenamer
    {
        private readonly Dictionary<SSATargetInfo, List<CfgNode>> _assignmentBlocks;
        private readonly List<SSATargetInfo> _methodParameterNames;
        private readonly SSANaming _assignementSSATool;
        public VariableRenamer(List<SSATargetInfo> methodParameterNames, Dictionary<SSATargetInfo, List<CfgNode>> assignmentBlocks, IFlowReferenceSolver flowReferenceSolver, IFieldRetargetedHelper helper)
        {
            _assignmentBlocks = assignmentBlocks;
            _methodParameterNames = methodParameterNames;
            _assignementSSATool = new SSANaming(flowReferenceSolver, helper);
        }

        public void RenameVariables(IEnumerable<CfgNode> nodes)
        {
            // Keys are variable names, so targets with the same name share one counter. A name not
            // among the assignment keys has no entry and throws KeyNotFoundException when it is
            // renamed.
            Dictionary<string, int> counter = [];
            Dictionary<string, Stack<int>> stack = [];
            Queue<CfgNode> queue = new();
            HashSet<CfgNode> visited = new();

            foreach (var v in _assignmentBlocks.Keys)
            {
                counter[v.VariableName] = 0;
                stack[v.VariableName] = [];
                stack[v.VariableName].Push(0);
            }

            // nodes.First() is the start, so an empty sequence throws. Nodes that cannot be
            // reached through Successors are never renamed.
            queue.Enqueue(nodes.First());
            while (queue.Count > 0)
            {
                var x = queue.Dequeue();
                if (visited.Contains(x))
                    continue;
                visited.Add(x);

                RenameVariablesInNode(x, counter, stack);

                foreach (var succ in x.Successors)
                    queue.Enqueue(succ);
            }

            var phiFunctionSourcesUpdater = new PhiFunctionSourcesUpdater(_methodParameterNames, nodes);
            phiFunctionSourcesUpdater.UpdatePhis();
        }

        private void RenameVariablesInNode(CfgNode node, Dictionary<string, int> counters, Dictionary<string, Stack<int>> stacks)
        {
            foreach (var p in node.PhiFunctions)
            {
                var v = p.Variable;
                // A phi result takes the next counter value before any assignment in the node;
                // e.g. x with counter 2 gets version 3.
                counters[v.VariableName]++;
                p.SetResultVersion(counters[v.VariableName]);
                stacks[v.VariableName].Push(counters[v.VariableName]);
            }

            foreach (var op in node.GetOperations().Cast<IOperation>())
            {
                if (IsSSAInvolvedAssignmentOperation(op))
                    HandleAssignmentOperation(node, op, counters, stacks);
            }

            // Pops mirror the pushes, one per phi and one per assignment target. While
            // GetSSATargetNames returns the same targets both times, only the seed 0 is left
            // between nodes.
            foreach (var p in node.PhiFunctions)
            {
                var v = p.Variable;
                stacks[v.VariableName].Pop();
            }

            foreach (var op in node.GetOperations().Cast<IOperation>())
            {
                if (IsSSAInvolvedAssignmentOperation(op))
                {
                    foreach (var tgt in ExtractVariableNames(op))
                        stacks[tgt.VariableName].Pop();
                }
            }
        }

        private bool IsSSAInvolvedAssignmentOperation(IOperation operation)
        {  return _assignementSSATool.IsSSAInvolvedForAssignement(operation); }

        private void HandleAssignmentOperation(
            CfgNode node,
            IOperation operation,
            Dictionary<string, int> counters,
            Dictionary<string, Stack<int>> stacks)
        {
            foreach (var target in ExtractVariableNames(operation))
            {
                counters[target.VariableName]++;
                var newName = SSAVariableNamingTool.GenerateNewTargetName(target.VariableName, counters[target.VariableName]);

                node.ReplaceTargetFor(operation, newName, target);

                // When the assignment sits inside a larger expression, the extracted inner
                // assignment is rewritten too, with the same new name.
                if (!ReferenceEquals(operation, SSANaming.ExtractAssignementOperationFromPotentialExp(operation)))
                    node.ReplaceTargetFor(SSANaming.ExtractAssignementOperationFromPotentialExp(operation), newName, target );

                stacks[target.VariableName].Push(counters[target.VariableName]);
            }
        }

        private IEnumerable<SSATargetInfo> ExtractVariableNames(IOperation operation)
        { return _assignementSSATool.GetSSATargetNames(operation); }
    }
}
