/*
 * Builds dominance frontiers for a Roslyn ControlFlowGraph: it becomes a CfgDirectedGraph,
 * LTDominanceTree computes everything in its constructor, and the frontier map is wrapped.
 */
using PeltaRo.Model;
using PeltaRo.SSA.InputGraph;
using Microsoft.CodeAnalysis.FlowAnalysis;

namespace PeltaRo.SSA.LengauerTarjan
{
    internal sealed class DominanceFrontiersFactory
    {
        public static DominanceFrontiers GetDominanceFrontiers(ControlFlowGraph cfg)
        {
            var directedGraph = CfgGraphFactory.CreateDirectedGraph(cfg);
            var LTDomTree = new LTDominanceTree(directedGraph);
            var externalFrontier = LTDomTree.GetDominanceFrontier();
            return new DominanceFrontiers(externalFrontier);
        }
    }
}
