/*
 * Maps an operation to the operation it stands for as an assignment target. A flow capture is
 * replaced by its captured value, and a flow capture reference is resolved through the flow
 * solver. Any declaration expression left after that step is unwrapped to its inner expression.
 * For example, var (a, b) becomes the tuple (a, b). Capture resolution runs first so that a
 * capture standing for a declaration is also unwrapped.
 */
using PeltaRo.Ssa.Assignements;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.FlowAnalysis;
using Microsoft.CodeAnalysis.Operations;

namespace PeltaRo.Ssa.Variables;

internal sealed class ToTargetSolver : IReferenceSolver
{
    private readonly IFlowReferenceSolver Solver;

    internal ToTargetSolver(IFlowReferenceSolver solver)
    {
        Solver = solver;
    }
    static IOperation ResolvedPotentialDeclarationExpressionToExpression(IOperation targetOperation)
    {
        if (targetOperation is IDeclarationExpressionOperation declarationExpression)
        {
            targetOperation = declarationExpression.Expression;
        }
        return targetOperation;
    }
    IOperation ResolvedPotentialFlowCaptureToOperation(IOperation targetOperation)
    {
        if ( targetOperation is IFlowCaptureOperation || targetOperation is IFlowCaptureReferenceOperation )
        {
            // The type check just above means the exception at the end of ExchangeFromReference is
            // not reached from here.
            targetOperation = ExchangeFromReference(targetOperation, Solver);
        }
        return targetOperation;
    }
    static IOperation ExchangeFromReference(IOperation targetOperation, IFlowReferenceSolver solver)
    {
        if ( targetOperation is IFlowCaptureOperation flowCaptureOperation )
        {
            return flowCaptureOperation.Value;
        }
        if ( targetOperation is IFlowCaptureReferenceOperation flowCaptureReferenceOperation )
        {
            // The flow solver may return null, and null passes unchanged through the declaration
            // step.
            return solver.GetOneToOneOrNull(flowCaptureReferenceOperation);
        }
        throw new Exception();
    }
    public IReferenceSolver.ReferenceResolutionResult Resolve(IOperation operation)
    {
        return new IReferenceSolver.ReferenceResolutionResult(
            ResolvedPotentialDeclarationExpressionToExpression(ResolvedPotentialFlowCaptureToOperation(operation))
        );
    }
    /// <summary>
    /// Syntax lookups go straight to the wrapped flow solver.
    /// </summary>
    public IReadOnlyList<IOperation> GetOperationsBySyntaxNode(SyntaxNode syntaxNode)
    {
        return Solver.GetOperationsBySyntaxNode(syntaxNode);
    }
}
