using PeltaRo.Ssa.Assignements;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.FlowAnalysis;
using Microsoft.CodeAnalysis.Operations;

namespace PeltaRo.Tie.Lambdas;

/// <summary>
/// Enhanced version of LambdasHelper that can detect lambdas assigned to local variables, properties, and fields.
/// </summary>
internal sealed partial class LambdasHelperEnhanced
{
    private readonly IFlowReferenceSolver _solver;
    /// <summary>
    /// Every lambda ever added or unioned for a symbol, across all points. Assignments never remove
    /// entries; only Clean does.
    /// </summary>
    private readonly Dictionary<ISymbol, HashSet<IMethodSymbol>> _allLambdasForVariable = new(SymbolEqualityComparer.Default);
    /// <summary>
    /// One deep-copied state per operation, written by StoreLambdaSnapshot and read through
    /// GetPossibleLambdasAtOperation.
    /// </summary>
    private readonly Dictionary<IOperation, Dictionary<ISymbol, HashSet<IMethodSymbol>>> _lambdasAtOperation = new();
    /// <summary>
    /// Only fields and properties that received a lambda through AddLambdaToTracking. Unions do not
    /// write here.
    /// </summary>
    private readonly Dictionary<ISymbol, HashSet<IMethodSymbol>> _fieldAndPropertyLambdas = new(SymbolEqualityComparer.Default);
    
    public LambdasHelperEnhanced(IFlowReferenceSolver solver)
    {
        _solver = solver;
    }
    
    /// <summary>
    /// This is the live dictionary, not a copy, so readers see later snapshots and lose everything
    /// when Clean runs.
    /// </summary>
    public Dictionary<IOperation, Dictionary<ISymbol, HashSet<IMethodSymbol>>> LambdasAtOperation => _lambdasAtOperation;
    
    /// <summary>
    /// Tracks lambda assignments to local variables, properties, and fields during SSA construction.
    /// </summary>
    public void TrackLambdaAssignments(
        IOperation operation,
        Dictionary<ISymbol, HashSet<IMethodSymbol>> currentLambdas,
        Dictionary<ISymbol, HashSet<ITypeSymbol>> currentTypes)
    {
        // Only the default branch and invocations descend into child operations; an operation
        // matched by any other case is not scanned further, so an assignment nested inside a
        // conditional is not reached through it.
        switch (operation)
        {
            case ISimpleAssignmentOperation simpleAssignment:
                HandleSimpleAssignment(simpleAssignment, currentLambdas, currentTypes);
                break;
                
            case ICompoundAssignmentOperation compoundAssignment:
                HandleCompoundAssignment(compoundAssignment, currentLambdas, currentTypes);
                break;
                
            case ICoalesceAssignmentOperation coalesceAssignment:
                HandleCoalesceAssignment(coalesceAssignment, currentLambdas, currentTypes);
                break;
                
            case IDeconstructionAssignmentOperation deconstructionAssignment:
                HandleDeconstructionAssignment(deconstructionAssignment, currentLambdas, currentTypes);
                break;
            
            case IInvocationOperation invocation:
                DiscoverLambdasInInvocation(invocation, currentLambdas, currentTypes);
                break;
            
            case IReturnOperation returnOp:
                DiscoverLambdasInReturn(returnOp, currentLambdas, currentTypes);
                break;
                
            case IConditionalOperation conditional:
                DiscoverLambdasInConditional(conditional, currentLambdas, currentTypes);
                break;
                
            case IArrayCreationOperation arrayCreation:
                DiscoverLambdasInArrayCreation(arrayCreation, currentLambdas, currentTypes);
                break;
                
            case IObjectCreationOperation objectCreation:
                DiscoverLambdasInObjectCreation(objectCreation, currentLambdas, currentTypes);
                break;

            case ICollectionExpressionOperation collectionExpression:
                DiscoverLambdasInCollectionExpression(collectionExpression, currentLambdas, currentTypes);
                break;
                
            default:
                DiscoverLambdasInChildOperations(operation, currentLambdas, currentTypes);
                break;
        }
    }
    
