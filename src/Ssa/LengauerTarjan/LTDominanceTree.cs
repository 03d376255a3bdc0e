/*
 * Computes immediate dominators of a CfgDirectedGraph with the Lengauer–Tarjan algorithm, using
 * simple linking with path compression, then the dominator tree and each block's dominance
 * frontier. All work runs in the constructor in a fixed order: ComputeDominators numbers nodes
 * depth-first from the entry and writes CfgNode.ImmediateDominator; BuildTree turns those into
 * tree edges and ChildBlocks; CalculateDominanceFrontiers walks that tree bottom-up. Results go
 * onto the CfgNode objects and into per-node dictionaries that the public getters read.
 */
using PeltaRo.Logging;
using PeltaRo.Model;
using PeltaRo.SSA.InputGraph;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;


namespace PeltaRo.SSA.LengauerTarjan
{
    internal sealed class LTDominanceTree
    {
        private readonly CfgDirectedGraph _cfg;
        private readonly Dictionary<CfgNode, HashSet<CfgNode>> _dom;
        private readonly Dictionary<CfgNode, HashSet<CfgNode>> _dominanceFrontier;
        /// <summary>
        /// Dominator tree edges filled by BuildTree: _successors maps a node to the nodes it
        /// immediately dominates, and _predecessors maps a node to its immediate dominator.
        /// </summary>
        private readonly Dictionary<CfgNode, HashSet<CfgNode>> _successors;
        private readonly Dictionary<CfgNode, HashSet<CfgNode>> _predecessors;

        /// <summary>
        /// Lengauer–Tarjan working state: dfsNodes is the preorder list, dfsIndex a node's preorder
        /// number, parent its DFS tree parent, ancestor and label the link/eval forest, semi the
        /// semidominator, bucket the nodes grouped by semidominator, and idom the immediate
        /// dominators.
        /// </summary>
        private List<CfgNode> dfsNodes;
        private Dictionary<CfgNode, int> dfsIndex;
        private Dictionary<CfgNode, CfgNode> parent;
        private Dictionary<CfgNode, CfgNode> ancestor;
        private Dictionary<CfgNode, CfgNode> label;
        private Dictionary<CfgNode, CfgNode> semi;
        private Dictionary<CfgNode, List<CfgNode>> bucket;
        private Dictionary<CfgNode, CfgNode> idom;

        /// <summary>
        /// Internal property to test that scenario, when the Dominance Graph Verification Throws.
        /// </summary>
        private static bool _testVerificationIssueObservedForDominance = false;
        public static bool TestVerificationIssueObservedForDominance
        {
            get
            {
                return _testVerificationIssueObservedForDominance;
            }
            set
            {
                // once set to true it remains like that.
                if (!TestVerificationIssueObservedForDominance || value)
                    _testVerificationIssueObservedForDominance = value;
            }
        }


        /// <summary>
        /// Use in tests in order not to cross-couple the results.
        /// </summary>
        public static void ResetIssueObservedForDominance()
        {
            _testVerificationIssueObservedForDominance = false;
        }


        /// <summary>
        /// Every per-node dictionary is seeded first, so later indexing by any graph node finds a
        /// key. The passes must run in this order: BuildTree reads what ComputeDominators writes,
        /// and the frontier walk needs the tree edges.
        /// </summary>
        public LTDominanceTree(CfgDirectedGraph cfg) 
        {
            _cfg = cfg;
            _dom = new Dictionary<CfgNode, HashSet<CfgNode>>();
            _dominanceFrontier = new Dictionary<CfgNode, HashSet<CfgNode>>();
            _successors = new Dictionary<CfgNode, HashSet<CfgNode>>();
            _predecessors = new Dictionary<CfgNode, HashSet<CfgNode>>();

            foreach (var node in cfg.GetNodes())
            {
                _dom[node] = [];
                _dominanceFrontier[node] = [];
                _successors[node] = [];
                _predecessors[node] = [];
            }

            LogManager.Instance.Log(new Message(Severity.Debug, "SSA_Graph_Construction_Dominator", null));
            ComputeDominators();
            BuildTree();

            LogManager.Instance.Log(new Message(Severity.Debug, "SSA_Graph_Construction_DominanceFrontier", null));
            CalculateDominanceFrontiers();
        }

