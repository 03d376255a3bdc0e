/*
 * Translates one SSA control-flow node into model operations in a fixed order. Phi merges come
 * first, then each operation of the basic block, then its branch value. Blocks that lead to the
 * exit end with merges for ref and out parameters and then the matching return statement. Every
 * step appends to Operations, and each visitor gets the last non-FieldPropagate operation produced
 * so far. The node itself serves as SSA name manager and rename provider, so a current name set by
 * a phi is what the following operations see.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.FlowAnalysis;
using Microsoft.CodeAnalysis.Operations;
using System.Collections.Immutable;
using System.Linq;
using PeltaRo.Converters;
using PeltaRo.Factories;
using PeltaRo.Logging;
using PeltaRo.Model;
using PeltaRo.Ssa.Assignements;
using PeltaRo.Ssa.Environment;
using PeltaRo.Ssa.Caldetec;
using PeltaRo.Ssa.Variables;
using PeltaRo.Utils;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using OperationKind = PeltaRo.Model.OperationKind;

namespace PeltaRo.Visitors
{
    public class BasicBlockVisitor : AbstractVisitor
    {

        /// <summary>
        /// The SSA node being translated; it also supplies the phi functions, the basic block and
        /// the current SSA names.
        /// </summary>
        private CfgNode cfgNodeBlock;
        /// <summary>
        /// Output of Visit in emission order; CfgVisitor concatenates it after Visit returns.
        /// </summary>
        public List<Operation> Operations { get; }

        /// <summary>
        /// All return operations of the enclosing method; GetReturnOperation picks the one nearest
        /// this block.
        /// </summary>
        private IEnumerable<IReturnOperation> returnOperations;
        internal IMethodContextInformation MethodReferencedParams { get; }
        internal IFlowReferenceSolver FlowReferenceSolver { get; }
        public BasicBlockVisitor(IFlowReferenceSolver solver, IMethodContextInformation methodReferencedParams, CfgNode cfgNodeBlock, IEnumerable<IReturnOperation> returnOperations)
        {
            this.cfgNodeBlock = cfgNodeBlock;
            this.returnOperations = returnOperations;
            Operations = new List<Operation>();
            MethodReferencedParams = methodReferencedParams;
            FlowReferenceSolver = solver;
        }

        public override void Visit()
        {
            // First traverse phi-functions if any
            SetupPhiFunctions(cfgNodeBlock);
            var basicBlock = cfgNodeBlock.BasicBlock;
            foreach (var operation in basicBlock.Operations)
            {
                VisitOperation(operation);
            }
            if (basicBlock.BranchValue is not null) VisitOperation(basicBlock.BranchValue);
            // Entry and exit blocks are never given a return, and a method with no return
            // operations has nothing to pick, so translation of the block stops here.
            if (!returnOperations.Any() || IsEntryBlock(basicBlock) || IsExitBlock(basicBlock))
                return;
            // Otherwise, we've got a return operation to handle, and we want to handle it once the last operation has been processed
            // But before handling the return operation itself, it seems that we must merge values of referenced parameters in this routine
            // Evenso they have not been redefined with SSA variable naming approach in this routine
            if (GetReturnOperation() is not null)
                MergeReferencedParamsBeforeReturn(GetLastOperation());
            // Count can be non-zero while GetLastOperation still yields null if every operation is
            // a FieldPropagate; the return visitor then receives null either way.
            if (Operations.Count != 0)
                VisitReturnOperation(GetLastOperation());
            else
                VisitReturnOperation(null);
        }

        /// <summary>
        /// For each ref or out parameter with a current SSA name in this block, emits a FullMerge
        /// of the formal (first argument) and its latest SSA variable (second). This makes the
        /// value leaving through the parameter the one current at the return. Parameters with no
        /// current name, no formal, no IParameterSymbol, or passed by value or in are skipped.
        /// Current only supplies the source location; when it is null the block's own location is
        /// used.
        /// </summary>
        private void MergeReferencedParamsBeforeReturn(Operation? Current)
        {
            ISSAFlowNameManager manager = cfgNodeBlock;
            foreach (var paramVarName in MethodReferencedParams.GetReferencedMethodParameterNames())
            {
                if (manager.HasACurrentSSANameForVariable(paramVarName))
                {
                    var currentSSAName = manager.GetCurrentSSANameForVariable(paramVarName);
                    var formal = CaldetecBuilder.GetFormal(paramVarName);
                    if (formal is null)
                    {
                        LogManager.Instance.Log(new Message(Severity.Debug, "Formal_variable_not_found", paramVarName));
                        continue;
                    }
                    if (formal.Symbol is not IParameterSymbol param) continue;
                    if (param.RefKind != RefKind.Ref && param.RefKind != RefKind.Out) continue;
                    var info = Current is not null ? OperationFactory.ExtractOperationInfo(Current) : ExtractTopLevelOperationInfo(cfgNodeBlock.BasicBlock);
                    var previousSourceVariable = GetPreviousSourceVariable(false, currentSSAName);
                    if (previousSourceVariable is null)
                    {
                        LogManager.Instance.Log(new Message(Severity.Debug, "No_previous_source_variable_for_merge", currentSSAName));
                        continue;
                    }

                    // Argument order matters: the formal goes first as merge target, and
                    // TryAddPhiMerge appends the source after it.
                    var phiMerge = OperationFactory.Create(info, OperationKind.FullMerge);
                    phiMerge.AddArgument(ArgumentFactory.CreateArgument(formal, null, true));
                    TryAddPhiMerge(phiMerge, previousSourceVariable, currentSSAName);
                }
            }
        }

        /// <summary>
        /// Appends the source argument and only then adds the operation to Operations; if the
        /// source is null or neither a Variable nor a formal-or-field, the merge is dropped with a
        /// debug message.
        /// </summary>
        private void TryAddPhiMerge(Operation phiMerge, object previousSourceVariable, string variableNameOrSSAName)
        {
            if (previousSourceVariable is null)
            {
                LogManager.Instance.Log(new Message(Severity.Debug, "No_previous_source_variable_for_merge", variableNameOrSSAName));
                return;
            }
            var phiSourceArg = GetSSAArgument(previousSourceVariable);
            if (phiSourceArg is not null)
            {
                phiMerge.AddArgument(phiSourceArg);
                Operations.Add(phiMerge);
            }
            else
                LogManager.Instance.Log(new Message(Severity.Debug, "No_argument_for_previous_source_variable_for_merge", previousSourceVariable.ToString() ?? "-"));
        }

        /// <summary>
        /// Emits one FullMerge per source version of each phi, each holding the phi target followed
        /// by that source; a phi with target version 3 and sources 1 and 2 yields two merges, (3,
        /// 1) and (3, 2).
        /// </summary>
        private void SetupPhiFunctions(ISSAFlowNameManager manager)
        {
            foreach (var phiFunction in cfgNodeBlock.PhiFunctions)
            {
                // Create a merge operation for each phi function
                var phiTargetVersionedName = phiFunction.GetVersionedVariableName();
                var symbol = phiFunction.Variable.Symbol;
                // The phi target becomes the variable's current SSA name before any operation of
                // the block is visited, so later reads in this block resolve to the merged
                // version.
                manager.UpdateCurrentSSANameForVariable(phiFunction.Variable.VariableName, phiTargetVersionedName);
                var target = CaldetecBuilder.GetVariable(phiTargetVersionedName, VariableKind.NonTemp);
                foreach (var sourceVersion in phiFunction.SourceVersions)
                {
                    var versionedName = phiFunction.GetVersionedVariableNameForSource(sourceVersion);
                    // Sources that come straight from a method parameter are looked up as formals,
                    // others as NonTemp variables.
                    var isFormal = phiFunction.IsThisSourceAMethodParameter(sourceVersion);
                    var previousSourceVariable = GetPreviousSourceVariable(isFormal, versionedName);
                    if (previousSourceVariable is null)
                    {
                        LogManager.Instance.Log(new Message(Severity.Debug, "No_previous_source_variable_for_merge", versionedName));
                        continue;
                    }
                    var phiMerge = OperationFactory.Create(ExtractTopLevelOperationInfo(cfgNodeBlock.BasicBlock), OperationKind.FullMerge);
                    phiMerge.AddArgument(ArgumentFactory.CreateArgument(target));
                    TryAddPhiMerge(phiMerge, previousSourceVariable, versionedName);
                }
            }
        }

        private object? GetPreviousSourceVariable(bool isFormal, string nameVersioned)
        {
            object? previousSourceVariable = null;
            if (isFormal)
                previousSourceVariable = CaldetecBuilder.GetFormal(nameVersioned);
            else
                previousSourceVariable = CaldetecBuilder.GetVariable(nameVersioned, VariableKind.NonTemp);

            return previousSourceVariable;
        }

        /// <summary>
        /// Variable is tested before IVariableFormalOrField, so an object that is both gets the
        /// plain variable argument; any other type yields null.
        /// </summary>
        private static Argument? GetSSAArgument(object previousSourceVariable)
        {
            Argument? phiSourceArg = null;
            if (previousSourceVariable is Variable variable)
                phiSourceArg = ArgumentFactory.CreateArgument(variable);
            else if (previousSourceVariable is IVariableFormalOrField formalOrField)
                phiSourceArg = ArgumentFactory.CreateArgumentForVariableFormalOrField(formalOrField, true);
            else
                LogManager.Instance.Log(new Message(Severity.Debug, "Unexpected_variable_type", null));
            return phiSourceArg;
        }

        /// <summary>
        /// Location for synthesized operations: the mapped span and syntax of the block's first
        /// operation. A block with no operations gets line and column 0 and a file name borrowed
        /// from a predecessor, which may be empty.
        /// </summary>
        private OperationFactory.OperationInfo ExtractTopLevelOperationInfo(BasicBlock basicBlock)
        {
            if (basicBlock.Operations.Length > 0)
            {
                var syntax = basicBlock.Operations[0].Syntax;
                return OperationFactory.createOperationInfo(syntax.GetLocation().GetMappedLineSpan(), syntax);
            }
            var fileName = ExtractFileNameFromBasicBlock(cfgNodeBlock);
            if (string.IsNullOrEmpty(fileName))
            {
                LogManager.Instance.Log(new Message(Severity.Debug, "No_Name_Found_For_Operation_Info", basicBlock.Ordinal.ToString()));
            }
            return new OperationFactory.OperationInfo
            {
                ColumnNumber = 0,
                LineNumber = 0,
                FileName = fileName
            };
        }

        /// <summary>
        /// Breadth-first search backwards through predecessors, starting at the node itself,
        /// returning the first non-empty file name found on a block's first operation. The visited
        /// set stops loops from enqueuing a node twice; an empty string means no reachable block
        /// yielded a file name.
        /// </summary>
        private static string ExtractFileNameFromBasicBlock(CfgNode cfgNodeBlock)
        {
            var visited = new HashSet<CfgNode>();
            var queue = new Queue<CfgNode>();
            queue.Enqueue(cfgNodeBlock);
            visited.Add(cfgNodeBlock);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                if (current.BasicBlock.Operations.Length > 0)
                {
                    var syntax = current.BasicBlock.Operations[0].Syntax;
                    var fileName = OperationFactory.GetFileNamePatchedAsRequired(syntax);
                    if (!string.IsNullOrEmpty(fileName))
                    {
                        return fileName;
                    }
                }
                foreach (var pred in current.Predecessors)
                {
                    if (pred == null) continue;
                    if (visited.Add(pred))
                    {
                        queue.Enqueue(pred);
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Each operation gets a fresh OperationVisitor with a new SSAToolingHandler over this node
        /// and the last operation emitted so far; its output is appended in order.
        /// </summary>
        private void VisitOperation(IOperation operation)
        {
            var visitor = new OperationVisitor(new SSAToolingHandler(FlowReferenceSolver, (ISSAFlowNameManager)cfgNodeBlock, (ISSATargetRenameProvider)cfgNodeBlock), operation, GetLastOperation());
            visitor.Visit();
            Operations.AddRange(visitor.Operations);
        }

        private void VisitReturnOperation(Operation? lastOperation)
        {
            var operation = GetReturnOperation();
            if (operation is null) return;

            var visitor = new ReturnOperationVisitor(new SSAToolingHandler(FlowReferenceSolver, (ISSAFlowNameManager)cfgNodeBlock, (ISSATargetRenameProvider)cfgNodeBlock), operation, lastOperation);
            visitor.Visit();
            Operations.AddRange(visitor.Operations);
        }
        /// <summary>
        /// Only a block whose fall-through or conditional successor is the exit block can end in a
        /// return. Its last operation, or its branch value when it has none, is compared by span
        /// with every return operation, and the return with the closest span is chosen. Returns
        /// null if the block has neither.
        /// </summary>
        protected virtual IReturnOperation? GetReturnOperation()
        {
            var block = cfgNodeBlock.BasicBlock;
            if (!IsExitBlock(block.FallThroughSuccessor?.Destination) && !IsExitBlock(block.ConditionalSuccessor?.Destination))
                return null;

            var syntax = block.Operations.Any() ? block.Operations.Last() : block.BranchValue;
            if (syntax is null) return null;

            var blockSpan = SpanUtil.GetSpan(syntax);

            var returnOperationSpans = returnOperations.Select(SpanUtil.GetSpan).ToList();
            var closestSpan = SpanUtil.FindClosestSpan(blockSpan, returnOperationSpans);
            return returnOperations.First(ro => SpanUtil.Equal(SpanUtil.GetSpan(ro), closestSpan));
        }
        private bool IsEntryBlock(BasicBlock? block)
        {
            return block != null && block.Kind == BasicBlockKind.Entry;
        }
        private bool IsExitBlock(BasicBlock? block)
        {
            return block != null && block.Kind == BasicBlockKind.Exit;
        }

        /// <summary>
        /// FieldPropagate operations are skipped, so visitors chain on the latest operation of any
        /// other kind; null when none exists.
        /// </summary>
        private Operation? GetLastOperation()
        {
            if (Operations.Count != 0)
                return Operations.FindLast(op => op.OpKind != OperationKind.FieldPropagate);
            else
                return null;
        }
    }
}
