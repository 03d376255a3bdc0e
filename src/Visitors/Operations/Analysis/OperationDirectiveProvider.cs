/*
 * Builds the pre-action and post-action directives for one operation context. The constructor
 * creates a fresh collector and lets OperationFactory.InferOperation fill it from the context. It
 * then turns each recorded request that has a non-null property operation into a Visit directive.
 * The interface members answer from that collected list. A pre-operation is needed when any
 * request exists. A post-operation is needed only for requests whose context is a property
 * reference and whose prop is a field reference, and each of these yields a Create directive of
 * kind Propagate. A separate list pairs model Operations with directives that callers add later.
 */
using PeltaRo.Factories;
using PeltaRo.Model;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Operations;

namespace PeltaRo.Visitors.Operations.Analysis
{
    internal class OperationDirectiveProvider : IOperationActionProvider
    {
        private readonly IOperation? currentContext;
        private readonly OperationDataCollector listener;
        private readonly List<(Operation operation, OperationDirective mutation)> AddPreActionOperationsAndOp = [];
       private  readonly List<OperationDirective> AddPreActionOperations = [];

        public OperationDirectiveProvider(IOperation? context)
        {
            currentContext = context;
            listener = new OperationDataCollector();
            OperationFactory.InferOperation(currentContext, listener);
            // Requests with a null prop are skipped here, so RequiresPreOperation can be true
            // while GetPreActions yields nothing.
            foreach (var operationPrevisit in listener.PreVisitOperations) {
                if (operationPrevisit.prop !=null)
                    AddPreActionOperations.Add(new OperationDirective(operationPrevisit.Item1, OperationDirective.DirectiveKind.Visit, operationPrevisit.prop));
                }

        }


        bool IOperationActionProvider.RequiresPreOperation => listener.PreVisitOperations.Any();
        bool IOperationActionProvider.RequiresPostOperation => listener.PreVisitOperations.Any(pair => pair.context is IPropertyReferenceOperation && pair.prop is IFieldReferenceOperation);

        IEnumerable<OperationDirective> IOperationActionProvider.GetPreActions()
        {
            return AddPreActionOperations;
        }

        IEnumerable<OperationDirective> IOperationActionProvider.GetPostActions()
        {
            return listener.PreVisitOperations.Where(pair => pair.context is IPropertyReferenceOperation && pair.prop is IFieldReferenceOperation)
                .Select<(IOperationDataCollector.PreVisitKind, IOperation? context, IOperation? prop), OperationDirective>(pair => new(pair.Item1, OperationDirective.DirectiveKind.Create, Model.OperationKind.Propagate, pair.Item3!));
        }

        public bool PrevisitMatches(Func<IOperation, bool> filter)
        {
            // Context and prop are tested separately and nulls are skipped, so a match on either
            // side is enough.
            return listener.PreVisitOperations.Any(pair => (pair.context is not null && filter(pair.context)) || (pair.prop is not null && filter(pair.prop)));
        }

        public void AddPreActionOnperation(Operation currentOperation, OperationDirective action)
        {
            if (action is not null)
            this.AddPreActionOperationsAndOp.Add((currentOperation, action));
        }

        public bool HasKind(IOperationDataCollector.PreVisitKind target)
        {
            return this.listener.PreVisitOperations.Any(pair => pair.Item1 == target);
        }

        public List<(Operation Tracker, IOperation Initial)> GetKindWithInitialOperation(IOperationDataCollector.PreVisitKind target)
        {
            // Reads only the pairs added through AddPreActionOnperation, not the collector's
            // requests, and Initial is the directive's own Operation.
            return this.AddPreActionOperationsAndOp.Where(p => p.mutation.PreVisitKind == target).Select(p => (p.operation, p.mutation.Operation)).ToList();
        }
    }
}
