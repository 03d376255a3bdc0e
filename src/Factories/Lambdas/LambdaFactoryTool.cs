using PeltaRo.Converters;
using PeltaRo.Factories.Symbols;
using PeltaRo.Logging;
using PeltaRo.Model;
using PeltaRo.Tie.Types;
using PeltaRo.Visitors.Inners;
using PeltaRo.Visitors.Registries;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.FlowAnalysis;
using Microsoft.CodeAnalysis.Operations;

namespace PeltaRo.Factories.Lambdas;

/// <summary>
/// Provides helper methods for handling lambda expressions within the routines.
/// </summary>
internal class LambdaFactoryTool
{
    /// <summary>
    /// Resolves the virtual reference to the lambda given the parent call operation.
    /// </summary>
    /// <param name="callOperationData">The parent expression call operation item.</param>
    /// <param name="effectiveRoutine">The effective effectiveRoutine.</param>
    /// <param name="lambdaInvocation">The lambda invocation to analyze.</param>
    public static int ResolveLambdasForDelegate_Or_MethodGroup_Invocation(
        CallOperationData callOperationData,
        Routine effectiveRoutine,
        IInvocationOperation lambdaInvocation)
    {
        // The counter is overwritten rather than added to when the inline strategy finds nothing,
        // so only one strategy's count is ever returned.
        var referencesCreated = 0;

        // Strategy 1: Handle delegate creation as instance (e.g., new Action(() => ...))
        if (lambdaInvocation.Instance is IDelegateCreationOperation delegateCreation)
        {
            referencesCreated += ResolveLambdasFromInlineDelegateCreation(callOperationData, effectiveRoutine, delegateCreation);

            // If we found lambdas from inline creation, return early
            if (referencesCreated > 0)
            {
                return referencesCreated;
            }
        }

        // Strategy 2: Handle variable-based delegate (e.g., Action action = () => ...; action())
        referencesCreated = ResolveLambdasFromVariableAssignment(callOperationData, effectiveRoutine, lambdaInvocation);

        return referencesCreated;
    }

    /// <summary>
    /// Resolves lambdas from a variable-based delegate invocation using TieRegistry.
    /// </summary>
    private static int ResolveLambdasFromVariableAssignment(
        CallOperationData callOperationData,
        Routine effectiveRoutine,
        IInvocationOperation lambdaInvocation)
    {
        // No symbol means the invocation target is not a tracked variable, field or similar, and
        // nothing can be resolved.
        var instanceSymbol = TieTypeAnalyzer.GetReferencedSymbol(lambdaInvocation.Instance, CaldetecBuilder.GetSemanticModel());
        if (instanceSymbol == null)
        {
            return 0;
        }

        // Get possible lambdas captured at this specific operation's Syntax.Span and DeclaringSyntaxReferences
        var possibleLambdas = TieRegistry.Instance.GetPossibleLambdasAtPreviouslyCapturedOperation(
            lambdaInvocation, instanceSymbol);

        if (possibleLambdas.Count == 0)
        {
            return 0;
        }

        var referencesCreated = 0;

        // Create or resolve virtual reference for each possible lambda
        foreach (var lambda in possibleLambdas)
        {
            // Each candidate lambda that reached the variable along some path adds a reference, so
            // one call site may link to several routines.
            if (TryResolveLambdaToRoutine(lambda, effectiveRoutine, callOperationData, instanceSymbol.Name))
            {
                referencesCreated++;
            }
        }

        return referencesCreated;
    }

    /// <summary>
    /// Resolves lambdas from inline delegate creation (e.g., new Action(() => ...)).
    /// </summary>
    private static int ResolveLambdasFromInlineDelegateCreation(
        CallOperationData callOperationData,
        Routine effectiveRoutine,
        IDelegateCreationOperation delegateCreation)
    {
        var lambda = ExtractLambdaSymbolFromDelegateCreation(delegateCreation);
        if (lambda == null)
        {
            return 0;
        }

        // The lambda must already be registered and defined; this path never creates a routine.
        var signature = TieRegistry.Instance.GetSignatureByMethod(lambda);
        if (signature == null)
        {
            return 0;
        }

        var lambdaRoutine = CaldetecBuilder.GetDefinedRoutine(signature);
        if (lambdaRoutine == null)
        {
            return 0;
        }

        // Create virtual reference
        AddLambdaVirtualReference(callOperationData, lambdaRoutine);
        LogManager.Instance.Log(new Message(Severity.Debug, "Lambda_Reference_Resolved_From_Inline_Delegate",
            new[]
            {
                $"Signature={signature}",
                $"RoutineId={lambdaRoutine.Id}",
                $"LambdaMethod={lambda.Name}"
            }));

        return 1;
    }

