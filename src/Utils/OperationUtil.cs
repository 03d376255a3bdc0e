/*
 * Helpers that turn Roslyn IOperation trees into the PeltaRo model. They resolve array and
 * flow-capture references to symbols or names, and pick the Argument or variable standing for a
 * call's receiver. They also fix argument counts on model operations, record field references,
 * compare operations for value identity, classify overridable members and overloaded operators,
 * and name synthetic concatenation results. Flow captures are resolved through a solver and
 * filtered by a predicate, and where several candidates remain the last one is used. Receiver
 * lookups query the SSA facade or CaldetecBuilder first, call a caller-supplied fallback when
 * nothing is found, and report through out flags which path produced the result.
 */
using PeltaRo.Converters;
using PeltaRo.Factories;
using PeltaRo.Logging;
using PeltaRo.Model;
using PeltaRo.Ssa.Assignements;
using PeltaRo.Ssa.Caldetec;
using PeltaRo.Visitors.Operations.Analysis;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.FlowAnalysis;
using Microsoft.CodeAnalysis.Operations;
using System;
using System.Collections.Generic;
using System.Linq;
using IOperation = Microsoft.CodeAnalysis.IOperation;
using OperationKind = Microsoft.CodeAnalysis.OperationKind;

namespace PeltaRo.Utils
{
    /// <summary>
    /// Groups nested static helper classes; the two private CreateVariableName overloads are shared
    /// by Overload and StringConcatenation.
    /// </summary>
    internal class OperationUtil
    {
        /// <summary>
        /// Joins the names NamingUtil derives for both operands with an underscore, e.g. operand
        /// names "a" and "b" give "a_b"; returnDefault and instance go unchanged to both lookups.
        /// </summary>
        private static string CreateVariableName(IOperation left, IOperation right, string returnDefault, string instance)
        {
            return NamingUtil.CreateVariableName(left, returnDefault, instance) + "_" + NamingUtil.CreateVariableName(right, returnDefault, instance);
        }

        /// <summary>
        /// One-operand variant, used by the single-operand naming overload in Overload.
        /// </summary>
        private static string CreateVariableName(IOperation left, string returnDefault, string instance)
        {
            return NamingUtil.CreateVariableName(left, returnDefault, instance);
        }

        /// <summary>
        /// Resolves the array part of an element access to a symbol or a name; nested element
        /// accesses are followed recursively down to the innermost array expression.
        /// </summary>
        internal static class ArrayUtil
        {
            /// <summary>
            /// Mirrors GetSymbolForArrayReference's cases but only reports whether a symbol exists;
            /// the five symbol-bearing reference kinds answer true at once without any resolution.
            /// </summary>
            public static bool hasASymbolForAnArrayReference(IArrayElementReferenceOperation operation, FlowResolutionContext context)
            {
                switch (operation.ArrayReference)
                {
                    case IFieldReferenceOperation _:
                    case IParameterReferenceOperation _:
                    case IVariableDeclaratorOperation _:
                    case ILocalReferenceOperation _:
                    case IPropertyReferenceOperation _:
                        return true;

                    // For a[i][j] the array reference is a[i], so recursing checks what a itself
                    // refers to.
                    case IArrayElementReferenceOperation nested:
                        return hasASymbolForAnArrayReference(nested, context);

                    // A flow capture stands for a value computed elsewhere in the control-flow
                    // graph, so only the solver can tell where it comes from.
                    case IFlowCaptureReferenceOperation flowReference:
                        return hasASymbolForFlowReference(flowReference, context);

                    default:
                        return false;
                }
            }

            /// <summary>
            /// Resolves the capture, keeps the candidates passing context.Predicate and tests the
            /// last one for a symbol. When no candidate survives, the capture itself goes to
            /// GetSymbolForRefOrDeclarator, which routes it to GetSymbolForFlowCapture and repeats
            /// the same resolution.
            /// </summary>
            private static bool hasASymbolForFlowReference(IFlowCaptureReferenceOperation operation, FlowResolutionContext context)
            {
                var resolutionResult = context.Solver.Resolve(operation);
                var significant = FlowReferenceUtil.FilterSignificantOperations(resolutionResult.ToSingleList(), context.Predicate);

                if (significant.Count > 0) return GetSymbolForRefOrDeclarator(significant.Last(), context) != null;

                return GetSymbolForRefOrDeclarator(operation, context) != null;
            }

            /// <summary>
            /// Returns the field, parameter, local, declared-variable or property symbol of the
            /// array expression, e.g. for m[i][j] with m a field it recurses once and returns m's
            /// field symbol. Array expressions of other kinds, such as invocations, give null.
            /// </summary>
            public static ISymbol? GetSymbolForArrayReference(IArrayElementReferenceOperation operation, FlowResolutionContext context)
            {
                switch (operation.ArrayReference)
                {
                    case IFieldReferenceOperation fieldReference:
                        return fieldReference.Field;

                    case IParameterReferenceOperation paramReference:
                        return paramReference.Parameter;

                    case IVariableDeclaratorOperation variableReference:
                        return variableReference.Symbol;

                    case ILocalReferenceOperation localReference:
                        return localReference.Local;

                    case IPropertyReferenceOperation propertyReference:
                        return propertyReference.Property;

                    case IArrayElementReferenceOperation nested:
                        return GetSymbolForArrayReference(nested, context);

                    case IFlowCaptureReferenceOperation flowReference:
                        return GetSymbolForFlowCapture(flowReference, context);

                    default:
                        return null;
                }
            }

            /// <summary>
            /// Same mapping applied to the operation itself rather than to its array reference; an
            /// element access is delegated to GetSymbolForArrayReference, so for arr[0] the symbol
            /// of arr comes back, not one for the element.
            /// </summary>
            public static ISymbol? GetSymbolForRefOrDeclarator(IOperation? operation, FlowResolutionContext context)
            {
                switch (operation)
                {
                    case IFieldReferenceOperation fieldReference:
                        return fieldReference.Field;

                    case IParameterReferenceOperation paramReference:
                        return paramReference.Parameter;

                    case IVariableDeclaratorOperation variableReference:
                        return variableReference.Symbol;

                    case ILocalReferenceOperation localReference:
                        return localReference.Local;

                    case IPropertyReferenceOperation propertyReference:
                        return propertyReference.Property;

                    case IArrayElementReferenceOperation nested:
                        return GetSymbolForArrayReference(nested, context);

                    case IFlowCaptureReferenceOperation flowCapRef:
                        return GetSymbolForFlowCapture(flowCapRef, context);

                    default:
                        return null;
                }
            }

