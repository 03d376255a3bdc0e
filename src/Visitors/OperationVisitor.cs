using PeltaRo.Converters;
using PeltaRo.Factories;
using PeltaRo.Logging;
using PeltaRo.Model;
using PeltaRo.Ssa.Assignements;
using PeltaRo.Ssa.Caldetec;
using PeltaRo.Ssa.Variables;
using PeltaRo.Utils;
using PeltaRo.Visitors.Inners;
using PeltaRo.Visitors.Operations.Analysis;
using PeltaRo.Visitors.Operations.Conversions;
using PeltaRo.Visitors.Registries;
using PeltaRo.Visitors.Return;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.FlowAnalysis;
using Microsoft.CodeAnalysis.Operations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using static PeltaRo.Utils.TypeUtil;
using static PeltaRo.Utils.TypeUtil.Tie;
using Routine = PeltaRo.Model.Routine;
using OperationKind = PeltaRo.Model.OperationKind;

namespace PeltaRo.Visitors;

/// <summary>
/// Extends Roslyn's OperationWalker; most overrides below either log and defer to the base walk, so
/// children still reach the handlers here, or build model operations and then decide for themselves
/// which children to visit and in what order.
/// </summary>
public class OperationVisitor : OperationWalker 
{
    /// <summary>
    /// Static, so every visitor instance reads and writes the same map. VisitFlowCapture adds
    /// entries keyed by capture id, and invocation receivers, property instances, arguments,
    /// assignment values and interpolation holes look them up, so a capture recorded while walking
    /// one operation can be resolved by a later visitor until CleanUpStaticsForBlocks runs.
    /// </summary>
    private static FlowCaptureMap flowCaptureMap = new FlowCaptureMap();
    /// <summary>
    /// Root operation given to the constructor; it also supplies the enclosing member syntax for
    /// the field facade and the syntax for the Propagate created after a FullMerge in
    /// VisitSimpleAssignment.
    /// </summary>
    private IOperation ey;
    /// <summary>
    /// Solver, SSA name provider and SSA flow manager are taken from the handler rather than built
    /// here; the flow manager's current-name table is updated by assignments and compound
    /// assignments during the walk.
    /// </summary>
    protected IFlowReferenceSolver FlowReferenceSolver;
    protected ISSATargetRenameProvider SsaNameProvider;
    protected ISSAFlowNameManager SsaFlowManager;
    /// <summary>
    /// Built from the same flow manager and installed into ArgumentFactory by SetFacades, so
    /// arguments created during the walk resolve variables against the current SSA names.
    /// </summary>
    protected CaldeTecVariableExtractorSSAFacade CaldeTecVariableExtractorSSAFacade;
    protected IFieldRetargetedHelperFacade FieldFacade;
    /// <summary>
    /// Same operation as ey; it is the node that Visit() walks.
    /// </summary>
    protected IOperation toVisit;
    /// <summary>
    /// Last model operation created, or the one a child visit resolved to. Handlers often set it to
    /// null before visiting a child so that a null afterwards means the child produced nothing, and
    /// then read it as the child's result.
    /// </summary>
    protected Operation CurrentOperation;
    /// <summary>
    /// Holds the value CurrentOperation had just before the latest Create* call, which is how a new
    /// call finds the operation that produced its receiver or operand.
    /// </summary>
    protected Operation PreviousOperation;
    /// <summary>
    /// Fallback name for the temporary that receives a call's return value when no unique name is
    /// supplied; it is also passed to the naming helpers that build unique names.
    /// </summary>
    private const string ReturnValue = "return value";

    /// <summary>
    /// prevOp seeds CurrentOperation, so the first operation this visitor creates records prevOp as
    /// its PreviousOperation.
    /// </summary>
    public OperationVisitor(SSAToolingHandler ssaHandler, IOperation op, Operation prevOp = null)
    {
        ey = op;
        FlowReferenceSolver = ssaHandler.TheFlowReferenceSolver;
        SsaNameProvider = ssaHandler.SsaNameProvider;
        SsaFlowManager = ssaHandler.SsaFlowManager;
        CaldeTecVariableExtractorSSAFacade = new CaldeTecVariableExtractorSSAFacade(ssaHandler.SsaFlowManager);
        // The field facade is scoped to the top enclosing member or executable syntax of the root
        // operation and uses the builder's semantic model, which is dereferenced with the
        // null-forgiving operator and so must already be set.
        FieldFacade = new FieldRetargetedHelperFacade(InnersTools.GetTopEnclosingMemberOrExecutableSyntaxNode(ey), CaldetecBuilder.GetSemanticModel()!);
        toVisit = ey;
        CurrentOperation = prevOp;
        // Filled in creation order, including FieldPropagate and Propagate entries that are
        // appended without becoming CurrentOperation; lookups such as Operations[^2] and FindLast
        // depend on that order.
        Operations = new List<Operation>();
    }

    public List<Operation> Operations { get; private set; }

    /// <summary>
    /// This is the only place entries leave the static flow-capture map; until it is called,
    /// capture ids recorded by earlier walks stay resolvable.
    /// </summary>
    public static void CleanUpStaticsForBlocks()
    {
        flowCaptureMap.Clear();
    }
    
    /// <summary>
    /// Order matters: the factories must hold this visitor's facades while the walk creates
    /// arguments and operations, and are reset afterwards so a later visitor does not pick up stale
    /// ones.
    /// </summary>
    public void Visit()
    {
        SetFacades();

        Visit(toVisit);

        // clear cached facades because they may have changed
        ResetFacades();
    }

    /// <summary>
    /// The factory setters are static, so the facades installed by the most recent caller are the
    /// ones every factory call uses.
    /// </summary>
    private void SetFacades() {
        ArgumentFactory.SetCaldetecBuilderFacade(CaldeTecVariableExtractorSSAFacade);
        ArgumentFactory.SetFieldFacade(FieldFacade);
        ArgumentFactory.SetSolver(FlowReferenceSolver);

        OperationFactory.SetFlowCaptureReferenceSolver(FlowReferenceSolver);
        OperationFactory.SetFieldFacade(FieldFacade);
    }
    
    private void ResetFacades() {
        // clear cached facades because they may have changed
        ArgumentFactory.ResetCaldetecBuilderFacade();
        ArgumentFactory.ResetFieldFacade();
        ArgumentFactory.ResetSolver();

        OperationFactory.ResetFlowCaptureReferenceSolver();
        OperationFactory.ResetFieldFacade();
    }

    /// <summary>
    /// Shifts CurrentOperation into PreviousOperation before creating the call so the caller can
    /// link the call to what was produced just before it. Registration under the syntax is skipped
    /// when shouldRegister is false or null.
    /// </summary>
    private void CreateCallOperation(IOperation operation, Routine routine, bool isVirtualCall = false, bool setThisClassName = false, bool? shouldRegister = true)
    {
        PreviousOperation = CurrentOperation;

        // Records the receiver expression against the routine's signature in the TieRegistry
        // before the call operation exists.
        RegisterInstanceInUseForTheRoutine(operation, routine);

        CurrentOperation = OperationFactory.CreateCallOperation(operation, routine, isVirtualCall, setThisClassName);
        Operations.Add(CurrentOperation);
        if (shouldRegister is true)
        {
            SyntaxRegistry.Instance.Register(operation.Syntax, CurrentOperation);
        }
    }

    /// <summary>
    /// The factory chooses the operation kind from the Roslyn node; registering it under the node's
    /// syntax lets later lookups such as SyntaxRegistry.HasOperation and GetOperations in
    /// VisitConversion and VisitFieldReference find it.
    /// </summary>
    protected void CreateOperation(IOperation operation, bool? shouldRegister = true) {
        PreviousOperation = CurrentOperation;

        CurrentOperation = OperationFactory.Create(operation);
        Operations.Add(CurrentOperation);
        if (shouldRegister is true) {
            SyntaxRegistry.Instance.Register(operation.Syntax, CurrentOperation);
        }
    }

    /// <summary>
    /// Used for FullMerge entries built from an existing operation's info; it does not register
    /// with the SyntaxRegistry, so callers that need the lookup register the result themselves.
    /// </summary>
    protected void CreateOperation(OperationFactory.OperationInfo operation, OperationKind kind) {
        PreviousOperation = CurrentOperation;

        CurrentOperation = OperationFactory.Create(operation, kind);
        Operations.Add(CurrentOperation);
    }

    /// <summary>
    /// Builds from the syntax alone with a forced kind, as for the FieldStore on a flow-captured
    /// field target and the FieldLoad on a behavioral array access.
    /// </summary>
    protected void CreateOperation(IOperation operation, OperationKind kind, bool? shouldRegister = true) {
        PreviousOperation = CurrentOperation;

        CurrentOperation = OperationFactory.Create(operation.Syntax, kind);
        Operations.Add(CurrentOperation);
        if (shouldRegister is true)
        {
            SyntaxRegistry.Instance.Register(operation.Syntax, CurrentOperation);
        }
    }

    /// <summary>
    /// Every non-null operation that passes through here is marked as visited by its syntax before
    /// dispatch, including nodes whose handlers create nothing.
    /// </summary>
    public override void Visit(IOperation? operation)
    {
        if (operation != null)
        {
            SyntaxRegistry.Instance.MarkOperationVisitedBySyntax(operation);
        }

        base.Visit(operation);
    }

    /// <summary>
    /// Invalid nodes still have their children walked, so valid sub-expressions inside them still
    /// produce operations.
    /// </summary>
    public override void VisitInvalid(IInvalidOperation operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visit_Of_Invalid_operation_detected", operation.Syntax.ToString()));
        foreach (IOperation opc in operation.ChildOperations)
        {
            Visit(opc);
        }
    }

    public override void VisitBlock(IBlockOperation operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_block"));

        base.VisitBlock(operation);
    }
    
    /// <summary>
    /// Each declarator is handled independently and in source order, so `int a = f(), b = g();`
    /// produces the operations for f before those for g.
    /// </summary>
    private void HandleVariableDeclarators(IEnumerable<IVariableDeclaratorOperation> declarators, IOperation fallbackSyntax)
    {
        foreach (var declarator in declarators)
        {
            HandleSingleDeclarator(declarator, fallbackSyntax);
        }
    }

    /// <summary>
    /// The variable is created or fetched first, so a declarator without an initializer still gets
    /// a model variable even though no operation is built.
    /// </summary>
    private void HandleSingleDeclarator(IVariableDeclaratorOperation? declarator, IOperation fallbackSyntax)
    {

        Variable variable = VariableFactory.CreateOrGet(declarator, null, false, false);
        if (declarator.Initializer != null)
        {
            // The initializer value is visited before anything is created for the declarator, so
            // the value's operations precede the declarator's own operation in Operations.
            IOperation valueOperation = declarator.Initializer.Value;
            
            Visit(valueOperation);

            // Null, invalid or none-kind values add nothing beyond the variable.
            if (!OperationUtil.Patch.isNullInvalidOrNone(valueOperation))
            {

                // Literal initializers produce no operation here; the declared variable alone
                // represents them.
                if (valueOperation is ILiteralOperation)
                {
                    return;
                }
                // By the convention used throughout this visitor, the first argument of an
                // operation is its result slot, so this is the value produced by the initializer's
                // last operation, or null when it has no arguments or nothing is current.
                Argument? valueArgument = CurrentOperation?.Arguments?.First();
                
                // Only declarator and invocation initializers get a separate declarator operation;
                // it receives the target first and then the source value.
                if (valueOperation is IVariableDeclaratorOperation or IInvocationOperation) {
                    CreateOperation(declarator, true);
                    // A promoted local is written as its promoted field, with the argument
                    // described as a field store result; otherwise the plain local variable is the
                    // target.
                    if (FieldFacade.IsVariablePromoted(declarator))
                    {
                        var variableFormalOrField = FieldFacade.GetVariableFormalOrPromotedField(declarator);
                        if (variableFormalOrField != null)
                        {
                            CurrentOperation.AddArgument(
                                ArgumentFactory.CreateArgumentForPotentialExistingVariableForField(
                                    (Field)variableFormalOrField, "FieldStore Result"));
                        }
                    }
                    else
                    {
                        CurrentOperation.AddArgument(ArgumentFactory.CreateArgument(variable));
                    }

                    // The variable referenced by the initializer's result argument becomes the
                    // source; when the result has no argument the case is logged and the
                    // declarator operation keeps only its target.
                    if (valueArgument != null)
                    {
                        var variableFormalOrField = CaldetecBuilder.GetReferencedVariableOrFormal(valueArgument.GetValueId());
                        if (variableFormalOrField != null)
                        {
                            CurrentOperation.AddArgument(
                                ArgumentFactory.CreateArgumentForVariableFormalOrField(
                                    variableFormalOrField, true));
                        }
                    }
                    else
                    {
                        LogManager.Instance.Log(new Message(Severity.Debug, "No_value_argument_found_for_variable_declarator",
                        declarator.Syntax.ToString()));
                    }
                }

                // For other initializer kinds no new operation was created, so the raw value
                // argument is appended to whatever operation the initializer visit left current.
                if (valueArgument == null && CurrentOperation != null)
                {
                    CurrentOperation.AddArgument(ArgumentFactory.CreateArgument(valueOperation));
                }

                // Applies only when the value was usable; the patch helper is given FieldStore as
                // the kind to check against.
                OperationUtil.Patch.PatchAsRequiredPotentialOpKindUsingErrorArgument(CurrentOperation, OperationKind.FieldStore);
                
            }
        }
    }

    /// <summary>
    /// These pass-through overrides keep Roslyn's default traversal, so children such as loop
    /// bodies and conditions still reach the handlers in this class.
    /// </summary>
    public override void VisitSwitch(ISwitchOperation operation) { base.VisitSwitch(operation); }

    public override void VisitForEachLoop(IForEachLoopOperation operation) { base.VisitForEachLoop(operation); }

    public override void VisitForLoop(IForLoopOperation operation) { base.VisitForLoop(operation); }

    public override void VisitForToLoop(IForToLoopOperation operation) { base.VisitForToLoop(operation); }

    public override void VisitWhileLoop(IWhileLoopOperation operation) { base.VisitWhileLoop(operation); }

    public override void VisitLabeled(ILabeledOperation operation) { base.VisitLabeled(operation); }

    public override void VisitBranch(IBranchOperation operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_branch_operation"));

        base.VisitBranch(operation);
    }

    public override void VisitEmpty(IEmptyOperation operation) { base.VisitEmpty(operation); }

    /// <summary>
    /// The returned expression is not walked, so nothing inside a return statement produces
    /// operations through this visitor.
    /// </summary>
    public override void VisitReturn(IReturnOperation? operation)
    {
    }

    public override void VisitLock(ILockOperation operation) { base.VisitLock(operation); }

    public override void VisitTry(ITryOperation operation) { base.VisitTry(operation); }

    public override void VisitUsing(IUsingOperation operation) { base.VisitUsing(operation); }

    /// <summary>
    /// Children are walked directly so the statement itself produces no operation, only the
    /// expression inside it.
    /// </summary>
    public override void VisitExpressionStatement(IExpressionStatementOperation operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_expression_statement", operation.Syntax.ToString()));

        foreach (IOperation opc in operation.ChildOperations)
        {
            Visit(opc);
        }
    }

    /// <summary>
    /// Does not descend into the body, so local function bodies produce no operations in this
    /// visitor's list.
    /// </summary>
    public override void VisitLocalFunction(ILocalFunctionOperation operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_local_function_operation"));
    }

    public override void VisitStop(IStopOperation operation) { base.VisitStop(operation); }

    public override void VisitEnd(IEndOperation operation) { base.VisitEnd(operation); }

    public override void VisitRaiseEvent(IRaiseEventOperation operation) { base.VisitRaiseEvent(operation); }

    /// <summary>
    /// Creates no operation and leaves CurrentOperation untouched; callers that reset
    /// CurrentOperation to null before visiting a literal therefore see null and build an argument
    /// from the literal operation itself.
    /// </summary>
    public override void VisitLiteral(ILiteralOperation? operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_literal", operation.Syntax.ToString()));
    }