    /// <summary>
    /// Handles assignment operations: x = ... or p = ... or this.x = ...
    /// </summary>
    private void HandleSimpleAssignment(
        ISimpleAssignmentOperation assignment,
        Dictionary<ISymbol, HashSet<IMethodSymbol>> currentLambdas,
        Dictionary<ISymbol, HashSet<ITypeSymbol>> currentTypes)
    {
        // Targets outside the supported kinds leave the state untouched, and nothing is cleared.
        var targetSymbol = GetAssignmentTargetSymbol(assignment.Target);
        if (targetSymbol == null) return;
        
        // An array element write keeps the lambdas the other elements already hold
        var keepPrior = assignment.Target is IArrayElementReferenceOperation;
        
        // Clear previous lambdas assigned to this target symbol
        if (!keepPrior && currentLambdas.TryGetValue(targetSymbol, out var lambdas))
        {
            // The set is emptied in place rather than replaced. Snapshots must therefore hold
            // their own copies, or a later assignment would rewrite an earlier snapshot.
            lambdas.Clear();
        }
        
        // Case 1: Direct lambda assignment: x = () => { ... }
        if (assignment.Value is IAnonymousFunctionOperation directLambda)
        {
            // When the set was cleared above, the target now holds exactly this lambda.
            AddLambdaToTracking(targetSymbol, directLambda.Symbol, currentLambdas);
            return;
        }
        
        // Case 2: Conversion operation wrapping a lambda
        if (assignment.Value is IConversionOperation conversion)
        {
            // A false result means the operand was neither a lambda nor a local with an entry, so
            // the remaining cases still get a chance.
            if (ProcessConversionForLambda(conversion, targetSymbol, currentLambdas))
                return;
        }
        
        // Case 3: Assignment from local variable that contains lambdas
        if (ProcessIndirectLambdaReference(assignment.Value, targetSymbol, currentLambdas, currentTypes, keepPrior))
            return;
        
        // Case 4: Extract referenced variables and propagate lambda assignments
        ExtractAndPropagateReferencedLambdas(assignment.Value, targetSymbol, currentLambdas);
    }
    
    /// <summary>
    /// Handles compound assignment operations: x += ...
    /// </summary>
    private void HandleCompoundAssignment(
        ICompoundAssignmentOperation assignment,
        Dictionary<ISymbol, HashSet<IMethodSymbol>> currentLambdas,
        Dictionary<ISymbol, HashSet<ITypeSymbol>> currentTypes)
    {
        var targetSymbol = GetAssignmentTargetSymbol(assignment.Target);
        if (targetSymbol == null) return;
        
        // A direct lambda is added without clearing, for the same reason as the union below.
        if (assignment.Value is IAnonymousFunctionOperation lambda)
        {
            AddLambdaToTracking(targetSymbol, lambda.Symbol, currentLambdas);
            return;
        }
        
        // The union flag keeps what the target already held, since `x += f` combines delegates
        // rather than replacing them.
        ProcessIndirectLambdaReference(assignment.Value, targetSymbol, currentLambdas, currentTypes, true);
    }
    
    /// <summary>
    /// Handles coalesce assignment operations: ??=
    /// </summary>
    private void HandleCoalesceAssignment(
        ICoalesceAssignmentOperation assignment,
        Dictionary<ISymbol, HashSet<IMethodSymbol>> currentLambdas,
        Dictionary<ISymbol, HashSet<ITypeSymbol>> currentTypes)
    {
        var targetSymbol = GetAssignmentTargetSymbol(assignment.Target);
        if (targetSymbol == null) return;
        
        if (assignment.Value is IAnonymousFunctionOperation directLambda)
        {
            AddLambdaToTracking(targetSymbol, directLambda.Symbol, currentLambdas);
            return;
        }
        
        if (assignment.Value is IConversionOperation conversion)
        {
            if (ProcessConversionForLambda(conversion, targetSymbol, currentLambdas))
                return;
        }
        
        // `??=` may leave the old value in place, so existing entries are kept and the new ones
        // are added to them.
        ProcessIndirectLambdaReference(assignment.Value, targetSymbol, currentLambdas, currentTypes, true);
    }
    
