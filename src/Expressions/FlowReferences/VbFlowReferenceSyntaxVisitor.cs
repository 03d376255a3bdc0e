using PeltaRo.Visitors.Walks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;

namespace PeltaRo.Expressions.FlowReferences;

// This this a visitor for VB, it will visit the ReferenceExpression syntax node and collect the syntax nodes that are relevant to the flow reference.
internal class VbFlowReferenceSyntaxVisitor : VbExpressionSyntaxSurfaceVisitorHelper, IFlowReferenceSyntaxVisitor
{
    public override void Visit(SyntaxNode? node)
    {
        // Same rule as the C# visitor: record each node not skipped, then recurse.
        if (!IsSkipped() && node is not null)
        {
            AddSyntaxInScope(node);
        }

        base.Visit(node);
    }
}
