/*
 * Declares a syntax visitor that keeps a set of observed items of type T, can clear that set, and
 * exposes its collected symbols for tests.
 */
using Microsoft.CodeAnalysis;
using System.Collections.Generic;

namespace PeltaRo.Tie;

public interface ITieSyntaxVisitor<T>
{
    void Visit(SyntaxNode node);
    void ClearObserved();

    HashSet<T> GetObserved();

    IReadOnlyCollection<ISymbol> ForTestingGetCollectedSymbols();
}
