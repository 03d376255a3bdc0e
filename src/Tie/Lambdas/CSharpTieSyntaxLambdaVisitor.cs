/*
 * Walks C# syntax and collects the method symbols of lambdas, anonymous methods, and identifiers
 * or member accesses that bind to a method. Collection needs a SemanticModel; without one, every
 * collector returns early and nothing is gathered. Results accumulate across Visit calls until
 * ClearObserved empties them, and GetObserved returns their union as a new set.
 */
using PeltaRo.Visitors.Walks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace PeltaRo.Tie.Lambdas;

internal sealed class CSharpTieSyntaxLambdaVisitor : CSharpExpressionSyntaxSurfaceVisitorHelper, ITieSyntaxVisitor<IMethodSymbol>
{
    /// <summary>
    /// Both sets use the symbol comparer, so a node reached twice, first by Visit and then by its
    /// specific override, is stored once.
    /// </summary>
    private readonly HashSet<IMethodSymbol> _collectedLambdas = new(SymbolEqualityComparer.Default);
    private readonly HashSet<IMethodSymbol> _collectedMethodGroups = new(SymbolEqualityComparer.Default);
    private readonly SemanticModel? _semanticModel;

    public IEnumerable<IMethodSymbol> CollectedLambdas => _collectedLambdas;
    public IEnumerable<IMethodSymbol> CollectedMethodGroups => _collectedMethodGroups;

    public CSharpTieSyntaxLambdaVisitor(SemanticModel? semanticModel)
    {
        _semanticModel = semanticModel;
    }

    public void ClearObserved()
    {
        _collectedLambdas.Clear();
        _collectedMethodGroups.Clear();
    }

    /// <summary>
    /// Returns a copy, so clearing or extending the visitor later does not change a set a caller is
    /// iterating.
    /// </summary>
    public HashSet<IMethodSymbol> GetObserved()
    {
        var hashes = new HashSet<IMethodSymbol>(_collectedLambdas, SymbolEqualityComparer.Default);
        hashes.UnionWith(_collectedMethodGroups);
        return hashes;
    }

    /// <summary>
    /// These test helpers return list snapshots of the current collections.
    /// </summary>
    public IReadOnlyCollection<ISymbol> ForTestingGetCollectedSymbols()
        => GetObserved().Cast<ISymbol>().ToList();

    public IReadOnlyCollection<IMethodSymbol> ForTestingGetCollectedLambdas()
        => _collectedLambdas.ToList();

    public IReadOnlyCollection<IMethodSymbol> ForTestingGetCollectedMethodGroups()
        => _collectedMethodGroups.ToList();

    /// <summary>
    /// Collection runs on each node before the base dispatch, unless IsSkipped reports true; the
    /// base walk then continues regardless.
    /// </summary>
    public override void Visit(SyntaxNode? node)
    {
        if (!IsSkipped() && node is not null)
        {
            CollectLambdaFromSyntax(node);
            CollectMethodGroupFromSyntax(node);
            AddSyntaxInScope(node);
        }
        base.Visit(node);
    }

    private void CollectLambdaFromSyntax(SyntaxNode? node)
    {
        if (node is null || !CanResolveLambdas())
        {
            return;
        }

        switch (node)
        {
            case SimpleLambdaExpressionSyntax lambda:
                CollectLambdaSymbol(lambda);
                break;
            case ParenthesizedLambdaExpressionSyntax lambda:
                CollectLambdaSymbol(lambda);
                break;
            case AnonymousMethodExpressionSyntax lambda:
                CollectLambdaSymbol(lambda);
                break;
        }
    }

    /// <summary>
    /// Any identifier or member access that binds to a method is counted. This includes the callee
    /// name in an invocation such as `Foo()`, not only method groups passed as values.
    /// </summary>
    private void CollectMethodGroupFromSyntax(SyntaxNode? node)
    {
        if (node is null || !CanResolveLambdas())
        {
            return;
        }

        switch (node)
        {
            case IdentifierNameSyntax lambda:
                CollectMethodGroupIfValid(lambda);
                break;
            case MemberAccessExpressionSyntax lambda:
                CollectMethodGroupIfValid(lambda);
                break;
        }
    }

    private void CollectMethodGroupIfValid(SyntaxNode? methodReferenceSyntax)
    {
        if (methodReferenceSyntax is null || !CanResolveLambdas())
        {
            return;
        }

        // Only a resolved single symbol is taken. When binding yields only candidates, for example
        // under overload ambiguity, Symbol is null and nothing is added.
        var symbolInfo = _semanticModel!.GetSymbolInfo(methodReferenceSyntax);
        if (symbolInfo.Symbol is IMethodSymbol method)
        {
            _collectedMethodGroups.Add(method);
        }
    }

    private void CollectLambdaSymbol(SyntaxNode? lambdaSyntax)
    {
        if (lambdaSyntax is null)
        {
            return;
        }

        var symbol = GetLambdaSymbolFromSemantic(lambdaSyntax);
        if (symbol is not null)
        {
            _collectedLambdas.Add(symbol);
        }
    }

    private IMethodSymbol? GetLambdaSymbolFromSemantic(SyntaxNode lambdaNode)
    {
        if (lambdaNode is null || !CanResolveLambdas())
        {
            return null;
        }

        // For a lambda or anonymous method node, the bound symbol is the anonymous function's own
        // IMethodSymbol.
        var symbolInfo = _semanticModel!.GetSymbolInfo(lambdaNode);
        return symbolInfo.Symbol as IMethodSymbol;
    }

    private bool CanResolveLambdas()
    {
        return _semanticModel is not null;
    }

    public override void VisitObjectCreationExpression(ObjectCreationExpressionSyntax node)
    {
        base.VisitObjectCreationExpression(node);
    }

    public override void VisitInvocationExpression(InvocationExpressionSyntax node)
    {
        base.VisitInvocationExpression(node);
    }

    public override void VisitConditionalExpression(ConditionalExpressionSyntax node)
    {
        base.VisitConditionalExpression(node);
    }

    public override void VisitMemberAccessExpression(MemberAccessExpressionSyntax node)
    {
        base.VisitMemberAccessExpression(node);
    }

    public override void VisitBinaryExpression(BinaryExpressionSyntax node)
    {
        base.VisitBinaryExpression(node);
    }

    public override void VisitIsPatternExpression(IsPatternExpressionSyntax node)
    {
        base.VisitIsPatternExpression(node);
    }

    /// <summary>
    /// None of the three lambda overrides call the base, so the walk does not descend into the
    /// body. Lambdas and method references nested inside it are not collected.
    /// </summary>
    public override void VisitSimpleLambdaExpression(SimpleLambdaExpressionSyntax node)
    {
        CollectLambdaSymbol(node);
    }

    public override void VisitParenthesizedLambdaExpression(ParenthesizedLambdaExpressionSyntax node)
    {
        CollectLambdaSymbol(node);
    }

    public override void VisitAnonymousMethodExpression(AnonymousMethodExpressionSyntax node)
    {
        CollectLambdaSymbol(node);
    }
}
