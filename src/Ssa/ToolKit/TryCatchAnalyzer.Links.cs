using PeltaRo.Model;
using PeltaRo.SSA.LengauerTarjan;

namespace PeltaRo.SSA.ToolKit;

sealed partial class TryCatchAnalyzer {
    /// <summary>
    /// Links the node of each from ordinal to the node of its target ordinal, or of each ordinal
    /// when the target is a list; an empty list links nothing. Existing edges are not duplicated.
    /// </summary>
    private static void LinkBlockByFromToRegions<T>(Dictionary<int, CfgNode> ordinalMap, List<(int from, T to)> regions) {
        foreach (var (from, to) in regions) {
            var fromNode = ordinalMap[from];
            switch (to) {
                case int toOrdinal:
                    CfgNodeUtil.ConnectNodesWithoutDuplicates(fromNode, ordinalMap[toOrdinal]);
                    break;
                case IEnumerable<int> toOrdinals:
                    foreach (var toOrdinal in toOrdinals) {
                        CfgNodeUtil.ConnectNodesWithoutDuplicates(fromNode, ordinalMap[toOrdinal]);
                    }
                    break;
            }
        }
    }
}
