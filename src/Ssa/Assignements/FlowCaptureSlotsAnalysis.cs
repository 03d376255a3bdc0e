/*
 * For each flow-capture reference in a control-flow graph, finds the flow-capture operations whose
 * value may reach it, using a forward dataflow pass over CfgNode objects. The constructor first
 * indexes the block ordinal of each reference and each capture. It then runs a worklist until
 * nothing changes. The state maps each capture id to the captures that may reach that point: a
 * capture replaces the set for its id, and a block's entry state is the union of its predecessors'
 * exit states. With null input the constructor logs and returns at once, so every lookup then
 * comes back empty or -1.
 */
using System.Collections.Immutable;
using PeltaRo.Logging;
using PeltaRo.Model;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.FlowAnalysis;
using Microsoft.CodeAnalysis.Operations;

namespace PeltaRo.SSA.Assignements
{
    public sealed class FlowCaptureSlotsAnalysis
    {
        /// <summary>
        /// Null only when the constructor was given null.
        /// </summary>
        private readonly IReadOnlyList<CfgNode> _nodes;

        /// <summary>
        /// Each entry is overwritten every time its block is reprocessed. A block's last run uses
        /// its predecessors' final exit states, so the kept value is the settled result.
        /// </summary>
        private readonly Dictionary<IFlowCaptureReferenceOperation, ImmutableArray<IFlowCaptureOperation>> _refToDefs = [];
        /// <summary>
        /// Every node's ordinal gets a list, even an empty one; references appear in tree pre-order
        /// without repeats.
        /// </summary>
        private readonly Dictionary<int, List<IFlowCaptureReferenceOperation>> _blockOrdinalToReferences = [];
        private readonly Dictionary<IFlowCaptureReferenceOperation, int> _referenceToBlockOrdinal = [];
        private readonly Dictionary<IFlowCaptureOperation, int> _captureToBlockOrdinal = [];

        public FlowCaptureSlotsAnalysis(IEnumerable<CfgNode> nodes)
        {
            if (nodes is null)
            {
                LogManager.Instance.Log(new Message(Severity.Debug, "Null_Input_For_FlowCaptureSlotChecks"));
                return;
            }
            // The input is copied to a list only when it is not already an IReadOnlyList, because
            // the nodes are walked more than once.
            _nodes = nodes as IReadOnlyList<CfgNode> ?? nodes.ToList();
            BuildBlockOrdinalReferenceMap();
            Run();
        }

        public IReadOnlyList<IFlowCaptureReferenceOperation> GetReferencesForBlockOrdinal(int blockOrdinal)
        {
            // An ordinal that belongs to none of the given nodes gets a fresh empty list.
            if (_blockOrdinalToReferences.TryGetValue(blockOrdinal, out var list))
                return list;

            return [];
        }

        public int GetBlockOrdinalForReference(IFlowCaptureReferenceOperation reference)
        {
            if (_referenceToBlockOrdinal.TryGetValue(reference, out var ordinal))
                return ordinal;

            // -1 means the reference lies in none of the given nodes' blocks.
            return -1;
        }

        public int GetBlockOrdinalForCapture(IFlowCaptureOperation capture)
        {
            if (_captureToBlockOrdinal.TryGetValue(capture, out var ordinal))
                return ordinal;

            // -1 means the capture lies in none of the given nodes' blocks.
            return -1;
        }

