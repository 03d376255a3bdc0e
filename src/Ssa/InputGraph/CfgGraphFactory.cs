/*
 * Builds the CfgNode graph used for SSA from a Roslyn ControlFlowGraph. CreateCfgNodes makes one
 * node per basic block and indexes the nodes by block and by Id; the Id map is looked up with
 * region block ordinals. After the try/catch visitor adds its links, each block gets its
 * predecessors recorded and its conditional and fall-through branches wired, with flow routed
 * through finally regions. Any node other than Id 0 left without predecessors is logged and raises
 * one of two static flags, and CreateDirectedGraph then prunes unreachable nodes through
 * CfgCleaner. The flags are process-wide and only the Reset methods clear them.
 */
using PeltaRo.Logging;
using PeltaRo.Model;
using PeltaRo.SSA.ToolKit;
using PeltaRo.SSA.ToolKit.ControlFlow;
using PeltaRo.SSA.ToolKit.Regions;
using PeltaRo.SSA.LengauerTarjan;
using Microsoft.CodeAnalysis.FlowAnalysis;

namespace PeltaRo.SSA.InputGraph
{
    internal sealed class CfgGraphFactory
    {
        /// <summary>
        /// Shared by every build in the process; once true, each flag stays true until its Reset
        /// method runs.
        /// </summary>
        private static bool _testVerificationIssueObservedForPredecessors = false;
        private static bool _testVerificationIssueObservedForPredecessorsButMarkedAsUnreachable = false;

        public static bool TestVerificationIssueObservedForPredecessors
        {
            get => _testVerificationIssueObservedForPredecessors;
            // A false flag accepts any value, but a true one only accepts true: after it is set to
            // true, assigning false leaves it true.
            set
            {
                if (!_testVerificationIssueObservedForPredecessors || value == true)
                {
                    _testVerificationIssueObservedForPredecessors = value;
                }
            }
        }

        public static void
            ResetIssueObservedForPredecessors() // separate methode to mark things as test only and avoid sonarqube automatic changes
        {
            _testVerificationIssueObservedForPredecessors = false;
        }

        public static bool TestVerificationIssueObservedForPredecessorsButMarkedAsUnreachable
        {
            get => _testVerificationIssueObservedForPredecessorsButMarkedAsUnreachable;
            set
            {
                if (!_testVerificationIssueObservedForPredecessorsButMarkedAsUnreachable || value == true)
                {
                    _testVerificationIssueObservedForPredecessorsButMarkedAsUnreachable = value;
                }
            }
        }

        public static void
            ResetIssueObservedForPredecessorsButMarkedAsUnreachable() // separate methode to mark things as test only and avoid sonarqube automatic changes
        {
            _testVerificationIssueObservedForPredecessorsButMarkedAsUnreachable = false;
        }

        /// <summary>
        /// Cleaning runs only when CreateCfgNodes found a non-entry node with no predecessors;
        /// otherwise the graph wraps the node list unchanged.
        /// </summary>
        internal static CfgDirectedGraph CreateDirectedGraph(ControlFlowGraph cfg)
        {
            (var cfgNodes, var unreachableDetected) = CreateCfgNodes(cfg);
            var graph = new CfgDirectedGraph(cfgNodes);
            if (unreachableDetected)
            {
                graph = CfgCleaner.RemoveUnreachableNodes(graph);
            }

            return graph;
        }


