/*
 * Decides whether a method's control flow graph is small enough to analyze, using fixed limits on
 * its block count and on the syntax nodes beneath it.
 */
using Microsoft.CodeAnalysis.FlowAnalysis;
using System.Linq;

namespace PeltaRo.Utils;

public static class ThresholdUtil
{
    public static class Analysis
    {
        public const int MAX_CFG_BLOCKS_PER_METHOD = 3500;
        public const int MAX_AST_NODES_PER_METHOD = 10000;

        public static bool ShouldAnalyze(
            ControlFlowGraph cfg)
        {
            // A null graph counts as not analyzable.
            if (cfg == null)
                return false;

            // Exactly 3500 blocks still passes, while 3501 fails.
            if (cfg.Blocks.Length > MAX_CFG_BLOCKS_PER_METHOD)
                return false;

            var syntax =
                cfg.OriginalOperation.Syntax;

            // Counts every descendant of the graph's originating syntax, not the root itself, so
            // 10000 descendants pass and 10001 fail.
            if (syntax
                    .DescendantNodes()
                    .Count() >
                MAX_AST_NODES_PER_METHOD)
            {
                return false;
            }

            return true;
        }
    }
}
