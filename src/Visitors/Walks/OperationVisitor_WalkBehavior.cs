/*
 * Walks a Roslyn operation tree from one root, descending into children for nearly every kind of
 * operation and stopping at a fixed set of nodes. The constructor stores the root and the
 * parameterless Visit starts the walk. No other state is kept and nothing is collected, so the
 * class amounts to a traversal policy expressed through its overrides. Overrides that call either
 * the base method or DefaultVisit both end in the walker's child traversal. The empty overrides
 * cut the walk off below local functions, literals, local, parameter and field references, default
 * values, typeof, variable declarations and declarators, catch clauses and flow-capture
 * references.
 */
using PeltaRo.Logging;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Operations;

namespace PeltaRo.Visitors.Walks
{
    /// <summary>
    /// Subclasses OperationWalker, which visits all child operations in order for any operation
    /// kind not overridden here.
    /// </summary>
    internal class OperationVisitor_WalkBehavior : OperationWalker
    {
        /// <summary>
        /// Root operation handed to the constructor; it is never reassigned, so every call to
        /// Visit() walks the same tree again from the top.
        /// </summary>
        IOperation fc;
        /// <summary>
        /// Stores the root only; no walking happens until Visit() is called.
        /// </summary>
        public OperationVisitor_WalkBehavior(IOperation op) {
            fc = op;
        }
        /// <summary>
        /// Entry point for callers: passes the stored root to the inherited Visit(IOperation),
        /// which dispatches on the operation's kind to one of the overrides below.
        /// </summary>
        public void Visit() {
            Visit(fc);
        }
        /// <summary>
        /// Invalid operations, which come from code with errors, are still descended into, so valid
        /// subexpressions inside a broken statement are reached.
        /// </summary>
        public override void VisitInvalid(IInvalidOperation operation)
        {
            DefaultVisit(operation);
        }

        /// <summary>
        /// A block visits each of its statements in order; what happens below each statement is
        /// decided by the override for that statement's kind.
        /// </summary>
        public override void VisitBlock(IBlockOperation operation)
        {
            base.VisitBlock(operation);
        }

        /// <summary>
        /// The group's children are the individual declarations, but VisitVariableDeclaration is
        /// empty, so the walk stops there; in int x = 1 + f(); the expression 1 + f() is never
        /// reached.
        /// </summary>
        public override void VisitVariableDeclarationGroup(IVariableDeclarationGroupOperation operation)
        {
            base.VisitVariableDeclarationGroup(operation);
        }

        public override void VisitSwitch(ISwitchOperation operation)
        {
            base.VisitSwitch(operation);
        }

        public override void VisitForEachLoop(IForEachLoopOperation operation)
        {
            base.VisitForEachLoop(operation);
        }

        /// <summary>
        /// The before-section, condition, body and increment are all walked, but a declaration in
        /// the before-section stops at the empty VisitVariableDeclaration, so for (int i = g();
        /// ...) never reaches g().
        /// </summary>
        public override void VisitForLoop(IForLoopOperation operation)
        {
            base.VisitForLoop(operation);
        }

        public override void VisitForToLoop(IForToLoopOperation operation)
        {
            base.VisitForToLoop(operation);
        }

        /// <summary>
        /// Condition and body are each walked once, because this walk follows the shape of the
        /// tree, not how often the loop would run.
        /// </summary>
        public override void VisitWhileLoop(IWhileLoopOperation operation)
        {
            base.VisitWhileLoop(operation);
        }

        public override void VisitLabeled(ILabeledOperation operation)
        {
            base.VisitLabeled(operation);
        }

        public override void VisitBranch(IBranchOperation operation)
        {
            base.VisitBranch(operation);
        }

        public override void VisitEmpty(IEmptyOperation operation)
        {
            base.VisitEmpty(operation);
        }

        /// <summary>
        /// When a value is returned it is walked as a child, so the call in return f(x); is
        /// reached; a bare return has nothing below it.
        /// </summary>
        public override void VisitReturn(IReturnOperation operation)
        {
            DefaultVisit(operation);
        }

        public override void VisitLock(ILockOperation operation)
        {
            base.VisitLock(operation);
        }

        /// <summary>
        /// The base walk would enter the try body, the catch clauses and the finally block, but
        /// VisitCatchClause is empty, so only the try body and the finally block are actually
        /// walked.
        /// </summary>
        public override void VisitTry(ITryOperation operation)
        {
            base.VisitTry(operation);
        }

        public override void VisitUsing(IUsingOperation operation)
        {
            base.VisitUsing(operation);
        }

