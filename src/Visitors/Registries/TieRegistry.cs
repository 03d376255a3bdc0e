using Microsoft.CodeAnalysis;
using PeltaRo.Converters;
using PeltaRo.Factories.Symbols;
using PeltaRo.Logging;
using PeltaRo.Model;

namespace PeltaRo.Visitors.Registries;

/// <summary>
/// Holds what the type inference engine (TIE) found for the graph being visited, the method
/// symbol of each routine signature, the volatile instance of the latest virtual call, and the
/// call targets found by type analysis until every routine exists.
/// </summary>
internal class TieRegistry
{
    private static readonly TieRegistry _instance = new();

    private readonly Dictionary<IMethodSymbol, string> _signatureByMethod = new(SymbolEqualityComparer.Default);
    private readonly Dictionary<string, IMethodSymbol> _methodBySignature = new();

    private readonly Dictionary<IOperation, Dictionary<ISymbol, (HashSet<ITypeSymbol> OperationTypes, HashSet<ITypeSymbol> CurrentTypes)>> _typesAtOperations = new();
    private readonly Dictionary<IOperation, Dictionary<ISymbol, HashSet<IMethodSymbol>>> _lambdasAtOperations = new();
    /// <summary>
    /// The operations holding a lambda snapshot, by syntax, so an operation from another
    /// operation tree over the same syntax still finds them.
    /// </summary>
    private readonly Dictionary<SyntaxNode, List<IOperation>> _lambdaOperationsBySyntax = new();

    private readonly Dictionary<string, IOperation?> _volatileInstanceBySignature = new();

    private readonly List<(CallOperationData Call, IMethodSymbol Method)> _callOperationMethods = new();

    private TieRegistry() { }

    public static TieRegistry Instance => _instance;

    /// <summary>
    /// Binds the method and its signature both ways; the latest binding wins. A null method (a
    /// missing property accessor) is ignored.
    /// </summary>
    public void AddMethodSignature(IMethodSymbol? method, string signature)
    {
        if (method == null)
            return;

        _signatureByMethod[method] = signature;
        _methodBySignature[signature] = method;
    }

    public string? GetSignatureByMethod(IMethodSymbol method) =>
        _signatureByMethod.GetValueOrDefault(method);

    public IMethodSymbol? GetMethodBySignature(string signature) =>
        _methodBySignature.GetValueOrDefault(signature);

    /// <summary>
    /// Adds the types TIE found at each operation of one graph; kept until CleanCfgBasedInformation.
    /// </summary>
    public void RegisterTypesAtOperationsSymbols(Dictionary<IOperation, Dictionary<ISymbol, (HashSet<ITypeSymbol> OperationTypes, HashSet<ITypeSymbol> CurrentTypes)>> typesAtOperations)
    {
        foreach (var (operation, types) in typesAtOperations)
            _typesAtOperations[operation] = types;
    }

    /// <summary>
    /// Adds the lambdas TIE found each symbol may hold at each operation of one graph; kept until
    /// CleanCfgBasedInformation.
    /// </summary>
    public void RegisterLambdasAtOperationsSymbols(Dictionary<IOperation, Dictionary<ISymbol, HashSet<IMethodSymbol>>> lambdasAtOperations)
    {
        foreach (var (operation, lambdas) in lambdasAtOperations)
        {
            _lambdasAtOperations[operation] = lambdas;
            if (!_lambdaOperationsBySyntax.TryGetValue(operation.Syntax, out var operations))
                _lambdaOperationsBySyntax[operation.Syntax] = operations = new List<IOperation>();
            operations.Add(operation);
        }
    }

    public Dictionary<IOperation, Dictionary<ISymbol, (HashSet<ITypeSymbol> OperationTypes, HashSet<ITypeSymbol> CurrentTypes)>> GetTypesForOperations() =>
        _typesAtOperations;

