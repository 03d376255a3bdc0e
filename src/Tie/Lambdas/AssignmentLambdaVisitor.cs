/*
 * Records which lambdas, anonymous methods and method groups flow into each assigned symbol by
 * walking an operation tree. Each supported assignment form resolves its target through
 * TieTypeAnalyzer.GetISymbol and then inspects the assigned value. A fresh ExpressionLambdaVisitor
 * handles the value as operations. Plain assignments and initialized declarators also run the
 * shared syntax visitor over the value's syntax. Callers read the results from Assignments and
 * KillAssignmentTargets after the walk.
 */
using PeltaRo.Ssa.Assignements;
using PeltaRo.Tie.Types;
using PeltaRo.Utils;
using PeltaRo.Visitors.Tie;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.FlowAnalysis;
using Microsoft.CodeAnalysis.Operations;

namespace PeltaRo.Tie.Lambdas;

internal sealed class AssignmentLambdaVisitor : OperationAnalyzeVisitorHelper<IMethodSymbol>
{
    private readonly ITieSyntaxVisitor<IMethodSymbol> _syntaxLambdaVisitor;
    private readonly SemanticModel _semanticModel;
    private readonly IFlowReferenceSolver _solver;
    /// <summary>
    /// Maps each target symbol to the method symbols seen in values assigned to it. The comparer
    /// makes the same symbol found through different lookups share one entry. Entries are created
    /// only when at least one method is observed, so a target with no lambdas has no key.
    /// </summary>
    private readonly Dictionary<ISymbol, HashSet<IMethodSymbol>> _assignments = new(SymbolEqualityComparer.Default);
    /// <summary>
    /// Symbols overwritten by a plain assignment or an initialized declaration. These are filled
    /// even when the value yields no methods, so a symbol can be here without a key in Assignments.
    /// </summary>
    private readonly HashSet<ISymbol> _killAssignmentTargets = new(SymbolEqualityComparer.Default);
    public IReadOnlyDictionary<ISymbol, HashSet<IMethodSymbol>> Assignments => _assignments;

    public IReadOnlyCollection<ISymbol> KillAssignmentTargets => _killAssignmentTargets;
    
    public AssignmentLambdaVisitor(ITieSyntaxVisitor<IMethodSymbol> syntaxLambdaVisitor, IOperation op, SemanticModel model, IFlowReferenceSolver solver) : base(op)
    {
        _syntaxLambdaVisitor = syntaxLambdaVisitor;
        _semanticModel = model;
        _solver = solver;
    }

    /// <summary>
    /// The per-operation hook of the base class is deliberately empty; all collection happens in
    /// the Visit overrides below.
    /// </summary>
    protected override void ExecuteGoalForIOperation(IOperation operation)
    {
    }

    public override void VisitExpressionStatement(IExpressionStatementOperation operation)
    {
        base.VisitExpressionStatement(operation);
    }

    /// <summary>
    /// For a case like `a = () =&gt; 1;`, `a` is added to the kill set, and the lambda's symbol is
    /// added to Assignments[a] through whichever pass observes it. Both passes add to one set, so a
    /// method found by both is stored once.
    /// </summary>
    public override void VisitSimpleAssignment(ISimpleAssignmentOperation operation)
    {
        var target = GetAssignedSymbol(operation.Target);
        if (target is not null && operation.Value is not null)
        {
            _killAssignmentTargets.Add(target);

            // The operation-based pass uses a new visitor for each value, so nothing carries over
            // from earlier assignments.
            var exprVisitor = new ExpressionLambdaVisitor(operation.Value, _solver, _semanticModel);
            exprVisitor.Visit(operation.Value);
            foreach (var lambda in exprVisitor.ObservedSymbols)
            {
                if (!_assignments.TryGetValue(target, out var lambdas))
                {
                    _assignments[target] = lambdas = [];
                }
                lambdas.Add(lambda);
            }

            // The syntax visitor instance is shared across every assignment this visitor handles.
            // Without clearing it, methods seen in an earlier value would also be credited to this
            // target.
            _syntaxLambdaVisitor.ClearObserved();
            _syntaxLambdaVisitor.Visit(operation.Value.Syntax);
            foreach (var lambda in _syntaxLambdaVisitor.GetObserved())
            {
                if (!_assignments.TryGetValue(target, out var lambdas))
                {
                    _assignments[target] = lambdas = [];
                }
                lambdas.Add(lambda);
            }
        }
        base.VisitSimpleAssignment(operation);
    }

    public override void VisitDeconstructionAssignment(IDeconstructionAssignmentOperation operation)
    {
        // Only tuple-shaped targets are handled. Each element that resolves to a symbol is paired
        // with the whole right-hand value, not with the matching element of it.
        if (operation.Target is ITupleOperation targetTuple && operation.Value is not null)
        {
            foreach (var element in targetTuple.Elements)
            {
                var target = GetAssignedSymbol(element);
                if (target is not null)
                {
                    var exprVisitor = new ExpressionLambdaVisitor(operation.Value, _solver, _semanticModel);
                    exprVisitor.Visit(operation.Value);
                    foreach (var lambda in exprVisitor.ObservedSymbols)
                    {
                        if (!_assignments.TryGetValue(target, out var lambdas))
                        {
                            _assignments[target] = lambdas = [];
                        }
                        lambdas.Add(lambda);
                    }
                }
            }
        }
        base.VisitDeconstructionAssignment(operation);
    }