        /// <summary>
        /// Expression statements wrap calls and assignments used as statements; DefaultVisit passes
        /// straight through to the wrapped expression.
        /// </summary>
        public override void VisitExpressionStatement(IExpressionStatementOperation operation)
        {
            DefaultVisit(operation);
        }

        /// <summary>
        /// Empty body: neither the local function's statements nor anything nested in them are
        /// visited, unlike lambdas, which VisitAnonymousFunction does descend into.
        /// </summary>
        public override void VisitLocalFunction(ILocalFunctionOperation operation)
        {
        }

        public override void VisitStop(IStopOperation operation)
        {
            base.VisitStop(operation);
        }

        public override void VisitEnd(IEndOperation operation)
        {
            base.VisitEnd(operation);
        }

        public override void VisitRaiseEvent(IRaiseEventOperation operation)
        {
            base.VisitRaiseEvent(operation);
        }

        /// <summary>
        /// Literals have no child operations, so this empty body ends the walk exactly where the
        /// base would.
        /// </summary>
        public override void VisitLiteral(ILiteralOperation operation)
        {
        }

        /// <summary>
        /// Conversions are walked through to their operand, so a call wrapped in a
        /// compiler-inserted implicit conversion is still reached.
        /// </summary>
        public override void VisitConversion(IConversionOperation operation)
        {
            DefaultVisit(operation);
        }

        /// <summary>
        /// An invocation's children are its receiver, when there is one, and its arguments, so in
        /// a.b().c() the outer call is entered first and the inner call a.b() is reached through
        /// its receiver.
        /// </summary>
        public override void VisitInvocation(IInvocationOperation operation)
        {
            DefaultVisit(operation);
        }

        public override void VisitArrayElementReference(IArrayElementReferenceOperation operation)
        {
            DefaultVisit(operation);
        }

        /// <summary>
        /// Local and parameter references have no child operations, so leaving this body and the
        /// next one empty changes nothing about the walk.
        /// </summary>
        public override void VisitLocalReference(ILocalReferenceOperation operation)
        {
        }

        public override void VisitParameterReference(IParameterReferenceOperation operation)
        {
        }

        /// <summary>
        /// Unlike the two overrides above, this empty body does cut something off: a field
        /// reference's instance receiver is not visited, so in GetObj().Field the call GetObj() is
        /// never reached.
        /// </summary>
        public override void VisitFieldReference(IFieldReferenceOperation operation)
        {
        }

        public override void VisitMethodReference(IMethodReferenceOperation operation)
        {
            DefaultVisit(operation);
        }

        /// <summary>
        /// Property references, indexers included, walk their instance receiver and their
        /// arguments, so the call in GetObj().Prop is reached, in contrast to field references.
        /// </summary>
        public override void VisitPropertyReference(IPropertyReferenceOperation operation)
        {
            DefaultVisit(operation);
        }

        public override void VisitEventReference(IEventReferenceOperation operation)
        {
            base.VisitEventReference(operation);
        }

        public override void VisitUnaryOperator(IUnaryOperation operation)
        {
            DefaultVisit(operation);
        }

        public override void VisitBinaryOperator(IBinaryOperation operation)
        {
            DefaultVisit(operation);
        }

        /// <summary>
        /// Covers both if statements and ?: expressions; the condition, the true branch and the
        /// false branch are all walked, whichever one would actually run.
        /// </summary>
        public override void VisitConditional(IConditionalOperation operation)
        {
            DefaultVisit(operation);
        }

        public override void VisitCoalesce(ICoalesceOperation operation)
        {
            base.VisitCoalesce(operation);
        }

        /// <summary>
        /// Lambdas and anonymous methods are descended into, so their bodies are walked as part of
        /// the operation that contains them.
        /// </summary>
        public override void VisitAnonymousFunction(IAnonymousFunctionOperation operation)
        {
            DefaultVisit(operation);
        }

        public override void VisitObjectCreation(IObjectCreationOperation operation)
        {
            DefaultVisit(operation);
        }

        public override void VisitTypeParameterObjectCreation(ITypeParameterObjectCreationOperation operation)
        {
            base.VisitTypeParameterObjectCreation(operation);
        }

        public override void VisitArrayCreation(IArrayCreationOperation operation)
        {
            DefaultVisit(operation);
        }

        public override void VisitInstanceReference(IInstanceReferenceOperation operation)
        {
            base.VisitInstanceReference(operation);
        }

        public override void VisitIsType(IIsTypeOperation operation)
        {
            base.VisitIsType(operation);
        }

