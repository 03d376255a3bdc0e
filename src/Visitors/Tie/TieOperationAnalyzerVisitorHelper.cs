using System;
using System.Collections.Generic;
using System.Linq;
using PeltaRo.Visitors.Walks;
using PeltaRo.Visitors.Tie;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Operations;

namespace PeltaRo.Visitors.Tie
{
    /// <summary>
    /// Collects every operation type seen while walking an operation tree, deduplicated by symbol
    /// identity rather than by reference.
    /// </summary>
    internal class TieOperationAnalyzerVisitorHelper: ExpressionSurfaceVisitorHelper
    {
        /// <summary>
        /// SymbolEqualityComparer.Default makes the same type reached through different symbol
        /// instances count once.
        /// </summary>
        protected readonly HashSet<ITypeSymbol> _observedTypes = new HashSet<ITypeSymbol>(SymbolEqualityComparer.Default);
        public IEnumerable<ITypeSymbol> ObservedTypes => _observedTypes;

        public TieOperationAnalyzerVisitorHelper(IOperation op) : base(op) { }
        protected virtual void CollectType(IOperation operation)
        {
            if (operation?.Type != null)
            {
                _observedTypes.Add(operation.Type);
            }
        }

        // Override to collect types from all operations
        public override void Visit(IOperation operation)
        {
            // Skipped operations are still passed to the base walker so their children are
            // reached; only their own type is left out here, and their scope entry by the base.
            if (!IsSkipped && operation != null)
            {
                CollectType(operation);
            }
            base.Visit(operation);
        }

        /// <summary>
        /// Both sides of a conversion are kept, so an implicit widening still records the narrower
        /// source type.
        /// </summary>
        public override void VisitConversion(IConversionOperation operation)
        {
            if (operation.Type != null)
            {
                _observedTypes.Add(operation.Type);
            }

            // Also collect the source type
            if (operation.Operand?.Type != null)
            {
                _observedTypes.Add(operation.Operand.Type);
            }

            base.VisitConversion(operation);
        }

        public override void VisitSimpleAssignment(ISimpleAssignmentOperation operation)
        {
            // Collect types from assignments
            if (operation.Target?.Type != null)
            {
                _observedTypes.Add(operation.Target.Type);
            }
            base.VisitSimpleAssignment(operation);
        }

        public override void VisitCompoundAssignment(ICompoundAssignmentOperation operation)
        {
            if (operation.Target?.Type != null)
            {
                _observedTypes.Add(operation.Target.Type);
            }
            base.VisitCompoundAssignment(operation);
        }
    }
}
