/*
 * Places phi functions for each variable on the iterated dominance frontier of the blocks that
 * assign it, with the root block counted as an assignment site for every method parameter.
 * InsertPhiFunctions merges parameters and assignment blocks into one work list, then runs a queue
 * per variable over the frontiers and asks ShouldSkipPhiInsertion before each placement. Phis are
 * added straight onto the frontier nodes, so the caller's graph changes in place.
 */
using PeltaRo.Model;
using PeltaRo.Ssa.Assignements;
using PeltaRo.Ssa.Environment;
using PeltaRo.Ssa.Phi;
using PeltaRo.Ssa.Variables;
using PeltaRo.SSA.LengauerTarjan;

namespace PeltaRo.SSA.Phi
{
	internal sealed class PhiFunctionInserter
	{
		private readonly DominanceFrontiers frontiers;
		private readonly List<SSATargetInfo> _methodParameters;
		private readonly CfgNode _root;
		private readonly IFlowReferenceSolver _solver;
		private readonly IFieldRetargetedHelper _retarget_helper;

		public PhiFunctionInserter(CfgNode root,
								   List<SSATargetInfo> methodParameters,
								   Dictionary<CfgNode, HashSet<CfgNode>> dominanceFrontier,
								   IFlowReferenceSolver solver,
								   IFieldRetargetedHelper helper)
		{
			frontiers = new DominanceFrontiers(dominanceFrontier);
			_methodParameters = methodParameters;
			_root = root;
			_solver = solver;
			_retarget_helper = helper;
		}

		public void InsertPhiFunctions(Dictionary<SSATargetInfo, List<CfgNode>> assignmentBlocks)
		{
			var workList = new Dictionary<SSATargetInfo, HashSet<CfgNode>>();
			UpdateWorkListWithMethodParameters(workList, assignmentBlocks);

			foreach (var variable in workList.Keys)
			{
				// hasPhi is per variable, so a block gets at most one phi for a variable, however
				// many of the variable's defining blocks have it on their frontier.
				var hasPhi = new HashSet<CfgNode>();
				var queue = new Queue<CfgNode>(workList[variable]);

				while (queue.Count > 0)
				{
					var node = queue.Dequeue();
					foreach (var frontier in frontiers.GetAllFrontiers()[node])
					{
						if (ShouldSkipPhiInsertion(frontier, node, variable))
						{
							continue;
						}

						if (!hasPhi.Contains(frontier))
						{
							frontier.PhiFunctions.Add(new PhiFunction(variable, 0, frontier));
							hasPhi.Add(frontier);

							// Only continue if this block wasn't originally marked for this variable
							if (!assignmentBlocks[variable].Contains(frontier))
							{
								// A new phi is itself a definition, so its block is queued to
								// spread phis over its own frontier. Blocks from assignmentBlocks
								// were already seeded through the work list and need no second
								// pass.
								queue.Enqueue(frontier);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// A parameter gets the root block as its only seed unless it also appears in
		/// assignmentBlocks, in which case both sets are merged. Duplicates collapse in the
		/// HashSet.
		/// </summary>
		private void UpdateWorkListWithMethodParameters(Dictionary<SSATargetInfo, HashSet<CfgNode>> workList, Dictionary<SSATargetInfo, List<CfgNode>> assignmentBlocks)
		{
			foreach (var p in _methodParameters)
			{
				if (!workList.ContainsKey(p))
				{
					workList[p] = new HashSet<CfgNode>(new List<CfgNode> { _root });
				}
				else
				{
					workList[p].Add(_root);
				}
			}

			foreach (var node in assignmentBlocks.Keys)
			{
				if(!workList.ContainsKey(node))
				{
                    workList[node] = new HashSet<CfgNode>(assignmentBlocks[node]);
                    continue;
                }
                foreach (var assignement in assignmentBlocks[node])			
				{
					workList[node].Add(assignement);
				}
			}
		}


		private bool ShouldSkipPhiInsertion(CfgNode frontier, CfgNode node, SSATargetInfo variable)
		{
			// A block that locally declares the variable (matched by symbol name) pushes no phis
			// onto its frontier. Otherwise the frontier block must still have the name in scope,
			// with method parameters taken into account.
			if (IsDeclaredIntoNode(node, variable))
			{
				return true;
			}

			var scopeChecker = new ScopeCheck();
			if (!scopeChecker.IsVariableInScope(_methodParameters, frontier.BasicBlock, variable.Symbol.Name))
			{
				return true;
			}

			return false;
		}

		private bool IsDeclaredIntoNode(CfgNode node, SSATargetInfo variable)
		{
			var checker = new LocalDeclarationChecker(node, _solver, _retarget_helper);
			return checker.HasLocalDeclarationOfVariableInNode(variable.Symbol.Name);
		}
	}
}