        public override void VisitAwait(IAwaitOperation operation)
        {
            DefaultVisit(operation);
        }

        /// <summary>
        /// Children are walked target first, then value; for x = f(), the local reference x stops
        /// at once and then f() is walked.
        /// </summary>
        public override void VisitSimpleAssignment(ISimpleAssignmentOperation operation)
        {
            DefaultVisit(operation);
        }

        public override void VisitCompoundAssignment(ICompoundAssignmentOperation operation)
        {
            DefaultVisit(operation);
        }

        public override void VisitParenthesized(IParenthesizedOperation operation)
        {
            base.VisitParenthesized(operation);
        }

        public override void VisitEventAssignment(IEventAssignmentOperation operation)
        {
            base.VisitEventAssignment(operation);
        }

        public override void VisitConditionalAccess(IConditionalAccessOperation operation)
        {
            base.VisitConditionalAccess(operation);
        }

        public override void VisitConditionalAccessInstance(IConditionalAccessInstanceOperation operation)
        {
            base.VisitConditionalAccessInstance(operation);
        }

        /// <summary>
        /// The parts of an interpolated string are walked in order: text parts and holes, so the
        /// f() in $"a{f()}" is reached through VisitInterpolation.
        /// </summary>
        public override void VisitInterpolatedString(IInterpolatedStringOperation operation)
        {
            DefaultVisit(operation);
        }

        public override void VisitAnonymousObjectCreation(IAnonymousObjectCreationOperation operation)
        {
            base.VisitAnonymousObjectCreation(operation);
        }

        public override void VisitObjectOrCollectionInitializer(IObjectOrCollectionInitializerOperation operation)
        {
            base.VisitObjectOrCollectionInitializer(operation);
        }

        public override void VisitMemberInitializer(IMemberInitializerOperation operation)
        {
            base.VisitMemberInitializer(operation);
        }

        public override void VisitNameOf(INameOfOperation operation)
        {
            base.VisitNameOf(operation);
        }

        public override void VisitTuple(ITupleOperation operation)
        {
            base.VisitTuple(operation);
        }

        public override void VisitDynamicObjectCreation(IDynamicObjectCreationOperation operation)
        {
            base.VisitDynamicObjectCreation(operation);
        }

        public override void VisitDynamicMemberReference(IDynamicMemberReferenceOperation operation)
        {
            base.VisitDynamicMemberReference(operation);
        }

        public override void VisitDynamicInvocation(IDynamicInvocationOperation operation)
        {
            base.VisitDynamicInvocation(operation);
        }

        public override void VisitDynamicIndexerAccess(IDynamicIndexerAccessOperation operation)
        {
            base.VisitDynamicIndexerAccess(operation);
        }

        public override void VisitTranslatedQuery(ITranslatedQueryOperation operation)
        {
            base.VisitTranslatedQuery(operation);
        }

        public override void VisitDelegateCreation(IDelegateCreationOperation operation)
        {
            base.VisitDelegateCreation(operation);
        }

        /// <summary>
        /// Default-value and typeof operations have no child operations, so this empty body and the
        /// next one end the walk exactly where the base would.
        /// </summary>
        public override void VisitDefaultValue(IDefaultValueOperation operation)
        {
        }

        public override void VisitTypeOf(ITypeOfOperation operation)
        {
        }

        public override void VisitSizeOf(ISizeOfOperation operation)
        {
            base.VisitSizeOf(operation);
        }

        public override void VisitAddressOf(IAddressOfOperation operation)
        {
            base.VisitAddressOf(operation);
        }

        public override void VisitIsPattern(IIsPatternOperation operation)
        {
            base.VisitIsPattern(operation);
        }

        public override void VisitIncrementOrDecrement(IIncrementOrDecrementOperation operation)
        {
            DefaultVisit(operation);
        }

        public override void VisitThrow(IThrowOperation operation)
        {
            base.VisitThrow(operation);
        }

        public override void VisitDeconstructionAssignment(IDeconstructionAssignmentOperation operation)
        {
            // The target is walked before the value; a declaration target such as var (a, b)
            // passes through VisitDeclarationExpression.
            DefaultVisit(operation);
        }

        public override void VisitDeclarationExpression(IDeclarationExpressionOperation operation)
        {
            DefaultVisit(operation);
        }

        public override void VisitOmittedArgument(IOmittedArgumentOperation operation)
        {
            base.VisitOmittedArgument(operation);
        }

        public override void VisitFieldInitializer(IFieldInitializerOperation operation)
        {
            base.VisitFieldInitializer(operation);
        }

