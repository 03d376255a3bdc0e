/*
 * Exposes a CfgNode list through IGraph, taking the node whose block ordinal is 0 as entry and
 * each node's own Successors and Predecessors as edges.
 */
using PeltaRo.Model;
using UnitTests.Conversion.LengauerTarjan;

namespace PeltaRo.SSA.InputGraph;

public sealed class CfgDirectedGraph : IGraph
{
    private readonly List<CfgNode> _nodes;

    public CfgDirectedGraph(List<CfgNode> nodes)
    {
        _nodes = nodes ?? throw new ArgumentNullException(nameof(nodes));
    }


    public CfgNode GetEntry()
    {
        return _nodes.FirstOrDefault(node => node.BasicBlock.Ordinal == 0) ?? throw new InvalidOperationException();
    }

    public List<CfgNode> GetNodes()
    {
        // Returns the backing list itself, so changes a caller makes to it alter this graph.
        return _nodes;
    }

    public IEnumerable<CfgNode> GetSuccessors(CfgNode n)
    {
        return n.Successors;
    }

    public IEnumerable<CfgNode> GetPredecessors(CfgNode n)
    {
        return n.Predecessors;
    }
}
