/*
 * Adds CFG edges so that a node's Successors and Predecessors lists each hold a neighbour at most
 * once, checked with List.Contains.
 */
using PeltaRo.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PeltaRo.SSA.LengauerTarjan
{
    internal static class CfgNodeUtil
    {
        public static void InsertWithoutDouble(this List<CfgNode> lst, CfgNode target)
        {
            if (!lst.Contains(target))
                lst.Add(target);
        }

        /// <summary>
        /// Writes both directions, so nextNode's Predecessors stays in step with currentNode's
        /// Successors.
        /// </summary>
        public static void ConnectNodesWithoutDuplicates(CfgNode currentNode, CfgNode nextNode)
        {
            InsertWithoutDouble(currentNode.Successors, nextNode);
            InsertWithoutDouble(nextNode.Predecessors,  currentNode);
        }
    }
}