        /// <summary>
        /// Depth-first numbering with an explicit stack, so long chains of blocks need no deep
        /// recursion. N starts at 0 for the entry, so dfsIndex equals position in dfsNodes.
        /// </summary>
        private void DFS(CfgNode v, ref int N)
        {
            // Each frame keeps its node's successor enumerator, so returning to a frame resumes
            // with that node's next successor, giving the same preorder as recursion.
            var stack = new Stack<(CfgNode node, IEnumerator<CfgNode> successors)>();
            NumberNode(v, ref N);
            stack.Push((v, _cfg.GetSuccessors(v).GetEnumerator()));

            while (stack.Count > 0)
            {
                var (x, successors) = stack.Peek();
                if (successors.MoveNext())
                {
                    var w = successors.Current;
                    // Already numbered nodes are skipped, so each reachable node is numbered once
                    // and parent records only DFS tree edges.
                    if (!dfsIndex.ContainsKey(w))
                    {
                        parent[w] = x;
                        NumberNode(w, ref N);
                        stack.Push((w, _cfg.GetSuccessors(w).GetEnumerator()));
                    }
                }
                else
                {
                    stack.Pop();
                }
            }
        }

        private void NumberNode(CfgNode v, ref int N)
        {
            // Makes the node its own forest root, with itself as label and semidominator.
            dfsIndex[v] = N++;
            dfsNodes.Add(v);
            label[v] = v;
            semi[v] = v;
            ancestor[v] = null;
        }

        private void Link(CfgNode v, CfgNode w)
        {
            // w is hung under v without balancing; Compress keeps later Eval paths short.
            ancestor[w] = v;
        }

        private CfgNode Eval(CfgNode v)
        {
           
            // A node with no ancestor has not been linked yet, so it is a forest root and its
            // label is returned as is.
            if (!ancestor.ContainsKey(v) ||  ancestor[v] == null)
            {
                if (!label.ContainsKey(v))
                {
                    return v;
                }

                return label[v];
            }

           
            // Afterwards ancestor[v] is the root of v's tree, and label[v] is the node with the
            // smallest semidominator number on the path below that root.
            Compress(v);

         
            if (!label.ContainsKey(v) || !ancestor.ContainsKey(v) || !label.ContainsKey(ancestor[v]))
            {
                return v;
            }

       
            if (!semi.ContainsKey(label[ancestor[v]]) || !semi.ContainsKey(label[v]))
            {
                return v;
            }

          
            // Keeps label[v] unless the root's label has a semidominator with a smaller DFS index;
            // e.g. index 0 on the root side against 2 for label[v] returns the root's label.
            return dfsIndex[semi[label[ancestor[v]]]] >= dfsIndex[semi[label[v]]] ? label[v] : label[ancestor[v]];
        }


        private void Compress(CfgNode v)
        {
            var path = new Stack<CfgNode>();
            // Pushes every node on the path whose ancestor is not itself a root; a node directly
            // under the root needs no shortcut.
            for (var u = v; ancestor[u] != null && ancestor[ancestor[u]] != null; u = ancestor[u])
            {
                path.Push(u);
            }

            while (path.Count > 0)
            {
                // Popping starts nearest the root, so each ancestor is already compressed when it
                // is read. The node takes its ancestor's label if that label has an earlier
                // semidominator, then points past the ancestor; in the end every path node points
                // at the root.
                var x = path.Pop();

                if (dfsIndex[semi[label[ancestor[x]]]] < dfsIndex[semi[label[x]]])
                    label[x] = label[ancestor[x]];

                ancestor[x] = ancestor[ancestor[x]];
            }
        }

        public Dictionary<CfgNode, HashSet<CfgNode>> GetDominanceFrontier()
        {
            return _dominanceFrontier;

        }

