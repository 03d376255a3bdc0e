/*
 * Works out which locals and parameters an assignment writes, as SSATargetInfo entries, and
 * whether an assignment qualifies for SSA renaming at all. Targets are resolved through a
 * ToTargetSolver built on the flow reference solver, which unwraps flow captures and declaration
 * expressions. Retargeted operations are excluded through the helper, and
 * AssignementVariableFilterTool makes the final decision on each target. Tuple targets are handed
 * to DeConstructionVariableTool, which calls back into AddSSATargetInfos for each element, so
 * nested deconstructions are covered by mutual recursion.
 */
using PeltaRo.Ssa.Assignements;
using PeltaRo.Ssa.Environment;
using PeltaRo.Ssa.Caldetec;
using PeltaRo.Logging;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Operations;

namespace PeltaRo.Ssa.Variables;

internal sealed class SSANaming
{
    private readonly IFlowReferenceSolver Solver;
    private readonly IReferenceSolver ToTargetResolver;
    private readonly IFieldRetargetedHelper _retarget_helper;
    public SSANaming(IFlowReferenceSolver solver, IFieldRetargetedHelper helper)
    {
        Solver = solver;
        // Both resolvers sit on the same flow solver, so flow captures map the same way whether
        // this class or the deconstruction tool resolves them.
        ToTargetResolver = new ToTargetSolver(solver);
        _retarget_helper = helper;
    }
    public IFlowReferenceSolver FlowReferenceSolver => Solver;
    public IReferenceSolver TargetReferenceSolver => ToTargetResolver;
    /// <summary>
    /// Accepts either a bare assignment or an expression statement whose operation is an
    /// assignment, such as the statement x = 1;. Any other operation yields an empty sequence.
    /// </summary>
    public IEnumerable<SSATargetInfo> GetSSATargetNames(IOperation operation)
    {
        if (_retarget_helper.IsRetargeted(operation)) { return Enumerable.Empty<SSATargetInfo>(); }
        if ( operation is IAssignmentOperation assignment )
        {
            return GetSSATargetNames(assignment);
        }
        if ( operation is IExpressionStatementOperation expressionStatementOperation &&
            expressionStatementOperation.Operation is IAssignmentOperation assignment2 )
        {
            return GetSSATargetNames(assignment2);
        }
        return Enumerable.Empty<SSATargetInfo>();
    }

    /// <summary>
    /// Returns the operation itself when it is an assignment, returns the inner assignment of an
    /// expression statement, and returns null otherwise.
    /// </summary>
    public static IOperation? ExtractAssignementOperationFromPotentialExp(IOperation operation)
    {
        if 
        (operation  is IAssignmentOperation|| 
            operation is IExpressionStatementOperation {Operation: IAssignmentOperation})
        {
            if(operation is IExpressionStatementOperation statementOperation)
            {
                return statementOperation.Operation;
            }
            return operation;
        }
        return null;
    }
    /// <summary>
    /// The result is never null: it is an empty list when the operation is retargeted or its target
    /// resolves to null. For (a, b) = t the resolved target is a tuple, so both a and b are
    /// collected.
    /// </summary>
    public IEnumerable<SSATargetInfo> GetSSATargetNames(IAssignmentOperation operation)
    {
        if(_retarget_helper.IsRetargeted(operation)) { return Enumerable.Empty<SSATargetInfo>(); }
        var ssaTargetInfos = new List<SSATargetInfo>();
        var target = operation.Target;
        // Resolution can give null, which gives no target names.
        target = ToTargetResolver.GetOneToOneOrNull(target);
        if (target == null) { return ssaTargetInfos; }

        DeConstructionVariableTool deConstructionVariableTool = new(this, _retarget_helper);
        AddSSATargetInfos(target, ref ssaTargetInfos, deConstructionVariableTool);
        return ssaTargetInfos;
    }

    /// <summary>
    /// The list is only appended to. Kinds that no case names fall out of the switch and add
    /// nothing, as do the field, property, array-element and similar references in the last group.
    /// </summary>
    internal static void AddSSATargetInfos(IOperation targetOperation, ref List<SSATargetInfo> ssaTargetInfos, DeConstructionVariableTool helper)
    {
        switch (targetOperation.Kind)
        {
            case OperationKind.LocalReference:
                var localRef = (ILocalReferenceOperation)targetOperation;
                // The name is used both as the current and the initial name. The by-reference flag
                // keeps its default of false here, even for ref locals.
                ssaTargetInfos.Add(new SSATargetInfo(localRef.Local.Name, localRef.Local, localRef.Local.Name));
                break;
            case OperationKind.ParameterReference:
                var parameterRef = (IParameterReferenceOperation)targetOperation;
                // Only ref and out parameters are flagged; see IsReference.
                var isReference = SSATargetInfo.IsReference(parameterRef.Parameter);
                ssaTargetInfos.Add(new SSATargetInfo(parameterRef.Parameter.Name, parameterRef.Parameter, parameterRef.Parameter.Name, isReference));
                break;
            case OperationKind.Tuple:
                var tupleOperation = (ITupleOperation)targetOperation;
                // Recursive call for nested tuples
                ssaTargetInfos.AddRange(helper.GetSSATargetNames(tupleOperation));
                break;
            case OperationKind.ArrayElementReference:
            case OperationKind.FieldReference:
            case OperationKind.MethodReference:
            case OperationKind.PropertyReference:
            case OperationKind.InstanceReference:
                break;
        }
    }

