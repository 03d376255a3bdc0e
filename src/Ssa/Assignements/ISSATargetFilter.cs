/*
 * Declares a predicate that tells whether an operation matches.
 */
using Microsoft.CodeAnalysis;

namespace PeltaRo.Ssa.Assignements;

internal interface ISSATargetFilter
{
    bool match(IOperation operation);
}
