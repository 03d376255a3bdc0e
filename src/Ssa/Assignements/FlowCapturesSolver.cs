/*
 * Resolves flow-capture operations from a Roslyn control flow graph back to the values they
 * captured, using a FlowCaptureSlotsAnalysis supplied by the caller. It also indexes every
 * operation in the graph by its syntax node. The constructor walks each block's operations and
 * branch value, plus all their descendants, into that index, so GetOperationsBySyntaxNode depends
 * on construction having finished; Resolve does not use the index.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.FlowAnalysis;

namespace PeltaRo.Ssa.Assignements;

sealed class FlowCapturesSolver : IFlowReferenceSolver {
    /// <summary>
    /// Several operations can share one syntax node, so each node maps to a list kept in walk
    /// order.
    /// </summary>
    private readonly Dictionary<SyntaxNode, List<IOperation>> _syntaxNodeMap;
    private readonly SemanticModel _semanticModel;
    private readonly ControlFlowGraph _graph;
    private readonly PeltaRo.SSA.Assignements.FlowCaptureSlotsAnalysis _analyze;

    internal class CaptureEntry {
        public IFlowCaptureOperation FlowCapture { get; }

        public CaptureEntry(IFlowCaptureOperation flowCapture) {
            FlowCapture = flowCapture;
        }
    }

    private readonly List<CaptureEntry> _allCaptures = new List<CaptureEntry>();

    public FlowCapturesSolver(ControlFlowGraph graph, SemanticModel semanticModel, PeltaRo.SSA.Assignements.FlowCaptureSlotsAnalysis analyze) {
        _graph = graph;
        _syntaxNodeMap = new Dictionary<SyntaxNode, List<IOperation>>();
        _analyze = analyze;
        _semanticModel = semanticModel;
        foreach (var block in graph.Blocks) {
            foreach (var operation in block.Operations) {
                AddOperationToSyntaxMap(operation);
                AddChildSyntaxNodes(operation);
            }
            if (block.BranchValue is not null) {
                AddOperationToSyntaxMap(block.BranchValue);
                AddChildSyntaxNodes(block.BranchValue);
            }
        }
    }

    private void AddOperationToSyntaxMap(IOperation? operation) {
        if (operation == null || operation.Syntax == null) {
            return;
        }
        if (!_syntaxNodeMap.TryGetValue(operation.Syntax, out var list)) {
            list = new List<IOperation>();
            _syntaxNodeMap[operation.Syntax] = list;
        }
        list.Add(operation);
    }

    private void AddChildSyntaxNodes(IOperation? operation) {
        if (operation == null) {
            return;
        }
        foreach (var child in operation.ChildOperations) {
            AddOperationToSyntaxMap(child);
            AddChildSyntaxNodes(child);
        }
    }

    /// <summary>
    /// Dispatches by kind: a capture reference goes through the slot analysis, a capture itself is
    /// unwrapped to its Value, and any other operation resolves to itself.
    /// </summary>
    public IReferenceSolver.ReferenceResolutionResult Resolve(IOperation operation) {
        if (operation is IFlowCaptureReferenceOperation flowCaptureReference) {
            return this.Resolve(flowCaptureReference);
        }
        if (operation is IFlowCaptureOperation flowCapture) {
            return new IReferenceSolver.ReferenceResolutionResult(flowCapture.Value);
        }
        return new IReferenceSolver.ReferenceResolutionResult(operation);
    }

    public IReferenceSolver.ReferenceResolutionResult Resolve(IFlowCaptureReferenceOperation flowCaptureReference) {
        // Zero captures give a result holding a null operation, one gives that capture's value
        // directly, and more give an array of every captured value, for example the two arms of a
        // conditional expression.
        var captures = _analyze.GetCaptures(flowCaptureReference);
        if (captures.Length == 0) {
            return new IReferenceSolver.ReferenceResolutionResult(default(IOperation)!);
        }
        if (captures.Length == 1) {
            return new IReferenceSolver.ReferenceResolutionResult(captures[0].Value);
        }
        return new IReferenceSolver.ReferenceResolutionResult(captures.Select(r => r.Value).ToArray());
    }

    /// <summary>
    /// Returns the index's own list, so callers see operations in the order the constructor found
    /// them; a null or unknown node gives an empty array.
    /// </summary>
    public IReadOnlyList<IOperation> GetOperationsBySyntaxNode(SyntaxNode syntaxNode) {
        if (syntaxNode == null) {
            return Array.Empty<IOperation>();
        }
        if (_syntaxNodeMap.TryGetValue(syntaxNode, out var operations)) {
            return operations;
        }
        return Array.Empty<IOperation>();
    }
}
