/*
 * Caches, for one CFG node, the current SSA name of each variable. HasACurrentSSANameForVariable
 * fills the cache lazily by walking back through the node's predecessors, and
 * UpdateCurrentSSANameForVariable can overwrite an entry directly. GetCurrentSSANameForVariable
 * reads the cache with the dictionary indexer, so it throws KeyNotFoundException for a name that
 * was never cached; call HasACurrentSSANameForVariable first.
 */
using PeltaRo.Converters;
using PeltaRo.Model;
using PeltaRo.Ssa.Variables;

using System.Collections.Generic;
using System.Linq;

namespace PeltaRo.Ssa.Caldetec;

internal sealed class SSAFlowNameManager : ISSAFlowNameManager
{
    private readonly CfgNode _node;
    private readonly Dictionary<string, string> _variableNames;

    public SSAFlowNameManager(CfgNode node)
    {
        _node = node;
        _variableNames = [];
    }

    public string GetCurrentSSANameForVariable(string nameVariable)
    {
        return _variableNames[nameVariable];
    }

    public bool HasACurrentSSANameForVariable(string nameVariable)
    {
        if (nameVariable == null) return false;
        if (_variableNames.ContainsKey(nameVariable)) return true;

        Variable v = CaldetecBuilder.GetVariable(nameVariable);
        Formal formal = CaldetecBuilder.GetFormal(nameVariable);

        // A name that resolves to neither a variable nor a formal has no SSA history to search.
        if (v == null && formal == null) return false;

        // The variable's symbol is used when both a variable and a formal exist; only the name and
        // the symbol matter for the lookup.
        SSATargetInfo info = new SSATargetInfo(nameVariable, v != null ? v.Symbol : formal.Symbol, null, false);
        string newname = null;

        newname = FindLastRenameUsed(_node, info);

        if (newname != null)
        {
            //Remember the last use of this rename
            _variableNames[nameVariable] = newname;
            return true;
        }
        return false;
    }

    internal static string FindLastRenameUsed(CfgNode node, SSATargetInfo info)
    {
        List<int> madeWay = new List<int>();

        // Follows only the first predecessor of each node. The madeWay list stops the walk when a
        // node id repeats, so a loop in the graph ends the search with null instead of cycling.
        for (CfgNode iterateNode = node; iterateNode != null && !madeWay.Contains(iterateNode.Id) && iterateNode.Predecessors.Any(); iterateNode = iterateNode.Predecessors.First())
        {
            madeWay.Add(iterateNode.Id);

            CfgNode use = iterateNode.Predecessors.First();

            // Within a predecessor, a rename from an assignment takes precedence over the result
            // of a phi function for the same variable.
            if (use.HasALastRenameFromAssignementFor(info)) return use.GetLastNewNameFromAssignement(info);

            if (use.PhiFunctions != null)
            {
                foreach (PhiFunction phi in use.PhiFunctions)
                {
                    if (phi.Variable.Equals(info))
                    {
                        return phi.GetVersionedVariableNameForSource(phi.ResultVersion);
                    }
                }
            }
        }
        return null;
    }

    public void UpdateCurrentSSANameForVariable(string nameVariable, string newName)
    {
        _variableNames[nameVariable] = newName;
    }
}
