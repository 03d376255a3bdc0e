using Microsoft.CodeAnalysis.FlowAnalysis;

namespace PeltaRo.SSA.ToolKit.Regions;
/// <summary>
/// Provides methods to walk a control flow graph and visits its regions.
/// </summary>
class ControlFlowRegionVisitor {
    /// <summary>
    /// Visits a control flow region
    /// </summary>
    public virtual void Visit(ControlFlowRegion region) {
        if (region is null) {
            return;
        }
        // Visits depth-first; overrides that stop calling the base version also stop the descent
        // into nested regions.
        foreach (var nested in region.NestedRegions) {
            Visit(nested);
        }
    }

    /// <summary>
    /// Visits each block in the block collection and visits its enclosed region.
    /// </summary>
    public virtual void Visit(ControlFlowGraph controlFlowGraph) {
        // Each block visits its own enclosing region, so a region shared by several blocks, along
        // with its nested regions, is visited once per block.
        foreach (var block in controlFlowGraph.Blocks) {
            if (block.EnclosingRegion is not null) {
                this.Visit(block.EnclosingRegion);
            }
        }
    }
}
