/*
 * Wraps a Roslyn BasicBlock as a graph node that carries its links (successors, predecessors,
 * immediate dominator, dominance frontier, child blocks), its phi functions and its SSA renaming
 * state. Each rename of an assignment target is recorded twice: per operation, as the set of
 * targets that operation now writes, and per variable, as an ordered history of new names. Lookups
 * of a variable's latest name check this block's history first and then its phi functions.
 * Current-name tracking during flow is forwarded to an SSAFlowNameManager built over this node.
 */
using System.Collections.Generic;
using PeltaRo.Ssa.Caldetec;
using Microsoft.CodeAnalysis.FlowAnalysis;
using Microsoft.CodeAnalysis;
using System.Linq;
using PeltaRo.Ssa.Variables;


namespace PeltaRo.Model   ;
public class CfgNode: IDecoratedGraphNode<CfgNode>, ISSATargetRenameProvider, ISSAPhiContainer, ISSAFlowNameManager
{

    public BasicBlock BasicBlock { get; }

    // Cfg element
    public int Id => this.BasicBlock.Ordinal;
    public CfgNode? ImmediateDominator { get; set; }

    public List<CfgNode> Successors { get; set; } = [];
    public List<CfgNode> Predecessors { get; set; } = [];
    public List<CfgNode> DominanceFrontier { get; set; } = [];
    public List<CfgNode> ChildBlocks { get; set; } = [];

    public List<PhiFunction> PhiFunctions { get; set; } = [];

    /// <summary>
    /// Keyed by operation instance. Each value lists the SSA targets that operation writes after
    /// renaming.
    /// </summary>
    public Dictionary<IOperation, IEnumerable<SSATargetInfo>> OperationToSSATargetNameMapping { get; }
        = new Dictionary<IOperation, IEnumerable<SSATargetInfo>>();

    /// <summary>
    /// For each variable, every new name given in this block, in the order ReplaceTargetFor was
    /// called. The lookup methods return the last entry.
    /// </summary>
    private readonly Dictionary<SSATargetInfo, List<string>> _operationVarNameToSSATargetMapping =
        new Dictionary<SSATargetInfo, List<string>>();
    private readonly SSAFlowNameManager _ssaFlowNameManager;

    public CfgNode(BasicBlock block)
    {   
        this.BasicBlock = block;
        // The three ISSAFlowNameManager members below only forward to this manager.
        _ssaFlowNameManager = new SSAFlowNameManager(this);
    }

    #region Implementation of ISSAFlowNameManager

    public bool HasACurrentSSANameForVariable(string nameVariable)
    {
        return _ssaFlowNameManager.HasACurrentSSANameForVariable(nameVariable);
    }
    public string GetCurrentSSANameForVariable(string nameVariable)
    {
        return _ssaFlowNameManager.GetCurrentSSANameForVariable(nameVariable);
    }

    public void UpdateCurrentSSANameForVariable(string nameVariable, string newName)
    {
        _ssaFlowNameManager.UpdateCurrentSSANameForVariable(nameVariable, newName);
    }
    #endregion


    internal IEnumerable<object> GetOperations()
    {
        return BasicBlock.Operations as IEnumerable<object>;
    }

    /// <summary>
    /// Sets newTargetName as the target this assignment writes for rootVarName's symbol. A target
    /// with the same symbol is dropped first, compared with SymbolEqualityComparer.Default, and
    /// other targets are kept. The name is also appended to the variable's history. Example: with
    /// targets {x_1, y_1}, renaming x to x_2 leaves {y_1, x_2}, and x's history gains x_2.
    /// </summary>
    public void ReplaceTargetFor(IOperation assignment, string newTargetName, SSATargetInfo rootVarName)
    {

        if (OperationToSSATargetNameMapping.TryGetValue(assignment, out var targets))
        {
            var filteredTargets = targets.Where(t => !t.Symbol.Equals(rootVarName.Symbol, SymbolEqualityComparer.Default)).ToList();
            filteredTargets.Add(new SSATargetInfo(newTargetName, rootVarName.Symbol, rootVarName.VariableName, rootVarName.IsAParameterByReference));
            OperationToSSATargetNameMapping[assignment] = filteredTargets;
        }
        else
        {
            OperationToSSATargetNameMapping[assignment] = new List<SSATargetInfo> {
                new SSATargetInfo(newTargetName, rootVarName.Symbol, rootVarName.VariableName, rootVarName.IsAParameterByReference)
            };
        }

        if (!_operationVarNameToSSATargetMapping.ContainsKey(rootVarName))
        {
            _operationVarNameToSSATargetMapping[rootVarName] = new List<string>();
        }

        _operationVarNameToSSATargetMapping[rootVarName].Add(newTargetName);
    }



    public bool HasNewTargetNames(IOperation assignment)
    {
        var targets = GetNewTargetNames(assignment);
        return targets != null && targets.Any();
    }


    public IEnumerable<SSATargetInfo> GetNewTargetNames(IOperation assignment)
    {

        if (!OperationToSSATargetNameMapping.TryGetValue(assignment, out var targets))
        {
            return Enumerable.Empty<SSATargetInfo>();
        }

        return targets;
    }

    /// <summary>
    /// Flattens the targets of all operations. Distinct relies on SSATargetInfo's own equality.
    /// </summary>
    public List<SSATargetInfo> GetAllNewTargetNames()
    {
        return OperationToSSATargetNameMapping.Values
            .SelectMany(x => x)
            .Distinct()
            .ToList();

    }

    /// <summary>
    /// Returns the newest name appended by ReplaceTargetFor for this variable, or null if there is
    /// none. Unlike GetLastNewTargetName, it does not consult phi functions.
    /// </summary>
    internal string? GetLastNewNameFromAssignement(SSATargetInfo targetInfo)
    {
        if (this._operationVarNameToSSATargetMapping.TryGetValue(targetInfo, out var rslt) && rslt.Any())
        {
            return rslt.Last();
        }
        else
        {
            return null;
        }
    }

    internal bool HasALastRenameFromAssignementFor(SSATargetInfo targetInfo)
    {
        var rslt = GetLastNewNameFromAssignement(targetInfo);
        return rslt != null;
    }

    /// <summary>
    /// A rename made inside this block wins. Otherwise the result is the versioned name of the
    /// first phi function whose Variable is == to the argument, or null if there is none.
    /// </summary>
    internal string? GetLastNewTargetName(SSATargetInfo variable)
    {
        if (this._operationVarNameToSSATargetMapping.TryGetValue(variable, out var rslt) && rslt.Any())
        {
            return rslt.Last();
        }
        foreach (var item in this.PhiFunctions)
        {
            if (item.Variable == variable)
            {
                return item.GetVersionedVariableName();
            }

        }
        return null;
    }

    /// <summary>
    /// Same lookup, matched by plain variable name. The first history entry (in dictionary
    /// enumeration order) that has this name and at least one rename wins; phi functions are
    /// checked after that.
    /// </summary>
    internal string? TestMethod_GetNewTargetNameByString(string variableName)
    {
        foreach (var item in _operationVarNameToSSATargetMapping)
        {
            if (item.Key.VariableName == variableName)
            {
                var value = item.Value;
                if (value.Any())
                {
                    return value.Last();
                }
            }
        }
        foreach (var item in PhiFunctions)
        {
            if (item.Variable.VariableName == variableName)
            {
                return item.GetVersionedVariableName();
            }
        }
        return null;
    }
}