    /// <summary>
    /// Handles deconstruction assignment operations: (x, y) = ...
    /// </summary>
    private void HandleDeconstructionAssignment(
        IDeconstructionAssignmentOperation assignment,
        Dictionary<ISymbol, HashSet<IMethodSymbol>> currentLambdas,
        Dictionary<ISymbol, HashSet<ITypeSymbol>> currentTypes)
    {
        var targetSymbols = ExtractTupleTargetSymbols(assignment.Target);
        // Only local elements count as targets, so a deconstruction into fields or discards
        // records nothing.
        if (targetSymbols.Count == 0) return;
        
        if (assignment.Value is IInvocationOperation)
        {
            ExtractAndPropagateReferencedLambdas(assignment.Value, null, currentLambdas);
            return;
        }
        
        if (assignment.Value is ITupleOperation tupleOperation)
        {
            // Check for lambdas in tuple elements
            for (int i = 0; i < tupleOperation.Elements.Length && i < targetSymbols.Count; i++)
            {
                if (tupleOperation.Elements[i] is IAnonymousFunctionOperation lambda)
                {
                    AddLambdaToTracking(targetSymbols[i], lambda.Symbol, currentLambdas);
                }
            }
        }
    }
    
    /// <summary>
    /// Discovers lambdas passed as arguments in invocations.
    /// For lambda arguments, directly tracks. For variable arguments that may hold lambdas,
    /// makes a copy to be future-proof if we need to track ref/inout parameters.
    /// </summary>
    private void DiscoverLambdasInInvocation(
        IInvocationOperation invocation,
        Dictionary<ISymbol, HashSet<IMethodSymbol>> currentLambdas,
        Dictionary<ISymbol, HashSet<ITypeSymbol>> currentTypes)
    {
        // Lambdas are recorded against the callee's parameter symbol. Every call site passing
        // something to that parameter adds to the same entry.
        foreach (var arg in invocation.Arguments)
        {
            if (arg.Value is IAnonymousFunctionOperation lambda)
            {
                // Direct lambda argument - track it
                if (arg.Parameter != null)
                {
                    AddLambdaToTracking(arg.Parameter, lambda.Symbol, currentLambdas);
                }
            }
            else if (arg.Value is ILocalReferenceOperation localRef)
            {
                // Variable argument - union copy of lambdas from the source variable
                // This ensures we don't share references if we need to track mutations (ref/inout)
                if (currentLambdas.TryGetValue(localRef.Local, out var lambdasFromArg))
                {
                    // An argument without a bound parameter is skipped.
                    if (arg.Parameter != null)
                    {
                        // The contents are copied into the parameter's own set. Later clears of
                        // the local do not empty the parameter entry.
                        UnionLambdasToTracking(arg.Parameter, lambdasFromArg, currentLambdas);
                    }
                }
            }
        }
        // Assignments and calls nested in the receiver or the arguments are tracked too
        DiscoverLambdasInChildOperations(invocation, currentLambdas, currentTypes);
    }
    
    /// <summary>
    /// Inspects the value of return operations.
    /// </summary>
    private void DiscoverLambdasInReturn(
        IReturnOperation returnOp,
        Dictionary<ISymbol, HashSet<IMethodSymbol>> currentLambdas,
        Dictionary<ISymbol, HashSet<ITypeSymbol>> currentTypes)
    {
        if (returnOp.ReturnedValue == null) return;
        
        if (returnOp.ReturnedValue is IAnonymousFunctionOperation lambda)
        {
        }
        else if (returnOp.ReturnedValue is ILocalReferenceOperation localRef)
        {
            if (currentLambdas.TryGetValue(localRef.Local, out var lambdasFromLocal))
            {
            }
        }
    }
    
