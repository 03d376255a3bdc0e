/*
 * Walks C# expression syntax and gathers into one set the types that bear on it. For each visited,
 * non-skipped node it looks up the referenced symbol, adds that symbol's known matching types,
 * then adds the node's own type from the semantic model. Callers such as AssignmentTypeVisitor
 * clear the set, visit a value's syntax, then read it with GetObserved. Referenced symbols also go
 * into a separate set that is never cleared and is exposed for tests.
 */
using PeltaRo.Visitors.Walks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PeltaRo.Tie.Types
{
    /// <summary>
    /// Récupère les types impactant le membre analysé
    /// </summary>
    internal class CSharpTieSyntaxTypeVisitor : CSharpExpressionSyntaxSurfaceVisitorHelper, ITieSyntaxVisitor<ITypeSymbol>
    {
        /// <summary>
        /// Uses SymbolEqualityComparer.Default, so a type reached from several nodes is stored
        /// once. GetObserved returns this same instance, so a later ClearObserved also empties what
        /// a caller holds.
        /// </summary>
        protected readonly HashSet<ITypeSymbol> _observedTypes = new(SymbolEqualityComparer.Default);
        public IEnumerable<ITypeSymbol> ObservedTypes => _observedTypes;
        private readonly HashSet<ISymbol> _collectedSymbolsDuringProcess = new(SymbolEqualityComparer.Default);
        private readonly SemanticModel _semanticModel;
        private readonly ITypesMatches _existingTypesMatches;


        public CSharpTieSyntaxTypeVisitor(SemanticModel semanticModel, ITypesMatches existingTypesMatches)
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
            return _observedTypes;
        }

        protected void CollectTypeFromSemantic(SyntaxNode node)
        {
            if (node == null)
                return;
            var symbol = getTypeSymbolFromSemantic(node);
                
            if (symbol != null)
            {
                _observedTypes.Add(symbol);
            }

        }

        private ITypeSymbol? getTypeSymbolFromSemantic(SyntaxNode? node)
        {
            if (node == null)
                return null;
            // Without a semantic model, null is returned and no node type is added.
            if (!CanSolveTypes())
            {
                return null;
            }
            var typeInfo = _semanticModel.GetTypeInfo(node);
            return typeInfo.Type;
        }

        public override void Visit(SyntaxNode? node)
        {
            if (!IsSkipped() && node != null)
            {
                // Skipped or null nodes add nothing and are not put in scope, but they are still
                // handed to the base visit.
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
            return _semanticModel != null;
        }

        public IReadOnlyCollection<ISymbol> ForTestingGetCollectedSymbols()
        {
          return   _collectedSymbolsDuringProcess;
        }
        // Override to collect types from all operations
        protected virtual void CollectType(SyntaxNode operation)
        {
            var symbol = TieTypeAnalyzer.GetReferencedSymbol(operation,_semanticModel);
            if(symbol is not null)
            {
                if (symbol is not null)
                {
                    _collectedSymbolsDuringProcess.Add(symbol);
                }
                var typesMatchings = _existingTypesMatches.get(symbol);
                if (typesMatchings is not null)
                {

                    _observedTypes.UnionWith(typesMatchings);
                }
            }
            CollectTypeFromSemantic(operation);

        }

     


    }
}