    /// <summary>
    /// Children are walked first; afterwards one of three paths applies: a synthesized ToString
    /// call, a conversion call the helper can name, or no operation at all, in which case the
    /// operand's operation stays current for the parent to use.
    /// </summary>
    public override void VisitConversion(IConversionOperation operation)
    {
        // Takes the first operation registered under the operand's syntax, whatever its kind.
        Operation filter(IEnumerable<Operation> operations)
        {
            return operations.FirstOrDefault();
        }

        // Stays empty unless the operand itself registered an operation under its syntax during
        // the visit below.
        IEnumerable<Operation> findOperation = Enumerable.Empty<Operation>();
        foreach (IOperation child in operation.ChildOperations)
        {
            Visit(child);
            // Only the direct operand is looked up; other children, such as those of a
            // user-defined conversion, are visited but never recorded.
            if (child == operation.Operand && SyntaxRegistry.Instance.HasOperation(child.Syntax))
            {
                findOperation = SyntaxRegistry.Instance.GetOperations(child.Syntax);
            }
        }

        ConversionHelper helper = new ConversionHelper(operation);

        if (helper.HasNoUserDefinedConversionToString() &&
            helper.hasToExplicitlyDeclareAToStringCall(typeof(IPropertyReferenceOperation)))
        {
            // Looks up a parameterless ToString on the operand's translated type; when none is
            // found the conversion produces nothing.
            IMethodSymbol? methodSymbol =
                CaldetecBuilder.GetNamedMethod(Utils.TypeUtil.TranslateType(operation.Operand.Type.ToDisplayString()), "ToString", new List<string>(), CaldetecBuilder.CurrentLanguageType);
            if (methodSymbol == null) { return; }

            CreateSimpleCall(methodSymbol, operation);
            // CreateSimpleCall moved the operand's last operation into PreviousOperation, so that
            // operation's result becomes the receiver; with no earlier operation a
            // missing-operation argument fills the slot.
            if (PreviousOperation == null)
            {
                Argument arg = ArgumentFactory.CreateMissingOperationArgument(operation);
                CurrentOperation.AddArgument(arg);
            }
            else
            {
                CreateArgumentFromPreviousOperation(PreviousOperation);
            }

            return;
        }

        // Second path: the helper decides whether this language and conversion need a call, and
        // which method it maps to.
        if (helper.SupportLanguage() && helper.NeedToCreateOperation(operation))
        {
            IMethodSymbol? method = helper.CanCreateCallBasedOn();
            if (method == null)
            {
                LogManager.Instance.Log(new Message(Severity.Debug, "Conversion_without_symbol_operation_for", operation.Syntax.ToString()));
                return;
            }
            CreateSimpleCall(method, operation);

            // Prefers the operation registered for the operand's syntax as the source; otherwise
            // an argument is built straight from the operand, kept only when it carries a
            // reference or properties, and an error argument is used instead so the call still has
            // its operand slot.
            if (findOperation.Count() != 0)
            {
                CreateArgumentFromPreviousOperation(filter(findOperation));
            }
            else
            {
                var arg = ArgumentFactory.CreateArgument(operation.Operand);
                if (OperationUtil.Patch.HasRefOrProps(arg))
                {
                    CurrentOperation.AddArgument(arg);
                }
                else
                {
                    CurrentOperation.AddArgument(ArgumentFactory.CreateErrorArgument());
                }
            }
            return;
        }

        // Nothing is created, so CurrentOperation is still whatever the operand produced and the
        // parent consumes the unconverted value.
        LogManager.Instance.Log(new Message(Severity.Debug, "Conversion_without_operation_for", operation.Syntax.ToString()));
    }

    /// <summary>
    /// Resolves the name on the right-hand side of the capture's syntax to an existing variable or
    /// formal, creating a variable under that name otherwise, and appends it as a source argument
    /// to the given operation.
    /// </summary>
    private void CreateArgumentForRightHandFlowCapture(IFlowCaptureReferenceOperation flowCaptureOp, Operation providedOperation)
    {
        var rightHandNameFromFlowSyntax = SyntaxUtil.ExtractRightHandNameFromFlowSyntax(flowCaptureOp.Syntax);
        var variableFormalOrField = CaldetecBuilder.GetVariableOrFormal(rightHandNameFromFlowSyntax!) ?? VariableFactory.CreateOrGet(flowCaptureOp, rightHandNameFromFlowSyntax!, false, false);
        if (variableFormalOrField != null)
        {
            var valueArgument =
                ArgumentFactory.CreateArgumentForVariableFormalOrField(variableFormalOrField, true);
            providedOperation.AddArgument(valueArgument);
        }
    }

    /// <summary>
    /// Tells whether the variable behind a local or flow-capture reference is already tied to the
    /// operation just before the newest one. The name is the local's name, falling back to its
    /// syntax, or the right-hand name of the capture's syntax; other kinds return false.
    /// </summary>
    private bool HasArgumentBeenUsedInPreviousOperation(IOperation op)
    {
        string? argumentName = (op is ILocalReferenceOperation lroOperation)
            ? lroOperation.Local.Name ?? lroOperation.Syntax.ToString()
            : (op is IFlowCaptureReferenceOperation fcroOperation)
                ? SyntaxUtil.ExtractRightHandNameFromFlowSyntax(fcroOperation.Syntax)
                : null;

        if (string.IsNullOrEmpty(argumentName)) { return false; }

        var variableFormalOrField = CaldetecBuilder.GetVariableOrFormal(argumentName);
        // Needs at least two operations. Example: with Operations holding A then a new call B,
        // Operations[^2] is A; if A's first argument has id 7 the result is whether the variable
        // references argument 7. An A without arguments gives id -1.
        if (variableFormalOrField != null && this.Operations.Count > 1)
        {
            int id = this.Operations[^2]?.Arguments?.FirstOrDefault()?.Id ?? -1;
            return variableFormalOrField.HasArgumentReference(id);
        }

        return false;
    }

    /// <summary>
    /// Builds a call for an invocation: receiver first, then arguments, then the call itself, and
    /// finally links the call's receiver and argument slots to what those visits produced.
    /// </summary>
    public override void VisitInvocation(IInvocationOperation operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_invocation", operation.Syntax.ToString()));
        // Reset so that a receiver whose visit creates nothing leaves callerOperation null.
        CurrentOperation = null;

        Operation callerOperation = null;
        // Constructor invocations skip the receiver, so no operation is ever created for their
        // instance.
        bool isAConstructorCall = operation.TargetMethod.MethodKind == MethodKind.Constructor;
        if (isAConstructorCall == false) {
            if (operation.Instance != null) {
                Visit(operation.Instance);
                callerOperation = CurrentOperation;
            }
        }

        // One entry per argument, null when the argument's visit produced nothing, kept in the
        // same order as operation.Arguments so the loop at the end can pair them by index.
        List<Operation> operationsCreatedFromArguments = new List<Operation>();
        foreach (var arg in operation.Arguments)
        {
            CurrentOperation = null;
            Visit(arg);
            operationsCreatedFromArguments.Add(CurrentOperation);
        }
        
        // Starts as the bound target; for delegate calls through a local it may be swapped for the
        // registered lambda's method below.
        IMethodSymbol targetMethod = operation.TargetMethod;

        // Only delegate invocations whose receiver is a local reference are redirected; other
        // delegate calls keep the Invoke method.
        if (operation.TargetMethod.MethodKind == MethodKind.DelegateInvoke &&
                                  operation is IInvocationOperation invocation &&
                                  invocation.Instance is ILocalReferenceOperation localReference) {

            List<IMethodSymbol> localCandidates = AnonymousFunctionRegistry.Instance
                // We use the local symbole insteadd of the anonymous function syntax, because the latter doesn't work when the 
                // input's parameter is an explicit delegate (ie: Func<X,Y>)
                .GetMethodsForLocalSymbol(localReference.Local)
                .ToList();

            if (localCandidates.Count == 1) {
                // Exactly one candidate → safe
                targetMethod = localCandidates[0];
            }else if (localCandidates.Count > 1) {
                // Multiple possible lambdas → refine
                var localType = localReference.Type;
                if (localType is not null) {
                    LambdaLookupResult resolution =
                        AnonymousFunctionRegistry.Instance.FindLambdaByDelegateType(
                            localType, invocation, localReference.Local);

                    if (resolution.IsResolved && resolution.ResolvedLambda != null) {
                        targetMethod = resolution.ResolvedLambda;
                    }
                }
            }else {
                // No candidate → leave targetMethod unchanged
            }
        }

        // The call's return argument, when it has one, is added here before any receiver or
        // argument, so it stays the first argument that later consumers read as the result.
        CreateSimpleCall(targetMethod, operation, operation.Instance?.Type?.ToDisplayString(), NamingUtil.CreateMethodInvocationReturnedVariableName(operation, OperationVisitor.ReturnValue));

        // A receiver that produced an operation is linked through that operation's result; when it
        // was a field load, a FieldPropagate is appended, and CurrentOperation remains the call so
        // the argument loop still targets it.
        if (callerOperation != null)
        {
            CreateArgumentFromPreviousOperation(callerOperation);
            if (callerOperation.OpKind == OperationKind.FieldLoad)
            {
                CreateFieldPropagate(operation, callerOperation);
            }
        }
        else
        {
            // The receiver produced nothing: a flow-captured receiver uses the last operation
            // cached for its capture, falling back to an argument built from the instance
            // expression.
            if (operation.Instance != null && !isAConstructorCall)
            {
                if (operation.Instance is IFlowCaptureReferenceOperation flowCaptureReference)
                {
                    var flowCaptureOperations = flowCaptureMap.GetOperations(flowCaptureReference, FlowReferenceSolver);
                    Operation referenceFlowCaptureOperation = flowCaptureOperations?.LastOrDefault();

                    if (referenceFlowCaptureOperation == null)
                    {
                        CurrentOperation.AddArgument(ArgumentFactory.CreateArgument(operation.Instance));
                    }
                    else
                    {
                        CreateArgumentIfPossibleForProvidedOperationFromPreviousOperation(this.CurrentOperation, referenceFlowCaptureOperation);
                    }
                }
                else
                {
                    // Registered lambda instances get no receiver argument unless the local or
                    // anonymous function needs an implicit this, which is then bound to the
                    // routine's this formal.
                    if (InnersTools.IsLambdaInstanceRegistered(operation))
                    {
                        if (InnersTools.LocalOrAnonymousFunctionNeedsThis(operation))
                        {
                            CurrentOperation.AddArgument(ArgumentFactory.CreateArgument(CaldetecBuilder.GetFormal("this_formal_id_for_routine")!, "this", true));
                        }
                    }
                    else
                    {
                        // A local receiver already tied to the operation before the call is linked
                        // through that operation's result; otherwise an argument is built from the
                        // local directly.
                        if (operation.Instance is ILocalReferenceOperation localRef && HasArgumentBeenUsedInPreviousOperation(localRef))
                        {
                            CreateArgumentFromPreviousOperation(Operations[^2]);
                        }
                        else
                        {
                            CurrentOperation.AddArgument(ArgumentFactory.CreateArgument(operation.Instance));
                        }
                    }
                }
            }
            else
            {
                // Instance-less invocations of local functions or local anonymous functions
                // receive the this formal only when they need it; ordinary static calls get no
                // receiver argument.
                if (operation.Instance == null)
                {
                    if (InnersTools.IsLocalFunctionInvocation(operation))
                    {
                        if (InnersTools.LocalOrAnonymousFunctionNeedsThis(operation))
                        {
                            CurrentOperation.AddArgument(ArgumentFactory.CreateArgument(CaldetecBuilder.GetFormal("this_formal_id_for_routine")!, "this", true));
                        }
                    }
                    else
                    {
                        if (InnersTools.IsLocalAnonymousFunctionInvocation(operation) && InnersTools.LocalOrAnonymousFunctionNeedsThis(operation))
                        {
                            CurrentOperation.AddArgument(ArgumentFactory.CreateArgument(CaldetecBuilder.GetFormal("this_formal_id_for_routine")!, "this", true));
                        }
                    }
                }
            }
        }

        // Argument slots are filled after the receiver, in declaration order, pairing each
        // argument with the operation recorded for it above.
        for (var i = 0; i < operationsCreatedFromArguments.Count; i++)
        {
            HandleInvocationArgument(operation.Arguments[i], operationsCreatedFromArguments[i]);
        }
    }

    /// <summary>
    /// With an operation, the argument is linked through that operation's result, and an
    /// array-typed field load also gets a FieldPropagate. Without one, a local already tied to
    /// Operations[^2] links through it, and anything else becomes an argument built from the
    /// argument operation itself.
    /// </summary>
    private void HandleInvocationArgument(IArgumentOperation? argument, Operation op)
    {
        if (op != null)
        {
            CreateArgumentFromPreviousOperation(op);

            if (op.OpKind == OperationKind.FieldLoad)
            {
                var field = CaldetecBuilder.GetField(op.FieldReferences?.First()?.ReferenceId);
                
                if (field != null && field.Symbol is IFieldSymbol { Type: IArrayTypeSymbol })
                {
                    CreateFieldPropagate(argument!, op);
                }
            }
        }
        else
        {
            if (argument!.Value is ILocalReferenceOperation localReference &&
                HasArgumentBeenUsedInPreviousOperation(localReference))
            {
                CreateArgumentFromPreviousOperation(Operations[^2]);
            }
            else
            {
                CurrentOperation.AddArgument(ArgumentFactory.CreateArgument(argument));
            }
        }
    }
    
    /// <summary>
    /// Models an array element access as a call to System.Array.GetValue or SetValue. The parameter
    /// list has one translated type per index, with System.Object in front for the setter; for a
    /// setter on `a[i]` the lookup is SetValue(System.Object, index type). When no such method is
    /// found nothing is created.
    /// </summary>
    private void HandleBehavioralArrayRef(IArrayElementReferenceOperation operation, bool isGetter, ITypeSymbol? assignedValueType = null)
    {
        var types = new List<string>();
        if (!isGetter) types.Add("System.Object"); // first arg for SetValue is value
        types.AddRange(operation.Indices.Select(i => TranslateType(i.Type.ToString())));

        var methodName = isGetter ? "GetValue" : "SetValue";
        var method = CaldetecBuilder.GetNamedMethod("System.Array", methodName, types, CaldetecBuilder.CurrentLanguageType);
        if (method == null) return;

        // The getter returns a value, so its call gets a return argument first; SetValue returns
        // void and gets none.
        CreateSimpleCall(method, operation);

        // For field arrays: self is previous FieldLoad (proxy), not new temp
        if (PreviousOperation?.OpKind == OperationKind.FieldLoad)
        {
            // The FieldLoad created by VisitArrayElementReference is the operation just before
            // this call, so its result serves as the array receiver.
            CreateArgumentFromPreviousOperation(PreviousOperation);
        }

        // Add index args (temp vars for behavioral)
        foreach (var idx in operation.Indices)
        {
            // Names come from the index expression: `a[0]` gives "0" and `a[i]` gives "i"; other
            // expression kinds give a null name, and a variable is then created from the element
            // access itself.
            var name = idx switch { ILocalReferenceOperation l => l.Local.Name, ILiteralOperation l => l.ConstantValue.ToString(), IParameterReferenceOperation p => p.Parameter.Name, IFieldReferenceOperation f => f.Field.Name, IPropertyReferenceOperation p => p.Property.Name, _ => null };
            var indexVar = CaldetecBuilder.GetVariable(name) ?? VariableFactory.CreateOrGet(operation, name, false, false);
            CurrentOperation.AddArgument(ArgumentFactory.CreateArgument(indexVar));
        }

        // Only a setter whose parent is a simple assignment gets the assigned value as its last
        // argument.
        if (!isGetter && operation.Parent is ISimpleAssignmentOperation assignOp)
        {
            // Add new value (assigned)
            CurrentOperation.AddArgument(ArgumentFactory.CreateArgument(assignOp.Value));
        }
    }

