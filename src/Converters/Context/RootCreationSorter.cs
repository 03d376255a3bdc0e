/*
 * Orders syntax nodes so that fields come first, then properties, then constructors, then all
 * other nodes.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace PeltaRo.Converters.Context;

internal sealed class RootCreationSorter
{
    public IEnumerable<SyntaxNode> Sort(IEnumerable<SyntaxNode> nodes)
    {
        // OrderBy is stable and deferred, so [method, field, property] becomes [field, property,
        // method] when it is enumerated.
        return nodes.OrderBy(node => GetSortOrder(node));
    }

    private int GetSortOrder(SyntaxNode node)
    {
        if (node is FieldDeclarationSyntax)
            return 1;

        if (node is PropertyDeclarationSyntax)
            return 2;

        if (node is ConstructorDeclarationSyntax)
            return 3;

        return 4;
    }
}