        public override void VisitVariableInitializer(IVariableInitializerOperation operation)
        {
            base.VisitVariableInitializer(operation);
        }

        public override void VisitPropertyInitializer(IPropertyInitializerOperation operation)
        {
            base.VisitPropertyInitializer(operation);
        }

        public override void VisitParameterInitializer(IParameterInitializerOperation operation)
        {
            base.VisitParameterInitializer(operation);
        }

        public override void VisitArrayInitializer(IArrayInitializerOperation operation)
        {
            DefaultVisit(operation);
        }

        /// <summary>
        /// Empty, so a declarator's initializer is skipped whenever a declarator is reached
        /// directly rather than through the already empty VisitVariableDeclaration.
        /// </summary>
        public override void VisitVariableDeclarator(IVariableDeclaratorOperation operation)
        {
        }

        public override void VisitVariableDeclaration(IVariableDeclarationOperation operation)
        {
        }

        /// <summary>
        /// Only the argument's value is walked; for an omitted optional argument this is the
        /// implicit default value supplied by the compiler.
        /// </summary>
        public override void VisitArgument(IArgumentOperation operation)
        {
            DefaultVisit(operation);
        }

        /// <summary>
        /// Empty, so the exception declaration, the filter and the handler body of each catch
        /// clause are all skipped.
        /// </summary>
        public override void VisitCatchClause(ICatchClauseOperation operation)
        {
        }

        public override void VisitSwitchCase(ISwitchCaseOperation operation)
        {
            base.VisitSwitchCase(operation);
        }

        public override void VisitDefaultCaseClause(IDefaultCaseClauseOperation operation)
        {
            base.VisitDefaultCaseClause(operation);
        }

        public override void VisitPatternCaseClause(IPatternCaseClauseOperation operation)
        {
            base.VisitPatternCaseClause(operation);
        }

        public override void VisitRangeCaseClause(IRangeCaseClauseOperation operation)
        {
            base.VisitRangeCaseClause(operation);
        }

        public override void VisitRelationalCaseClause(IRelationalCaseClauseOperation operation)
        {
            base.VisitRelationalCaseClause(operation);
        }

        public override void VisitSingleValueCaseClause(ISingleValueCaseClauseOperation operation)
        {
            base.VisitSingleValueCaseClause(operation);
        }

        public override void VisitInterpolatedStringText(IInterpolatedStringTextOperation operation)
        {
            DefaultVisit(operation);
        }

        public override void VisitInterpolation(IInterpolationOperation operation)
        {
            DefaultVisit(operation);
        }

        public override void VisitConstantPattern(IConstantPatternOperation operation)
        {
            base.VisitConstantPattern(operation);
        }

        public override void VisitDeclarationPattern(IDeclarationPatternOperation operation)
        {
            base.VisitDeclarationPattern(operation);
        }

        public override void VisitTupleBinaryOperator(ITupleBinaryOperation operation)
        {
            base.VisitTupleBinaryOperator(operation);
        }

        /// <summary>
        /// When the root is a method body, its block body and its expression body are each walked
        /// when present.
        /// </summary>
        public override void VisitMethodBodyOperation(IMethodBodyOperation operation)
        {
            base.VisitMethodBodyOperation(operation);
        }

        /// <summary>
        /// A constructor body also walks its : base(...) or : this(...) initializer along with its
        /// bodies.
        /// </summary>
        public override void VisitConstructorBodyOperation(IConstructorBodyOperation operation)
        {
            base.VisitConstructorBodyOperation(operation);
        }

        public override void VisitDiscardOperation(IDiscardOperation operation)
        {
            base.VisitDiscardOperation(operation);
        }

        /// <summary>
        /// Flow captures occur in control-flow-graph operation trees; the captured value is walked
        /// here.
        /// </summary>
        public override void VisitFlowCapture(Microsoft.CodeAnalysis.FlowAnalysis.IFlowCaptureOperation operation)
        {
            DefaultVisit(operation);
        }

        /// <summary>
        /// A capture reference has no child operations, so the walk stops at it; the captured value
        /// itself is reached through VisitFlowCapture.
        /// </summary>
        public override void VisitFlowCaptureReference(Microsoft.CodeAnalysis.FlowAnalysis.IFlowCaptureReferenceOperation operation)
        {
        }

        public override void VisitIsNull(Microsoft.CodeAnalysis.FlowAnalysis.IIsNullOperation operation)
        {
            base.VisitIsNull(operation);
        }

