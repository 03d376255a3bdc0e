/*
 * Walks the value of a return statement and records, through the shared SyntaxRegistry, how that
 * value flows into one return variable and then into the routine's "Return Value" formal.
 * VisitReturn is the entry point. It builds the VisitContext that limits which sub-operations
 * count, visits the returned value, and then emits a final operation that links the formal to the
 * return variable. Each handled expression kind emits a FullMerge operation whose first argument
 * is the lazily created ReturnVariable. It then links that operation to an earlier registry
 * operation for the same syntax, or to the operation passed to the constructor. Registry updates
 * are off during this walk, except inside Previsit.
 */
using PeltaRo.Converters;
using PeltaRo.Factories;
using PeltaRo.Factories.Symbols;
using PeltaRo.Logging;
using PeltaRo.Model;
using PeltaRo.Utils;
using PeltaRo.Visitors.Return;
using PeltaRo.Visitors.Operations.Analysis;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Operations;
using System.Linq;
using PeltaRo.Ssa.Variables;
using OperationKind = PeltaRo.Model.OperationKind;

namespace PeltaRo.Visitors
{
    public class ReturnOperationVisitor : OperationVisitor
    {
        /// <summary>
        /// Both criteria classes report this same name, so the provider used in registry lookups
        /// matches operations tagged with ReturnOperationCriteria.
        /// </summary>
        private static string RETURN_OPERATION_CRITERIA = "RETURN_OPERATION_CRITERIA";
        /// <summary>
        /// Passed as the filter to GetFirstOperationBySyntaxNodeAndFilter in hasOperationFor and
        /// ResolveOperation, so those lookups only see operations under the return criteria name.
        /// </summary>
        public class ReturnCriteriaProvider : SyntaxRegistry.ICriteriaProvider
        {
            public string CriteriaName { get { return RETURN_OPERATION_CRITERIA; } }
            public static readonly ReturnCriteriaProvider Instance = new ReturnCriteriaProvider();
        }

        public class ReturnOperationCriteria : SyntaxRegistry.IOperationCriteria
        {
            public string Name { get { return RETURN_OPERATION_CRITERIA; } }

            public static readonly ReturnOperationCriteria Instance = new ReturnOperationCriteria();
        }

        /// <summary>
        /// Carries whatever name it is constructed with, unlike the two singletons above whose name
        /// is fixed.
        /// </summary>
        public class SimpleOperationCriteria : SyntaxRegistry.IOperationCriteria
        {
            public string Name { get; }
            public SimpleOperationCriteria(string name)
            {
                Name = name;
            }
        }

        /// <summary>
        /// Shared by every visit method: it is created on first need and then kept, so all merges
        /// in one return statement write into the same variable. VisitReturn adds it to the final
        /// operation only when some visit created it.
        /// </summary>
        private Variable ReturnVariable { get; set; }
        private SSAToolingHandler SsaHandler { get; set; }
        /// <summary>
        /// Fallback result of ResolveOperation when the registry holds no return-criteria operation
        /// for a syntax node.
        /// </summary>
        private Operation OperationFromConstructor { get; set; }
        /// <summary>
        /// Assigned only in VisitReturn; IsAcceptableIOperation reads it to get the analyzer helper
        /// that decides scope.
        /// </summary>
        private VisitContext VisitContext { get; set; }
        private IOperation ReturnOperation { get; set; }
        private IOperation BranchValue { get; set; }

        /// <summary>
        /// The base visitor receives null as its previous operation; the caller's operation is kept
        /// separately as the ResolveOperation fallback.
        /// </summary>
        public ReturnOperationVisitor(SSAToolingHandler ssaHandler, IOperation returnOperation, Operation previousOperation) : base(ssaHandler, returnOperation, null)
        {
            SsaHandler = ssaHandler;
            ReturnOperation = returnOperation;
            OperationFromConstructor = previousOperation;
        }

        /// <summary>
        /// Turns registry updates off for the whole walk, so the visit methods below do not
        /// re-register nodes; Previsit switches them on only briefly.
        /// </summary>
        public void Visit()
        {
            SyntaxRegistry.Instance.IsUpdateEnabled = false;

            base.Visit();
            SyntaxRegistry.Instance.IsUpdateEnabled = true;
        }

