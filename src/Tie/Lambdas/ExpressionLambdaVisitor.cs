/*
 * Walks a Roslyn operation tree to gather the methods that a value may carry as a delegate. These
 * are anonymous functions, found directly, through conversions or delegate creations, or through
 * flow capture references, plus methods referenced as method groups. ExecuteGoalForIOperation
 * sorts each operation into one of these cases, and every match ends in AddObservedSymbol. The
 * Visit overrides steer the walk: conditions, patterns, guards, switch values and call or
 * constructor arguments are visited between PushSkipFlag and PopSkipFlag. Branch results, arm
 * values, coalesce operands, invocation receivers and the value tested by an is-pattern are
 * visited outside that bracket.
 */
using PeltaRo.Expressions.FlowReferences;
using PeltaRo.Ssa.Assignements;
using PeltaRo.Utils;
using PeltaRo.Visitors.Inners;
using PeltaRo.Visitors.Tie;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.FlowAnalysis;
using Microsoft.CodeAnalysis.Operations;
using System;
using System.Linq;

namespace PeltaRo.Tie.Lambdas;

/// <summary>
/// Expressions visitor helper to search for anonymous passing methods.
/// </summary>
internal sealed class ExpressionLambdaVisitor : OperationAnalyzeVisitorHelper<IMethodSymbol>
{

    /// <summary>
    /// Maps a flow capture reference to the operation it stands for; used only in
    /// VisitFlowCaptureReference.
    /// </summary>
    private readonly IFlowReferenceSolver _solver;
    /// <summary>
    /// Needed only by the extractor fallback in VisitFlowCaptureReference; CanSolveTypes gates that
    /// path on this being non-null.
    /// </summary>
    private SemanticModel? _semanticModel;

    #region Constructor 

    /// <summary>
    /// Initialize the visitor.
    /// </summary>
    /// <param name="op">Reference operation</param>
    public ExpressionLambdaVisitor(IOperation op, IFlowReferenceSolver solver,  SemanticModel model) : base(op)
    {
        _solver = solver;
        _semanticModel = model;
    }
    #endregion

    /// <inheritdoc />
    protected override void ExecuteGoalForIOperation(IOperation operation)
    {
        // Each case hands a distinct operation shape to its collector; any other operation kind
        // collects nothing here.
        switch (operation)
        {
            case IAnonymousFunctionOperation uop:
                CollectAnonymousMethodFromOperation(uop);
                break;

            // IFlowAnonymousFunctionOperation is the form a lambda takes inside a
            // ControlFlowGraph, so both tree and flow-graph input are covered.
            case IFlowAnonymousFunctionOperation fop:
                CollectAnonymousMethodFromFlowOperation(fop);
                break;

            case IConversionOperation cop:
                CollectAnonymousMethodFromConversion(cop);
                break;

            case IDelegateCreationOperation dop:
                CollectAnonymousMethodFromDelegateCreation(dop);
                break;

            // Method groups skip the MethodKind.AnonymousFunction check, so a named method passed
            // as a delegate is collected too.
            case IMethodReferenceOperation rop:
                CollectMethodGroupFromOperation(rop);
                break;
        }
    }

    #region Assignments

    /// <inheritdoc />
    public override void VisitSimpleAssignment(ISimpleAssignmentOperation operation)
        => Visit(operation.Value);

    /// <inheritdoc />
    public override void VisitCompoundAssignment(ICompoundAssignmentOperation operation)
        => Visit(operation.Value);

    /// <inheritdoc />
    public override void VisitAnonymousFunction(IAnonymousFunctionOperation operation)
        => base.VisitAnonymousFunction(operation);

    /// <inheritdoc />
    public override void VisitFlowAnonymousFunction(IFlowAnonymousFunctionOperation operation)
        => base.VisitFlowAnonymousFunction(operation);

    #endregion

    #region Invocation / control flow

