/*
 * Walks an operation tree and, for each write it meets (simple, compound and deconstruction
 * assignments, initialized declarators, event subscriptions, ref/out arguments), records the types
 * that may flow into the written symbol. For each write, a fresh ExpressionTypeVisitor walks the
 * assigned value, and its observed types are appended to the target symbol's list in Assignments.
 * Simple assignments also run the shared syntax visitor over the value's syntax. The written
 * symbol comes from TieTypeAnalyzer.GetISymbol with the semantic model and flow solver.
 * Flow-capture references are resolved through the solver so captured values are visited in place.
 */
using System;
using System.Collections.Generic;
using PeltaRo.Ssa.Assignements;
using PeltaRo.Utils;
using PeltaRo.Visitors.Tie;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.FlowAnalysis;
using Microsoft.CodeAnalysis.Operations;

namespace PeltaRo.Tie.Types
{
    /// <summary>
    /// Two results are kept apart: the target's own declared type goes to the base helper's
    /// observed set, while the types flowing into the target go to Assignments.
    /// </summary>
    internal sealed class AssignmentTypeVisitor : OperationAnalyzeVisitorHelper<ITypeSymbol>
    {
        /// <summary>
        /// Keyed with SymbolEqualityComparer.Default, so the same variable reached from different
        /// operations shares one entry; the lists are not deduplicated, so two writes reporting the
        /// same type add it twice.
        /// </summary>
        private readonly Dictionary<ISymbol, List<ITypeSymbol>>  _assignments = new(SymbolEqualityComparer.Default);
        /// <summary>
        /// Hands out the live lists rather than copies, so callers see every later addition.
        /// </summary>
        public IReadOnlyDictionary<ISymbol, List<ITypeSymbol>>  Assignments => _assignments;
        /// <summary>
        /// Shared and stateful: it is cleared before each use in VisitSimpleAssignment, so its
        /// observed set holds only the latest value's syntax types.
        /// </summary>
        private readonly ITieSyntaxVisitor<ITypeSymbol> _syntaxTypeVisitor;
        private readonly IFlowReferenceSolver _solver;
        /// <summary>
        /// Known symbol-to-types mapping, passed on to every ExpressionTypeVisitor created here.
        /// </summary>
        private readonly ITypesMatches _existingTypesMatches;
        private readonly SemanticModel _semanticModel;

        /// <summary>
        /// op is handed to the base helper as the root of the walk; the other arguments are only
        /// stored.
        /// </summary>
        public AssignmentTypeVisitor(ITieSyntaxVisitor<ITypeSymbol> syntaxTypeVisitor, IOperation op, IFlowReferenceSolver solver, SemanticModel model, ITypesMatches tps) : base(op)
        {
            _syntaxTypeVisitor = syntaxTypeVisitor;
            _solver = solver;
            _existingTypesMatches = tps;
            _semanticModel = model;
        }

        


        /// <summary>
        /// The generic per-operation hook does nothing here; all recording happens in the specific
        /// Visit overrides.
        /// </summary>
        protected override void ExecuteGoalForIOperation(IOperation operation)
        {

        }


        public override void VisitExpressionStatement(IExpressionStatementOperation operation)
        {
            base.VisitExpressionStatement(operation);
        }
        // Simple assignment: x = value
        public override void VisitSimpleAssignment(ISimpleAssignmentOperation operation)
        {
            // The target's declared type is observed even when no symbol can be resolved for it
            // below.
            AlterTargetTypesFrom(operation.Target);

            // A null symbol means nothing is added to Assignments for this write.
            var symbol = GetAssignedSymbol(operation.Target);
            if (symbol is not null && operation.Value is not null)
            {
                // A new visitor per value keeps its observed types scoped to this right-hand side.
                var visitor = new ExpressionTypeVisitor(operation.Value, _solver, _semanticModel,_existingTypesMatches);
                visitor.Visit(operation.Value);

                foreach (var type in visitor.ObservedSymbols)
                {
                    // The list is created lazily, so a symbol gets an entry only once some type is
                    // observed for it.
                    if (!_assignments.TryGetValue(symbol, out var types))
                    {
                        _assignments[symbol] = types = new List<ITypeSymbol>();
                    }

                    types.Add(type);
                }

                // opérateur . anlyse pour voir si il sagit d'un membre d'une classe
                _syntaxTypeVisitor.ClearObserved();
                // The syntax pass writes into the same list, so a type seen both here and by the
                // operation walk above appears twice.
                _syntaxTypeVisitor.Visit(operation.Value.Syntax);

                foreach (var type in _syntaxTypeVisitor.GetObserved())
                {
                    if (!_assignments.TryGetValue(symbol, out var types))
                    {
                        _assignments[symbol] = types = new List<ITypeSymbol>();
                    }

                    types.Add(type);
                }

            }

            base.VisitSimpleAssignment(operation);
        }