        /// <summary>
        /// ResolveOperation falls back to OperationFromConstructor, so DefaultVisit runs only when
        /// both the registry lookup and that fallback are null.
        /// </summary>
        public override void VisitArrayElementReference(IArrayElementReferenceOperation operation)
        {
            Previsit(operation);
            if (!IsAcceptableIOperation(operation)) { return; }

            if(ResolveOperation(operation.Syntax) != null)
            {
                CreateOperation(operation, OperationKind.FullMerge);
                CreateOrReUseIfExistReturnVariable(operation);
                CurrentOperation.AddArgument(ArgumentFactory.CreateArgument(ReturnVariable, null));

                // The merge just created is chained to the operation already known for this
                // syntax: CreateArgumentFromPreviousOperation adds an argument built from it.
                PreviousOperation = ResolveOperation(operation.Syntax);

                CreateArgumentFromPreviousOperation(PreviousOperation);
            }
            else
            {
                DefaultVisit(operation);
            }
        }
        public override void VisitInterpolatedString(IInterpolatedStringOperation operation)
        {
            Previsit(operation);
            if (!IsAcceptableIOperation(operation)) { return; }

            if (ResolveOperation(operation.Syntax) != null)
            {
                CreateOperation(operation, OperationKind.FullMerge);
                CreateOrReUseIfExistReturnVariable(operation);
                CurrentOperation.AddArgument(ArgumentFactory.CreateArgument(ReturnVariable, null));

                PreviousOperation = ResolveOperation(operation.Syntax);

                CreateArgumentFromPreviousOperation(PreviousOperation);
            }
            else
            {
                DefaultVisit(operation);
            }
        }
        /// <summary>
        /// Only string concatenation and overloaded operators produce a merge. Any other binary
        /// operation emits nothing, and its operands are not visited.
        /// </summary>
        public override void VisitBinaryOperator(IBinaryOperation operation)
        {
            Previsit(operation);
            if (!IsAcceptableIOperation(operation)) { return; }

            if (OperationUtil.StringConcatenation.isStringConcatCall(operation) || OperationUtil.Overload.isOverloadedOperator(operation))
            {
                CreateOrReUseIfExistReturnVariable(operation);

                CreateOperation(operation, OperationKind.FullMerge);
                CurrentOperation.AddArgument(ArgumentFactory.CreateArgument(ReturnVariable, null));

                PreviousOperation = ResolveOperation(operation.Syntax);

                CreateArgumentFromPreviousOperation(PreviousOperation);
            }
        }

        /// <summary>
        /// A literal needs no merge of its own; it only ensures ReturnVariable exists, so
        /// VisitReturn still links the formal to it.
        /// </summary>
        public override void VisitLiteral(ILiteralOperation operation)
        {
            Previsit(operation);
            if (!IsAcceptableIOperation(operation)) { return; }

            CreateOrReUseIfExistReturnVariable(operation);
        }

        /// <summary>
        /// Fields with no registry operation for their syntax are ignored. Unlike most cases, the
        /// return variable is added through CreateArgumentForVariableFormalOrField with the flag
        /// set.
        /// </summary>
        public override void VisitFieldReference(IFieldReferenceOperation operation)
        {
            Previsit(operation);
            if (!IsAcceptableIOperation(operation)) { return; }
            if (!SyntaxRegistry.Instance.HasOperation(operation.Syntax))
            {
                return;
            }
            
            CreateOrReUseIfExistReturnVariable(operation);

            CreateOperation(operation, OperationKind.FullMerge);
            CurrentOperation.AddArgument(ArgumentFactory.CreateArgumentForVariableFormalOrField(ReturnVariable, true));

            PreviousOperation = ResolveOperation(operation.Syntax);
            CreateArgumentFromPreviousOperation(PreviousOperation);
        }

        public override void VisitPropertyReference(IPropertyReferenceOperation operation)
        {
            Previsit(operation);
            if (!IsAcceptableIOperation(operation)) { return; }

            CreateOrReUseIfExistReturnVariable(operation);

            CreateOperation(operation, OperationKind.FullMerge);
            CurrentOperation.AddArgument(ArgumentFactory.CreateArgument(ReturnVariable, null));

            PreviousOperation = ResolveOperation(operation.Syntax);
            CreateArgumentFromPreviousOperation(PreviousOperation);
        }

        public override void VisitInvocation(IInvocationOperation operation)
        {
            Previsit(operation);
            if (!IsAcceptableIOperation(operation)) { return; }

            CreateOrReUseIfExistReturnVariable(operation);

            CreateOperation(operation, OperationKind.FullMerge);
            CurrentOperation.AddArgument(ArgumentFactory.CreateArgument(ReturnVariable, null));

            PreviousOperation = ResolveOperation(operation.Syntax);
            CreateArgumentFromPreviousOperation(PreviousOperation);
        }

        /// <summary>
        /// Scope comes entirely from the analyzer helper in VisitContext, which is built from the
        /// returned value in VisitReturn.
        /// </summary>
        private bool IsAcceptableIOperation(IOperation operation)
        {
            if (!VisitContext
                .GetOperationAnalyzerHelper()
                .IsInScope(operation))
                return false;

            return true;
        }