    /// <summary>
    /// Discovers lambdas in conditional operations (ternary operator).
    /// </summary>
    private void DiscoverLambdasInConditional(
        IConditionalOperation conditional,
        Dictionary<ISymbol, HashSet<IMethodSymbol>> currentLambdas,
        Dictionary<ISymbol, HashSet<ITypeSymbol>> currentTypes)
    {
        var lambdasFromBoth = new HashSet<IMethodSymbol>(SymbolEqualityComparer.Default);
        
        // Check WhenTrue
        if (conditional.WhenTrue is IAnonymousFunctionOperation lambdaTrue)
        {
            lambdasFromBoth.Add(lambdaTrue.Symbol);
        }
        else if (conditional.WhenTrue is ILocalReferenceOperation refTrue)
        {
            if (currentLambdas.TryGetValue(refTrue.Local, out var lambdas))
                lambdasFromBoth.UnionWith(lambdas);
        }
        
        // Check WhenFalse
        if (conditional.WhenFalse is IAnonymousFunctionOperation lambdaFalse)
        {
            lambdasFromBoth.Add(lambdaFalse.Symbol);
        }
        else if (conditional.WhenFalse is ILocalReferenceOperation refFalse)
        {
            if (currentLambdas.TryGetValue(refFalse.Local, out var lambdas))
                lambdasFromBoth.UnionWith(lambdas);
        }
    }
    