            /// <summary>
            /// Returns null when no candidate passes the predicate. Because the last candidate goes
            /// back through GetSymbolForRefOrDeclarator, a capture that resolves to another capture
            /// is followed again.
            /// </summary>
            private static ISymbol? GetSymbolForFlowCapture(IFlowCaptureReferenceOperation flowCapRef, FlowResolutionContext context)
            {
                var resolutionResult = context.Solver.Resolve(flowCapRef);
                var significant = FlowReferenceUtil.FilterSignificantOperations(resolutionResult.ToSingleList(), context.Predicate);

                if (significant.Count > 0) return GetSymbolForRefOrDeclarator(significant.Last(), context);

                return null;
            }

            /// <summary>
            /// Returns source text rather than a symbol. For a member reference it is the text of
            /// the member's instance, e.g. "obj" for obj.items[0], or null for a static member with
            /// no instance. For a flow capture it is the text of the last significant candidate.
            /// Local and parameter arrays fall outside the switch and give null.
            /// </summary>
            public static string? GetNameOfArrayInstance(IArrayElementReferenceOperation? operation, FlowResolutionContext context)
            {
                if (operation == null) return null;

                switch (operation.ArrayReference)
                {
                    // Field and property references are member references, so this arm catches
                    // them.
                    case IMemberReferenceOperation memberRef:
                        return memberRef.Instance?.Syntax.ToString();

                    case IFlowCaptureReferenceOperation flow:
                        var resolutionResult = context.Solver.Resolve(flow);
                        var significant = FlowReferenceUtil.FilterSignificantOperations(resolutionResult.ToSingleList(), context.Predicate);
                        if (significant.Count > 0) return significant.Last().Syntax.ToString();
                        // With no significant candidate the break leads to the null at the end.
                        break;

                    case IArrayElementReferenceOperation nestedArrayRef:
                        // Drill down for multidimensional/jagged access
                        return GetNameOfArrayInstance(nestedArrayRef, context);
                }

                return null;
            }

            /// <summary>
            /// True for any of the three commented shapes; a single-index access on a local,
            /// parameter or property array returns false.
            /// </summary>
            public static bool RequiresBehavioralArrayAccess(IArrayElementReferenceOperation op)
            {
                return op.ArrayReference is IFieldReferenceOperation          // Static field, e.g. s_matrix[0]
                    || op.ArrayReference is IInvocationOperation              // Constructed inline, e.g. new T[] {13, 42 }[0]
                    || op.Indices.Length > 1;                                 // Multiple indices, e.g. arr[i, j]
            }
        }

        /// <summary>
        /// Filtering and selection among the operations a flow-capture solver returns.
        /// </summary>
        internal static class FlowReferenceUtil
        {
            /// <summary>
            /// Drops null and the listed kinds (invalid, default values, empty operations,
            /// discards, omitted arguments and similar) so only operations carrying a value or
            /// reference remain. HandleFlowCaptureReference uses it, while the other callers pass
            /// context.Predicate.
            /// </summary>
            public static readonly Func<IOperation, bool> DefaultSignificantOperationPredicate =
                op => op != null &&
                  op.Kind != OperationKind.None &&
                   op.Kind != OperationKind.Invalid &&
                   op.Kind != OperationKind.DefaultValue &&
                   op.Kind != OperationKind.Empty &&
                   op.Kind != OperationKind.Discard &&
                   op.Kind != OperationKind.OmittedArgument &&
                   op.Kind != OperationKind.ConditionalAccessInstance &&
                   op.Kind != (OperationKind)119 && // Skip: does not exist
                   op.Kind != OperationKind.StaticLocalInitializationSemaphore;

            /// <summary>
            /// Keeps input order, which matters because callers take Last(); it always returns a
            /// new list, and empty input gives an empty list.
            /// </summary>
            internal static IReadOnlyList<IOperation> FilterSignificantOperations(IReadOnlyList<IOperation> operations, Func<IOperation, bool> solverPredicate)
            {
                return operations.Where(solverPredicate).ToList();
            }

            /// <summary>
            /// Returns every filtered candidate plus the chosen target: the last candidate when any
            /// exist, otherwise expectedTarget unchanged. Zero candidates log a warning and more
            /// than one log an info message; both messages carry OperationFactory, operationName
            /// and the target's source text or "null".
            /// </summary>
            public static (IReadOnlyList<IOperation>, IOperation?) FilterFlowCaptureReference(IFlowCaptureReferenceOperation flowCaptRef, IOperation? expectedTarget, FlowResolutionContext context, string operationName)
            {
                var flowResolutionResult = context.Solver.GetAllFiltered(flowCaptRef, context.Predicate);
                if (flowResolutionResult.Count == 0)
                    LogManager.Instance.Log(new Message(Severity.Warning, "Unresolved_Reference_For", new[] { $"{nameof(OperationFactory)} {operationName} {expectedTarget?.Syntax?.ToString() ?? "null"}" }));
                else
                {
                    if (flowResolutionResult.Count > 1)
                        LogManager.Instance.Log(new Message(Severity.Info, "Many_References_For", new[] { $"{nameof(OperationFactory)} {operationName} {expectedTarget?.Syntax?.ToString() ?? "null"}" }));
                    // The last candidate replaces the caller's target, so with three candidates
                    // the third wins.
                    expectedTarget = flowResolutionResult.Last();
                }

                return (flowResolutionResult, expectedTarget);
            }
        }

