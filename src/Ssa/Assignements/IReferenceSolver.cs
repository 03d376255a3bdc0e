/*
 * Declares a resolver that maps an operation to the operation or operations it refers to, and that
 * lists the operations tied to a syntax node. The nested result struct records either a one-to-one
 * or a one-to-many resolution, and it can flatten either shape into one list.
 */
using System.Collections.Generic;
using Microsoft.CodeAnalysis;

namespace PeltaRo.Ssa.Assignements;

public interface IReferenceSolver
{
    ReferenceResolutionResult Resolve(IOperation operation);
    IReadOnlyList<IOperation> GetOperationsBySyntaxNode(SyntaxNode syntaxNode);

    /// <summary>
    /// For default(ReferenceResolutionResult), Status is OneToOne, the zero value, and Operation is
    /// null, so ToSingleList returns an empty array.
    /// </summary>
    public readonly struct ReferenceResolutionResult
    {
        public IOperation Operation { get; }
        public ReferenceResolutionStatus Status { get; }

        public IReadOnlyList<IOperation> Operations { get; }

        public ReferenceResolutionResult(IOperation operation)
        {
            Operation = operation;
            Status = ReferenceResolutionStatus.OneToOne;
            Operations = null;
        }

        public ReferenceResolutionResult(IReadOnlyList<IOperation> operations)
        {
            Operation = null;
            Status = ReferenceResolutionStatus.OneToMany;
            Operations = operations;
        }

        /// <summary>
        /// OneToOne yields a new one-element array, while OneToMany returns the stored list itself
        /// rather than a copy. A null payload in either case yields an empty array.
        /// </summary>
        public IReadOnlyList<IOperation> ToSingleList()
        {
            if (Status == ReferenceResolutionStatus.OneToOne && Operation != null)
                return new[] { Operation };

            if (Status == ReferenceResolutionStatus.OneToMany && Operations != null)
                return Operations;

            return Array.Empty<IOperation>();
        }
    }

    public enum ReferenceResolutionStatus
    {
        OneToOne,
        OneToMany
    }
}
