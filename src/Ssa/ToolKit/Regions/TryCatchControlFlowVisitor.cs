/*
 * Records block-ordinal links for each try statement region: from the end of the try body to the
 * start of its catch, filter-and-handler and finally regions, and from each catch start to the
 * finally start. The four public lists only grow as regions are visited, and each non-null region
 * is then passed to the base visitor.
 */
using Microsoft.CodeAnalysis.FlowAnalysis;
using Microsoft.CodeAnalysis.Operations;

namespace PeltaRo.SSA.ToolKit.Regions
{
	internal sealed class TryCatchControlFlowVisitor : ControlFlowRegionVisitor
	{
		public List<(int from, List<int> to)> TryToDirectCatchRegions { get; } = new();
		public List<(int from, List<int> to)> TryToFilterRegions { get; } = new();
		public List<(int from, int to)> TryToFinallyRegions { get; } = new();
		public List<(int @catch, int @finally)> CatchToFinallyRegions { get; } = new();

		public override void Visit(ControlFlowRegion? region)
		{
			if (region == null) return;

			if (RegionsTool.OR_TRYCATCH_TRYFINALLY_FILTER.Apply(region.Kind))
			{
				var tryRegion = region.NestedRegions.FirstOrDefault(r => r.Kind == ControlFlowRegionKind.Try);

				var catchRegions = region.NestedRegions
					.Where(r => r.Kind == ControlFlowRegionKind.Catch)
					.ToList();
				var finallyRegions = region.NestedRegions
					.Where(r => r.Kind == ControlFlowRegionKind.Finally)
					.ToList();
				var filterOrCatchAndHandlerRegions = region.NestedRegions
					.Where(r => r.Kind == ControlFlowRegionKind.FilterAndHandler)
					.ToList();

				if (tryRegion != null)
				{
					var tryLastOrdinal = tryRegion.LastBlockOrdinal;
					var catchStartOrdinals = catchRegions
						.Select(c => c.FirstBlockOrdinal).ToList();

					// An entry is added even when the list is empty, as for a TryAndFinally whose
					// catches are nested one level down.
					TryToDirectCatchRegions.Add((tryLastOrdinal, catchStartOrdinals));

					// filters
					var filterOrCatchAndHandlerRegionStartOrdinals = filterOrCatchAndHandlerRegions
						.Select(f => f.FirstBlockOrdinal).ToList();
					TryToFilterRegions.Add((tryLastOrdinal, filterOrCatchAndHandlerRegionStartOrdinals));

					int? finallyStartOrdinal = null;

					if (finallyRegions.Any())
					{
						finallyStartOrdinal = finallyRegions.First().FirstBlockOrdinal;
					}

					if (finallyStartOrdinal.HasValue)
					{
						// Example: for try { A } catch { B } finally { C } with single blocks
						// numbered 1, 2, 3, the outer try spans the nested try/catch, so this
						// pairs 2 with 3, and the nested catch adds (2, 3) to
						// CatchToFinallyRegions.
						TryToFinallyRegions.Add((tryLastOrdinal, finallyStartOrdinal.Value));
						// With a finally, the catches sit in a TryAndCatch nested inside the try.
						var nestedCatchStartOrdinals = tryRegion.NestedRegions
							.Where(r => r.Kind == ControlFlowRegionKind.TryAndCatch)
							.SelectMany(r => r.NestedRegions)
							.Where(r => r.Kind == ControlFlowRegionKind.Catch)
							.Select(c => c.FirstBlockOrdinal);
						foreach (var catchOrdinal in catchStartOrdinals.Concat(nestedCatchStartOrdinals))
						{
							CatchToFinallyRegions.Add((catchOrdinal, finallyStartOrdinal.Value));
						}
					}
				}
			}

			base.Visit(region);
		}
	}
}
