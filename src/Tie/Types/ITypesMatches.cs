/*
 * Defines a lookup from a symbol to its candidate types, with a default instance that reports no
 * types for any symbol.
 */
using Microsoft.CodeAnalysis;

namespace PeltaRo.Tie.Types;
public interface ITypesMatches
{
    public static readonly ITypesMatches Default = new DefaultTypesMatches();

    List<ITypeSymbol> get(ISymbol symbol);

}

public class DefaultTypesMatches : ITypesMatches
{
    public List<ITypeSymbol> get(ISymbol symbol)
    {
        return new List<ITypeSymbol>();
    }
}