        /// <summary>
        /// Only adds the target's type to the observed set; a null target, or one without a type,
        /// adds nothing.
        /// </summary>
        private void AlterTargetTypesFrom(IOperation target)
        {
            if (target?.Type != null)
            {
                AddObservedSymbol(target.Type);
            }
        }

        // Deconstruction: (a, b) = tuple
        public override void VisitDeconstructionAssignment(IDeconstructionAssignmentOperation operation)
        {
            // Only tuple-shaped targets are handled; any other deconstruction target goes straight
            // to the base visit.
            if (operation.Target is ITupleOperation tuple && operation.Value != null)
            {
                foreach (var element in tuple.Elements)
                {
                    // Assign all RHS types to each variable
                    var symbol = GetAssignedSymbol(element);
                    if (symbol is not null)
                    {
                        // The whole value is re-walked for every element, so with (a, b) = (1,
                        // "s") both a and b receive the types observed across the entire tuple,
                        // not just those at their own position.
                        var visitor = new ExpressionTypeVisitor(operation.Value,_solver, _semanticModel, _existingTypesMatches);
                        visitor.Visit(operation.Value);

                        foreach (var type in visitor.ObservedSymbols)
                        {
                            if (!_assignments.TryGetValue(symbol, out var types))
                            {
                                _assignments[symbol] = types = new List<ITypeSymbol>();
                            }

                            types.Add(type);
                        }
                    }
                }
            }

            base.VisitDeconstructionAssignment(operation);
        }

        // Compound assignment: x += value, x ??= value, etc.
        // Extract the target type (which is also an operand) without double-counting
        public override void VisitCompoundAssignment(ICompoundAssignmentOperation operation)
        {

            // Like a simple assignment, the target's type is observed first; the value's types are
            // then appended, so x += y adds y's types to x's list alongside those from earlier
            // writes.
            AlterTargetTypesFrom(operation.Target);
            var symbol = GetAssignedSymbol(operation.Target);
            if (symbol is not null && operation.Value is not null)
            {
                // Unlike a simple assignment, no syntax-visitor pass is run over a compound value.
                var visitor = new ExpressionTypeVisitor(operation.Value,_solver, _semanticModel, _existingTypesMatches);                
                visitor.Visit(operation.Value);
                foreach (var type in visitor.ObservedSymbols)
                {
                    if (!_assignments.TryGetValue(symbol, out var types))
                    {
                        _assignments[symbol] = types = new List<ITypeSymbol>();
                    }

                    types.Add(type);
                }
            }
            base.VisitCompoundAssignment(operation);
        }

        // Initialization: int x = value;
        public override void VisitVariableDeclarator(IVariableDeclaratorOperation operation)
        {
            // The declarator's own symbol is the key, without GetAssignedSymbol, since the
            // declaration names the variable directly.
            if (operation.Symbol is not null)
            {
                // A declaration without an initializer, such as int x;, records nothing.
                if (operation.Initializer?.Value is IOperation value)
                {
                    var visitor = new ExpressionTypeVisitor(operation.Initializer.Value,_solver, _semanticModel, _existingTypesMatches);
                    visitor.Visit(operation.Initializer.Value);
                    foreach (var type in visitor.ObservedSymbols)
                    {
                        if (!_assignments.TryGetValue(operation.Symbol, out var types))
                        {
                            _assignments[operation.Symbol] = types = new List<ITypeSymbol>();
                        }

                        types.Add(type);
                    }
                }
            }

            base.VisitVariableDeclarator(operation);
        }