        /// <summary>
        /// Decides which model argument or variable stands for the receiver of a call or member
        /// access.
        /// </summary>
        internal static class InstanceUtil
        {
            /// <summary>
            /// Maps the receiver to an Argument. A null receiver or this uses the formal found
            /// under the fixed routine key, locals and parameters go through the SSA facade, and
            /// fields and object creations through CaldetecBuilder. Any failed lookup calls
            /// fallbackMethod and sets wasFallbackUsed. Receivers of other kinds set
            /// defaultUseCaseReached and also try the this-formal.
            /// </summary>
            internal static Argument GetInstanceArgumentForIOpInstance(IOperation? instance, CaldeTecVariableExtractorSSAFacade ssaFacade, Func<Argument> fallbackMethod, out bool wasFallbackUsed, out bool defaultUseCaseReached)
            {
                wasFallbackUsed = false;
                defaultUseCaseReached = false;
                // Local functions and lambdas cannot capture out parameters, so these locals
                // collect the flags for Handle, HandleDefault and the conversion arm and are
                // copied back after the switch.
                bool localCheck = wasFallbackUsed;
                bool localDefault = defaultUseCaseReached;

                // Each arm tries one lookup, null-checks and binds it with the is { } pattern, and
                // falls to Handle on null. A conversion first consults the syntax registry through
                // HandleExistingCaldetecForArgument and only recurses into its operand when
                // nothing is registered, so (IFoo)x resolves through x's local reference; that
                // recursion overwrites the local flags through out.
                Argument argument = instance switch
                {
                    null =>
                    CaldetecBuilder.GetFormal("this_formal_id_for_routine") is { } formal ?
                    ArgumentFactory.CreateArgument(formal) : Handle(),

                    ILocalReferenceOperation localReference =>
                     ssaFacade.GetVariable(localReference.Local.Name) is { } variable ?
                     ArgumentFactory.CreateArgument(variable) : Handle(),

                    IFieldReferenceOperation fieldReference =>
                    CaldetecBuilder.GetField(fieldReference.Field) is { } field ?
                    ArgumentFactory.CreateArgumentForPotentialExistingVariableForField(field) : Handle(),

                    IParameterReferenceOperation parameterReference =>
                    ssaFacade.GetVariableOrFormal(parameterReference.Parameter.Name) is { } variabe ?
                    ArgumentFactory.CreateArgumentForVariableFormalOrField(variabe) : Handle(),

                    IInstanceReferenceOperation =>
                    CaldetecBuilder.GetFormal("this_formal_id_for_routine") is { } formalThis ?
                    ArgumentFactory.CreateArgument(formalThis, "this") : Handle(),

                    IObjectCreationOperation creation =>
                    CaldetecBuilder.GetVariable(NamingUtil.ObjectCreation.GetUniqueCreationVariableNameWithDefaultAndGenericBehavior(instance).Item1, VariableKind.Temp) is { } variableForConst ?
                    ArgumentFactory.CreateArgument(variableForConst) : Handle(),

                    IConversionOperation underlyingOperation =>
                    HandleExistingCaldetecForArgument(underlyingOperation, ssaFacade, fallbackMethod, () => GetInstanceArgumentForIOpInstance(underlyingOperation.Operand, ssaFacade, fallbackMethod, out localCheck, out localDefault), ref localCheck, ref localDefault),

                    _ => HandleDefault()
                };

                // Copying back lets callers see flags set by Handle, HandleDefault or the
                // recursive conversion call.
                wasFallbackUsed = localCheck;
                defaultUseCaseReached = localDefault;
                return argument;

                // Marks the fallback path; both flags end up true when HandleDefault finds no
                // this-formal and falls through to here.
                Argument Handle()
                {
                    localCheck = true;
                    return fallbackMethod();
                }

                Argument HandleDefault()
                {
                    localDefault = true;
                    return CaldetecBuilder.GetFormal("this_formal_id_for_routine") is { } defaultFormal ?
                        ArgumentFactory.CreateArgument(defaultFormal) : Handle();
                }
            }

            /// <summary>
            /// If the registry holds an operation for the conversion's syntax and its first
            /// argument resolves to a variable or formal, that becomes the argument. A registry hit
            /// without a resolvable variable calls fallbackMethod. No registry hit at all runs
            /// returnMethod, which recurses on the operand.
            /// </summary>
            private static Argument HandleExistingCaldetecForArgument(IConversionOperation conversionOperation, CaldeTecVariableExtractorSSAFacade ssaFacade, Func<Argument> fallbackMethod, Func<Argument> returnMethod, ref bool localCheck, ref bool localDefault)
            {
                var (potentialTarget, wasCheckPerformed) = TryGetVariableFromSyntax(conversionOperation);

                return potentialTarget switch
                {
                    not null => ArgumentFactory.CreateArgumentForVariableFormalOrField(potentialTarget),

                    null when wasCheckPerformed => fallbackMethod(),
                    _ => returnMethod()
                };
            }

            /// <summary>
            /// Looks up model operations registered for the syntax node and resolves the first
            /// argument of the first one. The flag tells the two null outcomes apart: (null, true)
            /// means registered but unresolvable, and (null, false) means nothing registered.
            /// </summary>
            private static (IVariableFormalOrField? argument, bool wasCheckPerformed) TryGetVariableFromSyntax(IOperation underlyingCallOperation)
            {
                var operations = SyntaxRegistry.Instance.GetOperations(underlyingCallOperation.Syntax);
                bool hasOperation = operations != null && operations.Any();

                if (hasOperation)
                {
                    var argument = operations?.FirstOrDefault()?.Arguments?.FirstOrDefault();
                    if (argument is not null)
                    {
                        var set = GetPotentialFrom(argument);
                        return (set, true);
                    }
                }

                return (null, hasOperation);
            }

            /// <summary>
            /// Variable-returning counterpart of HandleExistingCaldetecForArgument, with the same
            /// three outcomes: the registry variable, the fallback variable, or returnMethod's
            /// recursive result.
            /// </summary>
            private static IVariableFormalOrField? HandleExistingCaldetecForOperation(IOperation currentOperation, CaldeTecVariableExtractorSSAFacade ssaFacade, IFlowReferenceSolver solver, Func<Variable> fallbackMethod, Func<IVariableFormalOrField> returnMethod, ref bool localCheck, ref bool localDefault)
            {
                var (potentialTarget, wasCheckPerformed) = TryGetVariableFromSyntax(currentOperation);

                return potentialTarget switch
                {
                    not null => potentialTarget,

                    null when wasCheckPerformed => fallbackMethod(),
                    _ => returnMethod()
                };
            }

            /// <summary>
            /// Resolves an Argument to the variable or formal its value id refers to, or null when
            /// CaldetecBuilder knows no such id.
            /// </summary>
            private static IVariableFormalOrField? GetPotentialFrom(Argument argument)
            {
                var id = argument.GetValueId();
                return CaldetecBuilder.GetReferencedVariableOrFormal(id);
            }

