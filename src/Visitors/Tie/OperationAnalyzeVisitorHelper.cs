/*
 * Walks an operation tree, collecting the type symbols that match TSymbol from the operations it
 * visits, and records which operations were visited in scope. Visit adds each operation to
 * IOperationInScope and runs ExecuteGoalForIOperation only while IsSkipped is false, then calls
 * base.Visit. The per-kind overrides push a true skip flag around parts such as call and
 * object-creation children, conditions, switch values, property references and patterns, so those
 * sub-trees are not recorded or collected while the flag is set. The collected set is exposed
 * through ObservedSymbols, and IsInScope reports whether a given operation was recorded.
 */
using PeltaRo.Visitors.Return;
using PeltaRo.Visitors.Walks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.FlowAnalysis;
using Microsoft.CodeAnalysis.Operations;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace PeltaRo.Visitors.Tie;

internal abstract class OperationAnalyzeVisitorHelper<TSymbol> : OperationInScopeTracker, IOperationAnalyzeHelper where TSymbol : ISymbol
{
    /// <summary>
    /// Set semantics drop duplicates, so a type seen many times appears once.
    /// </summary>
    private readonly HashSet<TSymbol> _observedSymbols;

    protected void AddObservedSymbol(TSymbol symbol)
    {
        _observedSymbols.Add(symbol);
    }

    protected void UnionObservedSymbols(IEnumerable<TSymbol>? symbols)
    {
        if (symbols is not null)
        {
            _observedSymbols.UnionWith(symbols);
        }
    }

    public IEnumerable<TSymbol> ObservedSymbols => _observedSymbols;

    /// <summary>
    /// Keeps the symbol only when it is a TSymbol; a null symbol fails the type test and returns
    /// false.
    /// </summary>
    protected bool TryCollectSymbol(ISymbol symbol)
    {
        if (symbol is TSymbol symbolMatch)
        {
            _observedSymbols.Add(symbolMatch);
            return true;
        }

        return false;
    }

    protected virtual void ExecuteGoalForIOperation(IOperation operation)
    {
        if (operation?.Type is not null)
        {
            TryCollectSymbol(operation.Type);
        }
    }

    public override void Visit(IOperation? operation)
    {
        if (operation is null)
            return;

        // The node itself is recorded before base.Visit runs, so an invocation or object creation
        // is recorded even though its override then pushes the skip flag for its children.
        if (!IsSkipped)
        {
            IOperationInScope.Add(operation);
            ExecuteGoalForIOperation(operation);
        }

        base.Visit(operation);
    }

    public OperationAnalyzeVisitorHelper(IOperation op) : base(op)
    {
        _observedSymbols = new HashSet<TSymbol>();
    }

    public override void VisitConversion(IConversionOperation operation)
    {
        TryCollectSymbol(operation.Type);
        TryCollectSymbol(operation.Operand?.Type);

        base.VisitConversion(operation);
    }

    public override void VisitObjectCreation(IObjectCreationOperation operation)
    {
        PushSkipFlag(true);
        DefaultVisit(operation);
        PopSkipFlag();
    }

    public override void VisitCoalesce(ICoalesceOperation operation)
    {
        // Only Value and then WhenNull are walked, each through Visit so the skip check applies to
        // them.
        this.Visit(operation.Value);

        this.Visit(operation.WhenNull);

    }

    public override void VisitInvocation(IInvocationOperation operation)
    {
        PushSkipFlag(true);
        DefaultVisit(operation);
        PopSkipFlag();
    }

    public override void VisitConditional(IConditionalOperation operation)
    {
        PushSkipFlag(true);
        Visit(operation.Condition);
        PopSkipFlag();

        Visit(operation.WhenTrue);
        Visit(operation.WhenFalse);
    }

    public override void VisitSwitch(ISwitchOperation operation)
    {
        PushSkipFlag(true);
        Visit(operation.Value);
        PopSkipFlag();

        // Only case bodies are visited; case labels and clauses are not walked here.
        foreach (var section in operation.Cases)
        {
            foreach (var body in section.Body)
            {
                Visit(body);
            }
        }
    }

    public override void VisitPropertyReference(IPropertyReferenceOperation operation)
    {
        PushSkipFlag(true);

        DefaultVisit(operation);

        PopSkipFlag();
    }

    public override void VisitIsPattern(IIsPatternOperation operation)
    {
        PushSkipFlag(true);
        Visit(operation.Pattern);
        PopSkipFlag();

        Visit(operation.Value);
    }

    public override void VisitSimpleAssignment(ISimpleAssignmentOperation operation)
    {
        if (operation.Target?.Type is not null)
        {
            TryCollectSymbol(operation.Target.Type);
        }

        base.VisitSimpleAssignment(operation);
    }

    public override void VisitCompoundAssignment(ICompoundAssignmentOperation operation)
    {
        if (operation.Target?.Type is not null)
        {
            TryCollectSymbol(operation.Target.Type);
        }

        base.VisitCompoundAssignment(operation);
    }

    bool IOperationAnalyzeHelper.IsInScope(IOperation operation)
    {
        return IOperationInScope.Contains(operation);
    }
}