    /// <summary>
    /// Inspects array initializers: Action[] arr = { () => {}, Log }
    /// </summary>
    private void DiscoverLambdasInArrayCreation(
        IArrayCreationOperation arrayCreation,
        Dictionary<ISymbol, HashSet<IMethodSymbol>> currentLambdas,
        Dictionary<ISymbol, HashSet<ITypeSymbol>> currentTypes)
    {
        if (arrayCreation.Initializer == null) return;
        
        foreach (var element in arrayCreation.Initializer.ElementValues)
        {
            if (element is not IAnonymousFunctionOperation)
            {
                if (element is ILocalReferenceOperation localRef)
                {
                    if (currentLambdas.TryGetValue(localRef.Local, out var lambdasFromElement))
                    {
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Inspects object initializers: new { OnComplete = () => {} }
    /// </summary>
    private void DiscoverLambdasInObjectCreation(
        IObjectCreationOperation objectCreation,
        Dictionary<ISymbol, HashSet<IMethodSymbol>> currentLambdas,
        Dictionary<ISymbol, HashSet<ITypeSymbol>> currentTypes)
    {
        if (objectCreation.Initializer == null) return;
        
        foreach (var initializerOp in objectCreation.Initializer.Initializers)
        {
            if (initializerOp is ISimpleAssignmentOperation propAssignment)
            {
                if (propAssignment.Value is IAnonymousFunctionOperation)
                {
                }
            }
        }
    }
    
    /// <summary>
    /// Recursively scans child operations for lambda-related assignments.
    /// </summary>
    private void DiscoverLambdasInChildOperations(
        IOperation operation,
        Dictionary<ISymbol, HashSet<IMethodSymbol>> currentLambdas,
        Dictionary<ISymbol, HashSet<ITypeSymbol>> currentTypes)
    {
        // Each child is dispatched again from the top, so nested assignments inside unmatched
        // operations are still handled.
        foreach (var child in operation.ChildOperations)
        {
            TrackLambdaAssignments(child, currentLambdas, currentTypes);
        }
    }
    
    /// <summary>
    /// Extracts the symbol from an assignment target (local, field, property, parameter, or array element).
    /// </summary>
    private ISymbol? GetAssignmentTargetSymbol(IOperation target) => target switch
    {
        ILocalReferenceOperation localRef => localRef.Local,
        IFieldReferenceOperation fieldRef => fieldRef.Field,
        IPropertyReferenceOperation propRef => propRef.Property,
        IParameterReferenceOperation paramRef => paramRef.Parameter,
        IArrayElementReferenceOperation arrayElemRef => GetArrayElementTargetSymbol(arrayElemRef),
        _ => null
    };
    
    /// <summary>
    /// Gets the target symbol for array element assignments (simplified).
    /// </summary>
    private ISymbol? GetArrayElementTargetSymbol(IArrayElementReferenceOperation arrayElemRef)
    {
        // For patterns like arr[0] = ..., track the array container
        if (arrayElemRef.ArrayReference is ILocalReferenceOperation localRef)
        {
            return localRef.Local;
        }
        return null;
    }
    
    /// <summary>
    /// Extracts all symbols from a tuple assignment (x, y) = ...
    /// </summary>
    private List<ISymbol> ExtractTupleTargetSymbols(IOperation target)
    {
        var symbols = new List<ISymbol>();
        if (target is ITupleOperation tupleOp)
        {
            foreach (var elem in tupleOp.Elements)
            {
                // Elements that are not locals are dropped, and the positions of the remaining
                // ones shift.
                if (elem is ILocalReferenceOperation localRef)
                {
                    symbols.Add(localRef.Local);
                }
            }
        }
        return symbols;
    }
    
    /// <summary>
    /// Processes a conversion operation for lambda assignment.
    /// Handles cases where a lambda is implicitly converted to a delegate type.
    /// </summary>
    private bool ProcessConversionForLambda(
        IConversionOperation conversion,
        ISymbol targetSymbol,
        Dictionary<ISymbol, HashSet<IMethodSymbol>> currentLambdas)
    {
        if (conversion.Operand is IAnonymousFunctionOperation operandLambda)
        {
            AddLambdaToTracking(targetSymbol, operandLambda.Symbol, currentLambdas);
            return true;
        }
        
        if (conversion.Operand is ILocalReferenceOperation operandLocal)
        {
            // A local without an entry falls through to false and is not treated as holding
            // nothing.
            if (currentLambdas.TryGetValue(operandLocal.Local, out var lambdasFromLocal))
            {
                UnionLambdasToTracking(targetSymbol, lambdasFromLocal, currentLambdas);
                return true;
            }
        }
        
        return false;
    }
    
    /// <summary>
    /// Processes indirect lambda references: local variables, parameters, or flow capture references.
    /// Can either union with existing lambdas or replace them.
    /// </summary>
    private bool ProcessIndirectLambdaReference(
        IOperation operation,
        ISymbol targetSymbol,
        Dictionary<ISymbol, HashSet<IMethodSymbol>> currentLambdas,
        Dictionary<ISymbol, HashSet<ITypeSymbol>> currentTypes,
        bool union = false)
    {
        // Local variable reference
        if (operation is ILocalReferenceOperation localRef && 
            currentLambdas.TryGetValue(localRef.Local, out var lambdasFromSource))
        {
            // Without the union flag the target is replaced: it is cleared first and then receives
            // a copy of the source set.
            if (!union && currentLambdas.TryGetValue(targetSymbol, out var existingLambdas))
            {
                existingLambdas.Clear();
            }
            
            UnionLambdasToTracking(targetSymbol, lambdasFromSource, currentLambdas);
            return true;
        }
        
        // Parameter reference
        if (operation is IParameterReferenceOperation paramRef && 
            currentLambdas.TryGetValue(paramRef.Parameter, out var lambdasFromParam))
        {
            if (!union && currentLambdas.TryGetValue(targetSymbol, out var existingLambdas))
            {
                existingLambdas.Clear();
            }
            
            UnionLambdasToTracking(targetSymbol, lambdasFromParam, currentLambdas);
            return true;
        }
        
        // Flow capture reference via solver
        if (operation is IFlowCaptureReferenceOperation flowCaptureRef)
        {
            // Only a non-null result from the solver is followed. Otherwise false is returned and
            // the caller tries the next case.
            var resolvedOperation = _solver.GetOneToOneOrNull(flowCaptureRef);
            if (resolvedOperation != null)
            {
                // The target is cleared before the resolved operation is inspected. If that
                // operation yields no lambdas, the target ends up empty and true is still
                // returned.
                if (!union && currentLambdas.TryGetValue(targetSymbol, out var existingLambdas))
                {
                    existingLambdas.Clear();
                }
                
                ProcessResolvedOperation(targetSymbol, resolvedOperation, currentLambdas);
                return true;
            }
        }
        
        return false;
    }
    
    /// <summary>
    /// Processes resolved operations from flow capture references.
    /// </summary>
    private void ProcessResolvedOperation(
        ISymbol targetSymbol,
        IOperation resolvedOperation,
        Dictionary<ISymbol, HashSet<IMethodSymbol>> currentLambdas)
    {
        if (resolvedOperation is IAnonymousFunctionOperation lambda)
        {
            AddLambdaToTracking(targetSymbol, lambda.Symbol, currentLambdas);
        }
        else if (resolvedOperation is ILocalReferenceOperation localRef && 
                 currentLambdas.TryGetValue(localRef.Local, out var lambdas))
        {
            UnionLambdasToTracking(targetSymbol, lambdas, currentLambdas);
        }
        else
        {
            // In the fallback, every symbol referenced anywhere in the resolved tree contributes.
            // For example, resolving `c ? a : b`, with a holding {L1} and b holding {L2}, gives
            // the target {L1, L2}.
            var referencedVariables = ExtractReferencedVariables(resolvedOperation);
            foreach (var variable in referencedVariables)
            {
                if (currentLambdas.TryGetValue(variable, out var variableLambdas) && variableLambdas.Count > 0)
                {
                    UnionLambdasToTracking(targetSymbol, variableLambdas, currentLambdas);
                }
            }
        }
    }
    
    /// <summary>
    /// Extracts referenced variables from an operation and propagates their lambda assignments.
    /// </summary>
    private void ExtractAndPropagateReferencedLambdas(
        IOperation operation,
        ISymbol? targetSymbol,
        Dictionary<ISymbol, HashSet<IMethodSymbol>> currentLambdas)
    {
        // This is an over-approximation: for `Wrap(h)`, the lambdas of h flow to the target even
        // if Wrap returns something else.
        var referencedVariables = ExtractReferencedVariables(operation);
        foreach (var variable in referencedVariables)
        {
            if (currentLambdas.TryGetValue(variable, out var variableLambdas) && variableLambdas.Count > 0)
            {
                if (targetSymbol != null)
                {
                    UnionLambdasToTracking(targetSymbol, variableLambdas, currentLambdas);
                }
            }
        }
    }
    
    /// <summary>
    /// Stores a snapshot of lambda assignments for a specific operation (e.g., invocation).
    /// Should be called during SSA construction when the operation's variables are in scope.
    /// </summary>
    public void StoreLambdaSnapshot(
        IOperation operation,
        Dictionary<ISymbol, HashSet<IMethodSymbol>> currentLambdas)
    {
        // An empty state stores no snapshot, so a lookup at this operation climbs to an ancestor's
        // snapshot instead.
        if (currentLambdas == null || currentLambdas.Count == 0)
            return;
        
        var snapshot = new Dictionary<ISymbol, HashSet<IMethodSymbol>>(SymbolEqualityComparer.Default);
        
        // Create a deep copy of currentLambdas
        foreach (var kvp in currentLambdas)
        {
            // Each set is copied because the assignment handlers clear sets in place; sharing them
            // would let later steps alter this snapshot.
            snapshot[kvp.Key] = new HashSet<IMethodSymbol>(kvp.Value, SymbolEqualityComparer.Default);
        }
        
        // A second call for the same operation overwrites the first snapshot.
        _lambdasAtOperation[operation] = snapshot;
    }
    
    /// <summary>
    /// Retrieves lambda assignments for a target variable at a specific operation.
    /// Used during invocation processing to find lambdas for local variables, fields, and properties.
    /// </summary>
    public static HashSet<IMethodSymbol>? GetPossibleLambdasAtOperation(
        IOperation operation,
        ISymbol variable,
        Dictionary<IOperation, Dictionary<ISymbol, HashSet<IMethodSymbol>>> lambdasAtOperation)
    {
        // Traverse up the operation tree to find stored snapshots
        var current = operation;
        // The nearest ancestor whose snapshot contains the variable wins. A snapshot without the
        // variable does not stop the climb.
        while (current != null)
        {
            if (lambdasAtOperation.TryGetValue(current, out var snapshot))
            {
                if (snapshot.TryGetValue(variable, out var lambdas))
                {
                    // This returns the stored set itself, so a caller that mutates it changes the
                    // snapshot.
                    return lambdas;
                }
            }
            
            current = current.Parent;
        }
        
        // The result is never null. When no snapshot up the parent chain knows the variable, an
        // empty set is returned.
        return new HashSet<IMethodSymbol>(SymbolEqualityComparer.Default);
    }
    
    /// <summary>
    /// Only the three internal maps are reset. Dictionaries held by callers are not touched.
    /// </summary>
    public void Clean() 
    {
        _allLambdasForVariable.Clear();
        _lambdasAtOperation.Clear();
        _fieldAndPropertyLambdas.Clear();
    }
    
    /// <summary>
    /// Adds a single lambda to tracking for a target symbol.
    /// </summary>
    private void AddLambdaToTracking(
        ISymbol targetSymbol,
        IMethodSymbol lambdaMethod,
        Dictionary<ISymbol, HashSet<IMethodSymbol>> currentLambdas)
    {
        if (lambdaMethod == null || targetSymbol == null) return;
        
        // Track in currentLambdas (for SSA branching)
        if (!currentLambdas.TryGetValue(targetSymbol, out var lambdas))
        {
            // Sets use SymbolEqualityComparer.Default, so adding the same lambda symbol twice
            // keeps one entry.
            currentLambdas[targetSymbol] = lambdas = new HashSet<IMethodSymbol>(SymbolEqualityComparer.Default);
        }
        lambdas.Add(lambdaMethod);
        
        // Also track globally for lookup (for later invocation analysis)
        if (!_allLambdasForVariable.TryGetValue(targetSymbol, out var allLambdas))
        {
            _allLambdasForVariable[targetSymbol] = allLambdas = new HashSet<IMethodSymbol>(SymbolEqualityComparer.Default);
        }
        allLambdas.Add(lambdaMethod);
        
        // Track fields and properties separately
        if (targetSymbol is IFieldSymbol or IPropertySymbol)
        {
            if (!_fieldAndPropertyLambdas.TryGetValue(targetSymbol, out var fieldAndPropertyLambdas))
            {
                _fieldAndPropertyLambdas[targetSymbol] = fieldAndPropertyLambdas = new HashSet<IMethodSymbol>(SymbolEqualityComparer.Default);
            }
            fieldAndPropertyLambdas.Add(lambdaMethod);
        }
    }
    
    /// <summary>
    /// Unions a set of lambdas with existing lambdas for a target symbol.
    /// </summary>
    private void UnionLambdasToTracking(
        ISymbol targetSymbol,
        HashSet<IMethodSymbol>? sourceLambdas,
        Dictionary<ISymbol, HashSet<IMethodSymbol>> currentLambdas)
    {
        // An empty source creates no entry for the target, so "no entry" and "empty set" can both
        // mean nothing is known.
        if (sourceLambdas == null || sourceLambdas.Count == 0 || targetSymbol == null)
            return;
        
        // Track in currentLambdas (for SSA branching)
        if (!currentLambdas.TryGetValue(targetSymbol, out var lambdas))
        {
            currentLambdas[targetSymbol] = lambdas = new HashSet<IMethodSymbol>(SymbolEqualityComparer.Default);
        }
        lambdas.UnionWith(sourceLambdas);
        
        // Also update global tracking
        if (!_allLambdasForVariable.TryGetValue(targetSymbol, out var allLambdas))
        {
            _allLambdasForVariable[targetSymbol] = allLambdas = new HashSet<IMethodSymbol>(SymbolEqualityComparer.Default);
        }
        allLambdas.UnionWith(sourceLambdas);
    }
    
    /// <summary>
    /// Recursively extracts all symbol references from an operation tree.
    /// Useful for tracking lambda assignments in complex expressions.
    /// </summary>
    private static HashSet<ISymbol> ExtractReferencedVariables(IOperation operation)
    {
        // The comparer makes a symbol referenced several times appear once.
        var variables = new HashSet<ISymbol>(SymbolEqualityComparer.Default);
        ExtractReferencedVariablesRecursive(operation, variables);
        return variables;
    }
    
    private static void ExtractReferencedVariablesRecursive(IOperation? op, HashSet<ISymbol> variables)
    {
        if (op == null) return;
        
        // The checks are not chained with else, but an operation matches at most one of them, and
        // every node's children are still visited.
        if (op is ILocalReferenceOperation localRef)
        {
            variables.Add(localRef.Local);
        }
        if (op is IParameterReferenceOperation paramRef)
        {
            variables.Add(paramRef.Parameter);
        }
        // For `obj.Handler` both obj and Handler are collected, because the receiver is a child of
        // the member reference.
        if (op is IFieldReferenceOperation fieldRef)
        {
            variables.Add(fieldRef.Field);
        }
        if (op is IPropertyReferenceOperation propRef)
        {
            variables.Add(propRef.Property);
        }
        
        foreach (var child in op.ChildOperations)
        {
            ExtractReferencedVariablesRecursive(child, variables);
        }
    }
}