    /// <inheritdoc />
    public override void VisitInvocation(IInvocationOperation operation)
    {
        // Arguments are walked inside the skip bracket. The receiver is walked with the bracket
        // lifted, and the flag is then pushed again so the final PopSkipFlag stays balanced. For
        // example, in list.ForEach(x => ...) the receiver list is walked outside the bracket and
        // the lambda argument inside it.
        PushSkipFlag();
        if (operation.Instance != null)
        {
            PopSkipFlag();
            Visit(operation.Instance);
            PushSkipFlag();
        }

        foreach (var argument in operation.Arguments)
            Visit(argument);

        PopSkipFlag();
    }

    /// <inheritdoc />
    public override void VisitConditional(IConditionalOperation operation)
    {
        // The condition only chooses a branch, so it is bracketed; either branch can be the
        // result, so both are walked outside the bracket.
        PushSkipFlag();
        Visit(operation.Condition);
        PopSkipFlag();
        Visit(operation.WhenTrue);
        Visit(operation.WhenFalse);
    }

    /// <inheritdoc />
    public override void VisitSwitch(ISwitchOperation operation)
    {
        PushSkipFlag();
        Visit(operation.Value);
        PopSkipFlag();

        // Case labels and clauses are not visited; only the statements in each section body are.
        foreach (var switchCase in operation.Cases)
        {
            foreach (var body in switchCase.Body)
                Visit(body);
        }
    }

    /// <inheritdoc />
    public override void VisitSwitchExpression(ISwitchExpressionOperation operation)
    {
        PushSkipFlag();
        Visit(operation.Value);
        PopSkipFlag();
        foreach (var arm in operation.Arms)
        {
            // Pattern and optional guard only select the arm; the arm value is what the switch
            // expression yields, so it is visited after the bracket closes.
            PushSkipFlag();
            Visit(arm.Pattern);
            if (arm.Guard is not null)
                Visit(arm.Guard);
            PopSkipFlag();

            Visit(arm.Value);
        }
    }

    /// <inheritdoc />
    public override void VisitCoalesce(ICoalesceOperation operation)
    {
        // Either operand can be the result of ??, so neither is bracketed.
        Visit(operation.Value);
        Visit(operation.WhenNull);
    }

    #endregion

    /// <inheritdoc />
    public override void VisitObjectCreation(IObjectCreationOperation operation)
    {
        // Constructor arguments are walked under the skip flag; an object initializer is not
        // visited at all.
        PushSkipFlag();
        foreach (var argument in operation.Arguments)
            Visit(argument);
        PopSkipFlag();
    }

    /// <inheritdoc />
    public override void VisitPropertyReference(IPropertyReferenceOperation operation)
    {
        // Both the receiver and the index arguments are bracketed, unlike VisitInvocation, where
        // the receiver is walked outside the bracket.
        PushSkipFlag();
        Visit(operation.Instance);
        foreach (var argument in operation.Arguments)
            Visit(argument);
        PopSkipFlag();
    }

    /// <inheritdoc />
    public override void VisitIsPattern(IIsPatternOperation operation)
    {
        // The pattern is bracketed, while the tested value is walked outside the bracket, after it
        // closes.
        PushSkipFlag();
        Visit(operation.Pattern);
        PopSkipFlag();
        Visit(operation.Value);
    }

    #region References

    /// <inheritdoc />
    public override void VisitConversion(IConversionOperation operation)
        => base.VisitConversion(operation);

    /// <inheritdoc />
    public override void VisitConditionalAccess(IConditionalAccessOperation operation)
    {
        // Both the accessed operand and the WhenNotNull part are visited without a bracket.
        Visit(operation.Operation);
        Visit(operation.WhenNotNull);
    }

    /// <inheritdoc />
    public override void VisitFlowCaptureReference(IFlowCaptureReferenceOperation operation)
    {
        var uresult = _solver.Resolve(operation);

        // A one-to-one resolution with a target operation is followed only when hasMatchingParent
        // returns false for a predicate matching the target's syntax node and span. This keeps a
        // capture from sending the walk back into an operation with that same syntax.
        if (uresult is { Status: IReferenceSolver.ReferenceResolutionStatus.OneToOne, Operation: not null }
            && !operation.hasMatchingParent((op) => op.Syntax == uresult.Operation.Syntax  && op.Syntax.Span == uresult.Operation.Syntax.Span))
        {
            Visit(uresult.Operation);
        }
        else if (CanSolveTypes())
        {
            // Fallback for ambiguous or unresolved captures: the extractor's items are narrowed to
            // anonymous-function symbols before they are collected.
            var syntaxRef = new SurfaceFlowReferenceSyntaxExtractor(operation, _solver, _semanticModel!);
            syntaxRef.ExtractedItems.ForEach(item =>
            {
                if (item.Symbol is IMethodSymbol methodSymbol && IsAnonymousMethod(methodSymbol))
                    CollectAnonymousMethod(methodSymbol);
            });
        }
    }
    #endregion

