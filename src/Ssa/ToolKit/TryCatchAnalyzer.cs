/*
 * Links CfgNode instances across try, catch, filter and finally regions, using region maps
 * gathered by a TryCatchControlFlowVisitor and looked up through an ordinal-to-node map.
 */
using PeltaRo.Model;
using PeltaRo.SSA.ToolKit.Regions;

namespace PeltaRo.SSA.ToolKit;

sealed partial class TryCatchAnalyzer {
    /// <summary>
    /// The four link passes run in order: try to catch, try to finally, catch to finally, then try
    /// to filter.
    /// </summary>
    internal static void UpdateLinksFromVisitor(TryCatchControlFlowVisitor visitor, Dictionary<int, CfgNode> ordinalMap) {
        LinkBlockByFromToRegions<List<int>>(ordinalMap, visitor.TryToDirectCatchRegions);
        LinkBlockByFromToRegions<int>(ordinalMap, visitor.TryToFinallyRegions);
        LinkBlockByFromToRegions<int>(ordinalMap, visitor.CatchToFinallyRegions);
        LinkBlockByFromToRegions<List<int>>(ordinalMap, visitor.TryToFilterRegions);
    }
}