        private void BuildBlockOrdinalReferenceMap()
        {
            _blockOrdinalToReferences.Clear();
            _referenceToBlockOrdinal.Clear();
            _captureToBlockOrdinal.Clear(); 

            foreach (var node in _nodes)
            {
                // Nodes that share a block ordinal also share one list.
                var ordinal = node.BasicBlock.Ordinal;

                if (!_blockOrdinalToReferences.TryGetValue(ordinal, out var list))
                {
                    list = [];
                    _blockOrdinalToReferences[ordinal] = list;
                }

                foreach (var op in node.BasicBlock.Operations)
                {
                    VisitOperationTreeForTestMap(op, ordinal, list);
                }

                // The branch condition is not part of Operations, so it is walked separately;
                // references used only in a condition would otherwise be missed.
                if (node.BasicBlock.BranchValue is { } branch)
                {
                    VisitOperationTreeForTestMap(branch, ordinal, list);
                }
            }
        }
        private void VisitOperationTreeForTestMap(
            IOperation op,
            int ordinal,
            List<IFlowCaptureReferenceOperation> list)
        {
            // The Contains check keeps a reference listed once per block even if the tree walk
            // reaches it again.
            if (op is IFlowCaptureReferenceOperation refOp && !list.Contains(refOp))
            {
                list.Add(refOp);
                _referenceToBlockOrdinal[refOp] = ordinal;
            }
            // There is no early exit here, so references nested inside a capture's value are still
            // indexed.
            if (op is IFlowCaptureOperation capOp)
            {
                _captureToBlockOrdinal[capOp] = ordinal;
            }

            foreach (var child in op.ChildOperations)
            {
                VisitOperationTreeForTestMap(child, ordinal, list);
            }
        }


        public ImmutableArray<IFlowCaptureOperation> GetCaptures(IFlowCaptureReferenceOperation reference)
        {
            // Unlike the constructor, this method throws on null instead of returning empty.
            if (reference is null)
            {
                LogManager.Instance.Log(new Message(Severity.Debug, "Null_Input_For_FlowCaptureSlotChecks"));
                throw new ArgumentNullException(nameof(reference));
            }
            // A reference the walk never reached also yields empty, the same result as a reference
            // that no capture reaches.
            return _refToDefs.TryGetValue(reference, out var defs)
                ? defs : ImmutableArray<IFlowCaptureOperation>.Empty;
        }

        public IFlowCaptureOperation? GetUniqueCaptureOrNull(IFlowCaptureReferenceOperation reference)
        {
            var defs = GetCaptures(reference);
            // Returns null both when no capture reaches the reference and when several do; for
            // example, if two branches each capture id 0 before they join, there are two.
            if (defs.Length != 1) 
                return null;
            return defs[0];
        }

        private void Run()
        {
            // Per node, the capture-id state at the block's entry and at its exit, each starting
            // empty.
            var inMap = new Dictionary<CfgNode, Dictionary<CaptureId, ImmutableHashSet<IFlowCaptureOperation>>>();
            var outMap = new Dictionary<CfgNode, Dictionary<CaptureId, ImmutableHashSet<IFlowCaptureOperation>>>();

            foreach (var n in _nodes)
            {
                inMap[n] = new();
                outMap[n] = new();
            }

            // Seeding with every node makes each block run at least once, even one whose
            // predecessors never change.
            var worklist = new Queue<CfgNode>(_nodes);

            while (worklist.Count > 0)
            {
                var n = worklist.Dequeue();

                Dictionary<CaptureId, ImmutableHashSet<IFlowCaptureOperation>> inState;
                // A block with no predecessors starts from an empty state, so its references to an
                // id that is not yet captured get no captures.
                if (n.Predecessors is null || n.Predecessors.Count == 0)
                    inState = new();
                else
                    inState = MergeMaps(n.Predecessors.Select(p => outMap[p]));

                inMap[n] = inState;

                var outState = ApplyNode(n, inState);
                // Successors are queued again only when this exit state changes. Since entry sets
                // only grow by union and there are finitely many captures, the loop settles.
                if (!MapsEqual(outMap[n], outState))
                {
                    outMap[n] = outState;

                    if(n.Successors != null)
                        foreach (var s in n.Successors)
                            worklist.Enqueue(s);
                }
            }
        }