    internal static bool HasSameName(IVariableDeclaratorOperation localDeclaration, string name)
    {
        return localDeclaration.Symbol.Name == name;
    }
    /// <summary>
    /// Resolves through the flow solver and then unwraps an expression statement. A deconstruction
    /// assignment is delegated to the deconstruction tool. For any other operation that is not an
    /// assignment, the operation that was passed in is tested as the target.
    /// </summary>
    internal bool IsSSAInvolvedForAssignement(IOperation operation)
    {
        IOperation expressionTarget = operation;
        IOperation target = operation;
        DeConstructionVariableTool deConstructionVariableTool = new DeConstructionVariableTool(this, _retarget_helper);
        target = Solver.GetOneToOneOrNull(target);
        target = ExtractAssignementOperationFromPotentialExp(target)!;
        if (target is IDeconstructionAssignmentOperation deconstructionAssignmentOperation)
        {
            return deConstructionVariableTool.IsSSAInvolved(deconstructionAssignmentOperation);
        }

        // Only get the target an assignment ...
        if (target is IAssignmentOperation assignmentOperation)
        {
            expressionTarget = assignmentOperation.Target;
        }
        // For x = y this tests x, the written side, not the assigned value.
        var okTarget = IsSSAInvolvedForFinalTarget(expressionTarget);
        if ( !okTarget )
        {
            return false;
        }

        var okGetTarget = GetSSATargetNames(target) != null;
        return okTarget && okGetTarget;
    }

    /// <summary>
    /// A target that resolves to null is logged at Debug with its source text and rejected. A
    /// retargeted target is also rejected. Otherwise the filter tool's match decides the result.
    /// </summary>
    internal bool IsSSAInvolvedForFinalTarget(IOperation operation)
    {
        IOperation expressionTarget = operation;
        expressionTarget = ToTargetResolver.GetOneToOneOrNull(expressionTarget);

        if ( expressionTarget == null)
        {
            LogManager.Instance.Log(new Message
                (Severity.Debug, "SSANaming_NullTargetOperation", operation.Syntax.ToString()));
            return false;
        }
        if (_retarget_helper.IsRetargeted(expressionTarget)) { return false; }
        var assignementFilterSelector = new AssignementVariableFilterTool();
        var rootVariableFilteredOk = assignementFilterSelector.match(expressionTarget);
        return rootVariableFilteredOk;
    }

}

/// <summary>
/// VariableName is the current name, which may carry a version, while InitialVariableName keeps the
/// source name for comparing roots.
/// </summary>
public sealed class SSATargetInfo
{
    public SSATargetInfo(string variableName, ISymbol symbol, string initialValue, bool _isReference = false)
    {
        VariableName = variableName;
        InitialVariableName = initialValue;
        Symbol = symbol;
        IsAParameterByReference = _isReference;
    }

    public string VariableName { get; }
    public string InitialVariableName { get; }

    public ISymbol Symbol { get; }
    public bool IsAParameterByReference { get; }
    /// <summary>
    /// True for two versions of the same variable, for example x_1 and x_2 that both have the
    /// initial name x and the same symbol.
    /// </summary>
    public bool SameRoot(SSATargetInfo other)
    {
        return InitialVariableName == other.InitialVariableName && Symbol.Equals(other.Symbol);
    }
    /// <summary>
    /// Equality and the hash code use only VariableName and Symbol. The initial name and the
    /// reference flag do not affect dictionary or set lookups.
    /// </summary>
    public override bool Equals(object? obj)
    {
        return obj is SSATargetInfo other &&
               VariableName == other.VariableName &&
               Symbol.Equals(other.Symbol);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(VariableName, Symbol);
    }
    public static bool IsReference(IParameterSymbol parameterSymbol)
    {
        // Ref and out parameters count as by-reference. In parameters do not.
        return parameterSymbol.RefKind == RefKind.Ref || parameterSymbol.RefKind == RefKind.Out;
    }
    public static bool IsReference(ILocalSymbol localSymbol)
    {
        return localSymbol.RefKind == RefKind.Ref;
    }
    /// <summary>
    /// Only local and parameter references are looked up. Any other kind returns null. The first
    /// info whose symbol matches is returned.
    /// </summary>
    internal static SSATargetInfo? GetForSymbol(IEnumerable<SSATargetInfo> infos, IOperation elementOperation)
    {
        ISymbol? symbol = null;
        switch ( elementOperation.Kind )
        {
            case OperationKind.LocalReference:
                symbol = ((ILocalReferenceOperation)elementOperation).Local;
                break;
            case OperationKind.ParameterReference:
                symbol = ((IParameterReferenceOperation)elementOperation).Parameter;
                break;
        }
        if ( symbol != null )
        {
            foreach ( var info in infos )
            {
                if ( info.Symbol.Equals(symbol) )
                {
                    return info;
                }
            }
        }
        return null;
    }
}
