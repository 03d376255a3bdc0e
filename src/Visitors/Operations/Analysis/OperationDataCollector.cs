/*
 * Holds state that an inference pass pushes into it: the current target operation, the model
 * Operation built for that target, and a list of pre-visit requests. Each request is a kind plus a
 * context and a property operation. Callers add requests with PreVisitToDo and later read them
 * back by kind through GetPreVisitsByKind, in the order they were added.
 */
using PeltaRo.Model;
using Microsoft.CodeAnalysis;

namespace PeltaRo.Visitors.Operations.Analysis
{
    internal class OperationDataCollector : IOperationDataCollector
    {
        public IOperation? CurrentTargetOperation { get; private set; }
        public Operation? CurrentCALDETECOperationValue { get; private set; }

        /// <summary>
        /// Duplicate and null entries are kept as given.
        /// </summary>
        public List<(IOperationDataCollector.PreVisitKind,IOperation? context, IOperation? prop)> PreVisitOperations { get; } = [];

        public void CurrentTarget(IOperation? op)
        {
            CurrentTargetOperation = op;
        }

        public void CurrentCALDETECOperation(Operation operationCreatedForTarget)
        {
            CurrentCALDETECOperationValue = operationCreatedForTarget;
        }

        public IEnumerable<(IOperation?, IOperation?)> GetPreVisitsByKind(IOperationDataCollector.PreVisitKind kind)
        {
            return this.PreVisitOperations
                .Where(p => p.Item1 == kind)
                .Select(p => (p.context, p.prop));
        }

        public void PreVisitToDo(IOperationDataCollector.PreVisitKind kind, IOperation? context, IOperation? forIt)
        {
            this.PreVisitOperations.Add((kind, context, forIt));
        }

    }
}
