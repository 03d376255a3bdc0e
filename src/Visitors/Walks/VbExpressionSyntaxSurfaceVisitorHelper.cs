/*
 * Base for Visual Basic syntax walkers that record which nodes are in scope and mark parts of the
 * walk as skipped. Object creations, invocations and member accesses push a skip flag, walk only
 * selected children, then pop it, so any node reached inside them sees IsSkipped() return true.
 * String concatenations are walked operand by operand. Scope membership is kept in a
 * SyntaxInScopeTracker owned by each instance.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;

namespace PeltaRo.Visitors.Walks;

internal abstract class VbExpressionSyntaxSurfaceVisitorHelper : VisualBasicSyntaxWalker,
    IExpressionSyntaxSurfaceVisitorHelper
{
    private readonly SyntaxInScopeTracker _syntaxTracker = new();

    protected VbExpressionSyntaxSurfaceVisitorHelper() : base(SyntaxWalkerDepth.Token)
    {
    }

    public bool IsSkipped()
    {
        return _syntaxTracker.IsSkipped;
    }

    /// <summary>
    /// Linear search of the recorded list, so each lookup costs time proportional to the number of
    /// recorded nodes.
    /// </summary>
    public bool IsInScope(SyntaxNode node)
    {
        return _syntaxTracker.SyntaxInScope.Contains(node);
    }

    public void AddSyntaxInScope(SyntaxNode node)
    {
        _syntaxTracker.AddSyntaxInScope(node);
    }

    public IReadOnlyList<SyntaxNode> GetSyntaxInScope()
    {
        return _syntaxTracker.SyntaxInScope;
    }

    public override void VisitObjectCreationExpression(ObjectCreationExpressionSyntax node)
    {
        _syntaxTracker.PushSkipFlag(true);

        // The argument list is null for New Foo written without parentheses; the created type name
        // is never walked in either case.
        if (node.ArgumentList is not null)
        {
            foreach (var argument in node.ArgumentList.Arguments)
            {
                Visit(argument);
            }
        }

        _syntaxTracker.PopSkipFlag();
    }

    public override void VisitInvocationExpression(InvocationExpressionSyntax node)
    {
        _syntaxTracker.PushSkipFlag(true);

        if (node.Expression is not null)
        {
            Visit(node.Expression);
        }

        if (node.ArgumentList is not null)
        {
            foreach (var argument in node.ArgumentList.Arguments)
            {
                Visit(argument);
            }
        }

        _syntaxTracker.PopSkipFlag();
    }

    public override void VisitMemberAccessExpression(MemberAccessExpressionSyntax node)
    {
        _syntaxTracker.PushSkipFlag(true);

        // Expression is null for a .Name access inside a With block, and then nothing at all is
        // visited; the member name itself is never walked.
        if (node.Expression is not null)
        {
            Visit(node.Expression);
        }

        _syntaxTracker.PopSkipFlag();
    }

    public override void VisitBinaryExpression(BinaryExpressionSyntax node)
    {
        // For a & b, left and right are visited directly, so the & token is not visited; every
        // other binary operator goes through the base walk, which also visits its operator token.
        if (node.IsKind(SyntaxKind.ConcatenateExpression))
        {
            if (node.Left is not null)
            {
                Visit(node.Left);
            }

            if (node.Right is not null)
            {
                Visit(node.Right);
            }
        }
        else
        {
            base.VisitBinaryExpression(node);
        }
    }
}
