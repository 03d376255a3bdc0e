/*
 * Declares a framework handler: IsApplicable tests a symbol with its syntax node, Run processes
 * them, and GetName names the handler.
 */
using Microsoft.CodeAnalysis;

namespace PeltaRo.Frameworks.Handlers;

public interface IFrameworkHandler
{
    bool IsApplicable(ISymbol symbol, SyntaxNode node);
    void Run(ISymbol symbol, SyntaxNode node);
    String GetName();
}
