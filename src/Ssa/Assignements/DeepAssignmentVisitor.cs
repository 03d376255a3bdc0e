/*
 * Walks a Roslyn operation tree and records the operations that write values, sorted into two
 * lists. The simple, compound, ??= and deconstruction assignment operations go into the public
 * Assignments list. Other writing operations go into a second, private list: initializers, out
 * arguments, increments and decrements, foreach loops, declaration patterns in case clauses and
 * event += or -=. Each recording override adds its operation before calling base, so nested
 * operations are still walked and a parent is always listed before the operations inside it.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.FlowAnalysis;
using Microsoft.CodeAnalysis.Operations;

namespace PeltaRo.SSA.Assignements
{
    internal class DeepAssignmentVisitor : OperationWalker
    {
        /// <summary>
        /// Kept in visit order; for a = b = c the outer assignment comes first, then the inner b =
        /// c reached through base.
        /// </summary>
        private readonly List<IOperation> _assignments = [];
        public IReadOnlyList<IOperation> Assignments => _assignments;
        /// <summary>
        /// Can hold an operation and also operations inside it, because recording does not stop the
        /// walk into children.
        /// </summary>
        private readonly List<IOperation> _assignementsRelated = [];

        public override void VisitSimpleAssignment(ISimpleAssignmentOperation operation)
        {
            _assignments.Add(operation);
            // Calling base is what walks the target and value, so nested assignments in the value
            // are found too.
            base.VisitSimpleAssignment(operation);
        }

        public override void VisitCompoundAssignment(ICompoundAssignmentOperation operation)
        {
            _assignments.Add(operation);
            base.VisitCompoundAssignment(operation);
        }

        /// <summary>
        /// Every ??= is recorded here, whether or not the left side turns out to be null at run
        /// time.
        /// </summary>
        public override void VisitCoalesceAssignment(ICoalesceAssignmentOperation operation)
        {
            _assignments.Add(operation);
            base.VisitCoalesceAssignment(operation);
        }

        public override void VisitDeconstructionAssignment(IDeconstructionAssignmentOperation operation)
        {
            // A statement such as (x, y) = t is one entry; the left tuple is walked, but its
            // elements are not added on their own.
            _assignments.Add(operation);
            base.VisitDeconstructionAssignment(operation);
        }

        public override void VisitVariableDeclarator(IVariableDeclaratorOperation operation)
        {
            // A declarator without an initializer, such as int x;, is skipped. With one, base also
            // reaches its initializer, so int x = 1 adds two entries.
            if (operation.Initializer != null)
                _assignementsRelated.Add(operation);
            base.VisitVariableDeclarator(operation);
        }

        public override void VisitVariableInitializer(IVariableInitializerOperation operation)
        {
            // Recorded without a check, whether it is reached through a declarator or from
            // elsewhere.
            _assignementsRelated.Add(operation);
            base.VisitVariableInitializer(operation);
        }

        public override void VisitPropertyInitializer(IPropertyInitializerOperation operation)
        {
            _assignementsRelated.Add(operation);
            base.VisitPropertyInitializer(operation);
        }

        public override void VisitFieldInitializer(IFieldInitializerOperation operation)
        {
            _assignementsRelated.Add(operation);
            base.VisitFieldInitializer(operation);
        }

        public override void VisitParameterInitializer(IParameterInitializerOperation operation)
        {
            _assignementsRelated.Add(operation);
            base.VisitParameterInitializer(operation);
        }

        public override void VisitEventAssignment(IEventAssignmentOperation operation)
        {
            // Event += and -= arrive here and not in VisitCompoundAssignment, so they land in the
            // private list rather than in Assignments.
            _assignementsRelated.Add(operation);
            base.VisitEventAssignment(operation);
        }

        public override void VisitIncrementOrDecrement(IIncrementOrDecrementOperation operation)
        {
            // Covers both prefix and postfix ++ and --, which the operation tree does not model as
            // compound assignments.
            _assignementsRelated.Add(operation);
            base.VisitIncrementOrDecrement(operation);
        }

        public override void VisitPatternCaseClause(IPatternCaseClauseOperation operation)
        {
            // Only a declaration pattern such as case int n: is added, and the pattern is stored
            // rather than the clause; case 5: adds nothing. Is-patterns and switch-expression arms
            // do not pass through this override.
            if (operation.Pattern is IDeclarationPatternOperation)
                _assignementsRelated.Add(operation.Pattern);
            base.VisitPatternCaseClause(operation);
        }

        public override void VisitForEachLoop(IForEachLoopOperation operation)
        {
            // The whole loop is stored as one entry, not the declarator of its iteration variable.
            _assignementsRelated.Add(operation);
            base.VisitForEachLoop(operation);
        }

        public override void VisitArgument(IArgumentOperation operation)
        {
            // Parameter can be null when no parameter matches the argument. Only out arguments are
            // kept; ref and in arguments are not recorded.
            if (operation.Parameter != null && operation.Parameter.RefKind == RefKind.Out)
                _assignementsRelated.Add(operation);
            base.VisitArgument(operation);
        }

        public override void VisitLocalReference(ILocalReferenceOperation operation)
        {
            base.VisitLocalReference(operation);
        }

        public override void VisitPropertyReference(IPropertyReferenceOperation operation)
        {
            base.VisitPropertyReference(operation);
        }

        public override void VisitFieldReference(IFieldReferenceOperation operation)
        {
            base.VisitFieldReference(operation);
        }

        public override void VisitForLoop(IForLoopOperation operation)
        {
            base.VisitForLoop(operation);
        }

        public override void VisitWhileLoop(IWhileLoopOperation operation)
        {
            base.VisitWhileLoop(operation);
        }

        public override void VisitSwitchExpression(ISwitchExpressionOperation operation)
        {
            base.VisitSwitchExpression(operation);
        }

        public override void VisitParameterReference(IParameterReferenceOperation operation)
        {
            base.VisitParameterReference(operation);
        }

        public override void VisitReturn(IReturnOperation operation)
        {
            base.VisitReturn(operation);
        }

        public override void VisitTuple(ITupleOperation operation)
        {
            base.VisitTuple(operation);
        }

        public override void VisitDynamicObjectCreation(IDynamicObjectCreationOperation operation)
        {
            base.VisitDynamicObjectCreation(operation);
        }

        public override void VisitVariableDeclaration(IVariableDeclarationOperation operation)
        {
            base.VisitVariableDeclaration(operation);
        }

        public override void VisitEventReference(IEventReferenceOperation operation)
        {
            base.VisitEventReference(operation);
        }

        public override void VisitTranslatedQuery(ITranslatedQueryOperation operation)
        {
            base.VisitTranslatedQuery(operation);
        }

        public override void VisitAnonymousFunction(IAnonymousFunctionOperation operation)
        {
            base.VisitAnonymousFunction(operation);
        }

        public override void VisitFlowAnonymousFunction(IFlowAnonymousFunctionOperation operation)
        {
            base.VisitFlowAnonymousFunction(operation);
        }

        public override void VisitExpressionStatement(IExpressionStatementOperation operation)
        {
            base.VisitExpressionStatement(operation);
        }
    }
}