        internal static (List<CfgNode>, bool) CreateCfgNodes(ControlFlowGraph cfg)
        {
            var nodes = cfg.Blocks.Select(block => new CfgNode(block)).ToList();
            var nodeMap = nodes.ToDictionary(node => node.BasicBlock);
            // ToDictionary throws ArgumentException if two nodes share a block or an Id.
            var ordinalMap = nodes.ToDictionary(node => node.Id);

            var visitor = new TryCatchControlFlowVisitor();
            visitor.Visit(cfg);
            // Try/catch links come from the visitor and are written through the Id map before any
            // block's own branches are processed.
            TryCatchAnalyzer.UpdateLinksFromVisitor(visitor, ordinalMap);

            var visitor2 = new NestedTryCatchControlFlowVisitorStack();
            // The nested try/finally stack is consulted only later, when a finally exit must be
            // routed to an inner finally region.
            visitor2.Visit(cfg);

            foreach (var block in cfg.Blocks)
            {
                if (nodeMap.TryGetValue(block, out var currentCfgNode))
                {
                    // Each block is handled in block order: Roslyn predecessors first, then the
                    // conditional branch, then the fall-through branch, and both branches go
                    // through the same finally handling.
                    HandlePredecessors(block, currentCfgNode, nodeMap);
                    HandleConditionalSuccessor(block, currentCfgNode, nodeMap, ordinalMap, visitor2);
                    HandleFinallyVariations(block.FallThroughSuccessor, currentCfgNode, nodeMap, ordinalMap, visitor2);
                }
                else
                    throw new NotSupportedException();
            }

            var unreachableDetected = false;
            foreach (var node in nodes)
            {
                // Node Id 0 is the entry and is allowed to have no predecessors.
                if (node.Predecessors.Count == 0 && node.Id != 0)
                {
                    // Roslyn's own IsReachable decides which flag is raised; both cases still
                    // count as unreachable for cleaning.
                    if (node.BasicBlock.IsReachable)
                    {
                        LogManager.Instance.Log(new Message(Severity.Debug, "Non_reachable_code_detected_but_reachable",
                            node.Id.ToString()));
                        TestVerificationIssueObservedForPredecessors = true;
                    }
                    else
                    {
                        LogManager.Instance.Log(new Message(Severity.Debug, "Non_reachable_code_detected",
                            node.Id.ToString()));
                        TestVerificationIssueObservedForPredecessorsButMarkedAsUnreachable = true;
                    }
                    unreachableDetected = true;
                }
            }


            return (nodes, unreachableDetected);
        }


