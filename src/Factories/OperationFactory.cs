/*
 * Turns Roslyn IOperation and syntax nodes into the program's own Operation model. Each result
 * gets a one-based line and column, a file name and a kind such as field store, field load, simple
 * or virtual call, return, or a merge placeholder. CreateOrInferOperation is the central
 * dispatcher: Create runs it alone, while InferOperation also hands it a collector that is told
 * each target and result and asked to pre-visit sub-operations. Two static collaborators, the
 * field facade and the flow-capture solver, are set and reset from outside and shared by every
 * call. Call operations get CallOperationData that resolves the called routine, LINQ lambdas and,
 * for virtual calls, the possible runtime targets, and these are recorded in shared registries.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.FlowAnalysis;
using Microsoft.CodeAnalysis.Operations;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis.Text;
using PeltaRo.Model;
using PeltaRo.Converters;
using PeltaRo.Visitors.Operations.Analysis;
using PeltaRo.Utils;
using PeltaRo.Visitors.Registries;
using PeltaRo.Visitors.Inners;
using PeltaRo.Logging;
using PeltaRo.Visitors;
using System.Reflection.Metadata;
using System.Diagnostics;
using System.Xml.XPath;
using PeltaRo.Tie.Lambdas;
using PeltaRo.Tie.Types;
using PeltaRo.Factories.Lambdas;
using PeltaRo.Ssa.Assignements;
using OperationKind = PeltaRo.Model.OperationKind;
using CodeOperationKind = Microsoft.CodeAnalysis.OperationKind;

namespace PeltaRo.Factories
{
    public static class OperationFactory
    {
        /// <summary>
        /// Process-wide facade that says whether a local, parameter, property or assignment has
        /// been promoted to a field, and returns that field. The LocalReference,
        /// ParameterReference, VariableDeclarator and PropertyReference paths and
        /// CreateOperationFromPromotedField use it without a null check, so it must be set before
        /// such operations are converted.
        /// </summary>
        private static IFieldRetargetedHelperFacade FieldFacade;
        /// <summary>
        /// Process-wide solver that maps flow-capture references back to the operations they
        /// capture. CreateFromFlowReference calls it directly, and it is passed into the resolution
        /// context used to unwrap assignment targets.
        /// </summary>
        private static IFlowReferenceSolver FlowCaptureReferenceSolver;

        /// <summary>
        /// Each Set replaces the shared instance for all later callers, and each Reset clears it.
        /// Conversions running between a Set and its Reset all see the same collaborator.
        /// </summary>
        public static void SetFieldFacade(IFieldRetargetedHelperFacade facade)
        {
            FieldFacade = facade;
        }

        public static void ResetFieldFacade()
        {
            FieldFacade = null;
        }

        public static void SetFlowCaptureReferenceSolver(IFlowReferenceSolver solver)
        {
            FlowCaptureReferenceSolver = solver;
        }

        public static void ResetFlowCaptureReferenceSolver()
        {
            FlowCaptureReferenceSolver = null;
        }

        /// <summary>
        /// Converts without a collector, so no CurrentTarget, PreVisitToDo or
        /// CurrentCALDETECOperation callbacks take place.
        /// </summary>
        public static Operation Create(IOperation operation)
        {
            return CreateOperation(operation);
        }
        public static OperationInfo createOperationInfo(FileLinePositionSpan location, SyntaxNode syntax)
        {
            var operationInfo = new OperationInfo();
            operationInfo.ColumnNumber = location.StartLinePosition.Character + 1;
            operationInfo.LineNumber = location.StartLinePosition.Line + 1;
            operationInfo.FileName = GetFileNamePatchedAsRequired(syntax);
            return operationInfo;
        }

        public static OperationInfo ExtractOperationInfo(IOperation operation)
        {
            // Uses the mapped line span, so a #line directive in the source changes the reported
            // line, as it does in every other position computed in this class.
            var start = operation.Syntax.GetLocation().GetMappedLineSpan().StartLinePosition;
            
            var operationInfo = new OperationInfo();
            operationInfo.ColumnNumber = start.Character + 1;
            operationInfo.LineNumber = start.Line + 1;
            operationInfo.IsTraced = true;
            operationInfo.FileName = GetFileNamePatchedAsRequired(operation.Syntax);
            return operationInfo;
        }

        /// <summary>
        /// Copies position, flags and file name from an existing Operation so that
        /// Create(OperationInfo, kind) can build a new operation at the same place.
        /// </summary>
        public static OperationInfo ExtractOperationInfo(Operation operation)
        {   
            var operationInfo = new OperationInfo();
            operationInfo.ColumnNumber = operation.ColumnNumber;
            operationInfo.LineNumber = operation.LineNumber;
            operationInfo.HasSpecialArg = operation.HasSpecialArg;
            operationInfo.IsTraced = operation.IsTraced;
            operationInfo.FileName = operation.FileName;
            return operationInfo;
        }

        /// <summary>
        /// Builds a bare Operation from the copied info, with no arguments and no field references.
        /// The caller adds any operands it needs.
        /// </summary>
        public static Operation Create(OperationInfo operationInfo, OperationKind kind)
        {
            var operation = new Operation();
            operation.ColumnNumber = operationInfo.ColumnNumber;
            operation.LineNumber = operationInfo.LineNumber;
            operation.HasSpecialArg = operationInfo.HasSpecialArg;
            operation.IsTraced = operationInfo.IsTraced;
            operation.FileName = operationInfo.FileName;
            operation.OpKind = kind;
            return operation;
        }
        /// <summary>
        /// Builds a traced operation at the syntax node's mapped start, with HasSpecialArg false.
        /// Most branches of CreateOrInferOperation end here and then add field references to the
        /// result.
        /// </summary>
        public static Operation Create(SyntaxNode syntax, OperationKind kind)
        {
            var operation = new Operation();
            operation.ColumnNumber = syntax.GetLocation().GetMappedLineSpan().StartLinePosition.Character + 1;
            operation.LineNumber = syntax.GetLocation().GetMappedLineSpan().StartLinePosition.Line + 1;
            operation.HasSpecialArg = false;
            operation.IsTraced = true;
            operation.FileName = GetFileNamePatchedAsRequired(syntax);
            operation.OpKind = kind;
            return operation;
        }

        /// <summary>
        /// Placeholder used for invalid and unhandled operation kinds. It is a FullMerge, like an
        /// ordinary assignment, but carries two error arguments whose descriptions end with "
        /// Dummy-operation".
        /// </summary>
        private static Operation CreateDummyOperation(SyntaxNode syntax)
        {
            var operation = new Operation();
            operation.ColumnNumber = syntax.GetLocation().GetMappedLineSpan().StartLinePosition.Character + 1;
            operation.LineNumber = syntax.GetLocation().GetMappedLineSpan().StartLinePosition.Line + 1;
            operation.HasSpecialArg = false;
            operation.IsTraced = true;
            operation.FileName = GetFileNamePatchedAsRequired(syntax);
            operation.OpKind = OperationKind.FullMerge;
            var arg = ArgumentFactory.CreateErrorArgument();
            arg.Description = arg.Description + " Dummy-operation";
            operation.AddArgument(arg);
            arg = ArgumentFactory.CreateErrorArgument();
            arg.Description = arg.Description + " Dummy-operation";
            operation.AddArgument(arg);
            return operation;
        }

        /**
         * Creates a call operation referencing the routine called by the given operation.
         * 
         * isVirtualCall should be true when this call operation is the one that triggers a virtual dispatch, i.e. for an instance 
         * method call whose actual target is determined at runtime from the instance.
         * */
        public static Operation CreateCallOperation(IOperation operation, Routine routine, bool isVirtualCall = false, bool setThisClassName = false)
        {
            // The ordinal comes from OrdinalFactory for this operation and routine. The
            // syntax-based overload defaults it to 1 when the caller supplies none.
            var ordinal = OrdinalFactory.getOrdinalFor(operation, routine);
            return CreateCallOperation(operation.Syntax, routine, isVirtualCall, setThisClassName, ordinal, operation);
        }

        public static Operation CreateCallOperation(SyntaxNode syntax, Routine routine, bool isVirtualCall = false, bool setThisClassName = false, int ordinal = 1, IOperation invocationOperation = null)
        {
            // The this-class name is decided before the call data is built, because
            // CreateCallOperationData stores it in the data and registers that data. Every call
            // operation therefore also adds an entry to RoutineReferenceRegistry.
            var thisClassNameTmp = DetermineThisClassName(routine, isVirtualCall, setThisClassName, invocationOperation);
            var callOperationData = CreateCallOperationData(routine, ordinal, isVirtualCall, thisClassNameTmp, invocationOperation);
            var call = new CallOperation(){
                ColumnNumber = syntax.GetLocation().GetMappedLineSpan().StartLinePosition.Character + 1,
                LineNumber = syntax.GetLocation().GetMappedLineSpan().StartLinePosition.Line + 1,
                HasSpecialArg = false,
                IsTraced = true,
                FileName = GetFileNamePatchedAsRequired(syntax),
                OpKind = isVirtualCall ? OperationKind.VirtualCall : OperationKind.SimpleCall,
                CallOperationData = callOperationData
            };
            
            return call;
        }

        private static string? DetermineThisClassName(Routine routine, bool isVirtualCall, bool setThisClassName, IOperation? invocationOperation)
        {
            var isLambdaCall = IsLambdaCall(invocationOperation);
            // Operator precedence makes the last condition "a current routine exists AND its class
            // name equals the callee's". If any of the four conditions holds, the callee's class
            // name is used; otherwise the result is null. For example, a non-virtual,
            // non-constructor call from class A to a method of class B yields null.
            var thisClassName = setThisClassName || isVirtualCall || routine.IsConstructor || CaldetecBuilder.CurrentRoutine != null && CaldetecBuilder.GetCurrentClassName().Equals(routine.ClassName) ? routine.ClassName : null;
            return thisClassName;
        }

        private static bool IsLambdaCall(IOperation? invocationOperation)
        {
            // True only for an invocation whose target is a delegate's Invoke method, such as
            // calling a local Func<int> variable f().
            return invocationOperation is IInvocationOperation inov && inov.TargetMethod.MethodKind == MethodKind.DelegateInvoke;
        }

        private static Operation CreateOperation(IOperation operation)
        {
            return CreateOrInferOperation(operation, null);
        }

        internal static void InferOperation(IOperation operation, IOperationDataCollector collector)
        {
            CreateOrInferOperation(operation, collector);
        }

        /// <summary>
        /// The collector, when present, gets CurrentTarget before the switch and
        /// CurrentCALDETECOperation after it. The recursive cases (expression statements and flow
        /// references) nest a full pair inside the outer one, and the outer pair reports the same
        /// resulting operation again.
        /// </summary>
        private static Operation CreateOrInferOperation(IOperation operation, IOperationDataCollector collector)
        { 
            Operation op = null;

            if (collector != null)
                collector.CurrentTarget(operation);
            switch (operation.Kind)
            {
                case CodeOperationKind.SimpleAssignment:
                case CodeOperationKind.CompoundAssignment:
                case CodeOperationKind.DeconstructionAssignment:
                    // The kind of the assignment target decides the result. Flow-capture
                    // references are resolved first, so the real target (field, property, array
                    // element) is examined rather than the compiler's capture.
                    var assignmentOperation = (IAssignmentOperation)operation;
                    var assignmentTarget  = assignmentOperation.Target;
                    var targetKind= assignmentTarget.Kind;
                    if (assignmentTarget is IFlowCaptureReferenceOperation flowRef)
                    {
                        // Item2 of the filter result is the resolved target operation. Its kind
                        // replaces the capture's kind for every later check.
                        assignmentTarget = OperationUtil.FlowReferenceUtil.FilterFlowCaptureReference(flowRef, flowRef, FlowResolutionContext.CreateDefault(FlowCaptureReferenceSolver, OperationUtil.FlowReferenceUtil.DefaultSignificantOperationPredicate), "CreateOrInferOperation").Item2;
                        targetKind = assignmentTarget.Kind;
                    }
                    if (targetKind.Equals(CodeOperationKind.ArrayElementReference))
                    {
                        // We're looking for an array of fields
                        assignmentTarget = ((IArrayElementReferenceOperation)assignmentTarget).ArrayReference;
                        targetKind = assignmentTarget.Kind;
                        if (assignmentTarget is IFlowCaptureReferenceOperation flowRef2)
                        {
                            assignmentTarget = OperationUtil.FlowReferenceUtil.FilterFlowCaptureReference(flowRef2, flowRef2, FlowResolutionContext.CreateDefault(FlowCaptureReferenceSolver, OperationUtil.FlowReferenceUtil.DefaultSignificantOperationPredicate), "CreateOrInferOperation").Item2;
                            targetKind = assignmentTarget.Kind;
                        }
                    }

                    if (targetKind.Equals(CodeOperationKind.FieldReference))
                    {
                        // we're looking for a field store
                        op = Create(operation.Syntax, OperationKind.FieldStore);
                        // Field references are attached by the FieldLoadAndStore helper. When the
                        // field's instance is an invocation, as in GetObj().x = 1, the collector
                        // is first asked to pre-visit that invocation as the target.
                        if (assignmentTarget is IFieldReferenceOperation fieldReferenceOperation)
                        {
                            if(fieldReferenceOperation.Instance is IInvocationOperation iop && collector is not null)
                                collector.PreVisitToDo(IOperationDataCollector.PreVisitKind.Target, assignmentOperation, iop);
                            OperationUtil.FieldLoadAndStore.AddFieldReferences(op, fieldReferenceOperation);
                        }
                        else if(assignmentTarget is IArrayElementReferenceOperation arrayELmnt)
                        {
                            if (arrayELmnt.ArrayReference is IFieldReferenceOperation fieldReferenceOperation_)
                                op.AddFieldReference(new FieldReference() { ReferenceId = CaldetecBuilder.GetField(fieldReferenceOperation_.Field).Id.ToString() });
                            else
                                throw new Exception(MessageProvider.GetInstance().getFromId("Array_reference_is_not_a_field_reference"));
                        }
                        else
                            throw new Exception(MessageProvider.GetInstance().getFromId("Unexpected_content_for_FieldReference"));
                        
                    }
                    else if (targetKind.Equals(CodeOperationKind.PropertyReference))
                    {
                        // we're looking for a setter call
                        op = CreatePropertyCallOperation(assignmentTarget as IPropertyReferenceOperation, collector, NamingUtil.PropertyAccessor.Setter);
                    }
                    else if(FieldFacade != null && FieldFacade.IsVariablePromoted(operation))
                    {
                        // we're looking for a field store
                        op = CreateOperationFromPromotedField(operation, OperationKind.FieldStore, null);
                    }
                    else if(targetKind.Equals(CodeOperationKind.ArrayElementReference))
                    {
                        // Element stores whose array is not held in a field still count as field
                        // stores, but they carry no field reference.
                        op = Create(operation.Syntax, OperationKind.FieldStore);
                    }
                    else if (assignmentTarget is IArrayElementReferenceOperation)
                    {
                        op = Create(operation.Syntax, OperationKind.FieldStore);
                    }
                    else
                    {
                        // we're looking for a dummy operation
                        // eg. a = 1
                        op = Create(operation.Syntax, OperationKind.FullMerge);
                    }
                    break;
                case CodeOperationKind.FlowCaptureReference:
                    // A flow capture used directly as an operation is converted through whatever
                    // it captured.
                    op = CreateFromFlowReference(operation, collector);
                    break;
                case CodeOperationKind.AnonymousFunction:
                case CodeOperationKind.InstanceReference:
                case CodeOperationKind.FlowAnonymousFunction:
                    // Lambdas and this references produce a FullMerge with no arguments.
                    op = Create(operation.Syntax, OperationKind.FullMerge);
                    break;
                case CodeOperationKind.LocalReference:
                    var lr = operation as ILocalReferenceOperation;
                    // Local and parameter reads always carry a field reference: the promoted field
                    // if the variable is promoted, otherwise a field obtained or created for the
                    // symbol itself.
                    op = CreateOperationFromPromotedField(operation, OperationKind.FieldLoad, lr.Local);
                    break;
                case CodeOperationKind.ParameterReference:
                    var pr = operation as IParameterReferenceOperation;
                    op = CreateOperationFromPromotedField(operation, OperationKind.FieldLoad, pr.Parameter);
                    break;
                case CodeOperationKind.VariableDeclarator:
                    var vd = operation as IVariableDeclaratorOperation;
                    // A declarator whose variable is promoted becomes a store to the promoted
                    // field. Otherwise it is treated like an ordinary local assignment.
                    if (FieldFacade.IsVariablePromoted(operation))
                        op = CreateOperationFromPromotedField(operation, OperationKind.FieldStore, vd.Symbol);
                    else                        
                        op = Create(operation.Syntax, OperationKind.FullMerge);
                    break;
                case CodeOperationKind.LocalFunction:
                    // Calls and creations are not expected on this path; they are logged at Debug
                    // level. They yield a bare call operation without CallOperationData, unlike
                    // the operations from CreateCallOperation.
                    LogManager.Instance.Log(new Message(Severity.Debug, "Unexpected_operation_kind", new string[] { operation.Kind.ToString() }));
                    op = Create(operation.Syntax, OperationKind.SimpleCall);
                    break;
                case CodeOperationKind.ObjectCreation:
                    LogManager.Instance.Log(new Message(Severity.Debug, "Unexpected_operation_kind", new string[] { operation.Kind.ToString() }));
                    op = Create(operation.Syntax, OperationKind.SimpleCall);
                    break;
                case CodeOperationKind.Invocation:
                    LogManager.Instance.Log(new Message(Severity.Debug, "Unexpected_operation_kind", new string[] { operation.Kind.ToString() }));               
                    // For direct invocations, Roslyn's IsVirtual flag picks VirtualCall or
                    // SimpleCall.
                    var kind = ((IInvocationOperation)operation).IsVirtual ? OperationKind.VirtualCall : OperationKind.SimpleCall;
                    op = Create(operation.Syntax, kind);
                    break;
                case CodeOperationKind.ArrayCreation:
                    LogManager.Instance.Log(new Message(Severity.Debug, "Unexpected_operation_kind", new string[] { operation.Kind.ToString() }));
                    op = Create(operation.Syntax, OperationKind.SimpleCall);
                    break;
                case CodeOperationKind.Return:
                case CodeOperationKind.YieldReturn:
                    // Both return and yield return map to a Return operation with no arguments.
                    op = Create(operation.Syntax, OperationKind.Return);
                    break;
                case CodeOperationKind.ExpressionStatement:
                    // Unwraps to the first child. A statement like x.P = 1; is therefore handled
                    // as a property assignment, and the result of the child is also the
                    // statement's result.
                    op = CreateOrInferOperation(operation.ChildOperations.First(), collector);
                    break;
                case CodeOperationKind.PropertyReference:
                    // A promoted property read becomes a field load of the promoted field. Every
                    // other property read becomes a call to the getter.
                    if (FieldFacade.IsVariablePromoted(operation))
                    {
                        var propertyReference = operation as IPropertyReferenceOperation;
                        if(propertyReference is not null)
                        {
                            op = CreateOperationFromPromotedField(operation, OperationKind.FieldLoad, propertyReference.Property);
                            break;
                        }
                    }
                    op = CreatePropertyCallOperation(operation as IPropertyReferenceOperation, collector, NamingUtil.PropertyAccessor.Getter);
                    break;
                case CodeOperationKind.ArrayElementReference:
                case CodeOperationKind.FieldReference:
                    // Field and array element reads become a FieldLoad with no field reference
                    // attached here.
                    op = Create(operation.Syntax, OperationKind.FieldLoad);
                    break;
                case CodeOperationKind.Invalid:
                    LogManager.Instance.Log(new Message(Severity.Debug, "Invalid_operation_kind", new string[] { operation.Kind.ToString() }));
                    // Invalid operations and all kinds not listed above end in the two-argument
                    // dummy, logged under different message ids.
                    op = CreateDummyOperation(operation.Syntax);
                    break;
                default:
                    LogManager.Instance.Log(new Message(Severity.Debug, "Unhandled_operation_kind", new string[] { operation.Kind.ToString() }));
                    op = CreateDummyOperation(operation.Syntax);
                    break;
            }
            // The collector is told the result after the switch, so CurrentTarget and
            // CurrentCALDETECOperation always come in pairs for each operation, including the
            // recursive calls from flow references.
            if(collector != null) collector.CurrentCALDETECOperation(op);
            return op;
        }

        private static Operation CreateFromFlowReference(IOperation operation, IOperationDataCollector collector)
        {
            // Resolution order: a one-to-one capture converts its single operation. A one-to-many
            // capture keeps only the significant candidates and converts the last one, so earlier
            // candidates produce no operation and no collector callbacks. Any other outcome falls
            // back to a FullMerge.
            var reference = FlowCaptureReferenceSolver.Resolve(operation);
            if (reference.Status == IReferenceSolver.ReferenceResolutionStatus.OneToOne && reference.Operation != null)
            {
                return CreateOrInferOperation(reference.Operation, collector);
            }
            if (reference.Status == IReferenceSolver.ReferenceResolutionStatus.OneToMany && reference.Operations != null && reference.Operations.Count > 0)
            {
                var filtered = OperationUtil.FlowReferenceUtil.FilterSignificantOperations(reference.Operations, OperationUtil.FlowReferenceUtil.DefaultSignificantOperationPredicate);
                if (filtered.Count > 0)
                {
                    return CreateOrInferOperation(filtered.Last(), collector);
                }
            }

            LogManager.Instance.Log(new Message(Severity.Debug, "Return_Default_Operation_From_Factory_For_FlowRef", new string[] { operation.Syntax.ToString() }));
            // default fallback for non resolvable flow reference
            return Create(operation.Syntax, OperationKind.FullMerge);
        }


        public static string GetFileNamePatchedAsRequired(SyntaxNode syntax)
        {
            // For syntax not judged to be a regular source file (checked against its canonical
            // extension), the path of the registry's current syntax tree is used. Otherwise the
            // path comes from the location, mapped through any line directive.
            var canonical = DynamicFileDetection.GetCanonicalSourceFileExtensionFor(syntax);
            if (!DynamicFileDetection.IsRegularSourceFile(syntax, canonical))
            {
                LogManager.Instance.Log(new Message(Severity.Debug, "Observed_Operation_with_Non_Regular", new string[] { syntax.ToString() }));
                return CompilationContextRegistry.Instance.CurrentSyntaxTree.FilePath;
            }
            else
            {
                return DirectiveUtil.LineAndFile.GetPathFromMappedValueIfExist(syntax.GetLocation());
            }
        }
        private static CallOperationData CreateCallOperationData(Routine initialRoutine, int ordinal, bool isVirtualCall = false, string? thisClassName = null, IOperation? invocationOperation = null)
        {
            // Steps: look up the routine already defined under the signature; take id and
            // signature from it when found, else from the given routine. For LINQ signatures, try
            // to swap in the lambda's routine. Then build the data, register it, and for virtual
            // calls add the possible targets.
            var routine = initialRoutine;

            var registeredRoutine = CaldetecBuilder.GetDefinedRoutine(routine.VdbSignatureText);
            var routineId = GetRoutineId(registeredRoutine, routine);
            var routineSignature = GetRoutineSignature(registeredRoutine, routine);
            if (LinqTools.IsLinqSignature(routineSignature) && invocationOperation is IInvocationOperation invocation)
            {
                // The lambda's line span is turned into a signature key and looked up in the
                // anonymous function registry. Only when that yields a signature with a defined
                // routine do the id and signature switch to the lambda's routine; otherwise the
                // original values stay and a Debug message records the unresolved LINQ call.
                var lambdaSpan = LinqLambdaSpanHelper.TryGetLambdaLinePositionSpan(invocation);
                var IsNotChangedResultYielder = true;
                if (lambdaSpan is not null)
                {
                    var sLamsSpan = InnersTools.GetLinePositionSpanSignatureForThisTool(lambdaSpan.Value);
                    var maybe = AnonymousFunctionRegistry.Instance.GetFromSignatureUIDForLinqSpan(sLamsSpan).Item1;
                    if (maybe is string signature)
                    {
                        registeredRoutine = CaldetecBuilder.GetDefinedRoutine(signature);
                        if(registeredRoutine is not null)
                        {
                            routineId = GetRoutineId(registeredRoutine, routine);
                            routineSignature = GetRoutineSignature(registeredRoutine, routine);
                            IsNotChangedResultYielder = false;
                        }
                    }
                }
                if(IsNotChangedResultYielder)
                {
                    LogManager.Instance.Log(new Message(Severity.Debug, "Linq_Invocation_Not_Resolved", new string[] { $"Signature={routineSignature}", $"RoutineId={routineId}" }));

                }
            }

            // Every call starts with Undefined taint confidence and Unknown result usage.
            var callOpData = new CallOperationData() { CalledRoutineId = routineId, CalledRoutineName = routineSignature, Ordinal = ordinal,
                ThisClassName = thisClassName, CallProperties = new CallProperties() { TaintConfidence = TaintConfidenceType.Undefined, UsedResult = UsedResultType.Unknown }
            };
            // The data is registered under the original routine's signature, even when LINQ
            // resolution changed the called id and name.
            RoutineReferenceRegistry.Instance.AddCallOperationData(routine.VdbSignatureText, callOpData);
            if (isVirtualCall)
            {
                // Check if invocation is a delegate invoke after lambda resolution attempt
                var (lambdaResolution, resolvedLambda) = ResolveLastPotentialLambdaByDelegateType(invocationOperation);
                var isDelegateInvokeAfterResolution = resolvedLambda != null || 
                    (invocationOperation is IInvocationOperation invOp && 
                     invOp.TargetMethod.MethodKind == MethodKind.DelegateInvoke);
                
                AddVirtualCallReferences(callOpData, resolvedLambda ?? registeredRoutine, routine, initialRoutine, resolvedLambda?.VdbSignatureText ?? routineSignature, isDelegateInvokeAfterResolution, invocationOperation);
            }
            
            return callOpData;
        }

        
        private static (LambdaLookupResult, Routine) ResolveLastPotentialLambdaByDelegateType(IOperation? invocationOperation)
        {
            // Returns (null, null) unless the operation invokes a delegate's Invoke on a known
            // containing type.
            if (invocationOperation is not IInvocationOperation invocation || 
                invocation.TargetMethod.MethodKind != MethodKind.DelegateInvoke ||
                invocation.TargetMethod.ContainingType == null)
                return (null, null);

            var triplet = TieLambdaAnalyzer.ExtractInstanceAndVariable(invocation);
            var variableSymbol = triplet.Item2;
            // The registry is searched by the delegate type, the invocation and the variable
            // holding the delegate. That variable is the second item of the triplet from
            // ExtractInstanceAndVariable.
            var result = AnonymousFunctionRegistry.Instance.FindLambdaByDelegateType(invocation.TargetMethod.ContainingType,  invocation, variableSymbol);
            if (!result.IsResolved)
                return (result, null);

            // Get the signature for the found lambda and find its corresponding routine
            var lambdaSignature = AnonymousFunctionRegistry.Instance.GetSignatureForSymbol(result.ResolvedLambda);
            if (lambdaSignature == null)
                return (result, null);

            // The routine is null when the lambda is not resolved, has no signature, or has no
            // routine defined in the builder. The lookup result is returned in every case after
            // the first guard.
            var routine = CaldetecBuilder.GetDefinedRoutine(lambdaSignature);
            if (routine != null)
                LogManager.Instance.Log(new Message(Severity.Debug, "Lambda_Invocation_Resolved", [
                    $"DelegateType={invocation.TargetMethod.ContainingType.ToDisplayString()}",
                    $"Signature={lambdaSignature}",
                    $"RoutineId={routine.Id}"]));
            else
                LogManager.Instance.Log(new Message(Severity.Debug, "Lambda_Invocation_NotFound_InBuilder", [$"Signature={lambdaSignature}"]));
            return (result, routine);
        }

        /// <summary>
        /// Adds VirtualRoutineReference to a CallOperationData.
        /// Handles the case where we know the actual object type at runtime
        /// (e.g., generic method T.Method() where T can be MyClass or AnotherClass)
        /// </summary>
        private static void AddVirtualCallReferences(CallOperationData callOperationData, Routine registeredRoutine, Routine effectiveRoutine, Routine initialRoutine, string signature, bool isLambda = false, IOperation? invocationOperation = null)
        {
            // For delegate calls, targets found through data flow replace the single reference;
            // only when data flow yields zero targets does the call fall back to the routine
            // resolved by delegate type, else the declared one.
            if (isLambda)
            {
                // The data-flow resolver returns how many targets it found. Any positive count
                // ends the method without the single fallback reference.
                if(invocationOperation is IInvocationOperation invocationOperation1 && ResolveLambdasFromDataFlow(callOperationData, effectiveRoutine, invocationOperation1) > 0)
                    return;
                AddVirtualReference(callOperationData, registeredRoutine, effectiveRoutine, signature);
                return;
            }
            // Always add the primary reference
            AddVirtualReference(callOperationData, registeredRoutine, effectiveRoutine, signature);

            // Final virtual routines get only the primary reference.
            if (effectiveRoutine.IsFinalVirtual)
                return;

            // Check if we have a volatile this override due to method call returning this
            // this pattern can happen: A.IMethod().Method() or IReceiver.Method() ... 
            var volatileThis = TieRegistry.Instance.consumeVolatileThisValue(effectiveRoutine.VdbSignatureText);

            // If we have an overridden this, add all possible implementations of the method
            // on the overridden types (fluent pattern support)
            if (volatileThis != null)
                ResolveVirtualMethodsFromTypeAnalysis(callOperationData, volatileThis, effectiveRoutine);
        }

        /// <summary>
        /// Adds a single VirtualRoutineReference
        /// </summary>
        private static void AddVirtualReference(CallOperationData callOperationData, Routine registeredRoutine, Routine effectiveRoutine, string signature)
        {
            // The registered routine's id wins over the effective one; for example, registered id
            // 12 and effective id 7 give 12. The same reference object goes both into the call
            // data and into the registry under the signature.
            var routineId = GetRoutineId(registeredRoutine, effectiveRoutine);
            
            var virtualRef = new VirtualRoutineReference() { ReferenceId = routineId.ToString() };
            callOperationData.VirtualRoutineReferences.Add(virtualRef);
            RoutineReferenceRegistry.Instance.AddVirtualRoutineReference(signature, virtualRef);
        }

        private static int ResolveLambdasFromDataFlow(CallOperationData callOperationData, Routine effectiveRoutine, IInvocationOperation lambdaInvocation)
        {
            // Returns the number of lambda or method-group targets the tool added to the call
            // data.
            return LambdaFactoryTool.ResolveLambdasForDelegate_Or_MethodGroup_Invocation(callOperationData, effectiveRoutine, lambdaInvocation);
        }

        /// <summary>
        /// Adds all overridden method implementations to VirtualRoutineReferences
        /// when we know the this instance type (e.g., this._base after SetName() returns this._base)
        /// </summary>
        private static void ResolveVirtualMethodsFromTypeAnalysis(CallOperationData callOperationData, IOperation instance, Routine effectiveRoutine)
        {
            // Candidate runtime types of the instance are reduced with a predicate matching the
            // original method's declaring type, and only named types are kept. For each remaining
            // type with a matching method, the override is registered against the call data in
            // TieRegistry rather than appended here.
            var types = TieTypeAnalyzer.GetPossibleTypes(instance, TieRegistry.Instance.GetTypesForOperations(), null);
            var oldMethod = TieRegistry.Instance.GetMethodBySignature(effectiveRoutine.VdbSignatureText);
            if (oldMethod == null)
                return;
            var filtered = TieTypeAnalyzer.filterOut(types, type => SymbolEqualityComparer.Default.Equals(type, oldMethod.ContainingType))
                .OfType<INamedTypeSymbol>();
            
            if (filtered.Count() == 0)
                return;

            foreach (var objectType in filtered)
            {
                if (TieTypeAnalyzer.HasMatchingMethod(objectType, oldMethod))
                {
                    var overridingMethod = TieTypeAnalyzer.FindMatchingMethod(objectType, oldMethod);
                    TieRegistry.Instance.RegisterCallOperationMethod(callOperationData, overridingMethod);
                }
            }
        }



        /// <summary>
        /// Creates a field store of symbol if it is a promoted field, field load otherwise.
        /// </summary>
        private static Operation CreateOperationFromPromotedField(IOperation operation, OperationKind opKind, ISymbol symbol = null)
        {
            // The promoted check runs first and wins over the symbol. If the variable is not
            // promoted and no symbol is given, the operation has no field reference.
            var op = Create(operation.Syntax, opKind);
            if(FieldFacade.IsVariablePromoted(operation))
            {
                var promotedField = FieldFacade.GetVariableFormalOrPromotedField(operation);
                op.AddFieldReference(new FieldReference() { ReferenceId = promotedField.GetId().ToString() });
            }
            else if (symbol != null)
            {
                var field = CaldetecBuilder.GetOrCreateField(symbol);
                op.AddFieldReference(new FieldReference() { ReferenceId = field.Id.ToString() });
            }
            return op;
        }

        /// <summary>
        /// Creates a call operation to the getter / setter of a property reference, respectively if accessor is Getter or Setter.
        /// If the converter does not already know about the property reference, the converter needs to visit the property first.
        /// </summary>
        /// <param name="propertyReference">The property reference to create the call operation for.</param>
        /// <param name="accessor">Used to determine the accessor (Getter / Setter) the call operation should refer.</param>
        private static Operation CreatePropertyCallOperation(IPropertyReferenceOperation propertyReference, IOperationDataCollector collector, NamingUtil.PropertyAccessor accessor)
        {
            // In an indexer assignment such as list[i] = v, each index argument is pre-visited as
            // a parameter before the target. Otherwise, a property on a field instance, as in
            // this.f.P, has that field pre-visited as the target.
            if(propertyReference.Property.IsIndexer && accessor == NamingUtil.PropertyAccessor.Setter && propertyReference.Arguments.Length > 0)
            {
                // Indexed setter has the following assign target structure: PropertyRef(ParamRefs(...)) = val, so we have to produce PropertyRef parameters prior to target handling
                foreach(var parameterRef in propertyReference.Arguments)
                    collector?.PreVisitToDo(IOperationDataCollector.PreVisitKind.Parameter, propertyReference, parameterRef);
            }
            else
            if (propertyReference.Instance is IFieldReferenceOperation fr && collector is not null)
                collector?.PreVisitToDo(IOperationDataCollector.PreVisitKind.Target, propertyReference, fr);
            // This property might have getter or setter redefined in code, so even if we have already seen this property, 
            // we visit it again to check if CaldetecBuilder does not already have it stored for the accessor we are interested in
            var propertySymbol = propertyReference.Property;
            // The accessor routine is looked up by its accessor signature. If it is missing,
            // PropertyVisitor builds it, and the local function assigns the visitor's Getter or
            // Setter back to routine.
            var routine = CaldetecBuilder.GetDefinedRoutine(NamingUtil.ExtractAccessorVdbSignatureFrom(propertySymbol, accessor));
            if (routine == null)
            {
                makeAndVisitPropertyDef();
            }
            var isVirtualCall = TypeUtil.Property.useVirtualDispatch(propertyReference.Property, accessor);
            if (isVirtualCall)
            {
                //If we turn it into a non-virtual call, note the Instance of a virtual call reference ...
                var instance = TypeUtil.Tie.GetInstanceExpression(propertyReference);
                TieRegistry.Instance.registerVolatileCurrentInstance(instance, routine.VdbSignatureText);
            }
            // A call is produced for virtual accessors, indexers, defined routines and properties
            // declared outside the current syntax tree. Only a property declared in this tree
            // whose accessor routine is not defined becomes a plain field load or store on a field
            // made for the property symbol.
            if (isVirtualCall || propertySymbol.IsIndexer || routine.IsDefined || !ContainsDefinition(propertySymbol))
            {
                return CreateCallOperation(propertyReference, routine, isVirtualCall, isVirtualCall);
            }
            var fallback = Create(propertyReference.Syntax, accessor == NamingUtil.PropertyAccessor.Getter ? OperationKind.FieldLoad : OperationKind.FieldStore);
            fallback.AddFieldReference(new FieldReference() { ReferenceId = CaldetecBuilder.GetOrCreateField(propertySymbol).Id.ToString() });
            return fallback;

            // Captures propertySymbol, propertyReference and accessor, and assigns the outer
            // routine variable.
            void makeAndVisitPropertyDef()
            {
                var v = new PropertyVisitor(propertySymbol, propertyReference.Syntax);
                v.Visit();
                routine = accessor == NamingUtil.PropertyAccessor.Getter ? v.Getter : v.Setter;
            }
        }

        /// <summary>
        /// True when any declaring reference of the symbol lies in the builder's current syntax
        /// tree. A symbol loaded only from metadata has no declaring references, so the result is
        /// false.
        /// </summary>
        private static bool ContainsDefinition(ISymbol symbol)
        {
            // Check if we are visiting the semantic model that contains the definition of the specified symbol.
            // For some exceptios (field symbols for example), the exception arise when retrieving reference for the symbol when called
            // on a different semantic model.
            var semanticModel = CaldetecBuilder.GetSemanticModel();
            var tree = semanticModel.SyntaxTree;
            return symbol.DeclaringSyntaxReferences.Any(syntaxRef => syntaxRef.SyntaxTree == tree);
        }

        private static ParameterSyntax GetParameterSyntax(IParameterSymbol symbol)
        {
            // Only the first declaring reference is checked. The result is null for metadata
            // parameters or declarations that are not ParameterSyntax.
            var syntaxReference = symbol.DeclaringSyntaxReferences.FirstOrDefault();
            if (syntaxReference != null)
                if (syntaxReference.GetSyntax() is ParameterSyntax param)
                    return param;
            return null;
        }

        public static IEnumerable<IParameterSymbol> GetParameters(ISymbol symbol)
        {
            // Only method symbols yield parameters here; every other symbol gives an empty
            // sequence.
            if (symbol is IMethodSymbol method)
            {
                return method.Parameters;
            }
            return Enumerable.Empty<IParameterSymbol>();
        }

        public static List<Operation> CreateParameterFieldStoresIfNecessary(ISymbol symbol)
        {
            var operations = new List<Operation>();
            // Produces one field-store operation per parameter that has a promoted field, in
            // parameter order, and skips the others.
            foreach (var param in GetParameters(symbol))
            {
                var (hasField, promotedField) = PeltaRo.Visitors.Inners.InnerToolFactory.HasPromotedFieldForSymbol(param);
                if (hasField)
                {
                    var operation = CreateFieldStoreOpForParameter(param, promotedField);
                    operations.Add(operation);
                }
            }
            return operations;
        }

        /// <summary>
        /// Returns the ID to use as the call reference's ID in VDB which corresponds to the called routine, taking in consideration instances declared in code (StubVisitor).
        /// </summary>
        private static int GetRoutineId(Routine registeredRoutine, Routine effectiveRoutine)
        {
            return (registeredRoutine == null) ? effectiveRoutine.Id : registeredRoutine.Id;
        }

        private static string GetRoutineSignature(Routine registeredRoutine, Routine effectiveRoutine)
        {
            return (registeredRoutine == null) ? effectiveRoutine.VdbSignatureText : registeredRoutine.VdbSignatureText;
        }

        public static Operation CreateFieldStoreOpForParameter(IParameterSymbol param, Field promotedField)
        {
            // Arguments are added in a fixed order: first the this formal (or fallback variable),
            // then the parameter's own variable. For a parameter x with promoted field F, the
            // result is a FieldStore at x's declaration, referencing F, with arguments [this
            // formal, x]. The result is null when no parameter syntax is found.
            var syntax = GetParameterSyntax(param);
            if (syntax != null)
            {
                var argOp = Create(syntax, OperationKind.FieldStore);
                argOp.AddFieldReference(new FieldReference() { ReferenceId = promotedField.GetId().ToString() });

                // There are two cases to consider:
                // 1. The field is an instance field of an object or struct, in which case "this" formal ought to become the argument of this operation
                // 2. The field is actually a field of a local function, closure or lambda, which has been promoted to an instance field, in which case we create a special variable as the operation argument
                AddArgumentForPromotedFieldWithFallback(argOp, param);
                // The parameter's variable is looked up by name as a non-temporary variable or
                // formal.
                var variable = CaldetecBuilder.GetVariableOrFormal(param.Name, VariableKind.NonTemp);
                argOp.AddArgument(ArgumentFactory.CreateArgumentForVariableFormalOrField(variable, addArgReference: true));
                return argOp;
            }
            return null;
        }            

        public static IVariableFormalOrField TryAddThisFormalAsArgument(Operation operation)
        {
            // The formal is looked up under a fixed key. When it is absent, nothing is added and
            // null is returned, so callers can choose a fallback.
            var thisFormal = CaldetecBuilder.GetFormal("this_formal_id_for_routine");
            if (thisFormal != null)
            {
                operation.AddArgument(ArgumentFactory.CreateArgument(thisFormal, addArgReference: true));
            }
            return thisFormal;
        }

        /// <summary>
        /// Tries to use the "this" formal as the field argument in the field op, for field store and load operations for promoted fields.
        /// If not found, creates a special variable for the fallbackOperation, as the field store/load argument.
        /// Returns the argument created.
        /// </summary>
        public static IVariableFormalOrField AddArgumentForPromotedFieldWithFallback(Operation operation, IOperation fallbackOperation)
        {
            // When no this formal exists, a variable made from the fallback operation becomes the
            // argument. Unlike the formal, it is added without an argument reference.
            var thisFormal = TryAddThisFormalAsArgument(operation);
            if (thisFormal != null)
                return thisFormal;

            LogManager.Instance.Log(new Message(Severity.Debug, "Formal_variable_not_found", new string[] { "this_formal_id_for_routine" }));
            // this is for a Closure or local function
            var variable = VariableFactory.CreateOrGet(fallbackOperation, null);
            operation.AddArgument(ArgumentFactory.CreateArgument(variable));
            return variable;
        }

        /// <summary>
        /// Same as the overload above, but the fallback variable comes from a symbol instead of an
        /// operation.
        /// </summary>
        private static IVariableFormalOrField AddArgumentForPromotedFieldWithFallback(Operation operation, ISymbol fallbackSymbol)
        {
            var thisFormal = TryAddThisFormalAsArgument(operation);
            if (thisFormal != null)
                return thisFormal;

            LogManager.Instance.Log(new Message(Severity.Debug, "Formal_variable_not_found", new string[] { "this_formal_id_for_routine" }));
            // this is for a Closure or local function
            var variable = VariableFactory.CreateOrGet(fallbackSymbol, null);
            operation.AddArgument(ArgumentFactory.CreateArgument(variable));
            return variable;
        }

        /// <summary>
        /// Carries position, file and flags between operations. IsTraced defaults to true, so info
        /// built by createOperationInfo is traced unless a caller changes it.
        /// </summary>
        public class OperationInfo
        {
            public int ColumnNumber { get; set; }
            public int LineNumber { get; set; }
            public bool HasSpecialArg { get; set; }
            public string FileName { get; set; }
            public bool IsTraced { get; set; } = true;
        }
    }   
}
