/*
 * Walks up the IOperation parent chain looking for ancestors that match a predicate, reporting
 * either whether one exists or the nearest one; Targets holds predicates such as local-function
 * detection.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Operations;

namespace PeltaRo.Utils;
internal static class ScopeUtil
{
    internal static class Targets
    {
        public static bool IsLocalFunctionOperation(IOperation operation) => operation is ILocalFunctionOperation;

    }


    public static bool hasMatchingParent(this IOperation operation, Func<IOperation, bool> predicate)
    {
        // The walk starts at Parent, so the operation itself is never tested.
        for (IOperation parent = operation.Parent; parent != null; parent = parent.Parent)
        {
            if (predicate(parent))
            {
                return true;
            }
        }
        return false;
    }

    public static IOperation getMatchingParent(IOperation operation, Func<IOperation, bool> predicate)
    {
        for (IOperation parent = operation.Parent; parent != null; parent = parent.Parent)
        {
            if (predicate(parent))
            {
                return parent;
            }
        }
        // Null when no ancestor matches, including a root operation.
        return null;
    }
}
