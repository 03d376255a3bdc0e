using System;
using System.Collections.Generic;
using System.Linq;
using PeltaRo;
using Microsoft.CodeAnalysis;



namespace PeltaRo.Visitors.Tie
{
    internal static class TieUtil
    {
        
        /// <summary>
        /// Returns the first ancestor of right, in right's walk order, that is also an ancestor of
        /// left; for two classes sharing only object, object is found before any interface.
        /// </summary>
        public static INamedTypeSymbol? FindClosestSuperType(
            INamedTypeSymbol left,
            INamedTypeSymbol right)
        {
            // A null on either side yields null instead of throwing.
            if (left == null || right == null)
                return null;

            // Collect all ancestors of left: types, interfaces and base types (including itself at index 0)
            var leftAncestors = GetAllBaseTypesAndInterfaces(left)
                .ToHashSet(SymbolEqualityComparer.Default);

            // Walk right's ancestors (also including itself at index 0)
            // and return the first one that is also an ancestor of left.
            foreach (var ancestor in GetAllBaseTypesAndInterfaces(right))
            {
                // Because base classes are yielded before interfaces, a shared base class wins
                // over a shared interface.
                if (leftAncestors.Contains(ancestor))
                    return ancestor;
            }

            return null; // no common ancestor found
        }

        // Helper to collect all base types and interfaces, including the type itself.
        // The traversal starts at index 0 (the type itself) and goes up the chain:
        // currentType -> baseType -> base-baseType -> ... -> object
        // and also collects all interfaces
        private static IEnumerable<INamedTypeSymbol> GetAllBaseTypesAndInterfaces(INamedTypeSymbol type)
        {
            // Index 0: the type itself
            yield return type;

            var current = type.BaseType;
            while (current != null)
            {
                yield return current;
                current = current.BaseType;
            }

            // AllInterfaces already includes interfaces inherited from base types, so the base
            // chain needs no separate interface walk.
            foreach (var iface in type.AllInterfaces)
                yield return iface;
        }


        

    }
}
