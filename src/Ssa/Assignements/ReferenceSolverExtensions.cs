/*
 * Helpers that turn a solver's resolution result into either one operation or a filtered list, so
 * callers skip the status checks.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.FlowAnalysis;
using static PeltaRo.Utils.OperationUtil;

namespace PeltaRo.Ssa.Assignements;

public static class ReferenceSolverExtensions {
    /// <summary>
    /// Gives null for every status other than OneToOne, including a one-to-many resolution.
    /// </summary>
    public static IOperation? GetOneToOneOrNull(this IReferenceSolver solver, IOperation operation) {
        var result = solver.Resolve(operation);
        if (result.Status != IReferenceSolver.ReferenceResolutionStatus.OneToOne) {
            return null;
        }
        return result.Operation;
    }

    /// <summary>
    /// A null solver or predicate, a single result failing the predicate, or any status besides
    /// OneToOne and OneToMany gives an empty array. Many results are narrowed by
    /// FlowReferenceUtil.FilterSignificantOperations with the same predicate.
    /// </summary>
    public static IReadOnlyList<IOperation> GetAllFiltered(
        this IReferenceSolver solver,
        IFlowCaptureReferenceOperation operation,
        Func<IOperation, bool> predicate) {
        if (solver == null || predicate == null) {
            return Array.Empty<IOperation>();
        }
        var result = solver.Resolve(operation);
        if (result.Status == IReferenceSolver.ReferenceResolutionStatus.OneToOne) {
            if (result.Operation != null && predicate(result.Operation)) {
                return new[] { result.Operation };
            }
            return Array.Empty<IOperation>();
        }
        if (result.Status == IReferenceSolver.ReferenceResolutionStatus.OneToMany && result.Operations != null) {
            return FlowReferenceUtil.FilterSignificantOperations(result.Operations, predicate);
        }
        return Array.Empty<IOperation>();
    }
}