    /// <summary>
    /// Array element access becomes a FieldLoad whose first argument is the element result and
    /// second the array instance, optionally followed by a GetValue or SetValue call.
    /// </summary>
    public override void VisitArrayElementReference(IArrayElementReferenceOperation operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visit_IArrayElementReferenceOperation", operation.Syntax.ToString()));

        // When the array comes from a call or a property, that expression is visited first so its
        // operation becomes PreviousOperation and can supply the instance.
        bool needsBehavioralAccess = operation.ArrayReference is IInvocationOperation or IPropertyReferenceOperation; 

        if (needsBehavioralAccess)
        {
            Visit(operation.ArrayReference);
        }

        // Foundational=IL-direct (ldelem/array init)
        // Behavioral=getter/setter invocation 
        if (!needsBehavioralAccess)
        {
            // Direct access lets the factory choose the kind, which is expected to be FieldLoad;
            // any other kind is logged and processing continues.
            CreateOperation(operation, true);  // Register FieldLoad
            if (CurrentOperation.OpKind != OperationKind.FieldLoad)
            {
                LogManager.Instance.Log(new Message(
                    Severity.Advisory,
                    "Unexpected_operation_kind_for",
                    CurrentOperation.OpKind.ToString(), operation.Syntax.ToString()));
            }
        }
        else
        {
            // Behavioral access forces the FieldLoad kind from the syntax.
            CreateOperation(operation, OperationKind.FieldLoad, true);
        }

        // The result temporary is named by the whole element syntax, so `arr[i]` yields the
        // temporary "arr[i]".
        Argument arg = ArgumentFactory.CreateArgument(VariableFactory.CreateOrGet(operation, operation.Syntax.ToString(), true, true), "FieldLoad Result");
        CurrentOperation.AddArgument(arg);

        // For behavioral access the instance is the result of the call or property operation
        // visited above, or an error argument when there is none.
        if (needsBehavioralAccess)
        {
            if (PreviousOperation != null) {
                CreateArgumentFromPreviousOperation(PreviousOperation);
            } else {
                CurrentOperation.AddArgument(ArgumentFactory.CreateErrorArgument());
            }
        }
        else
        {
            // For direct access the instance is resolved through the flow solver: an existing
            // variable with the array's name is used, otherwise an argument is built from the
            // array expression; unresolvable arrays get an error argument.
            if (OperationUtil.ArrayUtil.hasASymbolForAnArrayReference(operation, FlowResolutionContext.CreateDefault(FlowReferenceSolver)))
            {
                var variableFormalOrField = CaldetecBuilder.GetVariable(OperationUtil.ArrayUtil.GetNameOfArrayInstance(operation, FlowResolutionContext.CreateDefault(FlowReferenceSolver)));
                if (variableFormalOrField != null)
                {
                    CurrentOperation.AddArgument(ArgumentFactory.CreateArgumentForVariableFormalOrField(variableFormalOrField, true));
                }
                else
                {
                    // The variable for the instance is not already reference by the Operation.
                    CurrentOperation.AddArgument(ArgumentFactory.CreateArgument(operation.ArrayReference));
                }

                // When the array resolves to a symbol, a field entry for it is fetched or created
                // and referenced, so field propagation can later find this load.
                var symbol = OperationUtil.ArrayUtil.GetSymbolForArrayReference(operation, FlowResolutionContext.CreateDefault(FlowReferenceSolver));
                if (symbol != null)
                {
                    Field field = CaldetecBuilder.GetOrCreateField(symbol);
                    CurrentOperation.AddFieldReference(new FieldReference { ReferenceId = field.Id.ToString() });
                }
            }
            else
            {
                CurrentOperation.AddArgument(ArgumentFactory.CreateErrorArgument());
            }
        }

        // Runs after the FieldLoad exists, so HandleBehavioralArrayRef sees it as
        // PreviousOperation; the access is a setter only when it is the target of its parent
        // simple assignment.
        if (OperationUtil.ArrayUtil.RequiresBehavioralArrayAccess(operation))
        {
            bool isGetter = !(operation.Parent is ISimpleAssignmentOperation assignOp && assignOp.Target == operation);
            HandleBehavioralArrayRef(operation, isGetter);
        }
    }

    /// <summary>
    /// Looks through conversions recursively, so `(object)x` for a local x yields "x"; other kinds
    /// give null.
    /// </summary>
    private string? GetNameFromOperation(IOperation op)
    {
        return op switch
        {
            ILocalReferenceOperation l => l.Local.Name,
            IParameterReferenceOperation p => p.Parameter.Name,
            IPropertyReferenceOperation pr => pr.Property.Name,
            IConversionOperation c => GetNameFromOperation(c.Operand),
            _ => null
        };
    }
    
    
    /// <summary>
    /// Returns value corresponding to the local reference now promoted to
    /// Field Access Binding Context
    /// </summary>
    /// <param name="operation"></param>
    private void CreateFieldLoadForPromotedField(IOperation operation)
    {
        // For a local named count the temporary is "temp-count"; a null name yields "temp-".
        string? operationWhoseNameToUse = GetNameFromOperation(operation);

        // The factory chooses the kind of operation created for the reference.
        CreateOperation(operation, true);
        // Reuses an existing temporary of that name before creating a new one, so repeated reads
        // of the same promoted local share one temporary.
        Variable? tempForPotentiallyPromotableField = CaldetecBuilder.GetVariable($"temp-{operationWhoseNameToUse}", VariableKind.Temp)
                                                               ?? VariableFactory.CreateOrGet(operation, $"temp-{operationWhoseNameToUse}", true, true);
        // The result argument is built by hand and its id is also recorded on the temporary, so
        // HasArgumentReference on that variable finds this argument later.
        var fieldLoadResult = new Argument
            { Description = "FieldLoad Result" };
        fieldLoadResult.ValueReference = new ValueReference
        {
            ValueEntryId = fieldLoadResult.Id,
            EntryKind = ValueEntryKind.Argument,
            ReferenceId = tempForPotentiallyPromotableField.ValueProperties?.Id.ToString()
        };
        tempForPotentiallyPromotableField.AddArgumentReference(fieldLoadResult.Id);

        this.CurrentOperation.AddArgument(fieldLoadResult);
    }

    /// <summary>
    /// A promoted local is read as a load of its promoted field and marked as a return-value
    /// candidate. A plain local creates no operation; it only ensures a variable exists, leaving
    /// CurrentOperation unchanged.
    /// </summary>
    public override void VisitLocalReference(ILocalReferenceOperation? operation)
    {
        if (FieldFacade.IsVariablePromoted(operation))
        {
            CreateFieldLoadForPromotedField(operation);
            SyntaxRegistry.Instance.AddCriteria(operation.Syntax, CurrentOperation,
                ReturnOperationVisitor.ReturnOperationCriteria.Instance);
            OperationFactory.AddArgumentForPromotedFieldWithFallback(CurrentOperation, operation);
        }
        else
        {
            string name = operation.Local.Name ?? operation.Syntax.ToString();
            if (CaldetecBuilder.GetVariableOrFormal(name) == null)
            {
                VariableFactory.CreateOrGet(operation.Local, name, false, false);
            }
        }
    }

    /// <summary>
    /// Appends the promoted field as an argument and records the field reference on the current
    /// operation; returns false without changes when the parameter is not promoted.
    /// </summary>
    private bool CreateArgumentForPromotedParameter(IParameterReferenceOperation? operation)
    {
        if (FieldFacade.IsVariablePromoted(operation))
        {
            var field = FieldFacade.GetVariableFormalOrPromotedField(operation) as Field;
            OperationFactory.AddArgumentForPromotedFieldWithFallback(CurrentOperation, operation);
            CurrentOperation.AddFieldReference(new FieldReference { ReferenceId = field!.GetId().ToString() });
            return true;
        }

        return false;
    }

    /// <summary>
    /// Only promoted parameters produce an operation; other parameter reads leave CurrentOperation
    /// as it was.
    /// </summary>
    public override void VisitParameterReference(IParameterReferenceOperation? operation)
    {
        if (FieldFacade.IsVariablePromoted(operation))
        {
            CreateFieldLoadForPromotedField(operation);
            SyntaxRegistry.Instance.AddCriteria(operation.Syntax, CurrentOperation,
                ReturnOperationVisitor.ReturnOperationCriteria.Instance);
            this.CreateArgumentForPromotedParameter(operation);
        }
    }

    /// <summary>
    /// A field read becomes a FieldLoad whose arguments are the load result, then the instance,
    /// followed by the field references.
    /// </summary>
    public override void VisitFieldReference(IFieldReferenceOperation? operation)
    {
        // e.g. System.TimeSpan.Zero

        Operation filter(IEnumerable<Operation> operations)
        {
            // Only call operations registered for the instance invocation count; other operations
            // under that syntax are ignored.
            return operations.Where(op => op.OpKind == OperationKind.SimpleCall || op.OpKind == OperationKind.VirtualCall).FirstOrDefault();
        }
        
        var operationName = operation.GetType().Name;
        var syntaxName = operation.Syntax.GetType().Name;
        var syntaxValue = operation.Syntax.ToString();
        LogManager.Instance.Log(new Message(Severity.Debug, "Visit_ReferenceOperation", $"OperationType={operationName} SyntaxType={syntaxName} SyntaxValue={syntaxValue}"));

        // The instance expression is walked first so its operations precede the FieldLoad.
        foreach (var child in operation.ChildOperations)
        {
            Visit(child);
        }

        // Reads of fields with a constant value produce no operation.
        if (operation.ConstantValue.HasValue) { return; }

        // Not all statements has a field load operation, for example a field load operation can represent like an assignment
        var ioperation = OperationUtil.FieldLoadAndStore.TraverseFieldReference(operation);

        Operation isIOperationInstancePreviouslyCreated = null;
        // For a receiver such as `GetX().f`, the call already built for GetX() is looked up so its
        // return value can serve as the instance.
        if (ioperation.Instance is IInvocationOperation invocation && SyntaxRegistry.Instance.HasOperation(invocation.Syntax))
        {
            isIOperationInstancePreviouslyCreated = filter(SyntaxRegistry.Instance.GetOperations(invocation.Syntax));
        }
        
        // Marking the load with the return criteria lets a later return or coalesce lookup find it
        // as a value-producing operation.
        CreateOperation(operation, true);
        // Register FieldLoad as "return value"
        SyntaxRegistry.Instance.AddCriteria(operation.Syntax, CurrentOperation,
            ReturnOperationVisitor.ReturnOperationCriteria.Instance);

        // The result temporary is named by the full field reference name and tied to the field
        // symbol.
        var field = OperationUtil.FieldLoadAndStore.GetFullFieldReferenceName(operation);
        var returnArg = ArgumentFactory.CreateArgument(
            VariableFactory.CreateOrGet(operation.Field, field, true, true), "FieldLoad Result");
        this.CurrentOperation.AddArgument(returnArg);
        
        // Static access has no instance, so the field reference itself is passed on.
        IOperation inst = ioperation.Instance != null ? ioperation.Instance : ioperation;
        bool couldNotSolveVariable = false;
        bool needsMayBeResolvableToFieldReferenceFallback = false;
        bool isAnUnresolvableInstance = false;
        // An invocation receiver uses the variable behind the call's first argument; when that
        // fails, a temporary named after the field type is created and the tuple expression also
        // sets couldNotSolveVariable. Other receivers go through the instance helper with the same
        // fallback.
        IVariableFormalOrField? variableOrFormal = inst switch
        {
            IInvocationOperation
                => GetPotentialVariableForArgumentFromOperation(isIOperationInstancePreviouslyCreated)
                   ?? (couldNotSolveVariable = true, VariableFactory.CreateOrGet(operation, operation.Type?.Name, true, true)).Item2,
            
            _ => OperationUtil.InstanceUtil.GetOrCreateVariableForIOpInstance(
                        ioperation.Instance, 
                        this.CaldeTecVariableExtractorSSAFacade, 
                        this.FlowReferenceSolver, 
                        () => VariableFactory.CreateOrGet(operation, operation.Type?.Name, true, true),
                        out couldNotSolveVariable,
                        out needsMayBeResolvableToFieldReferenceFallback,
                        out isAnUnresolvableInstance
                    )
        };

        // An unresolvable instance discards the variable and later uses the field itself; a
        // fallback variable is kept but logged.
        if (isAnUnresolvableInstance)
        {
            variableOrFormal = null;
        }
        else if (couldNotSolveVariable)
        {
            LogManager.Instance.Log(new (Severity.Advisory, "FieldReference_TargetVariableResolution_Fallback", operation.Syntax.ToString()));
        }
        
        if (variableOrFormal != null)
        {
            var instanceArgument = ArgumentFactory.CreateArgumentForVariableFormalOrField(variableOrFormal, true);
            this.CurrentOperation.AddArgument(instanceArgument);
        }
        else
        {
            // The field-based argument covers instances that cannot be resolved; if even the field
            // entry is missing, an error argument keeps the instance slot.
            if (isAnUnresolvableInstance)
            {
                var field2 = CaldetecBuilder.GetOrCreateField(ioperation.Field);
                if (field2 != null)
                {
                    Argument arg2 = ArgumentFactory.CreateArgumentForPotentialExistingVariableForField(field2, null);
                    CurrentOperation.AddArgument(arg2);
                }
                else
                {
                    CurrentOperation.AddArgument(ArgumentFactory.CreateErrorArgument());
                }
            
            }else
                CurrentOperation.AddArgument(ArgumentFactory.CreateErrorArgument());

        }

        // Field references are attached last, after both arguments are in place.
        OperationUtil.FieldLoadAndStore.AddFieldReferences(CurrentOperation, operation);
    }

    /// <summary>
    /// Walks the children of the method reference without creating an operation for it.
    /// </summary>
    public override void VisitMethodReference(IMethodReferenceOperation? operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_method_reference"));
        this.DefaultVisit(operation);
    }