        /// <summary>
        /// Runs only for nodes that are neither marked visited in the registry nor already
        /// registered. It enables updates so the base visitor can register them, then disables them
        /// again to restore the state Visit set.
        /// </summary>
        private void Previsit(IOperation operation)
        {
            if (!SyntaxRegistry.Instance.IsOperationVisitedBySyntax(operation) && !hasOperation(operation))
            {
                SyntaxRegistry.Instance.IsUpdateEnabled = true;

                base.Visit(operation);

                SyntaxRegistry.Instance.IsUpdateEnabled = false;
            }
        }

        /// <summary>
        /// Matches any registry operation for the syntax, while hasOperationFor below only matches
        /// operations under the return criteria.
        /// </summary>
        private bool hasOperation(IOperation operation)
        {
            return SyntaxRegistry.Instance.HasOperation(operation.Syntax);
        }

        private bool hasOperationFor(SyntaxNode operationSyntax)
        {
            return SyntaxRegistry.Instance
                 .GetFirstOperationBySyntaxNodeAndFilter(operationSyntax, ReturnCriteriaProvider.Instance) != null;
        }

        /// <summary>
        /// Registry lookup under the return criteria, falling back to OperationFromConstructor; it
        /// returns null only if both are missing.
        /// </summary>
        private Operation ResolveOperation(SyntaxNode operationSyntax)
        {
            var operation = SyntaxRegistry.Instance
                          .GetFirstOperationBySyntaxNodeAndFilter(operationSyntax, ReturnCriteriaProvider.Instance);

            if (operation == null)
            {
                operation = OperationFromConstructor;
            }

            return operation;
        }
        public override void VisitObjectCreation(IObjectCreationOperation operation)
        {
            Previsit(operation);
            if (!IsAcceptableIOperation(operation)) { return; }

            CreateOperation(operation, OperationKind.FullMerge);

            CreateOrReUseIfExistReturnVariable(operation);
            CurrentOperation.AddArgument(ArgumentFactory.CreateArgument(ReturnVariable, null));

            PreviousOperation = ResolveOperation(operation.Syntax);

            CreateArgumentFromPreviousOperation(PreviousOperation);
        }

        /// <summary>
        /// Locals already registered under the return criteria are merged like other expressions.
        /// Otherwise the source variable is chosen in this order: the current SSA name, the
        /// variable referenced by the current FullMerge's first argument, then name-based lookups.
        /// </summary>
        public override void VisitLocalReference(ILocalReferenceOperation operation)
        {
            Previsit(operation);
            if (!IsAcceptableIOperation(operation)) { return; }

            if (hasOperationFor(operation.Syntax))
            {
                CreateOperation(operation, OperationKind.FullMerge);

                CreateOrReUseIfExistReturnVariable(operation);
                CurrentOperation.AddArgument(ArgumentFactory.CreateArgument(ReturnVariable, null));

                PreviousOperation = ResolveOperation(operation.Syntax);
                CreateArgumentFromPreviousOperation(PreviousOperation);
            }
            else
            {
                IVariableFormalOrField variableOrFormal = null;

                if (SsaHandler.SsaFlowManager
                          .HasACurrentSSANameForVariable(operation.Local.Name))
                {
                    var currentSsaRef = SsaHandler.SsaFlowManager.GetCurrentSSANameForVariable(operation.Local.Name);
                    var variable = CaldetecBuilder.GetVariable(currentSsaRef, VariableKind.NonTemp);
                    CreateMergeAndPropagate(operation, variable);
                    return;
                }

                // CurrentOperation is the most recently created operation; when it is a FullMerge,
                // its first argument is normally ReturnVariable.
                if (CurrentOperation?.OpKind == OperationKind.FullMerge)
                {
                    var referenceVariableFormalOrField = CaldetecBuilder.GetReferencedVariableOrFormal(CurrentOperation.Arguments.First().ValueReference.ReferenceId);
                    variableOrFormal = referenceVariableFormalOrField;
                }

                // Example for a local named sum with no SSA name and no usable merge: the lookups
                // try "temp-sum" as Temp, then "sum" as Temp, then "temp-sum" as NonTemp, then
                // "sum" as NonTemp, and the first non-null result wins.
                if (variableOrFormal == null ||
                    variableOrFormal is Variable &&
                    (variableOrFormal as Variable).IsTemp)
                {
                    variableOrFormal = CaldetecBuilder.GetVariable("temp-" + operation.Local.Name, VariableKind.Temp) ??
                        CaldetecBuilder.GetVariable(operation.Local.Name, VariableKind.Temp);

                    if (variableOrFormal == null)
                    {
                        variableOrFormal = CaldetecBuilder.GetVariable("temp-" + operation.Local.Name, VariableKind.NonTemp) ??
                                                                 CaldetecBuilder.GetVariable(operation.Local.Name, VariableKind.NonTemp);
                    }
                }

                CreateMergeAndPropagate(operation, variableOrFormal);
            }
        }

