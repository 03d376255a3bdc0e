using PeltaRo.Visitors.Walks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Operations;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;

namespace PeltaRo.Tie.Lambdas;

/// <summary>
/// Visitor that collects lambda methods and method groups from syntax.
/// </summary>
internal sealed class VbTieSyntaxLambdaVisitor : VbExpressionSyntaxSurfaceVisitorHelper, ITieSyntaxVisitor<IMethodSymbol>
{
    private readonly SemanticModel _semanticModel;
    private readonly HashSet<IMethodSymbol> _collectedLambdas;

    public IEnumerable<IMethodSymbol> CollectedLambdas => _collectedLambdas;
    public IEnumerable<IMethodSymbol> CollectedMethodGroups => _collectedMethodGroups;

    private readonly HashSet<IMethodSymbol> _collectedMethodGroups = new HashSet<IMethodSymbol>(SymbolEqualityComparer.Default);

    public VbTieSyntaxLambdaVisitor(SemanticModel semanticModel)
    {
        _semanticModel = semanticModel;
        _collectedLambdas = new HashSet<IMethodSymbol>(SymbolEqualityComparer.Default);
    }
    public void ClearObserved()
    {
        _collectedLambdas.Clear();
        _collectedMethodGroups.Clear();
    }
    /// <summary>
    /// Returns a fresh set each call, so callers can change it without touching the collected
    /// state.
    /// </summary>
    public HashSet<IMethodSymbol> GetObserved()
    {
        // A method seen both as a lambda and as a method group appears once, because of
        // SymbolEqualityComparer.Default.
        var observedSymbols = new HashSet<IMethodSymbol>(_collectedLambdas, SymbolEqualityComparer.Default);
        observedSymbols.UnionWith(_collectedMethodGroups);
        return observedSymbols;
    }
    private HashSet<IMethodSymbol> GetCollectedLambdas()
    {
        return new HashSet<IMethodSymbol>(_collectedLambdas, SymbolEqualityComparer.Default);
    }

    // Testing only: allow inspecting collected entries.
    public IReadOnlyCollection<ISymbol> ForTestingGetCollectedSymbols()
    {
        return GetObserved().Cast<ISymbol>().ToList();
    }

    public IReadOnlyCollection<IMethodSymbol> ForTestingGetCollectedLambdas()
    {
        return _collectedLambdas.ToList();
    }

    public IReadOnlyCollection<IMethodSymbol> ForTestingGetCollectedMethodGroups()
    {
        return _collectedMethodGroups.ToList();
    }
    public override void Visit(SyntaxNode? node)
    {
        // Collection runs only while not skipped, but base.Visit still runs, so child nodes are
        // always walked.
        if ( !IsSkipped() && node != null )
        {
            // Both collectors see every node, and a lambda's symbol and a method group's symbol go
            // into separate sets.
            CollectLambdaFromSyntax(node);
            CollectMethodGroupFromSyntax(node);
            AddSyntaxInScope(node);
        }
        base.Visit(node);
    }

    private void CollectLambdaFromSyntax(SyntaxNode? node)
    {
        if ( node == null || !CanResolveLambdas() ) { return; }
        if ( node is LambdaExpressionSyntax lambdaSyntax )
        {
            CollectLambdaSymbol(lambdaSyntax);
        }
    }

    /// <summary>
    /// An identifier or member access that is not a method, such as a local or a property, is
    /// filtered out later by the semantic check.
    /// </summary>
    private void CollectMethodGroupFromSyntax(SyntaxNode node)
    {
        if ( node == null || !CanResolveLambdas() ) { return; }

        // Case 1: AddressOf operator with method reference (AddressOf Console.WriteLine)
        if ( node is UnaryExpressionSyntax addressOfExpr && addressOfExpr.IsKind(Microsoft.CodeAnalysis.VisualBasic.SyntaxKind.AddressOfExpression) )
        {
            // The operand is also reached as a child node during the walk, and the set absorbs the
            // second add.
            if ( addressOfExpr.Operand is IdentifierNameSyntax or MemberAccessExpressionSyntax )
            {
                CollectMethodGroupIfValid(addressOfExpr.Operand);
            }
        }
        // Case 2: Loose identifier reference (MethodName)
        else if ( node is IdentifierNameSyntax identifierName )
        {
            // Only collect loose identifier references (not member accesses)
            // Member accesses are handled by Case 3 below
            CollectMethodGroupIfValid(identifierName);
        }
        // Case 3: Member access expression (obj.Method, Me.Method, Class.Method)
        else if ( node is MemberAccessExpressionSyntax memberAccess )
        {
            CollectMethodGroupIfValid(memberAccess);
        }
    }

    /// <summary>
    /// Only a symbol resolved unambiguously counts, so candidate-only results such as overload
    /// failures are dropped. A name that calls its method without parentheses is a call, not a
    /// method group.
    /// </summary>
    private void CollectMethodGroupIfValid(SyntaxNode methodReferenceSyntax)
    {
        if ( methodReferenceSyntax == null || !CanResolveLambdas() ) { return; }

            // Use semantic model to verify this is indeed a method reference
        var semanticInfo = _semanticModel.GetSymbolInfo(methodReferenceSyntax);
        if ( semanticInfo.Symbol is IMethodSymbol methodSymbol && _semanticModel.GetOperation(methodReferenceSyntax) is not IInvocationOperation )
        {
            _collectedMethodGroups.Add(methodSymbol);
        }
    }

    private void CollectLambdaSymbol(SyntaxNode lambdaSyntax)
    {
        if ( lambdaSyntax == null ) { return; }

            // Try to obtain method symbol for all lambda types via Roslyn semantic model
        IMethodSymbol? lambdaMethod = GetLambdaSymbolFromSemantic(lambdaSyntax);
        if ( lambdaMethod != null )
        {
            _collectedLambdas.Add(lambdaMethod);
        }
    }

    private IMethodSymbol? GetLambdaSymbolFromSemantic(SyntaxNode lambdaNode)
    {
        if ( lambdaNode == null || !CanResolveLambdas() ) { return null; }
        var symbolInfo = _semanticModel.GetSymbolInfo(lambdaNode);
        return symbolInfo.Symbol as IMethodSymbol;
    }
    private bool CanResolveLambdas()
    {
            // Lambda method resolution is possible whenever a semantic model exists for the syntax tree.
        return _semanticModel != null;
    }

    public override void VisitObjectCreationExpression(ObjectCreationExpressionSyntax node)
    {
        base.VisitObjectCreationExpression(node);
    }

    public override void VisitInvocationExpression(InvocationExpressionSyntax node)
    {
        base.VisitInvocationExpression(node);
    }

    public override void VisitMemberAccessExpression(MemberAccessExpressionSyntax node)
    {
        base.VisitMemberAccessExpression(node);
    }

    public override void VisitBinaryExpression(BinaryExpressionSyntax node)
    {
        base.VisitBinaryExpression(node);
    }
}