    /// <summary>
    /// A property read is modeled as a call to its getter routine: return temporary first, then the
    /// receiver, then any indexer arguments.
    /// </summary>
    public override void VisitPropertyReference(IPropertyReferenceOperation operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_property_reference", operation.Syntax.ToString()));

        (IOperation, Operation) instanceTuple = (default, default);
        // Propagate request
        if (operation.Instance != null)
        {
            // Reset so that an instance that produces nothing leaves the pairing below with a null
            // operation.
            CurrentOperation = null;
            // A flow-captured instance is not visited again; the last operation cached for its
            // capture stands in for it, or null when no mapping exists.
            if (operation.Instance is IFlowCaptureReferenceOperation flowCaptureReference)
            {
                var referenceFlowCaptureOperations = flowCaptureMap.GetOperations(flowCaptureReference, FlowReferenceSolver);
                var operationToResolvePropertyOperation = referenceFlowCaptureOperations?.LastOrDefault();

                if (operationToResolvePropertyOperation == null)
                {
                    LogManager.Instance.Log(new Message(Severity.Advisory, "No_reference_mapping_for", operation.Syntax.ToString()));
                    CurrentOperation = null;
                }
                else
                {
                    CurrentOperation = operationToResolvePropertyOperation;
                }
            }
            else
            {
                Visit(operation.Instance);
            }
            // Pairs the instance expression with the operation that produced it, which may be
            // null.
            instanceTuple = (operation.Instance, CurrentOperation);
        }

        // Indexer arguments are visited one by one with CurrentOperation reset, and each is paired
        // with the operation it produced.
        List<(IOperation, Operation)> parameters = new List<(IOperation, Operation)>();
        foreach (IArgumentOperation p in operation.Arguments)
        {
            CurrentOperation = null;
            Visit(p);
            parameters.Add((p, CurrentOperation));
        }

        // Looks up the getter by its signature; when it is not yet defined, a PropertyVisitor
        // builds the getter routine and it is added to the builder.
        Routine routine = CaldetecBuilder.GetDefinedRoutine(Utils.NamingUtil.ExtractAccessorVdbSignatureFrom(operation, NamingUtil.PropertyAccessor.Getter));
        if (routine == null)
        {
            PropertyVisitor propertyVisitor = new PropertyVisitor(operation.Property, operation.Syntax);
            propertyVisitor.Visit();

            routine = propertyVisitor.Getter;
            CaldetecBuilder.AddRoutine(routine);
        }

        // The same flag drives both the virtual-call kind and whether the this-class name is set
        // on the call.
        bool useVirtualDispatch = TypeUtil.Property.useVirtualDispatch(operation.Property, Utils.NamingUtil.PropertyAccessor.Getter);
        CreateCallOperation(operation, routine, useVirtualDispatch, useVirtualDispatch);

        // Register new local "return value" stored from the return value of the Propagate operation 
        SyntaxRegistry.Instance.AddCriteria(operation.Syntax, CurrentOperation,
            ReturnOperationVisitor.ReturnOperationCriteria.Instance);

        // The return temporary is forced to index 0 so it stays the result slot.
        var returnArg = ArgumentFactory.CreateArgument(
            VariableFactory.CreateOrGet(operation,
                NamingUtil.CreateTemporaryPropertyReferenceVariableName(operation, OperationVisitor.ReturnValue), true, true), null);
        returnArg.Index = 0;
        this.CurrentOperation.AddArgument(returnArg);

        IVariableFormalOrField variable = null;
        // When the instance produced an operation, that operation's first argument gives the
        // receiver variable; a field load with references also gets a FieldPropagate appended.
        if (instanceTuple.Item1 != null && instanceTuple.Item2 != null)
        {
            Operation prevOpCreatedBasedOnInstance = instanceTuple.Item2;
            variable = CaldetecBuilder.GetReferencedVariableOrFormal(prevOpCreatedBasedOnInstance.Arguments.First().GetValueId());
            if (prevOpCreatedBasedOnInstance.OpKind == OperationKind.FieldLoad && prevOpCreatedBasedOnInstance.FieldReferences != null)
            {
                // Create FieldPropagate to mark its return a field so lib doesnt have to store all the fieldloads FOR QUERY ANALYSIS
                CreateFieldPropagate(operation, prevOpCreatedBasedOnInstance);
            }
        }
        else
        {
            // With no instance operation, the instance helper resolves the receiver; its fallback
            // returns null, and both the unresolvable and the field-reference-fallback flags
            // discard the result.
            bool couldNotSolveVariable = false;
            bool needsMayBeResolvableToFieldReferenceFallback = false;
            bool isAnUnresolvableInstance = false;
            variable = OperationUtil.InstanceUtil.GetOrCreateVariableForIOpInstance(
                operation.Instance, 
                this.CaldeTecVariableExtractorSSAFacade, 
                this.FlowReferenceSolver, 
                () => null,
                out couldNotSolveVariable,
                out needsMayBeResolvableToFieldReferenceFallback,
                out isAnUnresolvableInstance);

            if (isAnUnresolvableInstance || needsMayBeResolvableToFieldReferenceFallback) { variable = null; }
            else if (couldNotSolveVariable) { LogManager.Instance.Log(new (Severity.Advisory, "PropertyReference_Without_Target_Support", operation.Syntax.ToString())); }
        }
        if (variable != null)
        {
            var instanceArgument = ArgumentFactory.CreateArgumentForVariableFormalOrField(variable, true);
            this.CurrentOperation.AddArgument(instanceArgument);
        }
        else
        {
            // An instance property without a resolved receiver binds the routine's this formal, or
            // an error argument when that formal is missing; static properties get no receiver
            // argument.
            if (!operation.Property.IsStatic)
            {
                var formal = CaldetecBuilder.GetVariableOrFormal("this_formal_id_for_routine", VariableKind.NonTemp);
                if(formal != null)
                {
                    Argument arg = ArgumentFactory.CreateArgumentForVariableFormalOrField(formal, true);
                    this.CurrentOperation.AddArgument(arg);
                }
                else
                {
                    this.CurrentOperation.AddArgument(ArgumentFactory.CreateErrorArgument());
                }
                LogManager.Instance.Log(new(Severity.Debug, "PropertyReference_Without_Target_Support", operation.Syntax.ToString()));
            }
        }

        // Indexer arguments are linked after the receiver, each with the operation recorded for it
        // in the list built above.
        for (int i = 0; i < operation.Arguments.Length; i++)
        {
            IArgumentOperation? argument = operation.Arguments[i];
            HandleInvocationArgument(argument, PropertiesUtil.extractFromChild(operation.Arguments[i], parameters));
        }
    }

    public override void VisitEventReference(IEventReferenceOperation? operation)
    {
        base.VisitEventReference(operation);
    }

    /// <summary>
    /// Overloaded operators become a call to the operator method with its single operand as the
    /// argument; built-in operators fall back to the default walk and create nothing themselves.
    /// </summary>
    public override void VisitUnaryOperator(IUnaryOperation? operation)
    {

        if (OperationUtil.Overload.isOverloadedOperator(operation))
        {
            var child = operation.ChildOperations.First();
            Visit(child);
            Operation childOperation = this.CurrentOperation;

            IMethodSymbol methodSymbol = OperationUtil.Overload.getOverloadedMethodSymbol(operation);
            if (methodSymbol == null) { return; }

            // The naming helper takes the operand twice because a unary operator has only one.
            var name = OperationUtil.Overload.CreateOverloadedMethodInvocationReturnedVariableName(methodSymbol, child, child, OperationVisitor.ReturnValue);
            CreateSimpleCall(methodSymbol, operation, null, name);
            AddArgumentBasedOnAChild(child, CurrentOperation, childOperation);
        }
        else
        {
            base.VisitUnaryOperator(operation);
        }
    }
    
    /// <summary>
    /// Both operands are always visited, left first, so their operations come before any call
    /// created for this operator.
    /// </summary>
    public override void VisitBinaryOperator(IBinaryOperation? operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_binary", operation.Syntax.ToString()));

        IOperation leftOperand = operation.LeftOperand;
        Visit(leftOperand);
        Operation leftOperation = this.CurrentOperation;

        IOperation rightOperand = operation.RightOperand;
        Visit(rightOperand);
        Operation rightOperation = this.CurrentOperation;

        bool visited = false;
        
        // Overloaded Arithmetic or Bitwise Binary Operator
        if (OperationUtil.Overload.isOverloadedOperator(operation))
        {
            IMethodSymbol methodSymbol = OperationUtil.Overload.getOverloadedMethodSymbol(operation);
            if (methodSymbol == null) { return; }

            var name = OperationUtil.Overload.CreateOverloadedMethodInvocationReturnedVariableName(methodSymbol, leftOperand, rightOperand, OperationVisitor.ReturnValue);
            CreateSimpleCall(methodSymbol, operation, null, name);
            visited = true;
        }
        // String concatenation with '+'
        else if (OperationUtil.StringConcatenation.IsTopLevelConcat(operation))
        {
            var methodSymbol = OperationUtil.StringConcatenation.getSyntheticStringConcatMethodSymbol();
            if (methodSymbol == null) { return; }
            var name = OperationUtil.StringConcatenation.CreateSyntheticConcatMethodInvocationReturnedVariableName(leftOperand, rightOperand, OperationVisitor.ReturnValue);
            CreateSimpleCall(methodSymbol, operation, null, name);
            visited = true;
        }

        // For `a + b + c` only the outer `+` builds a call, and argument building flattens the
        // inner `a + b`, giving the call the arguments a, b and c.
        if(visited) { 
            AddArgumentBasedOnAChild(leftOperand, CurrentOperation, leftOperation);
            AddArgumentBasedOnAChild(rightOperand, CurrentOperation, rightOperation);
        }
    }

    /// <summary>
    /// Chooses how one operand becomes an argument of the target operation. Literals, text parts,
    /// parameters, this references and locals become direct arguments, while field reads and flow
    /// captures are linked to an operation that already produced them. Conversions and
    /// interpolation holes without an operation are searched for an inner reference; anything else
    /// links alreadyFound.
    /// </summary>
    private void AddArgumentBasedOnAChild(IOperation AChild, Operation TargetOperation, Operation alreadyFound)
    {
        if (AChild == null) { LogManager.Instance.Log(new(Severity.Debug, "Null_child_operation_in_AddArgumentBasedOnAChild")); return; }

        // Case to handle nested invocation
        if (AChild is IBinaryOperation childBinary)
        {
            // Nested concatenations are flattened recursively, with the same alreadyFound passed
            // to both sides.
            if (OperationUtil.StringConcatenation.isStringConcatCall(childBinary))
            {
                AddArgumentBasedOnAChild(childBinary.LeftOperand, TargetOperation, alreadyFound);
                AddArgumentBasedOnAChild(childBinary.RightOperand, TargetOperation, alreadyFound);
                return;
            }
        }else if(AChild is ILiteralOperation literalOperand)
        {
            // Literals become string arguments holding their constant text.
            TargetOperation.AddArgument(ArgumentFactory.CreateStringArgument(LiteralUtil.GetConstantValueString(literalOperand)));
            return;
        } else if (AChild is IInterpolatedStringTextOperation interpolatedStringText)
        {
            TargetOperation.AddArgument(ArgumentFactory.CreateStringArgument(
                interpolatedStringText.Text.ConstantValue.Value.ToString()));
            return;
        }else if (AChild is IInterpolatedStringAppendOperation childInterpolationAppendOpetation)
        {
            // An append part uses its whole syntax text as the string argument.
            var argument = childInterpolationAppendOpetation.Syntax.ToString();
            TargetOperation.AddArgument(ArgumentFactory.CreateStringArgument(argument));
            return;
        } else if (AChild is IParameterReferenceOperation paramOperation)
        {
            TargetOperation.AddArgument(
                ArgumentFactory.CreateArgument(paramOperation));
            return;
        }else if (AChild is IFieldReferenceOperation fieldOperation)
        {
            // A field read through a call result or through this is linked via the operation
            // already created for it; other field reads become direct field arguments.
            if(fieldOperation.Instance is IInvocationOperation)
            {
                CreateArgumentIfPossibleForProvidedOperationFromPreviousOperation(TargetOperation, alreadyFound);
            }else if (fieldOperation.Instance is IInstanceReferenceOperation)
            {
                CreateArgumentIfPossibleForProvidedOperationFromPreviousOperation(TargetOperation, alreadyFound);
            }else
            {
                TargetOperation.AddArgument(ArgumentFactory.CreateArgument(fieldOperation));
            }

            return;
        }
        else if (AChild is ILocalReferenceOperation localOperation)
        {
            // A local whose operation is a FieldLoad is a promoted local, so it is linked through
            // that load's result instead of the local itself.
            if (alreadyFound?.OpKind == OperationKind.FieldLoad)
            {
                CreateArgumentIfPossibleForProvidedOperationFromPreviousOperation(TargetOperation, alreadyFound);
            }
            else
            {
                TargetOperation.AddArgument(
                    ArgumentFactory.CreateArgument(localOperation));
            }

            return;
        }else if (AChild is IFlowCaptureReferenceOperation flowCaptureReference)
        {
            // A flow capture uses the last operation cached for its id; without one a
            // missing-operation argument is added after logging.
            var flowCaptureOperations = flowCaptureMap.GetOperations(flowCaptureReference, FlowReferenceSolver);
            Operation referenceFlowCaptureOperation = flowCaptureOperations?.LastOrDefault();
            if (referenceFlowCaptureOperation != null)
            {
                CreateArgumentIfPossibleForProvidedOperationFromPreviousOperation(TargetOperation, referenceFlowCaptureOperation);
            }
            else
            {
                LogManager.Instance.Log(new(Severity.Debug, "Unsupported_argument_search", AChild.Kind.ToString(), AChild.Syntax.ToString()));
                Argument arg = ArgumentFactory.CreateMissingOperationArgument(AChild);
                TargetOperation.AddArgument(arg);
            }

            return;
        }else if (AChild is IInstanceReferenceOperation instanceReference)
        {
            TargetOperation.AddArgument(
                ArgumentFactory.CreateArgument(instanceReference));
            return;
        }

        // The conversion and interpolation searches only run when the operand produced no
        // operation of its own.
        if(alreadyFound == null)
        {
            if (AChild is IConversionOperation childConversionOperation)
            {
                // Inner operands are searched in a fixed priority: parameter, literal, local,
                // field, then default value; the first match is handled recursively, and no match
                // gives an error argument.
                IOperation? found = OperationUtil.TypeExtraction.FindFirstChildOperation<IParameterReferenceOperation>(childConversionOperation);
                found ??= OperationUtil.TypeExtraction.FindFirstChildOperation<ILiteralOperation>(childConversionOperation);
                found ??= OperationUtil.TypeExtraction.FindFirstChildOperation<ILocalReferenceOperation>(childConversionOperation);
                found ??= OperationUtil.TypeExtraction.FindFirstChildOperation<IFieldReferenceOperation>(childConversionOperation);
                found ??= OperationUtil.TypeExtraction.FindFirstChildOperation<IDefaultValueOperation>(childConversionOperation);
                
                if (found == null)
                {
                    LogManager.Instance.Log(new(Severity.Advisory, "ConversionInformation_not_found_for", childConversionOperation.Syntax.ToString()));
                }

                if (found == null) { TargetOperation.AddArgument(ArgumentFactory.CreateErrorArgument()); } else { AddArgumentBasedOnAChild(found, TargetOperation, alreadyFound); }
                return;
            }
        }

        if(alreadyFound == null)
        {
            // An interpolation hole prefers an inner local, then parameter, field or literal; a
            // flow capture is used only when none of those exist.
            if(AChild is IInterpolationOperation interpolationOperation)
            {
                IOperation? localReference = OperationUtil.TypeExtraction.FindFirstChildOperation<ILocalReferenceOperation>(interpolationOperation);
                var parameterReference = OperationUtil.TypeExtraction.FindFirstChildOperation<IParameterReferenceOperation>(interpolationOperation);
                var fieldReference = OperationUtil.TypeExtraction.FindFirstChildOperation<IFieldReferenceOperation>(interpolationOperation);
                var literalReference = OperationUtil.TypeExtraction.FindFirstChildOperation<ILiteralOperation>(interpolationOperation);

                bool hasReferenceOrLiteral = localReference is not null ||
                                             parameterReference is not null ||
                                             fieldReference is not null ||
                                             literalReference is not null;

                var flowCaptureReference = OperationUtil.TypeExtraction.FindFirstChildOperation<IFlowCaptureReferenceOperation>(interpolationOperation);

                if (!hasReferenceOrLiteral && flowCaptureReference is not null)
                {
                    if (flowCaptureReference is IFlowCaptureReferenceOperation flowCaptureOp)
                    {
                        var operations = flowCaptureMap.GetOperations(flowCaptureOp, FlowReferenceSolver);  
                        var referenceFlowCaptureOperation = operations?.LastOrDefault();
                        if (referenceFlowCaptureOperation != null)
                        {
                            CreateArgumentIfPossibleForProvidedOperationFromPreviousOperation(TargetOperation, referenceFlowCaptureOperation);
                        }
                        else
                        {
                            LogManager.Instance.Log(new(Severity.Debug, "Unsupported_argument_search", AChild.Kind.ToString(), AChild.Syntax.ToString()));
                            Argument arg = ArgumentFactory.CreateMissingOperationArgument(AChild);
                            TargetOperation.AddArgument(arg);
                        }
                        return;
                    }
                }

                // localReference is reused to hold whichever reference was found first in that
                // priority order.
                localReference ??= (IOperation?)parameterReference ?? (IOperation?)fieldReference ?? literalReference;
                
                if (localReference == null)
                {
                    LogManager.Instance.Log(new Message(Severity.Advisory, "No_Target_Found_for_the_IInterpolationOperation", interpolationOperation.Kind.ToString(), interpolationOperation.Syntax.ToString()));
                    Argument arg = ArgumentFactory.CreateMissingOperationArgument(AChild);
                    TargetOperation.AddArgument(arg);
                    return;
                }
                AddArgumentBasedOnAChild(localReference, TargetOperation, alreadyFound);
                return;
            }
        }

        // Remaining cases link alreadyFound, which gives an error argument when it is null or its
        // result has no resolvable variable.
        CreateArgumentIfPossibleForProvidedOperationFromPreviousOperation(TargetOperation, alreadyFound);
    }

    /// <summary>
    /// Visits the condition, then the false branch, then the true branch, so the false branch's
    /// operations come first in the list and CurrentOperation ends as the true branch's last. No
    /// merge operation is created for the two branches here.
    /// </summary>
    public override void VisitConditional(IConditionalOperation operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_conditional"));
        Visit(operation.Condition);

        Visit(operation.WhenFalse);

        Visit(operation.WhenTrue);
    }

    public override void VisitCoalesce(ICoalesceOperation operation)
    {
        base.VisitCoalesce(operation);
    }

    /// <summary>
    /// The body's operations are walked inline, so they are appended to this visitor's list like
    /// any other operations.
    /// </summary>
    public override void VisitAnonymousFunction(IAnonymousFunctionOperation operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visit_Anonymous_Function"));
        foreach (var child in operation.ChildOperations)
        {
            Visit(child);
        }
    }

