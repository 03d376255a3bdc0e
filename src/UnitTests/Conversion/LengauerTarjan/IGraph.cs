/*
 * Exposes a graph of CfgNode values through its entry node, all nodes, and each node's successors
 * and predecessors.
 */
namespace UnitTests.Conversion.LengauerTarjan;

using PeltaRo.Model;
using System.Collections.Generic;

internal interface IGraph
{
    CfgNode GetEntry();
    List<CfgNode> GetNodes();
    IEnumerable<CfgNode> GetSuccessors(CfgNode n);
    IEnumerable<CfgNode> GetPredecessors(CfgNode n);
}
