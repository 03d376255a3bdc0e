/*
 * Provides small predicates over Roslyn operations that can be combined. FieldReferenceFilter and
 * PropertyReferenceFilter test the kind of an operation. OrFilter joins two filters and evaluates
 * the second only when the first returns false.
 */
using PeltaRo.Model;
using PeltaRo.Visitors;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Operations;


namespace PeltaRo.Ssa.Assignements;

internal sealed class AssignementSideAnalyzeTool
{
    internal interface IFilter
    {
        bool Apply(IOperation operation);
    }

    internal class OrFilter : IFilter
    {
        private readonly IFilter _filter1;
        private readonly IFilter _filter2;

        public OrFilter(IFilter filter1, IFilter filter2)
        {
            _filter1 = filter1;
            _filter2 = filter2;
        }

        public bool Apply(IOperation operation)
        {
            // For example, new OrFilter(new FieldReferenceFilter(), new PropertyReferenceFilter())
            // accepts both field and property references and rejects a local reference.
            return _filter1.Apply(operation) || _filter2.Apply(operation);
        }
    }

    internal class FieldReferenceFilter : IFilter
    {
        public bool Apply(IOperation operation)
        {
            return operation is IFieldReferenceOperation;
        }
    }

    internal class PropertyReferenceFilter : IFilter
    {
        public bool Apply(IOperation operation)
        {
            return operation is IPropertyReferenceOperation;
        }
    }

    internal static bool IsNot(IOperation operation, IFilter filter)
    {
        return filter.Apply(operation);
    }
}
