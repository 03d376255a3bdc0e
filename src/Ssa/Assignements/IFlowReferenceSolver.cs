using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.FlowAnalysis;

namespace PeltaRo.Ssa.Assignements;


public interface IFlowReferenceSolver : IReferenceSolver {
    /// <summary>
    /// Resolves a flow capture reference operation to the values captured for it.
    /// </summary>
    /// <param name="flowCaptureReference">The flow capture reference operation to resolve.</param>
    /// <returns>The resolution result.</returns>
    IReferenceSolver.ReferenceResolutionResult Resolve(IFlowCaptureReferenceOperation flowCaptureReference);

    /// <summary>
    /// A singleton instance of an IFlowReferenceSolver that performs no operations.
    /// </summary>
    static readonly IFlowReferenceSolver NoOpInstance = new NoOpFlowReferenceSolver();

    /// <summary>
    /// Every resolution returns a result holding a null operation, and syntax lookups return an
    /// empty list.
    /// </summary>
    private class NoOpFlowReferenceSolver : IFlowReferenceSolver {
        public IReferenceSolver.ReferenceResolutionResult Resolve(IFlowCaptureReferenceOperation flowCaptureReference) => new(default(IOperation)!);
        public IReferenceSolver.ReferenceResolutionResult Resolve(IOperation operation) => new(default(IOperation)!);

        public IReadOnlyList<IOperation> GetOperationsBySyntaxNode(SyntaxNode syntaxNode) {
            return Array.Empty<IOperation>();
        }
    }
}