    #region Helpers

    /// <summary>
    /// Verify if the internal type management is possible for the current expression.
    /// </summary>
    /// <returns>True if it's possible; Otherwise, false.</returns>
    private bool CanSolveTypes() 
        => _semanticModel is not null;
    

    /// <summary>
    /// Verify if is an anonymous method.
    /// </summary>
    /// <param name="methodSymbol">Method symbol to verify.</param>
    /// <returns>True if it's an anonymous method; Otherwise, false.</returns>
    private static bool IsAnonymousMethod(IMethodSymbol methodSymbol)
        => methodSymbol.IsKind(MethodKind.AnonymousFunction);

    /// <summary>
    /// Collect a anonymous method combined from method symbol and operation for syntax.
    /// </summary>
    /// <param name="methodSymbol">Method symbol to collect</param>
    /// <param name="operation">Operation of the node.</param>
    private void CollectAnonymousMethod(IMethodSymbol methodSymbol, IOperation? operation = null)
    {
        // Guards every anonymous-function path, so a symbol of any other MethodKind is dropped
        // here even if a caller skipped the check.
        if (methodSymbol is null || !IsAnonymousMethod(methodSymbol))
            return;

        AddObservedSymbol(methodSymbol);
    }

    /// <summary>
    /// Collect a anonymous method combined from method symbol and operation for syntax.
    /// </summary>
    /// <param name="methodSymbol">Method symbol to collect</param>
    /// <param name="operation">Operation of the node.</param>
    private void CollectAnonymousMethodFromSymbol(IMethodSymbol? methodSymbol, IOperation? operation)
    {
        if (methodSymbol is not null && IsAnonymousMethod(methodSymbol))
            CollectAnonymousMethod(methodSymbol);
    }

    private void CollectAnonymousMethodFromOperation(IAnonymousFunctionOperation operation)
        => CollectAnonymousMethodFromSymbol(operation.Symbol, operation);

    private void CollectAnonymousMethodFromFlowOperation(IFlowAnonymousFunctionOperation operation)
        => CollectAnonymousMethodFromSymbol(operation.Symbol, operation);

    private void CollectAnonymousMethodFromConversion(IConversionOperation operation)
    {
        // Only a lambda that is the direct operand counts, as in (Func<int>)(() => 1); converting
        // a variable that holds a delegate collects nothing here.
        if (operation.Operand is IAnonymousFunctionOperation { Symbol: { } lambdaSymbol } && IsAnonymousMethod(lambdaSymbol))
            CollectAnonymousMethod(lambdaSymbol);
    }

    private void CollectAnonymousMethodFromDelegateCreation(IDelegateCreationOperation operation)
    {
        // For Action a = Foo; the target is an IMethodReferenceOperation, and for a lambda it is
        // an IAnonymousFunctionOperation; any other target is ignored.
        var delegateTarget = operation.Target;

        switch (delegateTarget)
        {
            case IAnonymousFunctionOperation { Symbol: { } lambdaSymbol } when IsAnonymousMethod(lambdaSymbol):
                CollectAnonymousMethod(lambdaSymbol);
                break;

            case IMethodReferenceOperation methodRef:
                CollectMethodGroupFromOperation(methodRef);
                break;
        }
    }

    private void CollectMethodGroupFromOperation(IMethodReferenceOperation methodRef)
    {
        // Tolerates a null reference or a null Method; any referenced method symbol is added
        // whatever its kind.
        if (methodRef?.Method != null)
        {
            AddObservedSymbol(methodRef.Method);
        }
    }

    #endregion
}
