/*
 * Declares a visitor that walks a syntax node and then returns the syntax it found in scope as a
 * read-only list.
 */
using Microsoft.CodeAnalysis;

namespace PeltaRo.Expressions.FlowReferences;

public interface IFlowReferenceSyntaxVisitor
{
    void Visit(SyntaxNode node);
    IReadOnlyList<SyntaxNode> GetSyntaxInScope();
}
