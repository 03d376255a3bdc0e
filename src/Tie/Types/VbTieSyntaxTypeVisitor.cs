/*
 * Walks syntax nodes and gathers the types a visited expression may have into one set. Each node
 * that the base helper does not skip contributes the known types of its referenced symbol, taken
 * from the supplied ITypesMatches. It also contributes the type the semantic model assigns to the
 * node, and it is then recorded as in scope. Results accumulate across visits until ClearObserved
 * is called.
 */
using System.Collections.Immutable;
using PeltaRo.Ssa.Assignements;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.FlowAnalysis;
using Microsoft.CodeAnalysis.Operations;
using PeltaRo.Visitors.Walks;

namespace PeltaRo.Tie.Types;

internal class VbTieSyntaxTypeVisitor : VbExpressionSyntaxSurfaceVisitorHelper, ITieSyntaxVisitor<ITypeSymbol>
{
    private readonly SemanticModel _semanticModel;
    private readonly ITypesMatches _existingTypesMatches;
    
    public IEnumerable<ITypeSymbol> ObservedTypes => _observedTypes;
    protected readonly HashSet<ITypeSymbol> _observedTypes = new(SymbolEqualityComparer.Default);
    /// <summary>
    /// Only exposed through ForTestingGetCollectedSymbols, and ClearObserved does not reset it.
    /// </summary>
    private readonly HashSet<ISymbol> _collectedSymbolsDuringProcess = new(SymbolEqualityComparer.Default);
    
    public VbTieSyntaxTypeVisitor(SemanticModel semanticModel, ITypesMatches existingTypesMatches)
    {
        _semanticModel = semanticModel;
        _existingTypesMatches = existingTypesMatches;
    }

    public void ClearObserved()
    {
        _observedTypes.Clear();
    }

    public HashSet<ITypeSymbol> GetObserved()
    {
        // Returns the live set rather than a copy, so ClearObserved or further visits change what
        // the caller holds.
        return _observedTypes;
    }

    protected void CollectTypeFromSemantic(SyntaxNode node)
    {
        if (node is null)
            return;

        var typeFromSemantic = getTypeSymbolFromSemantic(node);
        if (typeFromSemantic != null)
            _observedTypes.Add(typeFromSemantic);
    }

    private ITypeSymbol? getTypeSymbolFromSemantic(SyntaxNode node)
    {
        if (node is null)
            return null;

        // Without a semantic model, no type is taken from the semantic model. The node is still
        // visited.
        if (!CanSolveTypes())
            return null;

        var typeInfo = _semanticModel.GetTypeInfo(node);
        return typeInfo.Type;
    }

    /// <summary>
    /// Collection happens before base.Visit, so a node's types are added before its children's. The
    /// base walk runs even for skipped or null nodes.
    /// </summary>
    public override void Visit(SyntaxNode? node)
    {
        if (!IsSkipped() && node is not null)
        {
            CollectType(node);
            AddSyntaxInScope(node);
        }

        base.Visit(node);
    }

    public bool IsInScope(SyntaxNode node)
    {
        return base.IsInScope(node);
    }

    private bool CanSolveTypes()
    {
        return _semanticModel is not null;
    }

    public IReadOnlyCollection<ISymbol> ForTestingGetCollectedSymbols()
    {
        return _collectedSymbolsDuringProcess;
    }
    
    /// <summary>
    /// Combines flow-derived and semantic types. For example, if x maps to {Dog, Cat} and the
    /// semantic model types the node as IAnimal, all three end up in the set.
    /// </summary>
    protected virtual void CollectType(SyntaxNode operation)
    {
        var symbol = TieTypeAnalyzer.GetReferencedSymbol(operation, _semanticModel);
        
        if (symbol is not null)
        {
            if (symbol is not null)
            {
                _collectedSymbolsDuringProcess.Add(symbol);
            }

            var flowTypes = _existingTypesMatches.get(symbol);
            if (flowTypes is not null)
            {
                _observedTypes.UnionWith(flowTypes);
            }
        }

        CollectTypeFromSemantic(operation);
    }
}
