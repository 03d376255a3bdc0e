/*
 * Keeps process-wide maps from method symbols to routine signature strings, delegate types,
 * delegate creation operations and the locals bound to them; the Bind methods fill them and the
 * Find and Get methods read them. A lookup by delegate type gathers every bound symbol whose type
 * set holds that type. When there are several candidates, it narrows them through TieRegistry's
 * record of lambdas possibly reaching an operation, or it falls back to the first candidate.
 * LambdaLookupResult carries the candidates and the chosen symbol. Clean empties every map, so
 * bindings must be made again before later lookups find anything.
 */
using Microsoft.CodeAnalysis;

namespace PeltaRo.Visitors.Registries;

/// <summary>
    /// The AnonymousFunctionRegistry interoperates with IR and CaldetecBuilder to correlate IMethodSymbol to {CaldetecRoutine/RoutineSignature}.
    /// The goal is that customers can use this API to:
    /// * explore meta model of anonymousFunctionSymbols in their solution 
    /// * explore features from semantic models associated with anonymousFunctionSymbols (i.e. locals, capture, etc.. )
    /// * without having to do any plumbing
    /// </summary>
    internal sealed class AnonymousFunctionRegistry 
    {
    public static AnonymousFunctionRegistry Instance => _instance.Value;

    /// <summary>
    /// This API allows to find the lambda implementation by specifying the delegateType
    /// </summary>
    public IEnumerable<IMethodSymbol> FindAllLambdasByDelegateType(ITypeSymbol? delegateType)
    {
        // Because this is an iterator, the null check and the scan run only when the caller
        // enumerates; a null type gives an empty sequence.
        if (delegateType == null) yield break;

        var comparer = SymbolEqualityComparer.Default;
        // Scans every bound symbol, comparing types with SymbolEqualityComparer.Default so
        // distinct instances of the same type match. A bind during enumeration changes the
        // dictionary and makes enumeration throw, and the callers below copy the sequence with
        // ToList before doing anything else.
        foreach (var (methodSymbol, delegateTypes) in _symbolToDelegateTypes)
        {
            if (delegateTypes.Any(dt => comparer.Equals(dt, delegateType)))
            {
                yield return methodSymbol;
            }
        }
    }

    /// <summary>
    /// No candidates leaves ResolvedLambda null, and one candidate is taken as is. Several
    /// candidates are narrowed by contextual scope when both operation and variable are given. If
    /// that scope lookup matches none, ResolvedLambda stays null while Candidates still lists them,
    /// e.g. three candidates and no match give IsAmbiguous true and IsResolved false.
    /// </summary>
    public LambdaLookupResult FindLambdaByDelegateType(ITypeSymbol delegateType, IOperation operation, ISymbol variable)
    {
        var candidates = FindAllLambdasByDelegateType(delegateType).ToList();
        var result = new LambdaLookupResult { Candidates = candidates };

        if (candidates.Count == 0)
            return result;

        if (candidates.Count == 1)
        {
            result.ResolvedLambda = candidates[0];
            return result;
        }

        if (operation != null && variable != null)
        {
            var resolved = FindLambdaByContextualScope(candidates, operation, variable);
            result.ResolvedLambda = resolved;
        }
        else
        {
            // Fallback to first candidate
            result.ResolvedLambda = candidates[0];
        }

        return result;
    }

    /// <summary>
    /// With several candidates, each candidate's recorded delegate creation operation is tried as
    /// the scope, with no variable, and the first match wins. Otherwise the first candidate is
    /// taken, so any non-empty candidate list ends resolved.
    /// </summary>
    public LambdaLookupResult FindLambdaByDelegateTypeWithFallback(ITypeSymbol delegateType, IMethodSymbol lambdaMethodSymbol)
    {
        var candidates = FindAllLambdasByDelegateType(delegateType).ToList();
        var result = new LambdaLookupResult { Candidates = candidates };

        if (candidates.Count == 0)
            return result;

        if (candidates.Count == 1)
        {
            result.ResolvedLambda = candidates[0];
            return result;
        }

        foreach (var candidate in candidates)
        {
            if (_symbolToDelegateCreationOperation.TryGetValue(candidate, out var delegateCreationOp))
            {
                // The whole candidate list is passed each time, so the match returned may differ
                // from the candidate whose operation supplied the scope.
                var result2 = FindLambdaByContextualScope(candidates, delegateCreationOp, null);
                if (result2 != null)
                {
                    result.ResolvedLambda = result2;
                    return result;
                }
            }
        }

        result.ResolvedLambda = candidates[0];
        return result;
    }

    /// <summary>
    /// Returns the first candidate, in list order, that TieRegistry reports among the possible
    /// lambdas at this operation and variable; null when TieRegistry returns null or an empty list,
    /// or none match.
    /// </summary>
    private IMethodSymbol? FindLambdaByContextualScope(
        List<IMethodSymbol> candidates,
        IOperation operation,
        ISymbol? variable)
    {
        var possibleLambdas = TieRegistry.Instance.GetPossibleLambdasAtPreviouslyCapturedOperation(operation, variable);

        if (possibleLambdas == null || possibleLambdas.Count == 0)
            return null;

        var comparer = SymbolEqualityComparer.Default;

        foreach (var candidate in candidates)
        {
            foreach (var possibleLambda in possibleLambdas)
            {
                if (comparer.Equals(candidate, possibleLambda))
                {
                    return candidate;
                }
            }
        }

        return null;
    }
        /// <summary>
        /// Writes both directions. Rebinding a symbol to a new signature overwrites its forward
        /// entry but keeps the old signature in the reverse map, still pointing at the symbol.
        /// </summary>
        internal void BindSymbolToSignature(IMethodSymbol methodSymbol, string routineSignature)
    {
        if (methodSymbol == null || string.IsNullOrEmpty(routineSignature))
            return;

        _symbolToSignature[methodSymbol] = routineSignature;
        _signatureToSymbol[routineSignature] = methodSymbol;
    }

    /// <summary>
    /// Accumulates rather than replaces: one symbol can hold several delegate types, and the set's
    /// symbol comparer drops a repeated type.
    /// </summary>
    public void BindSymbolToDelegateType(IMethodSymbol methodSymbol, ITypeSymbol delegateType)
    {
        if (methodSymbol == null || delegateType == null)
            return;

        if (!_symbolToDelegateTypes.TryGetValue(methodSymbol, out var delegateTypes))
        {
            delegateTypes = new HashSet<ITypeSymbol>(SymbolEqualityComparer.Default);
            _symbolToDelegateTypes[methodSymbol] = delegateTypes;
        }
        delegateTypes.Add(delegateType);
    }

    /// <summary>
    /// Only the latest creation operation per symbol is kept; a second bind replaces the first.
    /// </summary>
    public void BindSymbolToDelegateCreationOperation(IMethodSymbol methodSymbol, IOperation delegateCreationOp)
    {
        if (methodSymbol == null || delegateCreationOp == null)
            return;

        _symbolToDelegateCreationOperation[methodSymbol] = delegateCreationOp;
    }

    /// <summary>
    /// A local may be bound to several lambdas; the set uses the symbol comparer, so repeated binds
    /// add nothing.
    /// </summary>
    public void BindLocalSymbolToLambda(ILocalSymbol local, IMethodSymbol lambda)
    {
        if (local == null || lambda == null)
            return;

        if (!_localsToMethodSymbols.TryGetValue(local, out var lambdaSet))
        {
            lambdaSet = new HashSet<IMethodSymbol>(SymbolEqualityComparer.Default);
            _localsToMethodSymbols[local] = lambdaSet;
        }
        lambdaSet.Add(lambda);
    }

    public string? GetSignatureForSymbol(IMethodSymbol methodSymbol)
    {
        if (methodSymbol == null)
            return null;

        _symbolToSignature.TryGetValue(methodSymbol, out var signature);
        return signature;
    }

    /// <summary>
    /// Returns the live set held here, so later binds to the same local show through it; unknown or
    /// null locals give an empty array.
    /// </summary>
    public IReadOnlyCollection<IMethodSymbol> GetMethodsForLocalSymbol(ILocalSymbol localSymbol)
    {
        if (localSymbol == null)
            return Array.Empty<IMethodSymbol>();

        if (_localsToMethodSymbols.TryGetValue(localSymbol, out var methodSymbols))
            return methodSymbols;

        return Array.Empty<IMethodSymbol>();
    }

    public void Clean()
        {
            _symbolToSignature.Clear();
            _signatureToSymbol.Clear();
            _localsToMethodSymbols.Clear();
            _symbolToDelegateTypes.Clear();
            _symbolToDelegateCreationOperation.Clear();
        }

        private readonly Dictionary<IMethodSymbol, string> _symbolToSignature = new(SymbolEqualityComparer.Default);
        /// <summary>
        /// Keyed by string with the default ordinal comparison, unlike the symbol-keyed maps.
        /// </summary>
        private readonly Dictionary<string, IMethodSymbol> _signatureToSymbol = new();
        private readonly Dictionary<ILocalSymbol, HashSet<IMethodSymbol>> _localsToMethodSymbols = new(SymbolEqualityComparer.Default);
        private readonly Dictionary<IMethodSymbol, HashSet<ITypeSymbol>> _symbolToDelegateTypes = new(SymbolEqualityComparer.Default);
        private readonly Dictionary<IMethodSymbol, IOperation> _symbolToDelegateCreationOperation = new(SymbolEqualityComparer.Default);

        /// <summary>
        /// Lazy in its default mode builds the single instance once, on the first read of Instance.
        /// </summary>
        private static readonly Lazy<AnonymousFunctionRegistry> _instance = new(() => new AnonymousFunctionRegistry());

        private AnonymousFunctionRegistry()
        {
        }
        /// <summary>
        /// Returns the first reverse-map entry whose signature contains uid as a substring, in
        /// dictionary enumeration order, so a uid found in several signatures yields only one;
        /// (null, null) when none contains it.
        /// </summary>
        internal (string? signature, IMethodSymbol? method) GetFromSignatureUIDForLinqSpan(string uid)
        {
            foreach (var (key, value) in _signatureToSymbol)
            {
                if(key != null && key.Contains(uid))  { return (key, value); }
            }
            return (null, null);
        }

    }

    /// <summary>
    /// IsAmbiguous depends only on the candidate count, so a result can be both resolved and
    /// ambiguous, e.g. two candidates with the first taken by fallback.
    /// </summary>
    public class LambdaLookupResult
    {
        public IMethodSymbol? ResolvedLambda { get; set; }
        public IReadOnlyList<IMethodSymbol> Candidates { get; set; } = Array.Empty<IMethodSymbol>();
        public bool IsAmbiguous => Candidates.Count > 1;
        public bool IsResolved => ResolvedLambda != null;
    }