    /// <summary>
    /// Compound forms such as `+=` add the observed methods to the target's set but do not mark the
    /// target as killed.
    /// </summary>
    public override void VisitCompoundAssignment(ICompoundAssignmentOperation operation)
    {
        var target = GetAssignedSymbol(operation.Target);
        if (target is not null && operation.Value is not null)
        {
            var exprVisitor = new ExpressionLambdaVisitor(operation.Value, _solver, _semanticModel);
            exprVisitor.Visit(operation.Value);
            foreach (var lambda in exprVisitor.ObservedSymbols)
            {
                if (!_assignments.TryGetValue(target, out var lambdas))
                {
                    _assignments[target] = lambdas = [];
                }
                lambdas.Add(lambda);
            }
            //syntax lambdas ignored here
        }
        base.VisitCompoundAssignment(operation);
    }

    /// <summary>
    /// Each declarator is visited here explicitly before the base walk continues.
    /// </summary>
    public override void VisitVariableDeclaration(IVariableDeclarationOperation operation)
    {
        foreach (var variable in operation.Declarators)
        {
            Visit(variable);
        }
        base.VisitVariableDeclaration(operation);
    }

    /// <summary>
    /// The declared symbol is used directly as the key, so no GetAssignedSymbol lookup is needed.
    /// The same two passes run as for a plain assignment, but only when an initializer is present.
    /// </summary>
    public override void VisitVariableDeclarator(IVariableDeclaratorOperation operation)
    {
        if (operation.Symbol is not null)
        {
            if (operation.Initializer?.Value is not null)
            {
                _killAssignmentTargets.Add(operation.Symbol);

                var exprVisitor = new ExpressionLambdaVisitor(operation.Initializer.Value, _solver, _semanticModel);
                exprVisitor.Visit(operation.Initializer.Value);
                foreach (var lambda in exprVisitor.ObservedSymbols)
                {
                    if (!_assignments.TryGetValue(operation.Symbol, out var lambdas))
                    {
                        _assignments[operation.Symbol] = lambdas = [];
                    }
                    lambdas.Add(lambda);
                }

                _syntaxLambdaVisitor.ClearObserved();
                _syntaxLambdaVisitor.Visit(operation.Initializer.Value.Syntax);
                foreach (var lambda in _syntaxLambdaVisitor.GetObserved())
                {
                    if (!_assignments.TryGetValue(operation.Symbol, out var lambdas))
                    {
                        _assignments[operation.Symbol] = lambdas = [];
                    }
                    lambdas.Add(lambda);
                }
            }
        }
        base.VisitVariableDeclarator(operation);
    }

    /// <summary>
    /// Event `+=` and `-=` both land here. Their handler methods are added to the event symbol's
    /// set, and the event is not marked as killed.
    /// </summary>
    public override void VisitEventAssignment(IEventAssignmentOperation operation)
    {
        var target = GetAssignedSymbol(operation.EventReference);
        if (target is not null && operation.HandlerValue is not null)
        {
            var exprVisitor = new ExpressionLambdaVisitor(operation.HandlerValue, _solver, _semanticModel);
            exprVisitor.Visit(operation.HandlerValue);
            foreach (var lambda in exprVisitor.ObservedSymbols)
            {
                if (!_assignments.TryGetValue(target, out var lambdas))
                {
                    _assignments[target] = lambdas = [];
                }
                lambdas.Add(lambda);
            }
        }
        base.VisitEventAssignment(operation);
    }

    public override void VisitObjectOrCollectionInitializer(IObjectOrCollectionInitializerOperation operation)
    {
        foreach (var initializer in operation.Initializers)
        {
            Visit(initializer);
        }
        base.VisitObjectOrCollectionInitializer(operation);
    }

    /// <summary>
    /// Ref and out arguments count as writes to the variable passed in. Its symbol becomes the
    /// target, and the argument expression itself is scanned for methods.
    /// </summary>
    public override void VisitArgument(IArgumentOperation operation)
    {
        if (operation.Parameter is not null)
        {
            switch (operation.Parameter.RefKind)
            {
                case RefKind.Out:
                case RefKind.Ref:
                    if (operation.Value is not null)
                    {
                        var target = GetAssignedSymbol(operation.Value);
                        if (target is not null)
                        {
                            var exprVisitor = new ExpressionLambdaVisitor(operation.Value, _solver, _semanticModel);
                            exprVisitor.Visit(operation.Value);
                            foreach (var lambda in exprVisitor.ObservedSymbols)
                            {
                                if (!_assignments.TryGetValue(target, out var lambdas))
                                {
                                    _assignments[target] = lambdas = [];
                                }
                                lambdas.Add(lambda);
                            }
                        }
                    }
                    break;
            }
        }
        base.VisitArgument(operation);
    }

    /// <summary>
    /// When the solver maps this capture reference to exactly one operation, that operation is
    /// walked in its place.
    /// </summary>
    public override void VisitFlowCaptureReference(IFlowCaptureReferenceOperation operation)
    {
        var resolved = _solver.GetOneToOneOrNull(operation);
        if (resolved is not null)
        {
            // The predicate matches an operation with the same syntax node and span as the
            // resolved one. When hasMatchingParent finds such a match, the resolved operation is
            // not visited again from here, and the ordinary base walk runs instead.
            var matchResolved = ScopeUtil.hasMatchingParent(operation, op => op.Syntax == resolved.Syntax && op.Syntax.Span == resolved.Syntax.Span);
            if (!matchResolved)
            {
                Visit(resolved);
                return; //VisitFlowCaptureReference  is not called for te capture reference directly
            }
        }
        base.VisitFlowCaptureReference(operation);
    }

    /// <summary>
    /// Target resolution for every assignment form is delegated here, so a null result makes that
    /// assignment add nothing.
    /// </summary>
    private ISymbol? GetAssignedSymbol(IOperation? target)
        => TieTypeAnalyzer.GetISymbol(target, _semanticModel, _solver);
}