            /// <summary>
            /// Variable-returning twin of GetInstanceArgumentForIOpInstance with two extra arms:
            /// flow captures go through HandleFlowCaptureReference, and a null receiver is reported
            /// separately through wasNullCase. Object creations look up the creation's unique
            /// variable name first as NonTemp, then as Temp. this, null and unmatched receivers all
            /// try the this-variable lookup before fallbackMethod.
            /// </summary>
            internal static IVariableFormalOrField? GetOrCreateVariableForIOpInstance(IOperation? instance, CaldeTecVariableExtractorSSAFacade ssaFacade, IFlowReferenceSolver solver, Func<Variable> fallbackMethod, out bool wasFallbackUsed, out bool defaultUseCaseReached, out bool wasNullCase)
            {
                wasFallbackUsed = false;
                defaultUseCaseReached = false;
                bool localCheck = false;
                bool localDefault = false;
                bool localWasNullCase = false;

                // In the conversion and flow-capture arms the nested call writes the local flags
                // through out, so the reported flags reflect that inner resolution.
                IVariableFormalOrField? result = instance switch
                {
                    ILocalReferenceOperation localReference =>
                     ssaFacade.GetVariable(localReference.Local.Name) is { } variable ? variable : Handle(),

                    IParameterReferenceOperation parameterReference =>
                     ssaFacade.GetVariableOrFormal(parameterReference.Parameter.Name) is { } parameter ? parameter : Handle(),

                    IInstanceReferenceOperation _ =>
                     CaldetecBuilder.GetVariableOrFormal("this_formal_id_for_routine", VariableKind.NonTemp) is { } variableReference ? variableReference : Handle(),

                    IFieldReferenceOperation field =>
                     CaldetecBuilder.GetField(field.Field) is Field fieldVariable ? fieldVariable : Handle(),

                    IObjectCreationOperation creation =>
                     CaldetecBuilder.GetVariable(NamingUtil.ObjectCreation.GetUniqueCreationVariableNameWithDefaultAndGenericBehavior(instance).Item1, VariableKind.NonTemp) is { } objectVariable
                         ? objectVariable
                         : CaldetecBuilder.GetVariable(NamingUtil.ObjectCreation.GetUniqueCreationVariableNameWithDefaultAndGenericBehavior(instance).Item1, VariableKind.Temp) is { } objectVariable2 ? objectVariable2 : Handle(),

                    IConversionOperation underlyingOperation =>
                    HandleExistingCaldetecForOperation(underlyingOperation, ssaFacade, solver, fallbackMethod, () => GetOrCreateVariableForIOpInstance(underlyingOperation.Operand, ssaFacade, solver, fallbackMethod, out localCheck, out localDefault, out localWasNullCase), ref localCheck, ref localDefault),

                    IFlowCaptureReferenceOperation flowCapRef => HandleFlowCaptureReference(flowCapRef, ssaFacade, solver, fallbackMethod, out localCheck, out localDefault, out localWasNullCase),

                    null => HandleNull(),
                    _ => HandleDefault()
                };

                wasFallbackUsed = localCheck;
                defaultUseCaseReached = localDefault;
                wasNullCase = localWasNullCase;
                return result;

                // Returns Variable because fallbackMethod produces one; it converts implicitly to
                // the switch's IVariableFormalOrField result.
                Variable Handle()
                {
                    localCheck = true;
                    return fallbackMethod();
                }

                IVariableFormalOrField HandleDefault()
                {
                    localDefault = true;
                    return CaldetecBuilder.GetVariableOrFormal("this_formal_id_for_routine", VariableKind.NonTemp) is { } thisVariable ? thisVariable : Handle();
                }

                // Sets only wasNullCase; the fallback flag is set as well if no this-variable
                // exists.
                IVariableFormalOrField HandleNull()
                {
                    localWasNullCase = true;
                    return CaldetecBuilder.GetVariableOrFormal("this_formal_id_for_routine", VariableKind.NonTemp) is { } thisVariable ? thisVariable : Handle();
                }
            }

            /// <summary>
            /// Follows a flow capture to its source and resolves that source as a receiver. A
            /// one-to-one resolution with an operation recurses on it. A one-to-many resolution
            /// takes the last candidate surviving the default predicate, not a context predicate,
            /// and logs at debug level. Otherwise fallbackMethod runs. Recursion re-enters here
            /// when the source is itself a capture.
            /// </summary>
            internal static IVariableFormalOrField? HandleFlowCaptureReference(IFlowCaptureReferenceOperation operation, CaldeTecVariableExtractorSSAFacade ssaFacade,
              IFlowReferenceSolver solver, Func<Variable> fallbackMethod, out bool wasFallbackUsed, out bool defaultUseCaseReached, out bool wasNullCase)
            {
                wasFallbackUsed = false;
                defaultUseCaseReached = false;
                wasNullCase = false;

                bool localCheck = false;
                bool localDefault = false;
                bool localNull = false;

                var resolution = solver.Resolve(operation);

                if (resolution.Status == IReferenceSolver.ReferenceResolutionStatus.OneToOne && resolution.Operation != null)
                {
                    var variable = GetOrCreateVariableForIOpInstance(resolution.Operation, ssaFacade, solver, fallbackMethod, out localCheck, out localDefault, out localNull);
                    wasFallbackUsed = localCheck;
                    defaultUseCaseReached = localDefault;
                    wasNullCase = localNull;
                    return variable;
                }

                if (resolution.Status == IReferenceSolver.ReferenceResolutionStatus.OneToMany)
                {
                    var candidates = FlowReferenceUtil.FilterSignificantOperations(resolution.Operations, FlowReferenceUtil.DefaultSignificantOperationPredicate);
                    if (candidates.Count > 0)
                    {
                        LogManager.Instance.Log(new Message(Severity.Debug, "Instance_Resolution_From_Multiple_Reference", new[] { operation.Syntax.ToString() }));
                        var creation = GetOrCreateVariableForIOpInstance(candidates.Last(), ssaFacade, solver, fallbackMethod, out localCheck, out localDefault, out localNull);
                        wasFallbackUsed = localCheck;
                        defaultUseCaseReached = localDefault;
                        wasNullCase = localNull;
                        return creation;
                    }
                }

                // Reached when resolution fails; only wasFallbackUsed is set and the other two
                // flags stay false.
                wasFallbackUsed = true;
                return fallbackMethod();
            }
        }