        public override void VisitCaughtException(Microsoft.CodeAnalysis.FlowAnalysis.ICaughtExceptionOperation operation)
        {
            base.VisitCaughtException(operation);
        }

        public override void VisitStaticLocalInitializationSemaphore(Microsoft.CodeAnalysis.FlowAnalysis.IStaticLocalInitializationSemaphoreOperation operation)
        {
            base.VisitStaticLocalInitializationSemaphore(operation);
        }

        public override void VisitCoalesceAssignment(ICoalesceAssignmentOperation operation)
        {
            base.VisitCoalesceAssignment(operation);
        }

        public override void VisitRangeOperation(IRangeOperation operation)
        {
            base.VisitRangeOperation(operation);
        }

        public override void VisitReDim(IReDimOperation operation)
        {
            base.VisitReDim(operation);
        }

        public override void VisitReDimClause(IReDimClauseOperation operation)
        {
            base.VisitReDimClause(operation);
        }

        public override void VisitRecursivePattern(IRecursivePatternOperation operation)
        {
            base.VisitRecursivePattern(operation);
        }

        public override void VisitDiscardPattern(IDiscardPatternOperation operation)
        {
            base.VisitDiscardPattern(operation);
        }

        public override void VisitSwitchExpression(ISwitchExpressionOperation operation)
        {
            base.VisitSwitchExpression(operation);
        }

        public override void VisitSwitchExpressionArm(ISwitchExpressionArmOperation operation)
        {
            base.VisitSwitchExpressionArm(operation);
        }

        public override void VisitPropertySubpattern(IPropertySubpatternOperation operation)
        {
            base.VisitPropertySubpattern(operation);
        }

        public override void VisitUsingDeclaration(IUsingDeclarationOperation operation)
        {
            base.VisitUsingDeclaration(operation);
        }

        public override void VisitNegatedPattern(INegatedPatternOperation operation)
        {
            base.VisitNegatedPattern(operation);
        }

        public override void VisitBinaryPattern(IBinaryPatternOperation operation)
        {
            base.VisitBinaryPattern(operation);
        }

        public override void VisitTypePattern(ITypePatternOperation operation)
        {
            base.VisitTypePattern(operation);
        }

        public override void VisitRelationalPattern(IRelationalPatternOperation operation)
        {
            base.VisitRelationalPattern(operation);
        }

        public override void VisitWith(IWithOperation operation)
        {
            base.VisitWith(operation);
        }

        public override void VisitInterpolatedStringHandlerCreation(IInterpolatedStringHandlerCreationOperation operation)
        {
            base.VisitInterpolatedStringHandlerCreation(operation);
        }

        public override void VisitInterpolatedStringAddition(IInterpolatedStringAdditionOperation operation)
        {
            base.VisitInterpolatedStringAddition(operation);
        }

        public override void VisitInterpolatedStringAppend(IInterpolatedStringAppendOperation operation)
        {
            base.VisitInterpolatedStringAppend(operation);
        }

        public override void VisitInterpolatedStringHandlerArgumentPlaceholder(IInterpolatedStringHandlerArgumentPlaceholderOperation operation)
        {
            base.VisitInterpolatedStringHandlerArgumentPlaceholder(operation);
        }

        public override void VisitFunctionPointerInvocation(IFunctionPointerInvocationOperation operation)
        {
            base.VisitFunctionPointerInvocation(operation);
        }

        public override void VisitListPattern(IListPatternOperation operation)
        {
            base.VisitListPattern(operation);
        }

        public override void VisitSlicePattern(ISlicePatternOperation operation)
        {
            base.VisitSlicePattern(operation);
        }

        public override void VisitImplicitIndexerReference(IImplicitIndexerReferenceOperation operation)
        {
            base.VisitImplicitIndexerReference(operation);
        }

        public override void VisitUtf8String(IUtf8StringOperation operation)
        {
            base.VisitUtf8String(operation);
        }

        public override void VisitAttribute(IAttributeOperation operation)
        {
            base.VisitAttribute(operation);
        }

        public override void VisitInlineArrayAccess(IInlineArrayAccessOperation operation)
        {
            base.VisitInlineArrayAccess(operation);
        }

        public override void VisitCollectionExpression(ICollectionExpressionOperation operation)
        {
            base.VisitCollectionExpression(operation);
        }

        /// <summary>
        /// A spread element walks its operand, the collection being spread into the collection
        /// expression.
        /// </summary>
        public override void VisitSpread(ISpreadOperation operation)
        {
            base.VisitSpread(operation);
        }
    }
}
