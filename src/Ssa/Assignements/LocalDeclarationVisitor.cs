/*
 * Walks one operation tree and records local declarators, plus assignments whose target names a
 * declared local. Construct it with the root, then call Visit once before reading
 * LocalDeclarations and Assignments; results accumulate, so a second Visit appends again.
 * Declarators and assignments that the retarget helper reports are left out. Declarations are
 * gathered in walk order, so an assignment is matched only against declarators seen before it,
 * unless the local reference's own syntax is a declarator.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Operations;

namespace PeltaRo.Ssa.Assignements;

/// <summary>
/// Visitor that collects local variable declarations and assignments within an operation tree.
/// </summary>
sealed class LocalDeclarationVisitor : OperationWalker {
    private readonly List<IVariableDeclaratorOperation> _localDeclarations;
    private readonly List<IAssignmentOperation> _assignments;
    private readonly IOperation operation;
    private readonly IFlowReferenceSolver _solver;
    private readonly Environment.IFieldRetargetedHelper _retarget_helper;

    public LocalDeclarationVisitor(IOperation operation, IFlowReferenceSolver solver, Environment.IFieldRetargetedHelper helper) {
        _localDeclarations = new List<IVariableDeclaratorOperation>();
        _assignments = new List<IAssignmentOperation>();
        this.operation = operation;
        _solver = solver;
        _retarget_helper = helper;
    }

    public void Visit() {
        Visit(operation);
    }

    /// <summary>
    /// Gets the collected local variable declarations.
    /// </summary>
    public IReadOnlyList<IVariableDeclaratorOperation> LocalDeclarations => _localDeclarations;

    /// <summary>
    /// Gets the collected assignment operations.
    /// </summary>
    public IReadOnlyList<IAssignmentOperation> Assignments => _assignments;

    /// <summary>
    /// Skipped declarators are still walked into, so assignments inside their initializers are
    /// still seen.
    /// </summary>
    public override void VisitVariableDeclarator(IVariableDeclaratorOperation operation) {
        if (!_retarget_helper.IsRetargeted(operation)) {
            _localDeclarations.Add(operation);
        }
        base.VisitVariableDeclarator(operation);
    }

    public override void VisitSimpleAssignment(ISimpleAssignmentOperation operation) {
        ProcessAssignment(operation);
        base.VisitSimpleAssignment(operation);
    }

    public override void VisitCompoundAssignment(ICompoundAssignmentOperation operation) {
        ProcessAssignment(operation);
        base.VisitCompoundAssignment(operation);
    }

    public override void VisitCoalesceAssignment(ICoalesceAssignmentOperation operation) {
        ProcessAssignment(operation);
        base.VisitCoalesceAssignment(operation);
    }

    public override void VisitDeconstructionAssignment(IDeconstructionAssignmentOperation operation) {
        ProcessAssignment(operation);
        base.VisitDeconstructionAssignment(operation);
    }

    /// <summary>
    /// Each assignment is added at most once, at its first matching local; for a target with no
    /// locals the loop body, retarget check included, never runs. Example: for (a, b) = (1, 2) with
    /// only b declared earlier, a fails both tests and b passes, so the assignment is added once.
    /// </summary>
    void ProcessAssignment(IAssignmentOperation operation) {

        foreach (var localRef in ExtractLocals(operation.Target)) {
            if (_retarget_helper.IsRetargeted(operation)) break;
            if (IsLocalVariableDeclared(localRef.Local) || IsHavingLocalDeclarationSyntax(localRef)) {
                _assignments.Add(operation);
                break;
            }
        }
    }

    /// <summary>
    /// Tuple targets are flattened through TupleIterator and only their local references are kept.
    /// A single local reference gives one item, and any other target, such as a field, gives an
    /// empty list, so that assignment is never recorded.
    /// </summary>
    List<ILocalReferenceOperation> ExtractLocals(IOperation? operation) {
        var list = new List<ILocalReferenceOperation>();
        var targetSolver = new Variables.ToTargetSolver(_solver);
        if (operation is ITupleOperation tuple) {
            foreach (var item in new Variables.TupleIterator(tuple, targetSolver)) {
                if (item is ILocalReferenceOperation locRef) {
                    list.Add(locRef);
                }
            }
            return list;
        }


        if (operation is ILocalReferenceOperation localRef) {
            list.Add(localRef);
        }
        return list;
    }

    /// <summary>
    /// Like VisitVariableDeclarator, this adds every non-retargeted declarator, and the base walk
    /// then visits those declarators again, so each one is listed twice.
    /// </summary>
    public override void VisitVariableDeclarationGroup(IVariableDeclarationGroupOperation operation) {
        foreach (var a in operation.Declarations) {
            foreach (IVariableDeclaratorOperation declarator in a.Declarators) {
                if (!_retarget_helper.IsRetargeted(declarator))
                    _localDeclarations.Add(declarator);
            }
        }
        
        base.VisitVariableDeclarationGroup(operation);
    }

    /// <summary>
    /// Linear scan, by symbol equality, over every declarator collected so far.
    /// </summary>
    bool IsLocalVariableDeclared(ILocalSymbol localSymbol) {
        foreach (var declaration in _localDeclarations) {
            if (declaration.Symbol.Equals(localSymbol)) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Lets an assignment count even when its local has not been collected yet, provided the
    /// reference's syntax is a declarator.
    /// </summary>
    bool IsHavingLocalDeclarationSyntax(ILocalReferenceOperation localReference) {
        return localReference.Syntax is VariableDeclaratorSyntax;
    }
}