        /// <summary>
        /// Wires one outgoing branch of a block, in one of three cases. A plain destination with no
        /// finally regions is linked to directly. A branch crossing finally regions enters the
        /// first finally and links that finally's exit onward. A branch with neither a destination
        /// nor finally regions only fills in missing predecessors for a reachable node.
        /// </summary>
        private static void HandleFinallyVariations(ControlFlowBranch? currentFlow,
            CfgNode currentCfgNode,
            Dictionary<BasicBlock, CfgNode> nodeMap,
            Dictionary<int, CfgNode> ordinalMap, NestedTryCatchControlFlowVisitorStack nested)
        {
            if (currentFlow.HasDestinationIn() && !currentFlow.HasFinallyRegionsIn())
            {
                /**
                 *  normal case with a continuous flow from the start to the end
                 */
                if (nodeMap.TryGetValue(currentFlow.Destination, out var nextCfgNode))
                {
                    CfgNodeUtil.ConnectNodesWithoutDuplicates(currentCfgNode, nextCfgNode);
                }

                // This is a fallback for a reachable block that still lacks predecessors at this
                // point: it is linked from the node whose Id is one less, so node 5 gets node 4 as
                // predecessor, and nothing happens if that Id is absent.
                if (currentCfgNode.Predecessors.Count == 0 && currentCfgNode.BasicBlock.IsReachable)
                {
                    //Searching the block before the current block
                    var searchedOrdinal = currentCfgNode.Id - 1;
                    if (ordinalMap.TryGetValue(searchedOrdinal, out var previousCfgNode))
                    {
                        CfgNodeUtil.ConnectNodesWithoutDuplicates(previousCfgNode, currentCfgNode);
                    }
                }
            }
            else if (currentFlow.HasFinallyRegionsIn())
            {
                /**
                 * Case where the flow goes through a finally region, the finally choice is the FIRST one when counting ordinal position
                 */
                var flow = currentFlow.FinallyRegions.FirstOrDefault();
                // Only the first finally region listed for the branch is used, and the branch is
                // linked to that region's first block.
                if (ordinalMap.TryGetValue(flow.FirstBlockOrdinal, out var nextCfgNode))
                {
                    CfgNodeUtil.ConnectNodesWithoutDuplicates(currentCfgNode, nextCfgNode);
                    // this is used to ensure the flow is still valid regarding next flow
                    if (currentFlow.Destination is not null)
                    {
                        // Without a destination, only the entry into the finally is linked.
                        if (nodeMap.TryGetValue(currentFlow.Destination, out var realNextCfgNode))
                        {
                            if (ordinalMap.TryGetValue(flow.LastBlockOrdinal, out var lastFinallyNode))
                            {
                                /**
                                 * in some situation inside a try leveraging a finally, the last node of the finally has to be linked
                                 * to the node after the finally, except in some situation.
                                 */
                                var nodeInTheMiddle = ExtractPotentialNodeInTheMiddle(lastFinallyNode, realNextCfgNode,
                                    ordinalMap,
                                    nested);
                                var lastNodeInTheMiddle = ExtractPotentialLastNodeInTheMiddle(lastFinallyNode,
                                    realNextCfgNode,
                                    ordinalMap,
                                    nested);

                                // Example: a finally ends at ordinal 8, the destination is 14, and
                                // a nested finally of the enclosing try-finally spans 10 to 12.
                                // Then 8 links to 10, and 12 links to 14 only if 12 has no
                                // successors yet.
                                if (nodeInTheMiddle is not null)
                                {
                                    /**
                                     * There was something in the middle, we move the loop backward and link to the node before
                                     */
                                    CfgNodeUtil.ConnectNodesWithoutDuplicates(lastFinallyNode, nodeInTheMiddle);

                                    if (lastNodeInTheMiddle != null && lastNodeInTheMiddle.Successors.Count == 0)
                                    {
                                        /**
                                         * This node lacks successors, linking to the next known one
                                         */
                                        CfgNodeUtil.ConnectNodesWithoutDuplicates(lastNodeInTheMiddle, realNextCfgNode);
                                    }
                                }
                                else
                                {
                                    // With no inner finally in between, the finally's last block
                                    // links directly to the destination.
                                    CfgNodeUtil.ConnectNodesWithoutDuplicates(lastFinallyNode, realNextCfgNode);
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // Unreachable blocks get no fallback predecessors here.
                if (currentCfgNode.BasicBlock.IsReachable)
                {
                    ClosePredecessors(currentCfgNode.BasicBlock, currentCfgNode, nodeMap);
                }
            }
        }

        /// <summary>
        /// Reloads Roslyn predecessors with the finally filter off, and only for a node that ended
        /// up with none, so predecessors dropped by that filter are restored.
        /// </summary>
        private static void ClosePredecessors(BasicBlock currentBlock, CfgNode currentCfgNode,
            Dictionary<BasicBlock, CfgNode> nodeMap)
        {
            if (currentCfgNode.Predecessors.Count == 0)
            {
                HandlePredecessors(currentCfgNode.BasicBlock, currentCfgNode, nodeMap,
                    checkFinallyREgion: false); // this is required to ensure the first flow can be opened
            }
        }

        /// <summary>
        /// Looks, within the top-level try-finally enclosing lastFinallyNode, for a nested Finally
        /// region whose first block lies strictly between lastFinallyNode and naturalNextOne by
        /// ordinal. It returns the node at the ordinal that ordinalSelector picks from that region.
        /// It returns null when there is no such enclosing try-finally, no matching region, or the
        /// ordinal is not in the map.
        /// </summary>
        private static CfgNode? ExtractPotentialNode(
            CfgNode lastFinallyNode,
            CfgNode naturalNextOne,
            Dictionary<int, CfgNode> ordinalMap,
            NestedTryCatchControlFlowVisitorStack nested,
            Func<ControlFlowRegion, int> ordinalSelector)
        {
            if (nested.IsRegionNestedInTopLevelTryFinally(lastFinallyNode.BasicBlock.EnclosingRegion,
                    NestedTryCatchControlFlowVisitorStack.THE_LEVEL_ABOVE_THE_TRY_FINALLY_IT_BELONGS,
                    out var tryFinallyRegion))
            {
                // FirstOrDefault takes the first match in NestedRegions order, so when several
                // regions qualify only that one is used.
                var deepFinallyRegion = tryFinallyRegion.NestedRegions.FirstOrDefault(r =>
                    r.Kind == ControlFlowRegionKind.Finally &&
                    r.FirstBlockOrdinal > lastFinallyNode.BasicBlock.Ordinal &&
                    r.FirstBlockOrdinal < naturalNextOne.BasicBlock.Ordinal);

                if (deepFinallyRegion is not null &&
                    ordinalMap.TryGetValue(ordinalSelector(deepFinallyRegion), out var deepFinallyCfgNode))
                {
                    return deepFinallyCfgNode;
                }
            }

            return null;
        }

        private static CfgNode? ExtractPotentialNodeInTheMiddle(
            CfgNode lastFinallyNode,
            CfgNode naturalNextOne,
            Dictionary<int, CfgNode> ordinalMap,
            NestedTryCatchControlFlowVisitorStack nested)
        {
            // Selects the entry block of the inner finally, which is the target of the finally
            // exit link.
            return ExtractPotentialNode(lastFinallyNode, naturalNextOne, ordinalMap, nested,
                region => region.FirstBlockOrdinal);
        }

        private static CfgNode? ExtractPotentialLastNodeInTheMiddle(
            CfgNode lastFinallyNode,
            CfgNode naturalNextOne,
            Dictionary<int, CfgNode> ordinalMap,
            NestedTryCatchControlFlowVisitorStack nested)
        {
            // Selects the exit block of the inner finally, which may be linked on to the real
            // destination.
            return ExtractPotentialNode(lastFinallyNode, naturalNextOne, ordinalMap, nested,
                region => region.LastBlockOrdinal);
        }


        /// <summary>
        /// Copies Roslyn's predecessor edges onto the node. When checkFinallyREgion is true, a
        /// predecessor whose fall-through passes through finally regions is skipped, since
        /// HandleFinallyVariations links such flows through the finally instead. A predecessor
        /// block missing from the map raises NullReferenceException.
        /// </summary>
        private static void HandlePredecessors(BasicBlock currentBlock, CfgNode currentCfgNode,
            Dictionary<BasicBlock, CfgNode> nodeMap, bool checkFinallyREgion = true)
        {
            foreach (var predecessor in currentBlock.Predecessors.Select(predecessor => predecessor.Source))
            {
                if (nodeMap.TryGetValue(predecessor, out var predecessorCfgNode))
                {
                    // if the predecessor is a fall through te current block will be after the finally region, in other cases, the predecessor may be after the finally flow (bracket near while)
                    if (checkFinallyREgion == false || !predecessorCfgNode.HasFinallyRegionsInFallThrough())
                    {
                        currentCfgNode.Predecessors.InsertWithoutDouble(predecessorCfgNode);
                    }
                }
                else
                {
                    throw new NullReferenceException();
                }
            }
        }

        private static void HandleConditionalSuccessor(BasicBlock currentBlock, CfgNode currentCfgNode,
            Dictionary<BasicBlock, CfgNode> nodeMap, Dictionary<int, CfgNode> ordinalMap,
            NestedTryCatchControlFlowVisitorStack nested)
        {
            // A block without a conditional branch adds nothing here; its fall-through is wired
            // separately.
            if (currentBlock.ConditionalSuccessor is not null)
            {
                HandleFinallyVariations(currentBlock.ConditionalSuccessor, currentCfgNode, nodeMap, ordinalMap,
                    nested);
            }
        }
    }
}
