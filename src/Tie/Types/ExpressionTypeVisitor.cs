using System;
using System.Collections.Generic;
using System.Linq;
using PeltaRo.Expressions.FlowReferences;
using PeltaRo.Ssa.Assignements;
using PeltaRo.Utils;
using PeltaRo.Visitors.Tie;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.FlowAnalysis;
using Microsoft.CodeAnalysis.Operations;

namespace PeltaRo.Tie.Types
{
    /// <summary>
    /// Gathers the types that an expression may produce, following flow captures back to their
    /// sources.
    /// </summary>
    internal sealed class ExpressionTypeVisitor : OperationAnalyzeVisitorHelper<ITypeSymbol>
    {
        private readonly IFlowReferenceSolver _solver;
        private readonly HashSet<ISymbol> _collectedSymbolsDuringProcess = new(SymbolEqualityComparer.Default);
        private SemanticModel _semanticModel;
        private readonly ITypesMatches _existingTypesMatches;
        public ExpressionTypeVisitor(IOperation op, IFlowReferenceSolver solver, SemanticModel model,  ITypesMatches matches) : base(op)
        {
            _solver = solver;
            _existingTypesMatches = matches;
            _semanticModel = model;
        }

        // Simple assignment: x = value
        public override void VisitSimpleAssignment(ISimpleAssignmentOperation operation)
        {
            // Only the assigned value is walked; the target is left out so a nested assignment
            // does not count its target as a source.
            base.Visit(operation.Value);

        }



        // Compound assignment: x += value, x ??= value, etc.
        // Extract the target type (which is also an operand) without double-counting
        public override void VisitCompoundAssignment(ICompoundAssignmentOperation operation)
        {
            base.Visit(operation.Value);
        }

        public override void VisitFlowCaptureReference(IFlowCaptureReferenceOperation operation)
        {

            // Re-traverse to the matching capture in the current context
            var result = _solver.Resolve(operation);
            // On resolution failure, or when the capture leads back into one of its own parents,
            // the syntax extractor is used instead.
            if (result.Status == IReferenceSolver.ReferenceResolutionStatus.OneToOne
                && result.Operation is not null
                && !ScopeUtil.hasMatchingParent(operation, op => op.Syntax == result.Operation!.Syntax && op.Syntax.Span == result.Operation!.Syntax.Span))
            {
                // Process the resolved operation through the normal visitor                
                Visit(result.Operation);
            } else if (CanSolveTypes())
            {
                // extract the symbols referenced by the syntax
                var extractor = new SurfaceFlowReferenceSyntaxExtractor(operation, _solver, _semanticModel);
                extractor.ExtractedItems.ForEach((item) =>
                {
                    if (item.Symbol != null)
                    {
                        CollectSymbolAndTypes(item.Symbol);
                    }
                });
                
            }
        }

        private bool CanSolveTypes() {
        return _semanticModel != null;
            }
                public IReadOnlyCollection<ISymbol> ForTestingPurposeCollectedSymbolsDuringProcess => _collectedSymbolsDuringProcess;

        // Override to collect types from all operations
        protected override void  ExecuteGoalForIOperation(IOperation operation)
        {

            // Typeless operations, such as a null literal without a conversion, contribute
            // nothing.
            if (operation?.Type is not null && CanSolveTypes())
            {
                // we take the symbol from the reference in scope
                
                var symbol = TieTypeAnalyzer.GetISymbol(operation, _semanticModel, _solver);
                CollectSymbolAndTypes(symbol);              
        
            }
            base.ExecuteGoalForIOperation(operation);
        }


        /// <summary>
        /// Add the symbol and its matching types into the collections
        /// </summary>
        /// <param name="symbol">The symbol from the operation</param>
        private void CollectSymbolAndTypes(ISymbol? symbol)
        {
            if (symbol is not null)
            {
                _collectedSymbolsDuringProcess.Add(symbol);
            }
            // Affecter le type declared par le symbole observé.
            var typesMatchings = _existingTypesMatches.get(symbol);
            if (typesMatchings is not null)
            {
                UnionObservedSymbols(typesMatchings);
            }
        }
    }
}