    /// <summary>
    /// An object creation becomes a constructor call whose arguments are the return temporary, at
    /// index 1, followed by each constructor argument. Creations without a bound constructor
    /// produce nothing.
    /// </summary>
    public override void VisitObjectCreation(IObjectCreationOperation operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_object_creation", operation.Syntax.ToString()));

        if (operation.Constructor == null) { return; }

        CurrentOperation = null;
        var OriginalOperation = new Dictionary<IOperation, Operation>();
        // All children are visited, including any initializer, but only constructor arguments are
        // recorded with the operation they produced.
        foreach (IOperation child in operation.ChildOperations)
        {
            CurrentOperation = null;
            Visit(child);

            if (operation.Arguments.Contains(child))
            {
                OriginalOperation[child] = CurrentOperation;
            }
        }

        // Supplies both the unique return temporary name and the qualified display name set on
        // that temporary.
        var (returnVariable, qualifiedDisplayName) = NamingUtil.ObjectCreation.GetUniqueCreationVariableNameWithDefaultAndGenericBehavior(operation);
        CreateSimpleCall(operation.Constructor, operation, operation.Type?.ToDisplayString(), (returnVariable, qualifiedDisplayName));

        Operation operationCreatedFromArgument;
        // The dictionary lookup requires every constructor argument to have been seen among the
        // children above; a field-load argument is also followed by a FieldPropagate.
        for (int i = 0; i < operation.Arguments.Length; i++)
        {
            operationCreatedFromArgument = OriginalOperation[operation.Arguments[i]];
            if (operationCreatedFromArgument != null)
            {
                CreateArgumentFromPreviousOperation(operationCreatedFromArgument);
                if (operationCreatedFromArgument.OpKind == OperationKind.FieldLoad)
                {
                    CreateFieldPropagate(operation.Arguments[i], operationCreatedFromArgument);
                }
            }
            else
            {
                CurrentOperation.AddArgument(ArgumentFactory.CreateArgument(operation.Arguments[i]));
            }
        }
    }

    public override void VisitTypeParameterObjectCreation(ITypeParameterObjectCreationOperation operation)
    {
        base.VisitTypeParameterObjectCreation(operation);
    }

    /// <summary>
    /// Array creation is modeled as two calls: Type.GetType(string) for the element type name, then
    /// Array.CreateInstance with a Type and one Int32 per dimension. Example: `new int[3, 4]` has
    /// rank 2, so CreateInstance is looked up with Type, Int32, Int32. Either lookup failing stops
    /// the sequence.
    /// </summary>
    public override void VisitArrayCreation(IArrayCreationOperation operation)
    {
        foreach (var child in operation.ChildOperations)
        {
            Visit(child);
        }

        List<string> types = new List<string>() { "System.String" };
        var method = CaldetecBuilder.GetNamedMethod("System.Type", "GetType", types, CaldetecBuilder.CurrentLanguageType);
        if (method == null) { return; }
        CreateSimpleCall(method, operation);

        var typeName = TranslateType((operation.Type as IArrayTypeSymbol).ElementType.Name);
        CurrentOperation.AddArgument(ArgumentFactory.CreateStringArgument(typeName));

        var rank = operation.Type is IArrayTypeSymbol regularArrayTypeSym ? regularArrayTypeSym.Rank : 1;

        types = new List<string>() { "System.Type" };
        for (var l = 0; l < rank; l++)
        {
            types.Add("System.Int32");
        }

        method = CaldetecBuilder.GetNamedMethod("System.Array", "CreateInstance", types, CaldetecBuilder.CurrentLanguageType);
        if (method == null) { return; }
        CreateSimpleCall(method, operation);

        // The GetType call is PreviousOperation at this point, so its result becomes the Type
        // argument; only the first child, which is the first dimension size, is then added as a
        // size argument.
        CreateArgumentFromPreviousOperation(PreviousOperation);
        CurrentOperation.AddArgument(ArgumentFactory.CreateArgument(operation.ChildOperations.First()));
    }

    public override void VisitInstanceReference(IInstanceReferenceOperation? operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_instance_reference"));
        base.VisitInstanceReference(operation);
    }

    public override void VisitIsType(IIsTypeOperation operation) { base.VisitIsType(operation); }

    /// <summary>
    /// The awaited expression is walked, but the await itself creates no operation.
    /// </summary>
    public override void VisitAwait(IAwaitOperation operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_await"));
        foreach (var child in operation.ChildOperations)
        {
            Visit(child);
        }
    }

    /// <summary>
    /// Checks if the current operation is a null-coalescing operation (e.g. a ?? b).
    /// </summary>
    /// <param name="node">The SyntaxNode of the current operation.</param>
    /// <returns><c>True</c> if <paramref name="node"/> is a null-coalescing operation, <c>false</c> otherwise</returns>
    private bool IsNullCoalesce(SyntaxNode node)
    {
        // Walks up through the ancestors, so any node nested anywhere inside a `??` expression
        // also counts, not only the coalesce expression itself.
        while (node != null)
        {
            if (node is BinaryExpressionSyntax binaryExpressionSyntax && node.IsKind(SyntaxKind.CoalesceExpression))
            {
                return true;
            }
            node = node.Parent;
        }

        return false;
    }
    