        /// <summary>
        /// Repairs model operations whose argument counts differ from what is expected, by
        /// appending error arguments or trimming trailing ones.
        /// </summary>
        internal static class Patch
        {
            /// <summary>
            /// Looks up the called routine by name; an unknown routine counts as not variadic.
            /// </summary>
            public static bool hasVaArgs(CallOperation call)
            {
                if (call == null) return false;

                var routineName = call.CallOperationData.CalledRoutineName;
                var routine = CaldetecBuilder.GetDefinedRoutine(routineName);
                return routine?.HasVarArgs ?? false;
            }

            /// <summary>
            /// True only when argument and formal counts match. DeltaOnArgumentVsFormals returns 0
            /// for an unknown routine, so such calls count as matching and are left untouched by
            /// PatchAsRequiredCallUsingErrorArgument.
            /// </summary>
            public static bool hasAlreadyArgumentsQuantity(CallOperation call)
            {
                if (call == null) return false;

                var delta = DeltaOnArgumentVsFormals(call);
                return delta == 0;
            }

            /// <summary>
            /// Arguments minus formals, e.g. 1 argument against 3 formals gives -2; a missing list
            /// counts as 0.
            /// </summary>
            private static int DeltaOnArgumentVsFormals(CallOperation? call)
            {
                if (call == null) return 0; //No delta at all

                var routine = CaldetecBuilder.GetDefinedRoutine(call.CallOperationData.CalledRoutineName);
                if (routine == null) return 0; //No delta at all

                var argCount = call.Arguments?.Count ?? 0;
                var formalCount = routine.Formals?.Count ?? 0;

                return argCount - formalCount;
            }

            /// <summary>
            /// Treats a missing operation and the kinds Invalid and None alike.
            /// </summary>
            public static bool isNullInvalidOrNone(IOperation? operation)
            {
                return operation == null ||
                       operation.Kind == OperationKind.Invalid ||
                       operation.Kind == OperationKind.None;
            }

            /// <summary>
            /// True when the argument carries either a value reference or value properties.
            /// </summary>
            public static bool HasRefOrProps(Argument arg) => arg.ValueReference != null || arg.ValueProperties != null;

            /// <summary>
            /// Touches only operations whose OpKind equals kind. It appends error arguments,
            /// logging each, until at least two exist: one existing argument gets one error
            /// argument, and zero get two. Operations already holding two or more are left as they
            /// are.
            /// </summary>
            public static void PatchAsRequiredPotentialOpKindUsingErrorArgument(Operation? operation, Model.OperationKind kind)
            {
                if (operation == null) return;
                if (operation.OpKind == kind)
                {
                    //Two arguments are required, instance argument was not found and since it is empty does not count as an argument
                    while (operation.Arguments.Count < 2)
                    {
                        operation.AddArgument(ArgumentFactory.CreateErrorArgument());
                        LogManager.Instance.Log(new Message(Severity.Debug, "Patch_Operation_Using_Error_Argument", new[] { operation.Id.ToString(), operation.OpKind.ToString() }));
                    }
                }
            }

            /// <summary>
            /// Aligns a call's argument count with its routine's formals. A delta of -2 appends two
            /// error arguments. A delta of +2 removes the last two arguments, unless the routine is
            /// variadic, in which case every argument stays. A delta of 0 or an unknown routine
            /// returns early.
            /// </summary>
            public static void PatchAsRequiredCallUsingErrorArgument(CallOperation? operation)
            {
                if (operation == null) return;

                var hasVarArgs = hasVaArgs(operation);

                //If the method has _Variable Quantity of Arguments_ then only Roslyn Detected Arguments shall be kept no more no less
                if (hasAlreadyArgumentsQuantity(operation)) return;

                var delta = DeltaOnArgumentVsFormals(operation);

                if (delta < 0)  //Roslyn detected less arguments than expected, add Error Arguments to fill the gap
                {
                    // Runs the absolute value of delta times, logging each appended error
                    // argument.
                    for (int i = 0; i < -delta; i++)
                    {
                        operation.AddArgument(ArgumentFactory.CreateErrorArgument());
                        LogManager.Instance.Log(new Message(Severity.Debug, "Patch_Operation_Using_Error_Argument", new[] { operation.Id.ToString(), operation.OpKind.ToString() }));
                    }

                }
                else if (delta > 0 && operation.Arguments != null) //Roslyn gave more arguments than expected, remove the expected number of trailing unknown arguments (-1)
                {
                    if (hasVarArgs)
                    {
                        return;
                    }
                    // The Count guard stops removal if the list empties before delta removals are
                    // done.
                    for (int i = 0; i < delta && operation.Arguments.Count > 0; i++)
                    {
                        operation.Arguments.RemoveAt(operation.Arguments.Count - 1);
                    }
                }
            }
        }

        /// <summary>
        /// Records field references on model operations and builds names for chains of field
        /// accesses.
        /// </summary>
        internal static class FieldLoadAndStore
        {
            public const string FIELD_STORE_RESULT = "FieldStore Result";
            public const string FIELD_LOAD_RESULT = "FieldLoad Result";

            /// <summary>
            /// Handles only field references; any other operation adds nothing. For x.f.g the
            /// recursion adds f before g, so references go innermost first. Each field is created
            /// in CaldetecBuilder if missing and referenced by its id.
            /// </summary>
            public static void AddFieldReferences(Operation operation, IOperation fieldReferenceOperation)
            {
                switch (fieldReferenceOperation)
                {
                    case IFieldReferenceOperation fieldReference:
                        if (fieldReference.Instance != null && fieldReference.Instance is IFieldReferenceOperation)
                            AddFieldReferences(operation, fieldReference.Instance);

                        var field = CaldetecBuilder.GetOrCreateField(fieldReference.Field);
                        operation.AddFieldReference(new FieldReference()
                        {
                            ReferenceId = field.Id.ToString()
                        });
                        break;
                }
            }