        private Dictionary<CaptureId, ImmutableHashSet<IFlowCaptureOperation>> ApplyNode(CfgNode node, Dictionary<CaptureId, ImmutableHashSet<IFlowCaptureOperation>> inState)
        {
            // Working on a copy leaves the stored entry state untouched; a shallow copy is enough
            // because the sets are immutable.
            var state = CloneMap(inState);
            var bb = node.BasicBlock;

            foreach (var op in bb.Operations)
            {
                VisitOperationTree(op, state);
            }

            if (bb.BranchValue is { } cond)
            {
                VisitOperationTree(cond, state);
            }

            return state;
        }

        private void VisitOperationTree(
            IOperation root,
            Dictionary<CaptureId, ImmutableHashSet<IFlowCaptureOperation>> state)
        {
            // Descendants come in pre-order, so a reference later in the block sees a capture made
            // earlier in the same block.
            foreach (var op in root.DescendantsAndSelf())
            {
                if (op is IFlowCaptureOperation capOp)
                {
                    // The capture replaces any earlier set for its id. For example, if block 1 and
                    // block 2 each capture id 0 and both lead into block 3, a reference there gets
                    // both; a new capture in block 3 would cut that back to one.
                    state[capOp.Id] = ImmutableHashSet.Create(capOp);
                    continue;
                }

                if (op is IFlowCaptureReferenceOperation refOp)
                {
                    if (state.TryGetValue(refOp.Id, out var defs))
                        _refToDefs[refOp] = defs.ToImmutableArray();
                    else
                        _refToDefs[refOp] = ImmutableArray<IFlowCaptureOperation>.Empty;
                }
            }
        }

        private static Dictionary<CaptureId, ImmutableHashSet<IFlowCaptureOperation>> CloneMap(
            Dictionary<CaptureId, ImmutableHashSet<IFlowCaptureOperation>> source)
        {
            // Copying only the keys is enough: the value sets are immutable and are shared safely.
            var clone = new Dictionary<CaptureId, ImmutableHashSet<IFlowCaptureOperation>>(source.Count);
            foreach (var kvp in source)
                clone[kvp.Key] = kvp.Value;
            return clone;
        }

        private static Dictionary<CaptureId, ImmutableHashSet<IFlowCaptureOperation>> MergeMaps(
            IEnumerable<Dictionary<CaptureId, ImmutableHashSet<IFlowCaptureOperation>>> maps)
        {
            var result = new Dictionary<CaptureId, ImmutableHashSet<IFlowCaptureOperation>>();

            foreach (var m in maps)
            {
                foreach (var kvp in m)
                {
                    // An id that is missing from one predecessor just keeps the other
                    // predecessor's set; being absent is not treated as a separate possible value.
                    if (result.TryGetValue(kvp.Key, out var existing))
                        result[kvp.Key] = existing.Union(kvp.Value);
                    else
                        result[kvp.Key] = kvp.Value;
                }
            }

            return result;
        }

        private static bool MapsEqual(
            Dictionary<CaptureId, ImmutableHashSet<IFlowCaptureOperation>> left,
            Dictionary<CaptureId, ImmutableHashSet<IFlowCaptureOperation>> right)
        {
            if (ReferenceEquals(left, right)) 
                return true;
            if (left.Count != right.Count) 
                return false;

            foreach (var kvp in left)
            {
                if (!right.TryGetValue(kvp.Key, out var other)) 
                    return false;
                // SetEquals compares contents, so a freshly built set that is equal to the old one
                // does not count as a change.
                if (!kvp.Value.SetEquals(other)) 
                    return false;
            }
            return true;
        }

        // === TEST/ DEBUG HELPERS ===

        internal Dictionary<IFlowCaptureReferenceOperation, ImmutableArray<IFlowCaptureOperation>> RefToDefsForTest
            => _refToDefs;

        /// <summary>
        /// Null when the constructor received null.
        /// </summary>
        internal IReadOnlyList<CfgNode> NodesForTest
            => _nodes;
    }
}