        private void ComputeDominators()
        {
            // All maps are rebuilt here, and every graph node, reachable or not, starts with
            // itself as semidominator and label and with a null ancestor and parent.
            dfsNodes = new List<CfgNode>();
            dfsIndex = new Dictionary<CfgNode, int>();
            parent = new Dictionary<CfgNode, CfgNode>();
            ancestor = new Dictionary<CfgNode, CfgNode>();
            label = new Dictionary<CfgNode, CfgNode>();
            semi = new Dictionary<CfgNode, CfgNode>();
            bucket = new Dictionary<CfgNode, List<CfgNode>>();
            idom = new Dictionary<CfgNode, CfgNode>();

            foreach (var node in _cfg.GetNodes())
            {
                semi[node] = node;
                label[node] = node;
                ancestor[node] = null;
                parent[node] = null;
            }

            int N = 0;
            DFS(_cfg.GetEntry(), ref N);

            // Reverse preorder that stops before index 0, so the entry never gets a bucket entry
            // or an idom. For example, a diamond A→B, A→C, B→D, C→D is numbered A0 B1 D2 C3. C
            // gets semidominator A. D's predecessors B and C give B and then A, and in the end B,
            // C and D all get A as immediate dominator.
            for (int i = dfsNodes.Count - 1; i > 0; i--)
            {
                var w = dfsNodes[i];

                foreach (var v in _cfg.GetPredecessors(w))
                {
                    // Predecessors with no DFS number cannot be reached from the entry and do not
                    // affect semidominators.
                    if (dfsIndex.ContainsKey(v))
                    {
                        var u = Eval(v);

                        if (semi.ContainsKey(u) && dfsIndex[semi[u]] < dfsIndex[semi[w]])
                        {
                            semi[w] = semi[u];
                        }
                    }
                }


                if (!bucket.ContainsKey(semi[w]))
                {
                    bucket[semi[w]] = [];
                }

                // w waits in its semidominator's bucket. Its dominator is decided once the child
                // of that node on w's DFS tree path has been linked.
                bucket[semi[w]].Add(w);
                Link(parent[w], w);

                if (bucket.ContainsKey(parent[w]))
                {
                    foreach (var v in bucket[parent[w]])
                    {
                        var u = Eval(v);
                        // If some node on v's forest path has a smaller semidominator, that node u
                        // stands in for now. Otherwise the result is parent[w], which equals
                        // semi[v] here. Entries stay in the bucket, so each later child of the
                        // same parent recomputes them.
                        idom[v] = dfsIndex[semi[u]] < dfsIndex[semi[v]] ? u : parent[w];
                    }
                }
            }

            for (int i = 1; i < dfsNodes.Count; i++)
            {
                var w = dfsNodes[i];

                if (idom[w] != semi[w])
                {
                    idom[w] = idom[idom[w]];
                }
            }

            // The entry has no idom entry and gets null. A node recorded as its own dominator also
            // gets null. Nodes outside dfsNodes keep whatever ImmediateDominator they already had.
            foreach (var node in dfsNodes )
            {
                if ( idom.ContainsKey(node))
                {
                    var immediateDominator = idom[node];
                    if (immediateDominator != node)
                    {
                        node.ImmediateDominator = immediateDominator;

                    }
                    else
                    {
                        node.ImmediateDominator = null;

                        LogManager.Instance.Log(new Message(Severity.Debug, "SSA_Graph_Construction_Cycle", new string[] { $"{node.Id}" }));
                    } 
                      
                }
                else
                {
                    node.ImmediateDominator = null;
                    LogManager.Instance.Log(new Message(Severity.Debug, "SSA_Graph_Construction_no_immediate_dominator", new string[] { $"{node.Id}" }));
                }           
            }
        }
       
        private void BuildTree()
        {
            var nodes = _cfg.GetNodes();
            var total = nodes.Count;
            var processed = 0;

            var sw = Stopwatch.StartNew();

            LogManager.Instance.Log(new Message(Severity.Debug, "SSA_Graph_Construction_Tree", new string[] { total.ToString() }));
            foreach (var v in nodes)
            {
                processed++;
              

                if (processed % 500 == 0)
                {
                    LogManager.Instance.Log(new Message(Severity.Debug, "SSA_Graph_Construction_Tree", new string[] { processed.ToString() + "/" + total.ToString() + " " }));
                }

                // The entry, and any node whose ImmediateDominator is null, gets no tree parent.
                // Every other node adds an edge to both dictionaries and to its dominator's
                // ChildBlocks, which is created on first use.
                if (v != _cfg.GetEntry())
                {
                    var w = v.ImmediateDominator;

                    if (w != null && w != v)
                    {
                        _successors[w].Add(v);
                        _predecessors[v].Add(w);

                        if (w is { } block)
                            block.ChildBlocks ??= [];

                        w.ChildBlocks.Add(v);
                    }
                    else if (w == v)
                    {
                        
                        LogManager.Instance.Log(new Message(Severity.Debug, "SSA_Graph_Construction_Cycle", new string[] { $"{v.Id}" }));
                    }
                    else
                    {
                        LogManager.Instance.Log(new Message(Severity.Debug, "SSA_Graph_Construction", new string[] { v.Id.ToString() }));
                    }
                }
            }


            sw.Stop();
            LogManager.Instance.Log(new Message(Severity.Debug, "SSA_Graph_Construction_Tree_Elapsed", new string[] { $"{sw.ElapsedMilliseconds}" }));
        }