    /// <summary>
    /// Climbs from the operation through its parents to the nearest captured snapshot that knows
    /// the variable and returns its lambdas. A snapshot is found by the operation itself or else by
    /// an operation of the same kind over the same syntax; the variable is matched by symbol or
    /// else by its declaring syntax. Without a variable, the lambdas of every symbol in the nearest
    /// snapshot are returned. Empty when nothing matches.
    /// </summary>
    public IReadOnlyCollection<IMethodSymbol> GetPossibleLambdasAtPreviouslyCapturedOperation(IOperation operation, ISymbol? variable)
    {
        for (var current = operation; current != null; current = current.Parent)
        {
            var snapshot = FindLambdaSnapshot(current);
            if (snapshot == null)
                continue;

            if (variable == null)
                return snapshot.Values.SelectMany(lambdas => lambdas).ToHashSet<IMethodSymbol>(SymbolEqualityComparer.Default);

            if (snapshot.TryGetValue(variable, out var found))
                return found;

            foreach (var (symbol, lambdas) in snapshot)
            {
                if (IsSameDeclaration(symbol, variable))
                    return lambdas;
            }
        }

        return Array.Empty<IMethodSymbol>();
    }

    private Dictionary<ISymbol, HashSet<IMethodSymbol>>? FindLambdaSnapshot(IOperation operation)
    {
        if (_lambdasAtOperations.TryGetValue(operation, out var snapshot))
            return snapshot;

        if (!_lambdaOperationsBySyntax.TryGetValue(operation.Syntax, out var operations))
            return null;

        var sameSyntax = operations.FirstOrDefault(captured => captured.Kind == operation.Kind);
        return sameSyntax == null ? null : _lambdasAtOperations[sameSyntax];
    }

    private static bool IsSameDeclaration(ISymbol symbol, ISymbol other) =>
        symbol.Kind == other.Kind && symbol.Name == other.Name &&
        symbol.DeclaringSyntaxReferences.Any(reference => other.DeclaringSyntaxReferences.Any(otherReference =>
            reference.SyntaxTree == otherReference.SyntaxTree && reference.Span == otherReference.Span));

    /// <summary>
    /// Notes the instance expression of the call about to be built for the routine, replacing any
    /// earlier one; a null instance (static call) is noted too.
    /// </summary>
    public void registerVolatileCurrentInstance(IOperation? instance, string signature)
    {
        _volatileInstanceBySignature[signature] = instance;
    }

    /// <summary>
    /// Returns and removes the instance noted for the routine; null when none was noted.
    /// </summary>
    public IOperation? consumeVolatileThisValue(string signature) =>
        _volatileInstanceBySignature.Remove(signature, out var instance) ? instance : null;

    /// <summary>
    /// Records a possible target of the call found by type analysis; it becomes a virtual routine
    /// reference of the call in CompleteCallOperationData.
    /// </summary>
    public void RegisterCallOperationMethod(CallOperationData callOperationData, IMethodSymbol method)
    {
        _callOperationMethods.Add((callOperationData, method));
    }

    /// <summary>
    /// Must run after every routine is defined, so the routine ids are final. Each recorded target
    /// with a routine is added once to its call as a virtual routine reference; a target without a
    /// routine is only logged.
    /// </summary>
    public void CompleteCallOperationData()
    {
        foreach (var (call, method) in _callOperationMethods)
        {
            var routine = (GetSignatureByMethod(method) is { } signature ? CaldetecBuilder.GetDefinedRoutine(signature) : null)
                          ?? CaldetecBuilder.GetDefinedRoutine(VdbSignatureUtil.GetSignature(method, true));
            if (routine == null)
            {
                LogManager.Instance.Log(new Message(Severity.Debug, "No_routine_for_signature", VdbSignatureUtil.GetSignature(method, true)));
                continue;
            }

            var referenceId = routine.Id.ToString();
            if (call.VirtualRoutineReferences.Any(reference => reference.ReferenceId == referenceId))
                continue;

            call.VirtualRoutineReferences.Add(new VirtualRoutineReference { ReferenceId = referenceId });
        }
    }

    /// <summary>
    /// Clears what TIE found for the graph just visited, and the volatile instances, whose
    /// operations belong to that graph.
    /// </summary>
    public void CleanCfgBasedInformation()
    {
        _typesAtOperations.Clear();
        _lambdasAtOperations.Clear();
        _lambdaOperationsBySyntax.Clear();
        _volatileInstanceBySignature.Clear();
    }

    /// <summary>
    /// Clears everything bound to the operations of one syntax tree. Method signatures and call
    /// targets are kept until CleanAll, since calls across files are completed after every tree.
    /// </summary>
    public void CleanCSCBasedInformation()
    {
        CleanCfgBasedInformation();
    }

    public void CleanAll()
    {
        CleanCSCBasedInformation();
        _signatureByMethod.Clear();
        _methodBySignature.Clear();
        _callOperationMethods.Clear();
    }
}