        // Event handler: += or -=
        public override void VisitEventAssignment(IEventAssignmentOperation operation)
        {
            // The event's symbol is the key, so every += or -= handler adds its types to the same
            // list; a removal never takes types away.
            var symbol = GetAssignedSymbol(operation.EventReference);
            if (symbol is not null && operation.HandlerValue is not null)
            {
                var visitor = new ExpressionTypeVisitor(operation.HandlerValue, _solver, _semanticModel, _existingTypesMatches);
                visitor.Visit(operation.HandlerValue);
                foreach (var type in visitor.ObservedSymbols)
                {
                    if (!_assignments.TryGetValue(symbol, out var types))
                    {
                        _assignments[symbol] = types = new List<ITypeSymbol>();
                    }

                    types.Add(type);
                }
            }

            base.VisitEventAssignment(operation);
        }

        // Collection initializer: collection { items }
        public override void VisitObjectOrCollectionInitializer(IObjectOrCollectionInitializerOperation operation)
        {
            // Each member or element initializer is visited explicitly, so assignments inside it,
            // like Prop = value, reach VisitSimpleAssignment.
            foreach (var init in operation.Initializers)
            {
                Visit(init);
            }

            base.VisitObjectOrCollectionInitializer(operation);
        }

        // Argument: parameter = value (ref/out parameters)
        public override void VisitArgument(IArgumentOperation operation)
        {
            // Only ref and out arguments count as writes; the key is whatever symbol
            // GetAssignedSymbol finds for the argument expression.
            if (operation.Parameter is not null &&
                (operation.Parameter.RefKind == RefKind.Out || operation.Parameter.RefKind == RefKind.Ref))
            {
                if (operation.Value is not null)
                {
                    var symbol = GetAssignedSymbol(operation.Value);
                    if (symbol is not null)
                    {
                        // The recorded types come from the argument expression itself, not from
                        // anything the callee writes.
                        var visitor = new ExpressionTypeVisitor(operation.Value,_solver, _semanticModel, _existingTypesMatches);
                        visitor.Visit(operation.Value);
                        foreach (var type in visitor.ObservedSymbols)
                        {
                            if (!_assignments.TryGetValue(symbol, out var types))
                            {
                                _assignments[symbol] = types = new List<ITypeSymbol>();
                            }

                            types.Add(type);
                        }
                    }
                }
            }

            base.VisitArgument(operation);
        }



        /// <summary>
        /// A flow capture stands for a value the control-flow graph moved elsewhere. Visiting the
        /// solver's single match keeps types flowing through it. The ancestor check compares syntax
        /// and span, so a capture that resolves to an enclosing operation is not walked again,
        /// which would otherwise recurse without end.
        /// </summary>
        public override void VisitFlowCaptureReference(IFlowCaptureReferenceOperation operation)
        {
            
            // Re-traverse to the matching capture in the current context
            var resolved = _solver.GetOneToOneOrNull(operation);

            // when the resolved operation is null we will not investigate
            // when the resolved operation is already a parent in the current traversal we will not investigate
            if (resolved is not null && !ScopeUtil.hasMatchingParent(operation, op => op.Syntax == resolved!.Syntax && op.Syntax.Span == resolved!.Syntax.Span))
            {
                // Process the resolved operation through the normal visitor
                Visit(resolved);
            } else
            {
                // Captures with no single match, or that resolve to an ancestor, fall back to the
                // base visit.
                base.VisitFlowCaptureReference(operation);
            }

         
        }
        /// <summary>
        /// Every write handler uses this to turn a target operation into the symbol that keys
        /// Assignments; a null result makes the handler skip recording.
        /// </summary>
        private ISymbol? GetAssignedSymbol(IOperation? target) => TieTypeAnalyzer.GetISymbol(target,_semanticModel,_solver);
    }

    
}