            /// <summary>
            /// Copies every reference id from From into new FieldReference objects on
            /// PropagateOperation. A null list logs a debug message instead, while an empty list
            /// adds and logs nothing.
            /// </summary>
            public static void PropagateFieldReferences(Operation PropagateOperation, Operation From)
            {
                if (From.FieldReferences != null)
                    foreach (var fieldRef in From.FieldReferences)
                        PropagateOperation.AddFieldReference(new FieldReference()
                        {
                            ReferenceId = fieldRef.ReferenceId,
                        });
                else
                    LogManager.Instance.Log(new Message(Severity.Debug, "No_Field_Reference_in", new[] { PropagateOperation.Id.ToString(), From.Id.ToString() }));
            }

            /// <summary>
            /// Walks the instance chain, prepending each field name, then prepends a root: the
            /// local's name, "this", nothing for a parameter, or the root's type name otherwise.
            /// Parts are joined by "-". Local p with p.pos.x gives "p-pos-x", parameter q.pos gives
            /// "pos", and a static field s with no instance gives "s".
            /// </summary>
            public static string GetFullFieldReferenceName(IFieldReferenceOperation operation)
            {
                var parts = new List<string>();
                IOperation current = operation;

                while (current is IFieldReferenceOperation fieldRef)
                {
                    parts.Insert(0, fieldRef.Field.Name);
                    current = fieldRef.Instance;
                }

                switch (current)
                {
                    case ILocalReferenceOperation localRef:
                        parts.Insert(0, localRef.Local.Name);
                        break;

                    case IParameterReferenceOperation:
                        // Parameters add no prefix
                        break;

                    case IInstanceReferenceOperation:
                        parts.Insert(0, "this");
                        break;

                    default:
                        if (current != null)
                            parts.Insert(0, current.Type?.Name); // Fallback for implicit types
                        break;
                }

                return string.Join("-", parts);
            }

            /// <summary>
            /// Returns the innermost reference of directly nested field accesses, e.g. for a.b.c
            /// with a and b fields it returns the reference to a. It stops at the first instance
            /// that is not a field reference, so a field reached through a property or a call ends
            /// the chain.
            /// </summary>
            public static IFieldReferenceOperation TraverseFieldReference(IFieldReferenceOperation fieldReference)
            {
                IFieldReferenceOperation result = fieldReference;
                IOperation? current = fieldReference.Instance;

                while (true)
                {
                    // Case: Field nested inside another field
                    if (current is IFieldReferenceOperation nestedFieldRef)
                    {
                        result = nestedFieldRef;
                        current = nestedFieldRef.Instance;
                        continue;
                    }

                    break;
                }

                return result;
            }

            /// <summary>
            /// Same walk over property references; it stops at any non-property instance, fields
            /// included.
            /// </summary>
            public static IPropertyReferenceOperation TraversePropertyReference(IPropertyReferenceOperation propertyReference)
            {
                IPropertyReferenceOperation result = propertyReference;
                IOperation? current = propertyReference.Instance;
                while (true)
                {
                    if (current is IPropertyReferenceOperation nestedPropertyRef)
                    {
                        result = nestedPropertyRef;
                        current = nestedPropertyRef.Instance;
                        continue;
                    }
                    break;
                }
                return result;
            }
        }

        /// <summary>
        /// Conservative equality: true only when two operations can be shown to denote the same
        /// storage.
        /// </summary>
        internal static class ValueEquality
        {
            /// <summary>
            /// Strips conversions first, so (object)x equals x. Locals and parameters compare by
            /// symbol. Fields and properties need equal symbols and recursively equal instances, so
            /// two static accesses with null instances match. Array elements compare through
            /// SameArrayElement, and this/base references compare by ReferenceKind. Other kinds,
            /// literals and invocations included, give false unless both sides are the same object.
            /// </summary>
            public static bool AreSamePureValue(IOperation? a, IOperation? b)
            {
                if (ReferenceEquals(a, b))
                    return true;

                if (a is null || b is null)
                    return false;

                // Unwrap casts
                a = Unwrap(a);
                b = Unwrap(b);

                // Check again AFTER unwrapping
                if (ReferenceEquals(a, b))
                    return true;

                if (a is null || b is null)
                    return false;

                // Matching kinds let the switch below assume both sides share a shape; the is-not
                // tests then mostly serve to bind b.
                if (a.Kind != b.Kind)
                    return false;

                switch (a)
                {
                    case IArrayElementReferenceOperation anArrayElementReferenceOperation:
                        if (b is not IArrayElementReferenceOperation otherArray)
                            return false;

                        return SameArrayElement(anArrayElementReferenceOperation, otherArray);

                    case ILocalReferenceOperation aLocalReferenceOperation:

                        if (b is not ILocalReferenceOperation otherLocalReference)
                            return false;

                        return SymbolEqualityComparer.Default.Equals(aLocalReferenceOperation.Local, otherLocalReference.Local);

                    case IParameterReferenceOperation anIParameterReferenceOperation:

                        if (b is not IParameterReferenceOperation otherParameterReference)
                            return false;

                        return SymbolEqualityComparer.Default.Equals(anIParameterReferenceOperation.Parameter, otherParameterReference.Parameter);

                    case IFieldReferenceOperation anIFieldReferenceOperation:

                        if (b is not IFieldReferenceOperation otherFieldReference)
                            return false;

                        if (!SymbolEqualityComparer.Default.Equals(anIFieldReferenceOperation.Field, otherFieldReference.Field))
                            return false;
                        // Must be from same instance
                        return AreSamePureValue(anIFieldReferenceOperation.Instance, otherFieldReference.Instance);

                    case IPropertyReferenceOperation anIPropertyReferenceOperation:

                        if (b is not IPropertyReferenceOperation otherPropertyReference)
                            return false;

                        if (!SymbolEqualityComparer.Default.Equals(anIPropertyReferenceOperation.Property, otherPropertyReference.Property))
                            return false;
                        // Must be from same instance
                        return AreSamePureValue(anIPropertyReferenceOperation.Instance, otherPropertyReference.Instance);

                    case IInstanceReferenceOperation anIInstanceReferenceOperations:

                        if (b is not IInstanceReferenceOperation otherInstanceReference)
                            return false;

                        return anIInstanceReferenceOperations.ReferenceKind == otherInstanceReference.ReferenceKind;
                }

                // Other operations: cannot safely compare
                return false;
            }

