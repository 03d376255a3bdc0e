/*
 * Holds a symbol-keyed table of candidate types and answers each lookup with a fresh list.
 */
using Microsoft.CodeAnalysis;

namespace PeltaRo.Tie.Types;


public class TypesMatches : ITypesMatches
{
    private readonly Dictionary<ISymbol, HashSet<ITypeSymbol>> _types;

    public TypesMatches(Dictionary<ISymbol, List<ITypeSymbol>> types)
    {
        // Each list is copied into a set, so duplicate types under symbol equality collapse to one
        // entry.
        _types = new Dictionary<ISymbol, HashSet<ITypeSymbol>>(types.Count, SymbolEqualityComparer.Default);
        foreach (var (key, value) in types)
        {
            _types[key] = new HashSet<ITypeSymbol>(value, SymbolEqualityComparer.Default);
        }
    }

    public TypesMatches(Dictionary<ISymbol, HashSet<ITypeSymbol>> currentTypes)
    {
        // Only the dictionary is copied. The caller's HashSet objects are shared, so later changes
        // to them show up in lookups.
        _types = new Dictionary<ISymbol, HashSet<ITypeSymbol>>(currentTypes, SymbolEqualityComparer.Default);
    }

    public List<ITypeSymbol> get(ISymbol symbol)
    {
        // A null or unknown symbol gives an empty list. Callers may modify the returned list
        // without affecting the table.
        if (symbol is not null && _types.TryGetValue(symbol, out var list))
        {
            return new List<ITypeSymbol>(list);
        }
        return new List<ITypeSymbol>();
    }

    private class DefaultTypesMatches : ITypesMatches
    {
        public List<ITypeSymbol> get(ISymbol symbol)
        {
            return new List<ITypeSymbol>();
        }
    }
}