    /// <summary>
    /// True only when the target is a flow-capture reference that the solver maps one-to-one to a
    /// field reference.
    /// </summary>
    private bool IsSimpleAssignmentLhsFlowCaptureWithField(ISimpleAssignmentOperation operation)
    {
        if (operation.Target is IFlowCaptureReferenceOperation flowCapture)
        {
            var op = FlowReferenceSolver.GetOneToOneOrNull(flowCapture);
            if (op != null && op is IFieldReferenceOperation)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Builds the operation for `target = value`: the value is resolved first, then the assignment
    /// operation is created, and its arguments are filled as target first and source second, with
    /// SSA merges and post actions afterwards.
    /// </summary>
    public override void VisitSimpleAssignment(ISimpleAssignmentOperation operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_simple_assignment", operation.Syntax.ToString()));

        // When the assignment does not promote a variable, a literal or caught-exception value
        // creates no operation; a literal assigned to a property still goes on, because that
        // becomes a setter call.
        var isNotAValidFormalPromotionAssignment = !FieldFacade.IsVariablePromoted(operation);
        var isRhsALiteralOperation = operation.Value is ILiteralOperation;
        if (isRhsALiteralOperation && operation.Target is IPropertyReferenceOperation)
        {
            isRhsALiteralOperation = false;
        }

        var isRhsACaughtException = operation.Value is ICaughtExceptionOperation;

        if (isNotAValidFormalPromotionAssignment && (isRhsALiteralOperation || isRhsACaughtException)) { return; }

        // A literal wrapped in a conversion is always skipped, even for promoted variables.
        if (operation.Value is IConversionOperation { Operand: ILiteralOperation }) { return; }

        bool IsAnSsaRelatedOperation = false;

        bool IsCoalesceOp;
        // IsCoalesceOp marks `x ??= y`; IsCoalesceTargetOp marks a value that sits inside a `??`
        // expression.
        if (operation.Syntax is AssignmentExpressionSyntax assignment)
        {
            IsCoalesceOp = assignment.Kind() == SyntaxKind.CoalesceAssignmentExpression;
        }
        else
        {
            IsCoalesceOp = false;
        }

        bool IsCoalesceTargetOp = IsNullCoalesce(operation.Value.Syntax);
        bool isCoalesceOp = IsCoalesceOp || IsCoalesceTargetOp;
        
        CurrentOperation = null;

        //visit and create the operations for the right operand of the assignment.
        if (operation.Value is IFlowCaptureReferenceOperation flowRef)
        {
            // A flow-captured value is not visited again; the last operation cached for its
            // capture becomes current, or null when none exists.
            var flowCaptureOperations = flowCaptureMap.GetOperations(flowRef, FlowReferenceSolver);
            var referenceFlowCaptureOperation = flowCaptureOperations?.LastOrDefault();

            if (referenceFlowCaptureOperation != this.CurrentOperation)
            {
                this.CurrentOperation = referenceFlowCaptureOperation;
            }
        }
        else { Visit(operation.Value); }


        // First argument of the value's operation is its result, which becomes the assignment's
        // source; null sends the code down the no-value branch below.
        Argument valueArgument = CurrentOperation?.Arguments?.First();

        var dataCollector = new FieldPromotionContext();
        // A behavioral array target is visited now, so its FieldLoad and SetValue call are created
        // before the assignment operation.
        if (operation.Target is IArrayElementReferenceOperation behavioralRef 
            && OperationUtil.ArrayUtil.RequiresBehavioralArrayAccess(behavioralRef))
        {
            Visit(operation.Target);
        }

        // Captured before the assignment operation is created, for the promoted-property check
        // below.
        Operation lastOpProcessedBeforeAssignment = CurrentOperation;

        IOperationActionProvider contextProvider = new OperationDirectiveProvider(operation);

        // Pre-action visits run with CurrentOperation reset, and each resulting operation is
        // stored on its directive for the target and parameter handling in
        // HandleLeftHandSideSimpleAssignment.
        if (contextProvider.RequiresPreOperation)
        {
            foreach (var directive in contextProvider.GetPreActions())
            {
                if (directive.Kind == OperationDirective.DirectiveKind.Visit)
                {
                    CurrentOperation = null;
                    Visit(directive.Operation);
                    contextProvider.AddPreActionOnperation(CurrentOperation, directive);
                }
            }
        }
        // tries to capture field store case
        if (IsSimpleAssignmentLhsFlowCaptureWithField(operation))
        {
            // A flow-captured field target forces a FieldStore; otherwise the factory picks the
            // kind.
            CreateOperation(operation.Target, OperationKind.FieldStore, true);
        }
        else
        {
            CreateOperation(operation, true);
        }

        // For a promoted property target fed by a field load, the load's result is linked now and
        // the context records it, so the left-hand-side handling does not add the same argument
        // again.
        if (lastOpProcessedBeforeAssignment?.OpKind == OperationKind.FieldLoad
            && operation.Target is IPropertyReferenceOperation && FieldFacade.IsVariablePromoted(operation.Target))
        {
            CreateArgumentFromPreviousOperation(lastOpProcessedBeforeAssignment);

            dataCollector.setCreatedArgumentFor(CurrentOperation);
        }


        // Always 0 here, so the first SSA target name of the assignment is used.
        int indexSsaName = 0;
        IVariableFormalOrField? variableFormalOrField =
            HandleLeftHandSideSimpleAssignment(operation, dataCollector, contextProvider, ref IsAnSsaRelatedOperation, IsCoalesceOp, indexSsaName);

        //rigth operand
        if (valueArgument == null)
        {
            // When the value produced no result argument, the source comes from the flow capture's
            // right-hand name for coalesce values, from the previous call for array targets, or
            // from the raw value.
            if (operation.Value is IFlowCaptureReferenceOperation flowCaptureOp && isCoalesceOp)
            {
                if (IsSimpleAssignmentLhsFlowCaptureWithField(operation))
                {
                    CreateArgumentFromPreviousOperation(PreviousOperation);
                }
                else
                {
                    CreateArgumentForRightHandFlowCapture(flowCaptureOp, CurrentOperation);
                }
            }
            else
            {
                if (operation.Target is IArrayElementReferenceOperation && PreviousOperation?.OpKind == OperationKind.SimpleCall) {
                    CreateArgumentFromPreviousOperation(PreviousOperation);
                } else {
                    CurrentOperation.AddArgument(ArgumentFactory.CreateArgument(operation.Value));
                }
            }

            // Coalescing assignments with SSA names get FullMerge entries; for a value inside
            // `??`, rather than `??=`, the fallback comes from HandleAssignmentValueMerge.
            if (IsAnSsaRelatedOperation && isCoalesceOp)
            {
                IVariableFormalOrField? fallback = variableFormalOrField;
                if (!IsCoalesceOp && IsCoalesceTargetOp)
                {
                    fallback = HandleAssignmentValueMerge(operation, variableFormalOrField);
                }

                HandleSSAPhiSimpleAssignment(operation, indexSsaName, fallback);
            }

            // The patch helpers run both before and after the post actions in this branch.
            if (CurrentOperation.OpKind == OperationKind.FullMerge)
            {
                OperationUtil.Patch.PatchAsRequiredPotentialOpKindUsingErrorArgument(CurrentOperation, OperationKind.FullMerge);
            }

            if (CurrentOperation.OpKind is OperationKind.VirtualCall or OperationKind.SimpleCall)
            {
                OperationUtil.Patch.PatchAsRequiredCallUsingErrorArgument(CurrentOperation as CallOperation);
            }

            // Post actions that ask for a Propagate create a FieldPropagate; without post actions,
            // a FullMerge that is current gets a Propagate from its last argument into its first.
            if (contextProvider.RequiresPostOperation)
            {
                foreach (var item in contextProvider.GetPostActions())
                {
                    if (item.Kind == OperationDirective.DirectiveKind.Create)
                    {
                        if (item.OperationKind == OperationKind.Propagate)
                        {
                            CreateFieldPropagate(item.Operation);
                        }
                    }
                }
            }else if (CurrentOperation.OpKind == OperationKind.FullMerge)
            {
                CreatePropagateFromPrevFullMerge(this.ey, this.CurrentOperation);
            }

            if (CurrentOperation.OpKind == OperationKind.FieldStore)
            {
                OperationUtil.Patch.PatchAsRequiredPotentialOpKindUsingErrorArgument(CurrentOperation, OperationKind.FieldStore);
            }
            if (CurrentOperation.OpKind is OperationKind.VirtualCall or OperationKind.SimpleCall)
            {
                OperationUtil.Patch.PatchAsRequiredCallUsingErrorArgument(CurrentOperation as CallOperation);
            }

            return;
        }

        // Links the value's result variable as the source argument.
        AddRightHandSideArgumentSimpleAssignment(valueArgument);

        if (CurrentOperation.OpKind == OperationKind.FullMerge)
        {
            OperationUtil.Patch.PatchAsRequiredPotentialOpKindUsingErrorArgument(CurrentOperation, OperationKind.FullMerge);
        }

        if (contextProvider.RequiresPostOperation)
        {
            foreach (var item in contextProvider.GetPostActions())
            {
                if (item.Kind == OperationDirective.DirectiveKind.Create)
                {
                    if (item.OperationKind == OperationKind.Propagate)
                    {
                        CreateFieldPropagate(item.Operation);
                    }
                }
            }
        }
        
        // Same SSA merge step as in the no-value branch, run after the post actions.
        if (IsAnSsaRelatedOperation && isCoalesceOp)
        {
            IVariableFormalOrField? fallback = variableFormalOrField;
            if (!IsCoalesceOp && IsCoalesceTargetOp)
            {
                fallback = HandleAssignmentValueMerge(operation, variableFormalOrField);
            }

            HandleSSAPhiSimpleAssignment(operation, indexSsaName, fallback);
        }
    }

    /// <summary>
    /// Only acts when the value lies inside a `??`. The fallback starts as the left-hand variable
    /// and is replaced by the temporary found through the enclosing FullMerge when there is one; a
    /// temporary named by the right operand's text is ensured to exist. A FullMerge of the new SSA
    /// variable and the fallback is then created and the new variable returned.
    /// </summary>
    private IVariableFormalOrField? HandleAssignmentValueMerge(ISimpleAssignmentOperation operation,
        IVariableFormalOrField leftHandSideVariable)
    {
        Variable newVariable = null;
        if (IsNullCoalesce(operation.Value.Syntax))
        {
            var fallback = leftHandSideVariable;
            if (operation.Value is IFlowCaptureReferenceOperation flowCaptureOperation)
            {
                Variable? maybeFallbackVariable = GetFallbackVariableTiedToCoalesce(flowCaptureOperation);
                if (maybeFallbackVariable != null)
                {
                    fallback = maybeFallbackVariable;
                }

                if (flowCaptureOperation.Syntax is BinaryExpressionSyntax binary)
                {
                    if (CaldetecBuilder.GetVariable(binary.Right.ToString(), VariableKind.Temp) == null)
                    {
                        VariableFactory.CreateOrGet(operation, binary.Right.ToString(), true, true);
                    }
                }
            }

            // Takes the first SSA target name of the assignment.
            var info = SsaNameProvider.GetNewTargetNames(operation).First();

            // The FullMerge is built from the current operation's info.
            var opInfo = OperationFactory.ExtractOperationInfo(CurrentOperation);

            newVariable = CaldetecBuilder.GetVariable(info.VariableName, VariableKind.NonTemp);

            if (fallback != null)
            {
                CreateOperation(opInfo, OperationKind.FullMerge);

                CurrentOperation.AddArgument(ArgumentFactory.CreateArgument(newVariable));
                CurrentOperation.AddArgument(ArgumentFactory.CreateArgumentForVariableFormalOrField(fallback, true));
            }
        }

        return newVariable;
    }

    /// <summary>
    /// Fills the target argument according to the operation just created. A call kind means a
    /// property setter, while field and property targets get their instance; a promoted variable
    /// maps to its field. Anything else gets a variable that may carry an SSA name, which is the
    /// only case that returns a variable for later merges.
    /// </summary>
    private IVariableFormalOrField? HandleLeftHandSideSimpleAssignment(IAssignmentOperation operation, IFieldPromotionContext fieldPromotionContext, IOperationActionProvider contextProvider, ref bool IsAnSSARelatedOperation, bool IsACoalescentAssignement, int SSAIndexName)
    {
        // The target is found through a flow capture and, for array elements, through the array
        // expression, so setters reached through `x.P[i] = v` still find the property.
        if (CurrentOperation.OpKind == OperationKind.SimpleCall || CurrentOperation.OpKind == OperationKind.VirtualCall)
        {
            IPropertyReferenceOperation? propRef = null;
            var target = operation.Target;
            if (target is IFlowCaptureReferenceOperation flowTargetPropertyAssignment)
            {
                target = OperationUtil.FlowReferenceUtil.FilterFlowCaptureReference(flowTargetPropertyAssignment, flowTargetPropertyAssignment, FlowResolutionContext.CreateDefault(FlowReferenceSolver), operationName: "HandleLeftHandSideSimpleAssignment").Item2;
            }
            if (target is IArrayElementReferenceOperation arrayRef)
            {
                target = arrayRef.ArrayReference;
                if (target is IFlowCaptureReferenceOperation flowCaptureReferenceOperation)
                {
                    target = OperationUtil.FlowReferenceUtil.FilterFlowCaptureReference(flowCaptureReferenceOperation, flowCaptureReferenceOperation,FlowResolutionContext.CreateDefault(FlowReferenceSolver), operationName:"HandleLeftHandSideSimpleAssignment").Item2;
                }
                propRef = target as IPropertyReferenceOperation;
            }
            var nonArrayTargetPropRef = target as IPropertyReferenceOperation;
            if (nonArrayTargetPropRef != null)
            {
                propRef = nonArrayTargetPropRef;
            }

            // Without a property reference, an error argument fills the slot and no variable is
            // returned.
            if (propRef == null)
            {
                LogManager.Instance.Log(new Message(Severity.Advisory, "Expected_property_reference_operation_not_found", operation.Syntax.ToString()));

                CurrentOperation.AddArgument(ArgumentFactory.CreateErrorArgument());
                return null;
            }

            // An instance-less non-static property has its receiver supplied from the property
            // reference; static properties get no receiver.
            if (propRef.Instance == null)
            {
                if (!propRef.Property.IsStatic)
                {
                    CurrentOperation.AddArgument(ArgumentFactory.CreateArgument(propRef));
                }
            }
            else
            {
                // The receiver comes from a pre-visited target operation when there is one, then
                // from a promotion operation unless already linked, and otherwise from the raw
                // instance.
                if (contextProvider.RequiresPreOperation && contextProvider.HasKind(IOperationDataCollector.PreVisitKind.Target))
                {
                    Operation opCreatedFromProperty = contextProvider.GetKindWithInitialOperation(IOperationDataCollector.PreVisitKind.Target).FirstOrDefault().Tracker;
                    CreateArgumentFromPreviousOperation(opCreatedFromProperty);
                }
                else
                {
                    if (fieldPromotionContext.getPromotionOperationFor(propRef) != null)
                    {
                        if (!fieldPromotionContext.hasCreatedArgumentFor(CurrentOperation))
                        {
                            CreateArgumentFromPreviousOperation(fieldPromotionContext.getPromotionOperationFor(propRef));
                        }
                    }else
                    {
                        CurrentOperation.AddArgument(ArgumentFactory.CreateArgument(propRef.Instance));
                    }
                }
            }

            // Pre-visited parameter operations, such as indexer arguments, follow the receiver;
            // those without an operation use their initial operation directly.
            if (contextProvider.RequiresPreOperation && contextProvider.HasKind(IOperationDataCollector.PreVisitKind.Parameter))
            {
                foreach (var parameterData in contextProvider.GetKindWithInitialOperation(IOperationDataCollector.PreVisitKind.Parameter))
                {
                    var parameter = parameterData.Tracker;
                    if (parameter == null) { CurrentOperation.AddArgument(ArgumentFactory.CreateArgument(parameterData.Initial)); continue; }
                    CreateArgumentFromPreviousOperation(parameter);
                }
            }
            return null;
        }
        else if (operation.Target is IFieldReferenceOperation fieldReference)
        {
            // Only when the operation created for the assignment is a FieldLoad or Propagate is
            // the target's instance resolved; otherwise the target itself becomes the argument.
            if (CurrentOperation?.OpKind == OperationKind.FieldLoad || CurrentOperation?.OpKind == OperationKind.Propagate)
            {
                var fieldRef = OperationUtil.FieldLoadAndStore.TraverseFieldReference(fieldReference);
                AddArgumentForAssignmentTarget(operation, fieldRef.Instance ?? fieldRef);
            }
            else
            {
                CurrentOperation.AddArgument(ArgumentFactory.CreateArgument(operation.Target));
            }
            return null;
        }
        else if (operation.Target is IPropertyReferenceOperation propertyReference)
        {
            if (CurrentOperation?.OpKind == OperationKind.FieldLoad || CurrentOperation?.OpKind == OperationKind.Propagate)
            {
                var propRef = OperationUtil.FieldLoadAndStore.TraversePropertyReference(propertyReference);
                AddArgumentForAssignmentTarget(operation, propRef.Instance);
            }
            else
            {
                CurrentOperation.AddArgument(ArgumentFactory.CreateArgument(operation.Target));
            }
            return null;
        }
        else if(FieldFacade.IsVariablePromoted(operation))
        {
            // A promoted variable's target is its field, and that argument's variable is what this
            // method returns.
            return OperationFactory.AddArgumentForPromotedFieldWithFallback(CurrentOperation, operation.Target);
        }
        
        // Ordinary targets get a variable that may carry an SSA name, which is returned so the
        // caller can merge it.
        IVariableFormalOrField? variableFormalOrField =
            this.CreateVariableForLeftHandSideSimpleAssignment(operation, ref IsAnSSARelatedOperation, IsACoalescentAssignement, SSAIndexName);
        CurrentOperation.AddArgument(ArgumentFactory.CreateArgumentForVariableFormalOrField(variableFormalOrField, true));
        return variableFormalOrField;
    }

    /// <summary>
    /// Resolves a flow-captured instance one-to-one, which can yield null, logs invalid instances,
    /// and lets the instance helper build the argument with an argument from the assignment target
    /// as its fallback.
    /// </summary>
    private void AddArgumentForAssignmentTarget(IAssignmentOperation originalOperation, IOperation instance)
    {

        if (instance is IFlowCaptureReferenceOperation flowCapture)
        {
            instance = FlowReferenceSolver.GetOneToOneOrNull(flowCapture);
        }

        if (instance != null && instance.Kind is Microsoft.CodeAnalysis.OperationKind.Invalid)
        {
            var opInstance = instance;
            LogManager.Instance.Log(new(Severity.Advisory, "Invalid_Operation", opInstance.Syntax.ToString()));
        }

        bool couldNotSolveVariable = false;
        bool needsMayBeResolvableToFieldReferenceFallback = false;
        Argument targetInstanceArgument = OperationUtil.InstanceUtil
            .GetInstanceArgumentForIOpInstance(instance!, 
                CaldeTecVariableExtractorSSAFacade,
                () => ArgumentFactory.CreateArgument(originalOperation.Target),
                out couldNotSolveVariable,
                out needsMayBeResolvableToFieldReferenceFallback);
        
        if (couldNotSolveVariable)
        {
            LogManager.Instance.Log(new(Severity.Advisory, "Unexpected_argument_in", originalOperation.Target.Syntax.ToString()));
        }
        this.CurrentOperation.AddArgument(targetInstanceArgument);
    }

    /// <summary>
    /// Chooses the variable written by an assignment. With SSA names, a value inside `??` uses the
    /// FullMerge fallback temporary or one named by the assignment text, `??=` uses a temporary
    /// named by the local, and anything else takes the SSA variable and advances the current name.
    /// Without SSA names, the variable is looked up by the target's kind.
    /// </summary>
    private IVariableFormalOrField? CreateVariableForLeftHandSideSimpleAssignment(IAssignmentOperation operation, ref bool isAnSsaRelatedOperation, bool isCoalescentAssignment, int indexSsaName)
    {
        Variable variable = null;
        // Sets the caller's flag, which decides whether FullMerge entries are created afterwards.
        isAnSsaRelatedOperation = SsaNameProvider.HasNewTargetNames(operation);

        if (isAnSsaRelatedOperation)
        {
            SSATargetInfo info = SsaNameProvider.GetNewTargetNames(operation).ElementAt(indexSsaName);
            if (IsNullCoalesce(operation.Value.Syntax))
            {
                variable = operation.Value is IFlowCaptureReferenceOperation flowCaptureReference ?
                    GetFallbackVariableTiedToCoalesce(flowCaptureReference) ?? VariableFactory.CreateOrGet(operation, operation.Syntax.ToString(), true, true) :
                    VariableFactory.CreateOrGet(operation, operation.Syntax.ToString(), true, true);
            }
            else if (isCoalescentAssignment)
            {
                var name = (operation as ISimpleAssignmentOperation)?.Target is ILocalReferenceOperation local
                    ? local.Local.Name
                    : operation.Syntax.ToString();
                variable = VariableFactory.CreateOrGet(operation, name, true, true);
            }
            else
            {
                // Advancing the current SSA name here makes later reads of the initial variable
                // resolve to this new name.
                variable = CaldetecBuilder.GetVariable(info.VariableName, VariableKind.NonTemp);
                SsaFlowManager.UpdateCurrentSSANameForVariable(info.InitialVariableName, info.VariableName);
            }
        }
        else
        {
            if (operation.Target is IFlowCaptureReferenceOperation flowCap)
            {
                // A flow-captured field target maps to the variable named "field-" plus the field
                // name and also records the field references; a property target tries its name,
                // then "prop-" plus the name.
                var assignment = FlowReferenceSolver.GetOneToOneOrNull(flowCap);
                if (assignment is IFieldReferenceOperation fieldRef)
                {
                    variable = CaldetecBuilder.GetVariable($"field-{fieldRef.Field.Name}");
                    OperationUtil.FieldLoadAndStore.AddFieldReferences(CurrentOperation, fieldRef);
                }
                if (assignment is IPropertyReferenceOperation propertyRef)
                {
                    var name = propertyRef.Property.Name;
                    variable = CaldetecBuilder.GetVariable(name) ?? CaldetecBuilder.GetVariable($"prop-{name}");
                }
            }else if (operation.Target is IArrayElementReferenceOperation assignOp)
            {
                // For an array field reached through a parameter the formal is looked up by the
                // array's name; otherwise a variable is. Either match is returned at once,
                // skipping the final fallback.
                var arrayName = OperationUtil.ArrayUtil.GetNameOfArrayInstance(assignOp, FlowResolutionContext.CreateDefault(FlowReferenceSolver));
                IVariableFormalOrField defVariableFormalOrField = null;
                
                if (assignOp.ArrayReference is IFieldReferenceOperation fieldRef && fieldRef.Instance is IParameterReferenceOperation paramRef) {
                    defVariableFormalOrField = CaldetecBuilder.GetFormal(arrayName);
                }
                else
                {
                    defVariableFormalOrField = CaldetecBuilder.GetVariable(arrayName);
                }
                
                if (defVariableFormalOrField != null) return defVariableFormalOrField;

                // Without a match, the plain name of the array expression is tried.
                string? arrayReferenceName = assignOp.ArrayReference switch
                {
                    ILocalReferenceOperation l => l.Local.Name,
                    IParameterReferenceOperation p => p.Parameter.Name,
                    IFieldReferenceOperation f => f.Field.Name,
                    IPropertyReferenceOperation p => p.Property.Name,
                    _ => null
                };
                variable = CaldetecBuilder.GetVariable(arrayReferenceName);
            }else if (operation.Target is ILocalReferenceOperation localOp)
            {
                variable = CaldetecBuilder.GetVariable(localOp.Local.Name);
            }
        }

        // Any target still unresolved gets a variable created from the target operation.
        variable ??= VariableFactory.CreateOrGet(operation.Target, null, false, false);
        return variable;
    }

    /// <summary>
    /// Adds nothing when the value's result argument references no variable, formal or field.
    /// </summary>
    private void AddRightHandSideArgumentSimpleAssignment(Argument valueArgument)
    {
        var variableFormalOrField =
            CaldetecBuilder.GetReferencedVariableOrFormal(valueArgument.GetValueId());
        if (variableFormalOrField != null)
        {
            CurrentOperation.AddArgument(
                ArgumentFactory.CreateArgumentForVariableFormalOrField(variableFormalOrField, true));
        }
    }

    /// <summary>
    /// Finds the enclosing binary expression's first registered operation that meets the return
    /// criteria; when it is a FullMerge, the Description of its first argument names the temporary
    /// that is returned.
    /// </summary>
    private Variable? GetFallbackVariableTiedToCoalesce(IFlowCaptureReferenceOperation operation)
    {
        Variable? newVariable = null;
        var enclosingBinary = SyntaxUtil.GetEnclosingBinaryExpression(operation);
        
        var o = SyntaxRegistry.Instance.GetFirstOperationBySyntaxNodeAndFilter(enclosingBinary, ReturnOperationVisitor.ReturnCriteriaProvider.Instance);

        if (o != null)
        {
            var operation2 = o;
            if (operation2.OpKind == OperationKind.FullMerge)
            {
                Argument? fallback = operation2.Arguments?.FirstOrDefault();
                newVariable = CaldetecBuilder.GetVariable(fallback.Description, VariableKind.Temp);
            }
        }

        return newVariable;
    }

    /// <summary>
    /// Joins a new SSA name with the previous one: if the variable currently maps to A and this
    /// assignment introduces B, a FullMerge with arguments B then A is added, and a second
    /// FullMerge pairs B with the fallback when one is given.
    /// </summary>
    private void HandleSSAPhiSimpleAssignment(IAssignmentOperation operation, int indexName, IVariableFormalOrField? fallback = null)
    {
        SSATargetInfo info = indexName == 0? SsaNameProvider.GetNewTargetNames(operation).First(): SsaNameProvider.GetNewTargetNames(operation).ElementAt(indexName);
        OperationFactory.OperationInfo operationInfo = OperationFactory.ExtractOperationInfo(CurrentOperation);

        // Both FullMerge entries are registered under the assignment syntax, because the
        // OperationInfo overload of CreateOperation does not register them.
        Variable newVariable = CaldetecBuilder.GetVariable(info.VariableName, VariableKind.NonTemp);

        if (SsaFlowManager.HasACurrentSSANameForVariable(info.InitialVariableName))
        {
            Variable oldVariable = CaldetecBuilder.GetVariable(SsaFlowManager.GetCurrentSSANameForVariable(info.InitialVariableName), VariableKind.NonTemp);
            CreateOperation(operationInfo, OperationKind.FullMerge);
            SyntaxRegistry.Instance.Register(operation.Syntax, CurrentOperation);

            CurrentOperation.AddArgument(ArgumentFactory.CreateArgument(newVariable));
            CurrentOperation.AddArgument(ArgumentFactory.CreateArgument(oldVariable));
        }

        if (fallback != null)
        {
            CreateOperation(operationInfo, OperationKind.FullMerge);
            SyntaxRegistry.Instance.Register(operation.Syntax, CurrentOperation);

            CurrentOperation.AddArgument(ArgumentFactory.CreateArgument(newVariable));
            CurrentOperation.AddArgument(ArgumentFactory.CreateArgumentForVariableFormalOrField(fallback, true));
        }

        // Runs last because the old name must be read before the current SSA name is moved to the
        // new one.
        SsaFlowManager.UpdateCurrentSSANameForVariable(info.InitialVariableName, info.VariableName);
    }

    /// <summary>
    /// String `+=` becomes a synthetic concat call on the target and the value; with an SSA name, a
    /// FullMerge then joins the new SSA variable with the concat's return temporary and the current
    /// name advances. Other compound assignments use the default walk.
    /// </summary>
    public override void VisitCompoundAssignment(ICompoundAssignmentOperation? operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_compound_assignment"));

        if(OperationUtil.StringConcatenation.isStringType(operation.Target) && operation.OperatorKind == BinaryOperatorKind.Add)
        {
            // Arguments
            var leftOperand = operation.ChildOperations.First();
            // The first child is the target and the last child is the value; both are visited
            // before the call is created so their operations precede it.
            Visit(leftOperand);
            Operation leftOperation = this.CurrentOperation;

            var rightOperand = operation.ChildOperations.Last();
            Visit(rightOperand);
            Operation rightOperation = this.CurrentOperation;

            // Method Symbol
            var methodSymbol = OperationUtil.StringConcatenation.getSyntheticStringConcatMethodSymbol();
            if (methodSymbol == null) { return; }

            // Temp Variables
            var name = OperationUtil.StringConcatenation.CreateSyntheticConcatMethodInvocationReturnedVariableName(leftOperand, rightOperand, OperationVisitor.ReturnValue);
            CreateSimpleCall(methodSymbol, operation, null, name);
            AddArgumentBasedOnAChild(leftOperand, CurrentOperation, leftOperation);
            AddArgumentBasedOnAChild(rightOperand, CurrentOperation, rightOperation);

            if (SsaNameProvider.HasNewTargetNames(operation))
            {
                var ssaTargetInfo = SsaNameProvider.GetNewTargetNames(operation).First();
                Variable newSSANameVariable = CaldetecBuilder.GetVariable(ssaTargetInfo.VariableName, VariableKind.NonTemp);

                OperationFactory.OperationInfo opInfo = OperationFactory.ExtractOperationInfo(CurrentOperation);
                CreateOperation(opInfo, OperationKind.FullMerge);
                SyntaxRegistry.Instance.Register(operation.Syntax, CurrentOperation);

                CurrentOperation.AddArgument(ArgumentFactory.CreateArgument(newSSANameVariable));
                // The concat's return temporary is looked up again by the same name passed to
                // CreateSimpleCall.
                CurrentOperation.AddArgument(ArgumentFactory.CreateArgument(CaldetecBuilder.GetVariable(name, VariableKind.Temp)));
                this.SsaFlowManager.UpdateCurrentSSANameForVariable(ssaTargetInfo.InitialVariableName, ssaTargetInfo.VariableName);
            }
        }
        else
        {
            base.VisitCompoundAssignment(operation);
        }
    }

    public override void VisitParenthesized(IParenthesizedOperation? operation)
    {
        base.VisitParenthesized(operation);
    }

    public override void VisitEventAssignment(IEventAssignmentOperation? operation)
    {
        base.VisitEventAssignment(operation);
    }

    /// <summary>
    /// The receiver is visited before the when-not-null part, so the receiver's operation exists
    /// when the member access inside uses it.
    /// </summary>
    public override void VisitConditionalAccess(IConditionalAccessOperation operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_conditional_access", operation.Syntax.ToString()));
        this.Visit(operation.Operation);
        this.Visit(operation.WhenNotNull);
    }

    public override void VisitConditionalAccessInstance(IConditionalAccessInstanceOperation operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_conditional_access_instance", operation.Syntax.ToString()));
        base.VisitConditionalAccessInstance(operation);
    }

    /// <summary>
    /// Empty strings produce nothing and single parts are just visited; two or more parts become
    /// one synthetic concat call with one argument per part, so `$"a{x}b"` yields three arguments.
    /// </summary>
    public override void VisitInterpolatedString(IInterpolatedStringOperation operation)
    {

        if (operation.Parts.Length == 0) { return; }

        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_interpolated_string", operation.Syntax.ToString()));

        if (operation.Parts.Length == 1)
        {
            this.Visit(operation.Parts.First());
            return;
        }

        Operation finalOperation = CurrentOperation;
        Operation lastOperation = CurrentOperation;
        var theChildOperation = new List<Tuple<Operation, IOperation>>();

        // Each part is paired with the operation current after its visit; a text part creates
        // nothing, so it is paired with the previous part's operation or with the operation
        // current before the string.
        foreach (var child in operation.Parts)
        {
            this.Visit(child);
            lastOperation = CurrentOperation;

            IOperation argumentOperation = null;
            argumentOperation = child;

            theChildOperation.Add(new Tuple<Operation, IOperation>(lastOperation, argumentOperation));
            finalOperation = CurrentOperation;
        }

        var methodSymbol = OperationUtil.StringConcatenation.getSyntheticStringConcatMethodSymbol();
        if (methodSymbol == null) { return; }

        var name = OperationUtil.StringConcatenation.CreateSyntheticInterpolatedConcatMethodInvocationReturnedVariableName(operation);
        CreateSimpleCall(methodSymbol, operation, null, name);

        foreach (var item in theChildOperation)
        {
            Operation s1 = item.Item1;
            IOperation s2 = item.Item2;

            if (s2 != null)
            {
                AddArgumentBasedOnAChild(s2, CurrentOperation, s1);
            }
        }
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
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_member_initializer"));
        base.VisitMemberInitializer(operation);
    }

    public override void VisitNameOf(INameOfOperation operation) { base.VisitNameOf(operation); }

    public override void VisitTuple(ITupleOperation operation)
    {
        base.VisitTuple(operation);
    }

    public override void VisitDynamicObjectCreation(IDynamicObjectCreationOperation operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_dynamic_object_creation"));
        base.VisitDynamicObjectCreation(operation);
    }

    public override void VisitDynamicMemberReference(IDynamicMemberReferenceOperation? operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_dynamic_member_reference"));
        base.VisitDynamicMemberReference(operation);
    }

    public override void VisitDynamicInvocation(IDynamicInvocationOperation? operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_dynamic_invocation_operation"));
        base.VisitDynamicInvocation(operation);
    }

    public override void VisitDynamicIndexerAccess(IDynamicIndexerAccessOperation operation)
    {
        base.VisitDynamicIndexerAccess(operation);
    }

    public override void VisitTranslatedQuery(ITranslatedQueryOperation operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_translated_query_operation", operation.Syntax.ToString()));
        base.VisitTranslatedQuery(operation);
    }

    /// <summary>
    /// Nothing beneath a delegate creation is walked, so lambdas or method groups converted to
    /// delegates produce no operations here.
    /// </summary>
    public override void VisitDelegateCreation(IDelegateCreationOperation? operation)
    {
    }

    /// <summary>
    /// Only ensures a variable exists for the default value; no operation is created.
    /// </summary>
    public override void VisitDefaultValue(IDefaultValueOperation? operation)
    {
        VariableFactory.CreateOrGet(operation, null, false, false);
    }

    /// <summary>
    /// `typeof(T)` is modeled as a call to Type.GetTypeFromHandle with a RuntimeTypeHandle
    /// parameter; when the method cannot be found the case is logged and nothing is created.
    /// </summary>
    public override void VisitTypeOf(ITypeOfOperation? operation)
    {
        List<string> types = new List<string>() { "RuntimeTypeHandle" };
        var method = CaldetecBuilder.GetNamedMethod("System.Type", "GetTypeFromHandle", types, CaldetecBuilder.CurrentLanguageType);
        if (method == null) {
            LogManager.Instance.Log(new (Severity.Advisory, "Failed_to_find_System_Type_GetTypeFromHandle_method"));
            return;
        }
        var definition = RoutineFactory.CreateRoutine(method);
        CaldetecBuilder.AddRoutine(definition);
        // Uses CreateCallOperation directly, so the call is never marked virtual, and its
        // arguments are the return temporary followed by the typeof operation itself.
        CreateCallOperation(operation, definition);

        // Register new local "return value" stored from the return value of the propagate operation 
        SyntaxRegistry.Instance.AddCriteria(operation.Syntax, CurrentOperation,
            ReturnOperationVisitor.ReturnOperationCriteria.Instance);
        var returnArg = ArgumentFactory.CreateArgument(VariableFactory.CreateOrGet(operation, OperationVisitor.ReturnValue, true, true));
        this.CurrentOperation.AddArgument(returnArg);
        this.CurrentOperation.AddArgument(ArgumentFactory.CreateArgument(operation));
    }

    public override void VisitSizeOf(ISizeOfOperation? operation)
    {
        base.VisitSizeOf(operation);
    }

    public override void VisitAddressOf(IAddressOfOperation? operation)
    {
        base.VisitAddressOf(operation);
    }

    public override void VisitIsPattern(IIsPatternOperation operation)
    {
        base.VisitIsPattern(operation);
    }

    /// <summary>
    /// Overloaded `++` and `--` become a call to the operator method with the target as the
    /// argument; built-in ones use the default walk.
    /// </summary>
    public override void VisitIncrementOrDecrement(IIncrementOrDecrementOperation operation)
    {

        if (OperationUtil.Overload.isOverloadedOperator(operation))
        {
            // Store reference for the target argument
            Operation operationToUse = null;
            var target = operation.Target;

            Visit(operation.Target);
            operationToUse = CurrentOperation;

            IMethodSymbol methodSymbol = OperationUtil.Overload.getOverloadedMethodSymbol(operation);
            if (methodSymbol == null) { return; }

            var name = OperationUtil.Overload.CreateOverloadedMethodInvocationReturnedVariableName(methodSymbol, target, OperationVisitor.ReturnValue);
            CreateSimpleCall(methodSymbol, operation, null, name);
            AddArgumentBasedOnAChild(target, CurrentOperation, operationToUse);
        }
        else
        {
            base.VisitIncrementOrDecrement(operation);
        }
    }

    public override void VisitThrow(IThrowOperation? operation)
    {
        base.VisitThrow(operation);
    }

    /// <summary>
    /// Each tuple element on the left gets its own assignment operation with the element's variable
    /// first and the shared value second. A target that does not resolve to a tuple throws.
    /// </summary>
    public override void VisitDeconstructionAssignment(IDeconstructionAssignmentOperation? operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_deconstruction_assignment", operation.Syntax.ToString()));

        IOperation leftOperation = operation.Target;

        leftOperation = new ToTargetSolver(FlowReferenceSolver).GetOneToOneOrNull(leftOperation);

        if (leftOperation is not ITupleOperation tupleOperationOnTarget)
        {
            throw new Exception();
        }

        var index = 0;
        bool operationHasNewTargetNames = SsaNameProvider.HasNewTargetNames(operation);
        IEnumerable<SSATargetInfo> newTargetNameForOp = SsaNameProvider.GetNewTargetNames(operation);

        TupleIterator ssaIterator = new TupleIterator(tupleOperationOnTarget, new ToTargetSolver(FlowReferenceSolver));

        CurrentOperation = null;
        // The value is visited once, and its result argument is reused as the source for every
        // element.
        Visit(operation.Value);

        Argument? valueArg = CurrentOperation?.Arguments?.First();

        // The index advances only for elements that carry an SSA name, so the k-th renamed element
        // takes the k-th new target name.
        foreach (var op in ssaIterator)
        {
            var relatedSSAVariable = SSATargetInfo.GetForSymbol(newTargetNameForOp, op);
            var isAnSSAOperation = operationHasNewTargetNames && relatedSSAVariable != null;

            CreateOperation(operation, true);
            Variable variable;
            if (isAnSSAOperation)
            {
                var info = SsaNameProvider.GetNewTargetNames(operation).ElementAt(index);
                variable = CaldetecBuilder.GetVariable(info.VariableName, VariableKind.NonTemp);
                this.SsaFlowManager.UpdateCurrentSSANameForVariable(info.InitialVariableName, info.VariableName);
            }
            else
            {
                variable = VariableFactory.CreateOrGet(op, null, false, false);
            }

            CurrentOperation.AddArgument(ArgumentFactory.CreateArgument(variable));

            if (valueArg == null)
            {
                CurrentOperation.AddArgument(ArgumentFactory.CreateArgument(operation.Value));
                if (isAnSSAOperation) { index++; }
            }
            else
            {
                AddRightHandSideArgumentSimpleAssignment(valueArg);

                if (isAnSSAOperation) { index++; }
            }
        }
    }

    public override void VisitDeclarationExpression(IDeclarationExpressionOperation? operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_operation", operation.Syntax.ToString()));
        foreach (var child in operation.ChildOperations)
        {
            Visit(child);
        }
    }

    public override void VisitOmittedArgument(IOmittedArgumentOperation operation) { base.VisitOmittedArgument(operation); }

    public override void VisitFieldInitializer(IFieldInitializerOperation operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_field_initializer", operation.Syntax.ToString()));
        base.VisitFieldInitializer(operation);
    }

    public override void VisitVariableInitializer(IVariableInitializerOperation operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_variable_initializer", operation.Syntax.ToString()));
        base.VisitVariableInitializer(operation);
    }

    public override void VisitPropertyInitializer(IPropertyInitializerOperation operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_property_initializer", operation.Syntax.ToString()));
        base.VisitPropertyInitializer(operation);
    }

    public override void VisitParameterInitializer(IParameterInitializerOperation operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_parameter_initializer", operation.Syntax.ToString()));
        base.VisitParameterInitializer(operation);
    }

    /// <summary>
    /// Elements are walked, but the initializer itself creates no operation.
    /// </summary>
    public override void VisitArrayInitializer(IArrayInitializerOperation operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_array_initializer", operation.Syntax.ToString()));
        foreach (var child in operation.ChildOperations)
        {
            Visit(child);
        }
    }

    public override void VisitVariableDeclarator(IVariableDeclaratorOperation operation)
    {
        LogManager.Instance.Log(new Message(Severity.Advisory, "Visiting_variable_declarator", operation.Syntax.ToString()));
        HandleSingleDeclarator(operation, operation);
    }

    public override void VisitVariableDeclaration(IVariableDeclarationOperation operation)
    {
        LogManager.Instance.Log(new Message(Severity.Advisory, "Visiting_variable_declaration", operation.Syntax.ToString()));

        HandleVariableDeclarators(operation.Declarators, operation);
    }

    public override void VisitVariableDeclarationGroup(IVariableDeclarationGroupOperation operation)
    {
        LogManager.Instance.Log(new Message(Severity.Advisory, "Visiting_variable_declaration_group", operation.Syntax.ToString()));
        foreach (var declaration in operation.Declarations)
        {
            LogManager.Instance.Log(new Message(Severity.Advisory, "Visiting_variable_declaration_group_item", declaration.Syntax.ToString()));
            HandleVariableDeclarators(declaration.Declarators, declaration);
        }
    }

    /// <summary>
    /// Flow-capture children are not visited; instead the last operation cached for the capture
    /// becomes current, so the caller links the argument to it. When nothing is cached,
    /// CurrentOperation is left unchanged.
    /// </summary>
    public override void VisitArgument(IArgumentOperation operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_operation", operation.Syntax.ToString()));

        foreach (var childOperation in operation.ChildOperations)
        {
            if (childOperation is IFlowCaptureReferenceOperation flowCaptureReference)
            {
                var flowCaptureOperations = flowCaptureMap.GetOperations(flowCaptureReference, FlowReferenceSolver);
                var referenceFlowCaptureOperation = flowCaptureOperations?.LastOrDefault();
                if (referenceFlowCaptureOperation != null)
                {
                    CurrentOperation = flowCaptureOperations.Last();
                }

                continue;
            }

            Visit(childOperation);
        }
    }

    /// <summary>
    /// Only variables for the catch locals are created; the base walk is not called, so nothing
    /// below the catch clause is visited through it.
    /// </summary>
    public override void VisitCatchClause(ICatchClauseOperation operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_operation", operation.Syntax.ToString()));

        foreach (var item in operation.Locals)
        {
            VariableFactory.CreateOrGet(item, item.Name, false, false);
        }
    }

    public override void VisitSwitchCase(ISwitchCaseOperation operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_operation", operation.Syntax.ToString()));
        base.VisitSwitchCase(operation);
    }

    public override void VisitDefaultCaseClause(IDefaultCaseClauseOperation operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_operation", operation.Syntax.ToString()));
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

    public override void VisitInterpolatedStringText(IInterpolatedStringTextOperation? operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_interpolated_string", operation.Syntax.ToString()));
        foreach (var child in operation.ChildOperations)
        {
            Visit(child);
        }
    }

    public override void VisitInterpolation(IInterpolationOperation? operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_interpolation", operation.Syntax.ToString()));
        foreach (var child in operation.ChildOperations)
        {
            Visit(child);
        }
    }

    public override void VisitConstantPattern(IConstantPatternOperation operation)
    {
        base.VisitConstantPattern(operation);
    }

    /// <summary>
    /// The declared variable is named by the symbol, or by the pattern syntax when the symbol's
    /// name is empty, and is created only when no variable or formal with that name exists.
    /// </summary>
    public override void VisitDeclarationPattern(IDeclarationPatternOperation operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_declaration_pattern", operation.Syntax.ToString()));
        if (operation.DeclaredSymbol != null)
        {
            var name = string.IsNullOrEmpty(operation.DeclaredSymbol.Name) ? operation.Syntax.ToString() : operation.DeclaredSymbol.Name;
            if (CaldetecBuilder.GetVariableOrFormal(name) == null)
            {
                VariableFactory.CreateOrGet(operation.DeclaredSymbol, name, false, false);
            }
        }
    }

    public override void VisitTupleBinaryOperator(ITupleBinaryOperation? operation)
    {
        base.VisitTupleBinaryOperator(operation);
    }

    public override void VisitMethodBodyOperation(IMethodBodyOperation operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_syntax_operation", operation.Syntax.ToString()));
        base.VisitMethodBodyOperation(operation);
    }

    public override void VisitConstructorBodyOperation(IConstructorBodyOperation operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_constructor_body_operation", operation.Syntax.ToString()));
        base.VisitConstructorBodyOperation(operation);
    }

    public override void VisitDiscardOperation(IDiscardOperation operation) { base.VisitDiscardOperation(operation); }

    /// <summary>
    /// Children are visited with CurrentOperation reset; whatever they produce is cached under the
    /// capture id. A capture that produced nothing but wraps another capture reference is aliased
    /// to that capture's cached operation, and the earlier CurrentOperation is restored so the
    /// parent does not see null.
    /// </summary>
    public override void VisitFlowCapture(IFlowCaptureOperation operation)
    {
        var id = operation.Id.GetHashCode().ToString();
        var syntaxName = operation.Syntax.GetType().Name;
        var syntaxValue = operation.Syntax.ToString();
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_flow_capture", $"ID={id} " + $"SyntaxType={syntaxName} " + $"SyntaxValue={syntaxValue}"));

        Operation operationBeforeCapture = CurrentOperation;
        CurrentOperation = null;
        foreach (var child in operation.ChildOperations)
        {
            Visit(child);
        }

        if (CurrentOperation != null)
        {
            // Cache the lasted created operation from the visit to recreate the reference.
            flowCaptureMap.Add(operation.Id, CurrentOperation, operation.Syntax);
        } else
        {
            if(operation.Value is IFlowCaptureReferenceOperation operationValue)
            {
                var referenceFlowCaptureOperations = flowCaptureMap.GetOperations(operationValue, FlowReferenceSolver);
                var referenceFlowCaptureOperation = referenceFlowCaptureOperations?.LastOrDefault();

                if(referenceFlowCaptureOperation != null)
                {
                    LogManager.Instance.Log(new Message(Severity.Debug, "FLOW_ID_Aliased_flow_capture_to", operation.Id.GetHashCode().ToString(), operationValue.Id.GetHashCode().ToString()));
                    flowCaptureMap.Add(operation.Id, referenceFlowCaptureOperation, operation.Syntax);
                }
            }
            CurrentOperation = operationBeforeCapture;
        }
    }

    /// <summary>
    /// Logs only; consumers resolve capture references through the static map instead of visiting
    /// them.
    /// </summary>
    public override void VisitFlowCaptureReference(IFlowCaptureReferenceOperation operation)
    {
        var id = operation.Id.GetHashCode().ToString();
        var syntaxName = operation.Syntax.GetType().Name;
        var syntaxValue = operation.Syntax.ToString();
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_flow_capture_reference_operation", $"ID={id} SyntaxType={syntaxName} SyntaxValue={syntaxValue}"));
    }

    public override void VisitIsNull(IIsNullOperation operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_is_null_operation", operation.Syntax.ToString()));

        base.VisitIsNull(operation);
    }

    public override void VisitCaughtException(ICaughtExceptionOperation operation) { base.VisitCaughtException(operation); }

    public override void VisitStaticLocalInitializationSemaphore(IStaticLocalInitializationSemaphoreOperation operation)
    {
        base.VisitStaticLocalInitializationSemaphore(operation);
    }

    private void HandleLambdaBody(SyntaxNode body)
    {
        foreach (var child in GetLambdaBodyOperations(body))
        {
            Visit(child);
        }
    }

    /// <summary>
    /// Virtual so a subclass can supply the lambda body operations without going through the
    /// builder.
    /// </summary>
    protected virtual List<IOperation> GetLambdaBodyOperations(SyntaxNode body)
    {
        return CaldetecBuilder.GetLambdaBodyOperations(body);
    }

    /// <summary>
    /// A simple lambda has its body walked; a parenthesized lambda is walked only when its body is
    /// a block, and then the whole lambda node is passed, so expression-bodied parenthesized
    /// lambdas produce nothing.
    /// </summary>
    public override void VisitFlowAnonymousFunction(IFlowAnonymousFunctionOperation operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_flow_anonymous_function"));

        var node = operation.Syntax;

        switch (node)
        {
            case SimpleLambdaExpressionSyntax s:
                HandleLambdaBody(s.Body);
                break;
            case ParenthesizedLambdaExpressionSyntax p:
                if (p.Body is BlockSyntax)
                {
                    HandleLambdaBody(p);
                }
                break;
            default:
                break;
        }
    }

    public override void VisitCoalesceAssignment(ICoalesceAssignmentOperation operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_coalesce_assignment"));
        base.VisitCoalesceAssignment(operation);
    }

    public override void VisitRangeOperation(IRangeOperation operation) { base.VisitRangeOperation(operation); }

    public override void VisitReDim(IReDimOperation operation) { base.VisitReDim(operation); }

    public override void VisitReDimClause(IReDimClauseOperation operation) { base.VisitReDimClause(operation); }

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
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_operation", operation.Syntax.ToString()));
        base.VisitSwitchExpressionArm(operation);
    }

    public override void VisitPropertySubpattern(IPropertySubpatternOperation operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_operation", operation.Syntax.ToString()));
        base.VisitPropertySubpattern(operation);
    }

    public override void VisitUsingDeclaration(IUsingDeclarationOperation operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_operation", operation.Syntax.ToString()));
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

    public override void VisitWith(IWithOperation? operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_with"));
        base.VisitWith(operation);
    }

    public override void VisitInterpolatedStringHandlerCreation(IInterpolatedStringHandlerCreationOperation? operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_interpolated_string_handler", operation.Syntax.ToString()));
        base.VisitInterpolatedStringHandlerCreation(operation);
    }

    public override void VisitInterpolatedStringAddition(IInterpolatedStringAdditionOperation? operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_interpolated_string_add", operation.Syntax.ToString()));
        base.VisitInterpolatedStringAddition(operation);
    }

    public override void VisitInterpolatedStringAppend(IInterpolatedStringAppendOperation? operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_interpolated_string_append", operation.Syntax.ToString()));
        base.VisitInterpolatedStringAppend(operation);
    }

    public override void VisitInterpolatedStringHandlerArgumentPlaceholder(
        IInterpolatedStringHandlerArgumentPlaceholderOperation operation)
    {
        base.VisitInterpolatedStringHandlerArgumentPlaceholder(operation);
    }

    public override void VisitFunctionPointerInvocation(IFunctionPointerInvocationOperation operation)
    {
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_function_pointer_invocation"));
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
        LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_syntax_operation", operation.Syntax.ToString()));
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

    public override void VisitSpread(ISpreadOperation operation)
    {
        base.VisitSpread(operation);
    }

    /// <summary>
    /// Wraps a plain return-variable name with no display name.
    /// </summary>
    private void CreateSimpleCall(
       IMethodSymbol method,
       IOperation operation,
       string typeName,
       string returnVariable)
    {
        CreateSimpleCall(method, operation, typeName, (returnVariable, null));
    }

    /// <summary>
    /// Creates and registers the routine for the method, then the call, then its return temporary.
    /// Calls are virtual when the method is virtual, the operation is overridable, or it is a
    /// delegate invoke. Void methods other than constructors get no return argument; constructors
    /// put theirs at index 1 and everything else at index 0.
    /// </summary>
    private void CreateSimpleCall(
        IMethodSymbol method,
        IOperation operation,
        string typeName = null,
        (string uniqueReturn, string qualifiedDisplayName)? returnVariable = null)
    {
        // Ensures the Routine is created within the actual IL defining context instead of being defined from the 
        // root of the Operation Tree.
        RoutineFactory.Context = operation;
        Routine routine = RoutineFactory.CreateRoutine(method);
        CaldetecBuilder.AddRoutine(routine);

        bool isADelegateInvocation = operation is IInvocationOperation invocation && invocation.TargetMethod.MethodKind == MethodKind.DelegateInvoke;
        bool isVirtualCall = method.IsVirtual || OperationUtil.Override.IsOverridable(operation) || isADelegateInvocation;
        // Registers the receiver with the routine's signature before CreateCallOperation is
        // called.
        RegisterInstanceInUseForTheRoutine(operation, routine); 

        CreateCallOperation(operation, routine, isVirtualCall);

        // Register new local "return value" stored from the return value of the return
        // operation
        SyntaxRegistry.Instance.AddCriteria(operation.Syntax, CurrentOperation,
            ReturnOperationVisitor.ReturnOperationCriteria.Instance);

        bool isConstructor = method.MethodKind == MethodKind.Constructor;

        if (method.ReturnsVoid && !isConstructor) { return; }

        // An empty or missing unique name falls back to "return value".
        var variableName = returnVariable.HasValue && !string.IsNullOrEmpty(returnVariable.Value.uniqueReturn)
            ? returnVariable.Value.uniqueReturn
            : OperationVisitor.ReturnValue;

        Variable loadVariable = VariableFactory.CreateOrGet(operation, variableName, true, true);
        if (returnVariable.HasValue && returnVariable.Value.qualifiedDisplayName != null)
        {
            loadVariable.DisplayName = returnVariable.Value.qualifiedDisplayName;
        }

        var returnArg = ArgumentFactory.CreateArgument(loadVariable);

        returnArg.Index = isConstructor == true ? 1 : 0;
        this.CurrentOperation.AddArgument(returnArg);
    }

    /// <summary>
    /// Always targets whatever operation is current, usually the call just created.
    /// </summary>
    protected void CreateArgumentFromPreviousOperation(Operation operation)
    {
        CreateArgumentIfPossibleForProvidedOperationFromPreviousOperation(CurrentOperation, operation);
    }

    /// <summary>
    /// Exactly one argument is appended, an error argument when no variable can be found, so the
    /// operation still gets an argument for this source.
    /// </summary>
    protected void CreateArgumentIfPossibleForProvidedOperationFromPreviousOperation(Operation providedOperation, Operation operation)
    {
        IVariableFormalOrField? maybeVariableInOperation = GetPotentialVariableForArgumentFromOperation(operation);
        
        var operationsArgument = maybeVariableInOperation == null
            ? ArgumentFactory.CreateErrorArgument()
            : ArgumentFactory.CreateArgumentForVariableFormalOrField(maybeVariableInOperation, true);
        
        providedOperation.AddArgument(operationsArgument);
    }

    /// <summary>
    /// Reads the first argument, which by this visitor's convention is the operation's result, and
    /// returns the variable, formal or field it references; a null operation or argument list gives
    /// null.
    /// </summary>
    protected IVariableFormalOrField GetPotentialVariableForArgumentFromOperation(Operation operation)
    {
        if (operation is null) { return null; }

        if (operation == null || operation.Arguments == null) { return null; }

        return CaldetecBuilder.GetReferencedVariableOrFormal(operation.Arguments.First().GetValueId());
    }

    /// <summary>
    /// Records the instance expression used by this call against the routine's signature text in
    /// the TieRegistry.
    /// </summary>
    private void RegisterInstanceInUseForTheRoutine(IOperation operation, Routine routine)
    {
        IOperation theInstanceExp = TypeUtil.Tie.GetInstanceExpression(operation);

        TieRegistry.Instance.registerVolatileCurrentInstance(theInstanceExp, routine.VdbSignatureText);
    }

    /// <summary>
    /// Appends a FieldPropagate copying the field references of a FieldLoad, whose first argument
    /// is the FieldLoad's last argument's variable and whose second is its result. It is added
    /// straight to Operations without becoming CurrentOperation, so arguments added afterwards
    /// still go to the current call.
    /// </summary>
    private void CreateFieldPropagate(IOperation operation, Operation fieldLoad = null)
    {
        Operation operation1;
        // if fieldLoad == null Try to find it else use provided fieldLoad
        if (fieldLoad == null)
        {
            // Only field and property references produce an id; other operations give an empty id
            // and the search below is then unlikely to match.
            var referenceId = operation switch
            {
                IFieldReferenceOperation => CaldetecBuilder.GetField(((IFieldReferenceOperation)operation).Field).Id.ToString(),
                IPropertyReferenceOperation => CaldetecBuilder.GetField(((IPropertyReferenceOperation)operation).Property).Id.ToString(),
                _ => string.Empty
            };

            // Picks the most recent FieldLoad that references that field.
            fieldLoad = this.Operations.FindLast(d => d != null
                                            && d.FieldReferences != null
                                            && d.OpKind == OperationKind.FieldLoad
                                            && d.FieldReferences.Any(fieldReference => fieldReference.ReferenceId.Equals(referenceId)));
        }

        if (fieldLoad == null)
        {
            LogManager.Instance.Log(new Message(Severity.Advisory, "No_FieldLoad_found"));
            return;
        }

        if (fieldLoad.FieldReferences == null)
        {
            LogManager.Instance.Log(new Message(Severity.Advisory, "No_FieldLoad_FieldReferences", operation.Syntax.ToString()));
            return;
        }

        operation1 = OperationFactory.Create(operation.Syntax, OperationKind.FieldPropagate);
        this.Operations.Add(operation1);
        OperationUtil.FieldLoadAndStore.PropagateFieldReferences(operation1, fieldLoad);

        var returnArgumentReferenceId = fieldLoad.Arguments.First().ValueReference.ReferenceId;
        var propageteToIVariableFormal = CaldetecBuilder.GetReferencedVariableOrFormal(fieldLoad.Arguments.Last().ValueReference.ReferenceId);
        var propageteFromIVariableFormal = CaldetecBuilder.GetReferencedVariableOrFormal(returnArgumentReferenceId);
        operation1.AddArgument(ArgumentFactory.CreateArgumentForVariableFormalOrField(propageteToIVariableFormal, false));
        operation1.AddArgument(ArgumentFactory.CreateArgumentForVariableFormalOrField(propageteFromIVariableFormal, true));
    }

    /// <summary>
    /// Appends a Propagate whose first argument is the variable of the FullMerge's last argument
    /// and whose second is that of its first argument. It returns without creating anything when
    /// either end lacks a reference id, and the Propagate does not become CurrentOperation.
    /// </summary>
    private void CreatePropagateFromPrevFullMerge(IOperation op, Operation FullMerge) {

        // Suppose only IF Branching results in IVariable Type variable.
        if (FullMerge == null || FullMerge.Arguments == null) { return; }
            Argument? variableArgument = FullMerge.Arguments.FirstOrDefault();
            Argument? temporaryArgument = FullMerge.Arguments.LastOrDefault();

        if (variableArgument == null 
            || variableArgument.ValueReference?.ReferenceId == null 
            || temporaryArgument == null 
            || temporaryArgument.ValueReference?.ReferenceId == null) {
            return;
        }

        string temporaryArgumentId = variableArgument.ValueReference.ReferenceId;
        var temporaryVariable = CaldetecBuilder.GetReferencedVariableOrFormal(temporaryArgument.ValueReference.ReferenceId);
        var variableToAssignTemporaryTo = CaldetecBuilder.GetReferencedVariableOrFormal(temporaryArgumentId);

        Operation operation = OperationFactory.Create(op.Syntax, OperationKind.Propagate);
        this.Operations.Add(operation);
        operation.AddArgument(ArgumentFactory.CreateArgumentForVariableFormalOrField(temporaryVariable, false));
        operation.AddArgument(ArgumentFactory.CreateArgumentForVariableFormalOrField(variableToAssignTemporaryTo, true));
    }
    
}
