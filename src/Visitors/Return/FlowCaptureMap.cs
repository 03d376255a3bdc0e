/*
 * Records, per flow capture id, the operations and syntax nodes added under it, and later answers
 * which of them belong to a given flow capture reference. GetOperations asks an
 * IFlowReferenceSolver to resolve the reference to one or several operations. It then keeps each
 * recorded entry for that capture id that the match evaluator accepts against a resolved
 * operation. The default evaluator accepts all entries; SyntaxMatch accepts entries whose syntax
 * is the resolved node or whose span contains or lies inside the resolved span.
 */
using PeltaRo.Model;
using PeltaRo.Ssa.Assignements;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.FlowAnalysis;
using Microsoft.CodeAnalysis.Operations;

namespace PeltaRo.Visitors.Return;

public class FlowCaptureMap
{
    public class OperationWithSyntax
    {
        public Operation Operation { get; }
        public SyntaxNode Syntax { get; }

        public OperationWithSyntax(Operation operation, SyntaxNode syntax)
        {
            Operation = operation;
            Syntax = syntax;
        }
    }

    public delegate bool MatchEvaluator(OperationWithSyntax opWithSyntax, IOperation resolvedIOp);

    public static bool AlwaysMatch(OperationWithSyntax opWithSyntax, IOperation resolvedIOp) { return true; }

    /// <summary>
    /// E.g. a recorded span 10..30 and a resolved span 15..20 match because one contains the other,
    /// while 10..30 against 35..40 does not; a null syntax on either side is no match.
    /// </summary>
    public static bool SyntaxMatch(OperationWithSyntax opWithSyntax, IOperation resolvedIOp)
    {
        if (opWithSyntax?.Syntax == null || resolvedIOp?.Syntax == null)
            return false;

        if (opWithSyntax.Syntax != resolvedIOp.Syntax &&
            !opWithSyntax.Syntax.Span.Contains(resolvedIOp.Syntax.Span) &&
            !resolvedIOp.Syntax.Span.Contains(opWithSyntax.Syntax.Span))
        {
            return false;
        }

        return true;
    }

    private readonly Dictionary<CaptureId, List<OperationWithSyntax>> _capturesById = new();

    public void Add(CaptureId captureId, Operation operation, SyntaxNode syntax)
    {
        if (!_capturesById.TryGetValue(captureId, out var opList))
        {
            opList = new List<OperationWithSyntax>();
            _capturesById[captureId] = opList;
        }

        opList.Add(new OperationWithSyntax(operation, syntax));
    }

    public void Clear()
    {
        _capturesById.Clear();
    }

    /// <summary>
    /// Returns null instead of an empty list when nothing matches: when the solver is null, when
    /// the capture id was never added, or when the status is neither one-to-one nor one-to-many. An
    /// entry accepted for two resolved operations is added twice.
    /// </summary>
    public List<Operation>? GetOperations(IFlowCaptureReferenceOperation flowCaptureReference, IFlowReferenceSolver flowReferenceSolver, MatchEvaluator? matchEvaluator = null)
    {
        matchEvaluator ??= AlwaysMatch;

        var result = new List<Operation>();

        var captureId = flowCaptureReference.Id;

        if (flowReferenceSolver != null && _capturesById.TryGetValue(captureId, out var opList))
        {
            var resolution = flowReferenceSolver.Resolve(flowCaptureReference);

            if (resolution.Status == IReferenceSolver.ReferenceResolutionStatus.OneToOne && resolution.Operation != null)
            {
                AddMatchingOperations(resolution.Operation, opList, result, matchEvaluator);
            }
            else if (resolution.Status == IReferenceSolver.ReferenceResolutionStatus.OneToMany && resolution.Operations != null)
            {
                foreach (var resolvedIOp in resolution.Operations)
                {
                    AddMatchingOperations(resolvedIOp, opList, result, matchEvaluator);
                }
            }
        }

        return result.Count > 0 ? result : null;
    }

    private void AddMatchingOperations(IOperation resolvedIOp, List<OperationWithSyntax> opList, List<Operation> results, MatchEvaluator matchEvaluator)
    {
        if (resolvedIOp == null) return;

        foreach (var opWithSyntax in opList)
        {
            if (opWithSyntax?.Operation != null && matchEvaluator(opWithSyntax, resolvedIOp))
            {
                results.Add(opWithSyntax.Operation);
            }
        }
    }
}
