/*
 * Fills in the source versions of phi functions already placed in the graph. UpdatePhis first
 * builds, per node, the versions that node defines: versions parsed from its new target names,
 * each phi's result version, and a formal-parameter version on the node with Id 0. Then, for each
 * phi and each predecessor of its block, a backward depth-first search returns the first defined
 * version it meets, and those results replace the phi's sources.
 */
using PeltaRo.Model;
using PeltaRo.Ssa.Variables;

namespace PeltaRo.SSA.Phi
{
	internal sealed class PhiFunctionSourcesUpdater
	{
		private readonly IEnumerable<CfgNode> _nodes;
		private readonly List<SSATargetInfo> _methodParameterNames;
		private readonly Dictionary<CfgNode, List<VariableScope>> nodeScopes;

		public PhiFunctionSourcesUpdater(List<SSATargetInfo> methodParameterNames, IEnumerable<CfgNode> nodes)
		{
			_nodes = nodes;
			_methodParameterNames = methodParameterNames;
			nodeScopes = new Dictionary<CfgNode, List<VariableScope>>();
		}

		public void UpdatePhis()
		{
			BuildScopes(_methodParameterNames, _nodes);

			foreach (var node in _nodes)
			{
				foreach (var phi in node.PhiFunctions)
				{
					UpdatePhiSources(phi, node);
				}
			}
		}

		private int FindReachingDefinition(SSATargetInfo variable, CfgNode startNode, CfgNode phiNode)
		{
			var visited = new HashSet<CfgNode>();
			return FindReachingDefinitionRecursive(variable, startNode, phiNode, visited);
		}

		private int FindReachingDefinitionRecursive(SSATargetInfo variable, CfgNode current, CfgNode phiNode, HashSet<CfgNode> visited)
		{
			if (visited.Contains(current))
			{
				return -1; // Break cycle
			}

			visited.Add(current);

			// When a node defines the variable several times, the highest version is taken as the
			// one leaving it. The phi's own result sits in its block's scope list, so a search
			// that loops back to the phi block returns that result before the check below.
			var scope = nodeScopes[current]
				.Where(s => s.IsLive && s.Variable.Equals(variable))
				.OrderByDescending(s => s.Version)
				.FirstOrDefault();

			if (scope != null)
			{
				return scope.Version;
			}

			// Reaching the phi block with no scope for the variable ends this path with -1 instead
			// of walking above it.
			if (current == phiNode)
			{
				return -1;
			}

			// For non-loop predecessors, go depth-first and stop at first version change
			var nonLoopBackPreds = current.Predecessors.Where(p => !IsLoopBack(p, phiNode));
			foreach (var pred in nonLoopBackPreds)
			{
				var result = FindReachingDefinitionRecursive(variable, pred, phiNode, visited);
				if (result != -1)
				{
					return result; // Stop here - found first version along this path
				}
			}

			// Then try loop backs if we haven't found anything
			var loopBackPreds = current.Predecessors.Where(p => IsLoopBack(p, phiNode));
			foreach (var pred in loopBackPreds)
			{
				var result = FindReachingDefinitionRecursive(variable, pred, phiNode, visited);
				if (result != -1)
				{
					return result; // Stop here too - found from loop back path
				}
			}

			return -1;
		}

		/// <summary>
		/// A node counts as a loop back for the phi block when that block is in its dominance
		/// frontier, as a loop latch is for its header.
		/// </summary>
		static bool IsLoopBack(CfgNode node, CfgNode loopHeader)
		{
			return node.DominanceFrontier.Contains(loopHeader);
		}

		private void UpdatePhiSources(PhiFunction phi, CfgNode node)
		{
			// Sources are rebuilt from scratch. A predecessor with no reaching definition adds
			// nothing, so the list can be shorter than Predecessors and its positions then stop
			// matching predecessor order. Example: predecessors P1 defining x1 and P2 with no
			// definition yield [1].
			phi.SourceVersions.Clear();

			foreach (var pred in node.Predecessors)
			{
				var version = FindReachingDefinition(phi.Variable, pred, node);
				if (version != -1)
				{
					phi.SourceVersions.Add(version);
				}
			}
		}

		#region COMPATIBILITY
		private void BuildScopes(List<SSATargetInfo> methodParameterNames, IEnumerable<CfgNode> cfg)
		{
			// Initialize scopes for all nodes
			foreach (var node in cfg)
			{
				nodeScopes[node] = new List<VariableScope>();
				foreach (var targetName in node.GetAllNewTargetNames())
				{
					// Extract version from name (e.g., "x1" -> 1)
					var version = SSAVariableNamingTool.ExtractVersion(targetName.VariableName);
					nodeScopes[node].Add(new VariableScope
					{
						Variable = SSAVariableNamingTool.ExtractBase(targetName),
						Version = version,
						DefiningNode = node
					});
				}

				// Add phi function defined versions
				foreach (var phi in node.PhiFunctions)
				{
					nodeScopes[node].Add(new VariableScope
					{
						Variable = phi.Variable,
						Version = phi.ResultVersion,
						DefiningNode = node
					});
				}
			}

			AddMethodParameterScopes(methodParameterNames, cfg);
		}

		private void AddMethodParameterScopes(List<SSATargetInfo> methodParameterNames, IEnumerable<CfgNode> cfg)
		{
			var rootNode = ExtractRootNode(cfg);
			foreach (var paramName in methodParameterNames)
			{
				nodeScopes[rootNode].Add(new VariableScope
				{
					Variable = paramName,
					Version = PhiFunction.SPECIFIC_VERSION_FOR_FORMAL,
					DefiningNode = rootNode
				});
			}
		}
		#endregion

		#region ROOT_NODE
		private static CfgNode ExtractRootNode(IEnumerable<CfgNode> nodes)
		{
			return nodes.FirstOrDefault(node => node.Id == 0);
		}
		#endregion

		#region SCOPE
		private class VariableScope
		{
			public SSATargetInfo Variable { get; set; }
			public int Version { get; set; }
			public CfgNode DefiningNode { get; set; }
			public bool IsLive { get; set; } = true;
		}
		#endregion
	}
}