        public CfgNode GetImmediateDominator(CfgNode n)
        {
            // Reads the tree edge set by BuildTree. The entry, and any node left without a
            // dominator, has no edge here and throws.
            HashSet<CfgNode> predecessors = _predecessors[n];


            if (predecessors.Count != 1)
            {
                throw new ArgumentException(n.ToString());
            }

            return predecessors.First();


        }

        public bool DominatesImmediately(CfgNode d, CfgNode n)
        {

            // Returns false as soon as d strictly dominates some strict dominator of n, otherwise
            // true; both checks read the sets in _dom.
            List<CfgNode> strictDominators = StrictDominators(n).ToList();

            foreach (var node in strictDominators)
            {

                if (StrictlyDominates(d, node))
                {
                    return false;
                }
            }

            return true;
        }

        public bool StrictlyDominates(CfgNode d, CfgNode n)
        {
            return !d.Equals(n) && Dominates(d, n);
        }

        private bool Dominates(CfgNode d, CfgNode n)
        {
            if (d == n)
            {
                return true;
            }

            return _dom[n].Contains(d);
        }

        private IEnumerable<CfgNode> StrictDominators(CfgNode n)
        {
            return _dom[n].Where(x => !x.Equals(n));
        }
        private void CalculateDominanceFrontiers()
        {
            // Starts at the entry, so frontiers are computed only for nodes in the entry's
            // dominator tree.
            CalculateDominanceFrontierIterative(_cfg.GetEntry());
        }

        private void CalculateDominanceFrontierIterative(CfgNode entry)
        {
            var visitedNodes = new HashSet<int>();

           
            // Post-order over the dominator tree. On its first pop a node pushes itself marked and
            // then its children, so every child's frontier is complete before the marked parent is
            // handled. Visited is tracked by node Id.
            var stack = new Stack<(CfgNode node, bool isPostProcessing)>();
            stack.Push((entry, false));

            while (stack.Count > 0)
            {
                var (currentNode, isPostProcessing) = stack.Pop();

                if (isPostProcessing)
                {
                 
                    // Local part: CFG successors that this node does not immediately dominate.
                    foreach (var y in _cfg.GetSuccessors(currentNode))
                    {
                        if (y.ImmediateDominator != currentNode)
                        {
                            _dominanceFrontier[currentNode].Add(y);
                        }
                    }

                    // A frontier entry of a tree child passes up unless this node is its immediate
                    // dominator. In the diamond, B and C each get {D}, and A gets nothing because
                    // idom(D) is A.
                    foreach (var z in _successors[currentNode])
                    {
                        foreach (var y in _dominanceFrontier[z])
                        {
                            if (y.ImmediateDominator != currentNode)
                            {
                                _dominanceFrontier[currentNode].Add(y);
                            }
                        }
                    }

                    // The node gets a list copy; the dictionary set is what GetFrontier and the
                    // factory return.
                    currentNode.DominanceFrontier = _dominanceFrontier[currentNode].ToList();
                }
                else
                {
                    if (visitedNodes.Add(currentNode.Id))
                    {
                      
                        stack.Push((currentNode, true));

                      
                        foreach (var z in _successors[currentNode])
                        {
                            stack.Push((z, false));
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns the live set as a read-only view; a node not in the graph throws
        /// KeyNotFoundException.
        /// </summary>
        public IReadOnlyCollection<CfgNode> GetFrontier(CfgNode bb)
        { return _dominanceFrontier[bb]; }

        public IReadOnlyCollection<CfgNode> GetChildren(CfgNode x)
        {
            return _successors[x];
        }
    }
}
