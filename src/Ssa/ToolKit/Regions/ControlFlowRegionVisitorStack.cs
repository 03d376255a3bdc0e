/*
 * Walks Roslyn control-flow regions depth first, keeping a stack of the regions being entered and
 * recording, for each visited region, the region on top of the stack when it was reached.
 */
using Microsoft.CodeAnalysis.FlowAnalysis;

namespace PeltaRo.SSA.ToolKit.Regions
{
	internal class ControlFlowRegionVisitorStack
	{
		protected Stack<ControlFlowRegion> regionStack = new();
		protected Dictionary<ControlFlowRegion, ControlFlowRegion?> regionToParentMap = new();

		public virtual void Visit(ControlFlowRegion? region)
		{
			if (region == null)
			{
				return;
			}

			// The parent is null whenever the stack is empty, as at each call from the graph
			// overload. A later visit of the same region overwrites its earlier entry.
			var current = regionStack.Count > 0 ? regionStack.Peek() : null;
			regionToParentMap[region] = current; 

			regionStack.Push(region);
			foreach (var nested in region.NestedRegions)
			{
				Visit(nested);
			}
			regionStack.Pop();
		}

		public virtual void Visit(ControlFlowGraph controlFlowGraph)
		{
			foreach (var block in controlFlowGraph.Blocks)
			{
				if (block.EnclosingRegion != null)
				{
					Visit(block.EnclosingRegion);
				}
			}
		}

		protected ControlFlowRegion? GetCurrentRegion()
		{
			return regionStack.Count > 0 ? regionStack.Peek() : null;
		}

		protected ControlFlowRegion? GetParentRegion(ControlFlowRegion region)
		{
			if (!regionToParentMap.TryGetValue(region, out ControlFlowRegion? parent))
			{
				return null;
			}
			return parent;
		}
	}
}
