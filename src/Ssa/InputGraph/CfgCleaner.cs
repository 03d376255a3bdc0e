using PeltaRo.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PeltaRo.SSA.InputGraph
{
    internal sealed class CfgCleaner
    {
       
        /// <summary>
        /// Research the CFG, starting from the Entry_node and remove the unreachable nodes.
        /// </summary>
        public static CfgDirectedGraph RemoveUnreachableNodes(CfgDirectedGraph cfg)
        {
            var allNodes = cfg.GetNodes().ToList();
            if (allNodes.Count == 0) return cfg;

            // The first node in the list is taken as the entry; list order decides it.
            CfgNode entryNode = allNodes[0]; 

            // Every node the entry cannot reach is removed, including a cycle cut off from the
            // entry, whose nodes keep inbound edges from each other.
            var reachable = new HashSet<CfgNode> { entryNode };
            var work = new Stack<CfgNode>(reachable);
            while (work.Count > 0)
                foreach (var succ in cfg.GetSuccessors(work.Pop()))
                    if (reachable.Add(succ)) work.Push(succ);
            var removed = allNodes.Where(node => !reachable.Contains(node)).ToHashSet();

            foreach (var node in allNodes)
            {
                if (!removed.Contains(node))
                {
                    // Edges to removed nodes are cut from surviving nodes in place, so the input
                    // nodes are changed as well as the returned graph.
                    node.Successors.RemoveAll(succ => removed.Contains(succ));
                    node.Predecessors.RemoveAll(pred => removed.Contains(pred));
                }
            }

            return new CfgDirectedGraph(allNodes.Where(node => !removed.Contains(node)).ToList());
        }

    }
}
