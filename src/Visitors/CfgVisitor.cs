/*
 * Turns one method's control-flow graph into a flat list of model operations. Visit skips methods
 * above the size threshold, then builds SSA form and creates a Variable for every versioned name.
 * It then runs the type and lambda pass and registers the results in TieRegistry. Only after that
 * is each CFG node translated with a BasicBlockVisitor, their operations concatenated. PostVisit
 * then clears the static and registry state scoped to this graph.
 */
using PeltaRo.Converters;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.FlowAnalysis;
using Microsoft.CodeAnalysis.Operations;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using PeltaRo.Ssa.Assignements;
using PeltaRo.Ssa.Variables;
using PeltaRo.SSA.Builder;
using static PeltaRo.Visitors.Inners.InnerToolFactory;
using PeltaRo.Factories;
using PeltaRo.Model;
using PeltaRo.Utils;
using PeltaRo.Visitors.Inners;
using PeltaRo.Visitors.Registries;
using PeltaRo.Visitors.Tie;
using PeltaRo.Logging;
using PeltaRo.Visitors.Operations.Analysis;

namespace PeltaRo.Visitors
{
    public class CfgVisitor : AbstractVisitor
    {

        private readonly ControlFlowGraph cfg;
        public required SemanticModel Model { get; init; }
        public List<Operation> Operations { get; }
        // For visitors we want to broadcast the cfg
        protected ControlFlowGraph Cfg { get; private set; }

        /// <summary>
        /// Static and process-wide; replacing it changes display names for every later CfgVisitor.
        /// </summary>
        public static IVariableDisplayNameAdjuster DefaultDisplayNameAdjuster
        {
            get => _defaultDisplayNameAdjuster;
            set => _defaultDisplayNameAdjuster = value;
        }

        private static IVariableDisplayNameAdjuster _defaultDisplayNameAdjuster = new DefaultVariableDisplayNameAdjuster();

        public CfgVisitor(SemanticModel model, ControlFlowGraph cfg, IVariableDisplayNameAdjuster? displayNameAdjuster = null)
        {
            this.cfg = cfg;
            this.Model = model;
            Operations = new List<Operation>();
            this.Cfg = this.cfg;
        }

        public override void Visit()
        {
            // Check threshold before doing expensive SSA computation
            if (!ThresholdUtil.Analysis.ShouldAnalyze(cfg))
            {
                // A skipped method returns before PostVisit, so no registries are cleared and
                // Operations stays empty.
                var methodName = this.Model.GetEnclosingSymbol(cfg.OriginalOperation.Syntax.SpanStart)?.Name ?? "<Unknown>";
                LogManager.Instance.Log(new Message(Severity.Warning, "Skipped_Method_Too_Large", methodName));
                return;
            }

            // Return operations of the whole method, shared by every block visitor so each can
            // pick the one nearest its own code.
            var descendantReturnOperations = cfg.OriginalOperation.Descendants().OfType<IReturnOperation>();
            var fieldRetargetedHelper = CreateFieldRetargetedHelper(InnersTools.GetEnclosingMemberOrExecutableSyntaxNode(cfg), Model, ClientKind.SSA_ANALYZE);

            var ssaBuilder = new SSABuilder(Cfg, Model, fieldRetargetedHelper);
            var wrapper = ssaBuilder.BuildSSA();
            // Runs before the block visitors, so every versioned name already has a Variable when
            // blocks are translated.
            BuildAllSSAVariables(wrapper);
            // Now Visiting the nodes
            var solver = wrapper.getSolver();
            // The type and lambda pass covers the whole SSA graph, and its results are registered
            // before the first block is visited.
            var tieCfgVisitor = new TieCfgVisitor(Model, wrapper, solver);
            tieCfgVisitor.Visit();
            
            // Register type information directly by operation using the existing Symbol property
            TieRegistry.Instance.RegisterTypesAtOperationsSymbols(tieCfgVisitor.getTypesForOperations());
            TieRegistry.Instance.RegisterLambdasAtOperationsSymbols(tieCfgVisitor.GetLambdasForOperations());

            // Blocks are translated in the order of wrapper.CfgNodes and their operations
            // concatenated in that order.
            foreach (var blockNode in wrapper.CfgNodes)
            {

                LogManager.Instance.Log(new Message(Severity.Debug, "Visiting_block", blockNode.Id.GetHashCode().ToString()));

                var blockVisitor = new BasicBlockVisitor(solver, wrapper, blockNode, descendantReturnOperations);
                blockVisitor.Visit();

                this.Operations.AddRange(blockVisitor.Operations);
            }
            PostVisit();
        }

        /// <summary>
        /// Creates or fetches one Variable per phi target and per SSA target name of every node,
        /// then sets its display name. The name set is per node, so a name repeated inside a node
        /// is handled once. Repeats across nodes go through CreateOrGet and the adjuster again.
        /// </summary>
        private void BuildAllSSAVariables(CfgWrapper wrapper)
        {
            foreach (var node in wrapper.CfgNodes)
            {

                // First, traverse phi-functions
                foreach (var phiFunction in node.PhiFunctions)
                {
                    var phiTargetVersionedName = phiFunction.GetVersionedVariableName();
                    var newVariable = VariableFactory.CreateOrGet(phiFunction.Variable.Symbol, phiTargetVersionedName);

                    AdjustDisplayNameFor(newVariable);
                }

                var names = new HashSet<string>();
                // Then, all versioned variables defined in operations
                foreach (var kvp in node.OperationToSSATargetNameMapping)
                {
                    var operation = kvp.Key;
                    var targetSSAInfos = kvp.Value;

                    // Traverse targets inside ssaInfo
                    foreach (var targetInfo in targetSSAInfos)
                    {

                        var versionedName = targetInfo.VariableName;
                        if (names.Contains(versionedName)) continue;

                        var newVariable = VariableFactory.CreateOrGet(targetInfo.Symbol, versionedName);

                        AdjustDisplayNameFor(newVariable);
                        names.Add(versionedName);
                    }
                }
            }
        }
        
        private void AdjustDisplayNameFor(Variable newVariable)
        {
            DefaultDisplayNameAdjuster.AdjustDisplayName(newVariable);
        }

        /// <summary>
        /// Clears per-graph static state in OperationVisitor, SyntaxRegistry and TieRegistry;
        /// reached only when the method was analyzed.
        /// </summary>
        protected void PostVisit()
        {
            OperationVisitor.CleanUpStaticsForBlocks();
            SyntaxRegistry.Instance.Clean();
            TieRegistry.Instance.CleanCfgBasedInformation();
        }
        internal class DefaultVariableDisplayNameAdjuster : IVariableDisplayNameAdjuster
        {
            /// <summary>
            /// The display name becomes the base name SSAVariableNamingTool extracts from the
            /// versioned name.
            /// </summary>
            public void AdjustDisplayName(Variable newVariable)
            {
                newVariable.DisplayName = SSAVariableNamingTool.ExtractBaseName(newVariable.Name);
            }
        }

        /// <summary>
        /// Hook for choosing how an SSA variable is shown; called for each variable
        /// BuildAllSSAVariables creates or fetches.
        /// </summary>
        public interface IVariableDisplayNameAdjuster
        {
            void AdjustDisplayName(Variable newVariable);
        }
    }


}
