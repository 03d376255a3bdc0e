/*
 * Null-tolerant extension checks on a Roslyn ControlFlowBranch: whether it leads to a destination
 * block, and whether leaving through it passes any finally regions.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.FlowAnalysis;
using Microsoft.CodeAnalysis.Operations;

namespace PeltaRo.SSA.ToolKit.ControlFlow
{
	internal static class ControlFlowTool
	{
		internal static bool HasDestinationIn(this ControlFlowBranch? branch)
		{
			return branch is not null && branch.Destination is not null;
		}

		internal static bool HasFinallyRegionsIn(this ControlFlowBranch? branch)
		{
			return branch is not null && branch.FinallyRegions.Count() > 0;
		}
	}
}