        /// <summary>
        /// Parameters prefer their current SSA name; without one they fall back to the routine
        /// formal with the parameter's name.
        /// </summary>
        public override void VisitParameterReference(IParameterReferenceOperation operation)
        {
            Previsit(operation);
            if (!IsAcceptableIOperation(operation)) { return; }

            if (hasOperationFor(operation.Syntax))
            {
                CreateOperation(operation, OperationKind.FullMerge);

                CreateOrReUseIfExistReturnVariable(operation);
                CurrentOperation.AddArgument(ArgumentFactory.CreateArgument(ReturnVariable, null));

                PreviousOperation = ResolveOperation(operation.Syntax);
                CreateArgumentFromPreviousOperation(PreviousOperation);
            }
            else
            {
                if (SsaHandler.SsaFlowManager
                              .HasACurrentSSANameForVariable(operation.Parameter.Name))
                {
                    var currentSsaRef = SsaHandler.SsaFlowManager.GetCurrentSSANameForVariable(operation.Parameter.Name);
                    var variable = CaldetecBuilder.GetVariable(currentSsaRef, VariableKind.NonTemp);
                    CreateMergeAndPropagate(operation, variable);
                    return;
                }

                var formal = CaldetecBuilder.GetFormal(operation.Parameter.Name);
                CreateMergeAndPropagate(operation, formal);
            }
        }

        /// <summary>
        /// Void returns are skipped. A return inside a local function is handled only when the
        /// current routine's signature text equals that local function's signature; otherwise an
        /// enclosing routine's pass would claim it.
        /// </summary>
        public override void VisitReturn(IReturnOperation operation)
        {
            if (operation.ReturnedValue == null) { return; }
            var localFunction = ScopeUtil.getMatchingParent(operation, ScopeUtil.Targets.IsLocalFunctionOperation);
            if (localFunction is ILocalFunctionOperation
                    && !CaldetecBuilder.doesCurrentRoutineMatch(routine =>
                            routine.VdbSignatureText
                                == VdbSignatureUtil.GetSignature((localFunction as ILocalFunctionOperation).Symbol)))
            {
                return;
            }

            var formalReturnValue = CaldetecBuilder.GetFormal("Return Value");
            // Without the "Return Value" formal nothing can be linked, so the statement is only
            // logged at Debug severity and produces no operations.
            if (formalReturnValue == null)
            {
                LogManager.Instance.Log(
                    new Message(Severity.Debug, "Formal_Return_Value_Is_Mandatory", operation.Syntax.ToString()));
                return;
            }

            VisitContext = new VisitContext(this, operation.ReturnedValue);
            Visit(operation.ReturnedValue);

            // Created after the returned value is visited, so ReturnVariable is already set if any
            // visit needed it. The formal goes first with the flag set, followed by the return
            // variable.
            CreateOperation(operation);
            CurrentOperation.AddArgument(ArgumentFactory.CreateArgument(formalReturnValue, null, true));
            if (ReturnVariable != null)
            {
                CurrentOperation.AddArgument(ArgumentFactory.CreateArgument(ReturnVariable, null));
            }
        }

        /// <summary>
        /// The condition is not visited, only the two branches. Because ReturnVariable is created
        /// once, both branches merge into the same variable.
        /// </summary>
        public override void VisitConditional(IConditionalOperation operation)
        {
            Visit(operation.WhenTrue);
            Visit(operation.WhenFalse);
        }

        private void CreateOrReUseIfExistReturnVariable(IOperation operation)
        {
            if (ReturnVariable == null)
            {
                // The name comes from the base visitor's toVisit rather than from the operation
                // argument, so every call in one visitor yields the same name.
                string returnName = NamingUtil.Return.getNameForTheReturn(this.toVisit);
                ReturnVariable = VariableFactory.CreateOrGet(operation, returnName, true);
            }
        }

        /// <summary>
        /// Emits two operations: a FullMerge with ReturnVariable first and the source second, then
        /// a Propagate with the same two arguments in reverse order.
        /// </summary>
        private void CreateMergeAndPropagate(IOperation operation, IVariableFormalOrField variable)
        {
            CreateOrReUseIfExistReturnVariable(operation);

            CreateOperation(operation, OperationKind.FullMerge);
            CurrentOperation.AddArgument(ArgumentFactory.CreateArgument(ReturnVariable, null));
            CurrentOperation.AddArgument(ArgumentFactory.CreateArgumentForVariableFormalOrField(variable, true));

            CreateOperation(operation, OperationKind.Propagate);
            CurrentOperation.AddArgument(ArgumentFactory.CreateArgumentForVariableFormalOrField(variable, true));
            CurrentOperation.AddArgument(ArgumentFactory.CreateArgument(ReturnVariable, null));
        }
    }
}
