/*
 * Region-kind filters and a fall-through finally check used by the region visitors.
 * OR_TRYCATCH_TRYFINALLY_FILTER matches the composite region that holds a try statement, while
 * OR_TRY_CATCH_FINALLY_FILTER matches the single try, catch and finally parts inside it.
 */
using Microsoft.CodeAnalysis.FlowAnalysis;
using PeltaRo.Model;

namespace PeltaRo.SSA.ToolKit.Regions
{
	internal static class RegionsTool
	{
		internal static IRegionFilter OR_TRYCATCH_TRYFINALLY_FILTER = new TryCatchRegionFilter();

		internal static IRegionFilter OR_TRY_CATCH_FINALLY_FILTER = new TryCatchFinallySingularRegionFilter();

		#region REGION INSTRUCTIONS
		internal static bool HasFinallyRegionsInFallThrough(this CfgNode node)
		{
			return HasFinallyRegionsInFallThrough(node.BasicBlock);
		}

		/// <summary>
		/// False when the block has no fall-through successor, as with the exit block. True only
		/// when that branch leaves through at least one finally region.
		/// </summary>
		private static bool HasFinallyRegionsInFallThrough(BasicBlock block)
		{
			return ControlFlow.ControlFlowTool.HasFinallyRegionsIn(block.FallThroughSuccessor);
		}
		#endregion

		#region FILTERS
		internal class TryCatchRegionFilter : IRegionFilter
		{
			public bool Apply(ControlFlowRegionKind kind)
			{
				return kind == ControlFlowRegionKind.TryAndCatch || kind == ControlFlowRegionKind.TryAndFinally;
			}
		}

		internal class TryCatchFinallySingularRegionFilter : IRegionFilter
		{
			public bool Apply(ControlFlowRegionKind kind)
			{
				switch (kind)
				{
					case ControlFlowRegionKind.Try:
					case ControlFlowRegionKind.Catch:
					case ControlFlowRegionKind.Finally:
						return true;
				}
				return false;
			}
		}

		internal interface IRegionFilter
		{
			bool Apply(ControlFlowRegionKind kind);
		}
		#endregion
	}
}
