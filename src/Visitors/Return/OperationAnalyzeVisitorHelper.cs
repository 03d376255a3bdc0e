/*
 * Walks an operation tree and records the operations visited while IsSkipped is false, so
 * IsInScope can later say whether an operation was recorded. The overrides push a skip flag around
 * object creation arguments, invocation receivers and arguments, conditional conditions, switch
 * values, property receivers and arguments, and is-pattern patterns, then pop it. Conditional
 * branches, switch case bodies and the is-pattern value are visited under the outer flag, so they
 * can still be recorded.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Operations;
using PeltaRo.Visitors.Walks;

namespace PeltaRo.Visitors.Return;

internal class OperationAnalyzeVisitorHelper : OperationInScopeTracker, IOperationAnalyzeHelper
{
    public override void Visit(IOperation operation)
    {
        if (!IsSkipped && operation != null) IOperationInScope.Add(operation);
        base.Visit(operation);
    }

    public OperationAnalyzeVisitorHelper(IOperation op) : base(op)
    {
    }

    /// <summary>
    /// The creation node itself was already recorded by Visit before dispatch; only its arguments
    /// are walked here, and its initializer is not visited.
    /// </summary>
    public override void VisitObjectCreation(IObjectCreationOperation operation)
    {
        PushSkipFlag(true);
        foreach (var arg in operation.Arguments)
            Visit(arg);
        PopSkipFlag();
    }

    public override void VisitInvocation(IInvocationOperation operation)
    {
        PushSkipFlag(true);

        Visit(operation.Instance);
        foreach (var arg in operation.Arguments)
            Visit(arg);

        PopSkipFlag();
    }

    public override void VisitConditional(IConditionalOperation operation)
    {
        PushSkipFlag(true);
        Visit(operation.Condition);
        PopSkipFlag();

        Visit(operation.WhenTrue);
        Visit(operation.WhenFalse);
    }

    public override void VisitSwitch(ISwitchOperation operation)
    {
        PushSkipFlag(true);
        Visit(operation.Value);
        PopSkipFlag();
        foreach (var switchCase in operation.Cases)
        {
            foreach (var statement in switchCase.Body)
                Visit(statement);
        }
    }

    public override void VisitPropertyReference(IPropertyReferenceOperation operation)
    {
        PushSkipFlag(true);
        Visit(operation.Instance);

        foreach (var arg in operation.Arguments)
            Visit(arg);
        PopSkipFlag();
    }

    public override void VisitIsPattern(IIsPatternOperation operation)
    {
        PushSkipFlag(true);
        Visit(operation.Pattern);
        PopSkipFlag();

        Visit(operation.Value);
    }

    public bool IsInScope(IOperation operation) => IOperationInScope.Contains(operation);
}