            /// <summary>
            /// Needs equal array expressions, equal rank and pairwise equal indices. Each index
            /// must itself satisfy AreSamePureValue, so two separate literal index operations fall
            /// to the final false of that method.
            /// </summary>
            private static bool SameArrayElement(IArrayElementReferenceOperation a, IArrayElementReferenceOperation b)
            {
                if (!AreSamePureValue(a.ArrayReference, b.ArrayReference))
                    return false;

                if (a.Indices.Length != b.Indices.Length)
                    return false;

                for (int i = 0; i < a.Indices.Length; i++)
                {
                    if (!AreSamePureValue(a.Indices[i], b.Indices[i]))
                        return false;
                }
                return true;
            }

            /// <summary>
            /// Strips any number of nested conversions, e.g. (long)(int)x yields x. A flow capture
            /// is returned unresolved, so captures match only when they are the same object.
            /// </summary>
            private static IOperation? Unwrap(IOperation? op)
            {
                while (op is not null)
                {
                    switch (op)
                    {
                        case IConversionOperation conversionOperation:
                            op = conversionOperation.Operand;
                            continue;

                        case IFlowCaptureReferenceOperation flowCaptureReferenceOperation:
                            return flowCaptureReferenceOperation;

                        default:
                            return op;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Decides whether a member access or call may dispatch to an override at runtime.
        /// </summary>
        internal static class Override
        {
            /// <summary>
            /// Only invocations, object creations and property references are classified;
            /// everything else gives false.
            /// </summary>
            public static bool IsOverridable(IOperation operation)
            {
                switch (operation)
                {
                    case IInvocationOperation invocationOperation:
                        return IsOverridableMethod(invocationOperation);

                    case IObjectCreationOperation objectCreationOperation:
                        return IsOverridableConstructor(objectCreationOperation);

                    case IPropertyReferenceOperation propertyReferenceOperation:
                        return IsOverridableProperty(propertyReferenceOperation);
                }
                return false;
            }

            /// <summary>
            /// Checks run in order, so partial methods, delegate invocations and static methods,
            /// static interface members included, are rejected before the interface rule applies.
            /// Interface members, explicit implementations and virtual, abstract or override
            /// methods count.
            /// </summary>
            private static bool IsOverridableMethod(IInvocationOperation invocationOperation)
            {
                var targetMethod = invocationOperation.TargetMethod;

                // Exclude partial methods
                if (TypeUtil.Routine.IsPartialMethod(targetMethod))
                    return false;

                // Exclude delegate invocations
                if (targetMethod.ContainingType?.TypeKind == TypeKind.Delegate)
                    return false;

                // Exclude static methods
                if (targetMethod.IsStatic)
                    return false;

                // Interface method
                if (targetMethod.ContainingType?.TypeKind == TypeKind.Interface)
                    return true;
                // Explicit interface implementation
                if (targetMethod.ExplicitInterfaceImplementations.Length > 0)
                    return true;

                // Virtual, abstract, or override
                return targetMethod.IsVirtual || targetMethod.IsAbstract || targetMethod.IsOverride;
            }

            /// <summary>
            /// Constructor calls are never reported as overridable.
            /// </summary>
            private static bool IsOverridableConstructor(IObjectCreationOperation objectCreationOperation)
            {
                return false;
            }

            /// <summary>
            /// A null property gives false. Interface properties count, as do properties with
            /// either accessor virtual, abstract or override.
            /// </summary>
            private static bool IsOverridableProperty(IPropertyReferenceOperation propertyReferenceOperation)
            {
                var prop = propertyReferenceOperation.Property;
                if (prop == null) return false;

                // Interface property is always overridable
                if (prop.ContainingType?.TypeKind == TypeKind.Interface)
                    return true;

                // Check if getter or setter is virtual/abstract/override
                var getter = prop.GetMethod;
                var setter = prop.SetMethod;

                return (getter != null && (getter.IsVirtual || getter.IsAbstract || getter.IsOverride)) ||
                       (setter != null && (setter.IsVirtual || setter.IsAbstract || setter.IsOverride));
            }

            /// <summary>
            /// True for a method whose containing type is System.Object itself.
            /// </summary>
            private static bool IsInheritedObjectMethod(ISymbol member)
            {
                return member is IMethodSymbol method &&
                       method.ContainingType.SpecialType == SpecialType.System_Object;
            }

            /// <summary>
            /// A non-sealed type counts when it or a base declares a virtual or abstract method.
            /// Override methods alone do not count, since only IsVirtual and IsAbstract are read.
            /// GetMembers lists only declared members, so the object-method skip matters only when
            /// the walk reaches System.Object.
            /// </summary>
            private static bool IsTypeOverridable(INamedTypeSymbol typeSymbol)
            {
                // Sealed types are not overridable
                if (typeSymbol.IsSealed)
                    return false;

                // Search for members
                foreach (var member in typeSymbol.GetMembers())
                {
                    // Skip methods inherited from object
                    if (IsInheritedObjectMethod(member))
                        continue;

                    if (member is IMethodSymbol method && (method.IsVirtual || method.IsAbstract))
                    {
                        return true;
                    }
                }

                // Check inheritance chain
                return typeSymbol.BaseType != null && IsTypeOverridable(typeSymbol.BaseType);
            }
        }

        /// <summary>
        /// Detection of user-defined operators and naming of the variables holding their results.
        /// </summary>
        internal static class Overload
        {
            /// <summary>
            /// Appends the operand name(s) directly to the operator method's name with no
            /// separator, e.g. "op_Addition" with operands "a" and "b" gives "op_Additiona_b"; the
            /// instance argument is always empty.
            /// </summary>
            internal static string CreateOverloadedMethodInvocationReturnedVariableName(IMethodSymbol method, IOperation? left, string returnDefault)
            {
                return method.Name + CreateVariableName(left, returnDefault, string.Empty);
            }

            internal static string CreateOverloadedMethodInvocationReturnedVariableName(IMethodSymbol method, IOperation? left, IOperation? right, string returnDefault)
            {
                return method.Name + CreateVariableName(left, right, returnDefault, string.Empty);
            }

            /// <summary>
            /// Returns the user-defined operator method of a binary, unary or increment/decrement
            /// operation; built-in operators have none and give null, as do other kinds.
            /// </summary>
            internal static IMethodSymbol? getOverloadedMethodSymbol(IOperation operation)
            {
                switch (operation)
                {
                    case IBinaryOperation binaryOperation:
                        return binaryOperation.OperatorMethod;

                    case (IUnaryOperation unaryOperation):
                        return unaryOperation.OperatorMethod;

                    case (IIncrementOrDecrementOperation incrementOrDecrementOperation):
                        return incrementOrDecrementOperation.OperatorMethod;
                }
                return null;
            }

            /// <summary>
            /// Same test as a null check on getOverloadedMethodSymbol's result.
            /// </summary>
            internal static bool isOverloadedOperator(IOperation operation)
            {
                switch (operation)
                {
                    case IBinaryOperation binaryOperation:
                        return binaryOperation.OperatorMethod != null;

                    case (IUnaryOperation unaryOperation):
                        return unaryOperation.OperatorMethod != null;

                    case (IIncrementOrDecrementOperation incrementOrDecrementOperation):
                        return incrementOrDecrementOperation.OperatorMethod != null;
                }
                return false;
            }
        }

        internal static class TypeExtraction
        {
            /// <summary>
            /// True only for get or set accessors whose associated property is an indexer, such as
            /// the getter behind list[i].
            /// </summary>
            public static bool IsIndexerAccessor(IMethodSymbol methodSymbol)
            {
                if (methodSymbol.MethodKind is MethodKind.PropertyGet or MethodKind.PropertySet)
                {
                    return methodSymbol.AssociatedSymbol is IPropertySymbol prop && prop.IsIndexer;
                }
                return false;
            }

            /// <summary>
            /// Picks the setter when the property reference is the target of a simple assignment
            /// (p.X = v) and the getter otherwise, compound assignments such as p.X += v included.
            /// Non-property operations give null, and so does a property lacking the chosen
            /// accessor.
            /// </summary>
            public static IMethodSymbol? ExtractMethodSymbolFromPropertyRefence(IOperation operation)
            {
                if (operation is IPropertyReferenceOperation propRef && propRef.Property is IPropertySymbol propertySymbol)
                {
                    IMethodSymbol? result = null;

                    if (propRef.Parent is ISimpleAssignmentOperation assignmentOp && assignmentOp.Target == propRef)
                    {
                        result = propertySymbol.SetMethod;
                    }
                    else
                    {
                        result = propertySymbol.GetMethod;
                    }
                    return result;
                }
                return null;
            }

            /// <summary>
            /// Depth-first pre-order search: the operation itself is tested first, then each child
            /// in ChildOperations order, so the first match on the leftmost path wins; null when
            /// nothing matches.
            /// </summary>
            public static T? FindFirstChildOperation<T>(IOperation operation) where T : class, IOperation
            {
                return FindOperationRecursive<T>(operation);
            }

            private static T? FindOperationRecursive<T>(IOperation operation) where T : class, IOperation
            {
                if (operation is T match) return match;

                foreach (var child in operation.ChildOperations)
                {
                    if (FindOperationRecursive<T>(child) is T found)
                        return found;
                }

                return null;
            }
        }

        internal static class StringConcatenation
        {
            /// <summary>
            /// Mutable public prefix shared by both naming methods and IsInterpolatedAConcatCallOf;
            /// changing it changes every generated concatenation name.
            /// </summary>
            public static string CONCAT_Prefix = "Concat_";

            /// <summary>
            /// Operands named "s" and "t" give "Concat_s_t".
            /// </summary>
            public static string CreateSyntheticConcatMethodInvocationReturnedVariableName(IOperation? left, IOperation? right, string returnDefault)
            {
                return CONCAT_Prefix + CreateVariableName(left, right, returnDefault, string.Empty);
            }

            /// <summary>
            /// Matches only exactly System.String; an operation with no type gives false.
            /// </summary>
            public static bool isStringType(IOperation operation)
            {
                var type = operation.Type;
                if (type == null) return false;
                return type.SpecialType == SpecialType.System_String;
            }

            /// <summary>
            /// Is concat operator or call and returns a string
            /// </summary>
            /// <param name="operation"></param>
            /// <returns></returns>
            public static bool isStringConcatCall(IBinaryOperation operation)
            {
                // Needs a string-typed result and an Add or Concatenate operator, so "a" + 1
                // counts while a string equality test, whose result is bool, does not.
                var isAConcat = operation.Type != null && isStringType(operation);
                if (isAConcat)
                    isAConcat = operation.OperatorKind == BinaryOperatorKind.Add || operation.OperatorKind == BinaryOperatorKind.Concatenate;

                return isAConcat;
            }

            /// <summary>
            /// Detects if this is the TOP concatenation in a sequence.
            /// Returns true only if this is concat and its parent is NOT concat.
            /// </summary>
            public static bool IsTopLevelConcat(IBinaryOperation operation)
            {
                // a + b + c parses as (a + b) + c: the outer node is top-level and a + b is not,
                // because its parent is a concat. A concat whose parent is not binary, such as a
                // call argument, is also top-level.
                if (isStringConcatCall(operation))
                {
                    // Check if parent is also a concat
                    var parent = operation.Parent as IBinaryOperation;
                    return parent == null || !isStringConcatCall(parent); // Must be a concat operation

                }
                return false;
            }

            /// <summary>
            /// Looks up System.String.Concat(string, string) for the current language; null when
            /// CaldetecBuilder has no such method.
            /// </summary>
            public static IMethodSymbol? getSyntheticStringConcatMethodSymbol()
            {
                var parameters = new List<string>() { "System.String", "System.String" };

                return CaldetecBuilder.GetNamedMethod("System.String", "Concat", parameters, CaldetecBuilder.CurrentLanguageType);
            }

            /// <summary>
            /// Combines the prefix, the interpolated string's source text and its span, e.g. a span
            /// from 10 to 18 appends "(10-18)", so identical text at different positions gets
            /// distinct names.
            /// </summary>
            internal static string CreateSyntheticInterpolatedConcatMethodInvocationReturnedVariableName(IInterpolatedStringOperation operation)
            {
                var span = operation.Syntax.Span;
                return CONCAT_Prefix + operation.Syntax.ToString() + $"({span.Start}-{span.End})";
            }

            /// <summary>
            /// Matches only a name built for this operation's own text and span.
            /// </summary>
            internal static bool IsInterpolatedAConcatCallOf(IInterpolatedStringOperation operation, string str)
            {
                return str == CreateSyntheticInterpolatedConcatMethodInvocationReturnedVariableName(operation);
            }
        }
    }
}
