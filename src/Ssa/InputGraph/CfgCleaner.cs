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
            var inDegrees = allNodes.ToDictionary(node => node, _ => 0);
            var predecessorMap = new Dictionary<CfgNode, HashSet<CfgNode>>();

          
            foreach (var node in allNodes)
            {
                foreach (var succ in cfg.GetSuccessors(node))
                {
                    if (!predecessorMap.ContainsKey(succ))
                        predecessorMap[succ] = [];

                    predecessorMap[succ].Add(node);
                    inDegrees[succ] = inDegrees.GetValueOrDefault(succ, 0) + 1;
                }
            }

            
            // Nodes other than the entry with no predecessors are unreachable and seed removal. A
            // cycle cut off from the entry keeps inbound edges and is removed by the reachability pass below.
            var queue = new Queue<CfgNode>(inDegrees.Where(kvp => kvp.Value == 0 && kvp.Key != entryNode).Select(kvp => kvp.Key));

            var removed = new HashSet<CfgNode>(queue);


            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                foreach (var succ in cfg.GetSuccessors(current))
                {
                    if (removed.Contains(succ)) continue;

                    if (predecessorMap.ContainsKey(succ))
                    {
                        predecessorMap[succ].Remove(current);
                        // A successor is removed only once all its predecessors are removed; e.g.
                        // with entry A, A→C and B→C where B is dead, C stays because A remains.
                        if (predecessorMap[succ].Count == 0)
                        {
                            queue.Enqueue(succ);
                            removed.Add(succ);
                        }
                    }
                }
            }

            
            var reachable = new HashSet<CfgNode> { entryNode };
            var work = new Stack<CfgNode>(reachable);
            while (work.Count > 0)
                foreach (var succ in cfg.GetSuccessors(work.Pop()))
                    if (reachable.Add(succ)) work.Push(succ);
            removed.UnionWith(allNodes.Where(node => !reachable.Contains(node)));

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
