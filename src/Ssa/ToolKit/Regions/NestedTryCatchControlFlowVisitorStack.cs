/*
 * Extends the region stack walker with a map from block ordinal to that block's innermost
 * enclosing region, filled as the graph overload visits each block. Queries use this map to ask
 * whether a block sits directly in a try, catch or finally region, and use the parent map to find
 * the try/finally regions around a region.
 */
using Microsoft.CodeAnalysis.FlowAnalysis;

namespace PeltaRo.SSA.ToolKit.Regions
{
	internal sealed class NestedTryCatchControlFlowVisitorStack : ControlFlowRegionVisitorStack
	{
		public static int THE_LEVEL_ABOVE_THE_TRY_FINALLY_IT_BELONGS = 2;

		private readonly Dictionary<int, ControlFlowRegion> nodeToRegionMap = new ();

		public override void Visit(ControlFlowGraph controlFlowGraph)
		{
			//every region is represented in the control flow graph with its internal blocks
			//surfacing those blocks is a more comprehensive answer than just surfacing regions alone

			foreach (var block in controlFlowGraph.Blocks)
			{
				if (block.EnclosingRegion != null)
				{
					nodeToRegionMap[block.Ordinal] = block.EnclosingRegion;
					Visit(block.EnclosingRegion);
				}
			}
		}

		public override void Visit(ControlFlowRegion? region)
		{
			if (region == null)
			{
				return;
			}

			base.Visit(region);
		}

		public bool IsNodeInTryOrCatchOrFinallyRegion(int nodeId, out ControlFlowRegion? region)
		{
			region = null;
			if (nodeToRegionMap.TryGetValue(nodeId, out var r))
			{
				if (RegionsTool.OR_TRY_CATCH_FINALLY_FILTER.Apply(r.Kind))
				{
					region = r;
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Walks up from region itself, counting TryAndFinally regions, so index 2 returns true at
		/// the second one. On false, topLevelRegion holds the last TryAndFinally seen, or null.
		/// </summary>
		public bool IsRegionNestedInTopLevelTryFinally(ControlFlowRegion region, int index, out ControlFlowRegion? topLevelRegion)
		{
			topLevelRegion = null;

			ControlFlowRegion? r = region;
			int count = 0;
			while (r != null)
			{
				if (r.Kind == ControlFlowRegionKind.TryAndFinally)
				{
					topLevelRegion = r;

					count++;
					if (index == count)
					{
						return true;
					}
				}
				r = GetParentRegion(r);
			}
			return false;
		}
	}
}
