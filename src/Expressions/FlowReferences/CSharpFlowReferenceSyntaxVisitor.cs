using PeltaRo.Visitors.Walks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace PeltaRo.Expressions.FlowReferences;

// This this a visitor for Csharp, it will visit the ReferenceExpression syntax node and collect the syntax nodes that are relevant to the flow reference.
internal class CSharpFlowReferenceSyntaxVisitor : CSharpExpressionSyntaxSurfaceVisitorHelper, IFlowReferenceSyntaxVisitor
{
    public override void Visit(SyntaxNode? node)
    {
        // Every node not skipped by the helper is recorded before descending, so parents precede
        // children and duplicates are possible, which the extractor removes.
        if (!IsSkipped() && node is not null)
        {
            AddSyntaxInScope(node);
        }

        base.Visit(node);
    }
}