    /// <summary>
    /// Extracts the lambda IFlowAnonymousFunctionOperation from a delegate creation operation.
    /// </summary>
    private static IMethodSymbol ExtractLambdaSymbolFromDelegateCreation(IDelegateCreationOperation delegateCreation)
    {
        // Only the first anonymous function child is used.
        return (from child in delegateCreation.ChildOperations
                where child is IFlowAnonymousFunctionOperation
                select (child as IFlowAnonymousFunctionOperation)!.Symbol).FirstOrDefault();
    }

    /// <summary>
    /// Attempts to resolve a lambda symbol to an existing or new routine and create a virtual reference.
    /// </summary>
    private static bool TryResolveLambdaToRoutine(IMethodSymbol lambda, Routine effectiveRoutine,
        CallOperationData callOperationData, string instanceSymbolName)
    {
        var signature = TieRegistry.Instance.GetSignatureByMethod(lambda);

        // If lambda not registered in TieRegistry, check if it's already defined in CaldetecBuilder
        if (signature == null)
        {
            // A method group bound to an ordinary method may not be registered yet, so its routine
            // is created on demand. Lambdas and other kinds that are not registered are rejected.
            if (lambda.MethodKind == MethodKind.Ordinary)
            {
                signature = VdbSignatureUtil.GetSignature(lambda);
                var existingRoutine = CaldetecBuilder.GetDefinedRoutine(signature);

                if (existingRoutine == null)
                {
                    // Create routine for the lambda and register it in CaldetecBuilder
                    var newRoutine = RoutineFactory.CreateRoutine(lambda);
                    CaldetecBuilder.AddRoutine(newRoutine);
                }
            }
            else
            {
                return false;
            }
        }

        // Looked up again so that a routine created just above is found as well.
        var lambdaRoutine = CaldetecBuilder.GetDefinedRoutine(signature);
        if (lambdaRoutine == null)
        {
            return false;
        }

        // Create virtual reference
        AddLambdaVirtualReference(callOperationData, lambdaRoutine);
        LogManager.Instance.Log(new Message(Severity.Debug, "Lambda_Reference_Resolved_From_DataFlow",
            new[]
            {
                $"Signature={signature}",
                $"RoutineId={lambdaRoutine.Id}",
                $"InstanceSymbol={instanceSymbolName}"
            }));
        return true;
    }

    /// <summary>
    /// Resolves the local symbol that a lambda will be assigned to.
    /// </summary>
    /// <param name="lambda">The lambda operation to analyze.</param>
    /// <param name="localSymbol">Output parameter that will contain the resolved local symbol.</param>
    /// <returns>True if a local symbol was successfully resolved, false otherwise.</returns>
    public static bool TryResolveLocalSymbolForLambda(IFlowAnonymousFunctionOperation lambda, out ILocalSymbol? localSymbol)
    {
        // Matches only the shape "local = new Delegate(lambda)"; fields, properties and other
        // targets return false.
        localSymbol = null;

        // Find the DelegateCreationOperation
        if (lambda?.Parent is not IDelegateCreationOperation delegateCreation)
        {
            return false;
        }

        // Find the AssignmentOperation
        if (delegateCreation.Parent is not IAssignmentOperation assignment)
        {
            return false;
        }

        // Get the local symbol
        if (assignment.Target is not ILocalReferenceOperation localRef)
        {
            return false;
        }

        localSymbol = localRef.Local;
        return localSymbol != null;
    }

    /// <summary>
    /// Creates and adds a virtual reference to a lambda routine in the invocation operation data.
    /// </summary>
    private static void AddLambdaVirtualReference(CallOperationData? callOperationData, Routine lambdaRoutine)
    {
        if (callOperationData is null)
        {
            return;
        }

        var referenceId = lambdaRoutine.Id.ToString();

        // Avoid duplicates
        if (callOperationData.VirtualRoutineReferences.Any(v => v.ReferenceId == referenceId))
        {
            return;
        }

        var virtualReference = new VirtualRoutineReference { ReferenceId = referenceId };
        callOperationData.VirtualRoutineReferences.Add(virtualReference);
    }
}
