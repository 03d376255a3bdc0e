/*
 * Answers, by name alone, whether a variable is visible from a basic block: it is if a parameter
 * has that name, or a local with that name lives in any enclosing control flow region up to the
 * root.
 */
using PeltaRo.Ssa.Variables;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.FlowAnalysis;
using Microsoft.CodeAnalysis.Operations;

namespace PeltaRo.Ssa.Assignements;

sealed class ScopeCheck {
    /// <summary>
    /// Only names are compared, so a same-named local in any enclosing region counts even if it is
    /// a different symbol; parameters are checked first.
    /// </summary>
    public bool IsVariableInScope(List<SSATargetInfo> methodParameter, BasicBlock basicBlock, string variableName) {
        if (methodParameter.Any(x => x.VariableName == variableName)) {
            return true;
        }

        var parentRegions = GetParentRegions(basicBlock);

        foreach (var region in parentRegions) {
            if (IsVariableDeclaredInRegion(region, variableName)) {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Innermost region first, ending at the outermost one, whose EnclosingRegion is null.
    /// </summary>
    static List<ControlFlowRegion> GetParentRegions(BasicBlock basicBlock) {
        var parentRegions = new List<ControlFlowRegion>();

        var currentRegion = basicBlock.EnclosingRegion;
        while (currentRegion != null) {
            parentRegions.Add(currentRegion);
            currentRegion = currentRegion.EnclosingRegion;
        }

        return parentRegions;
    }

    static bool IsVariableDeclaredInRegion(ControlFlowRegion region, string variableName) {
        if (ContainsLocalSymbolWithName(region, variableName)) {
            return true;
        }
        return false;
    }

    public static bool ContainsLocalSymbolWithName(ControlFlowRegion region, string symbolName) {
        return region.Locals.Any(local => local.Name == symbolName);
    }
}
