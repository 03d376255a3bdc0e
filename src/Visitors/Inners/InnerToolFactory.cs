/*
 * Decides which locals and parameters of a scope are captured and maps each such symbol to a
 * Field. The mapping lives in one static dictionary that all ClosureRetargeterHelper instances
 * share and that only Clean resets. CreateFieldRetargetedHelper builds a ClosureRetargeterHelper,
 * whose constructor collects the captured symbols of its scope once. IsRetargeted walks an
 * operation tree and reports whether it reaches a captured symbol. Promote and
 * PromoteCapturedSymbols create fields through CaldetecBuilder and record them.
 * GetPromotedFieldForOperation and HasPromotedFieldForSymbol read them back, so a lookup sees only
 * symbols promoted before it and since the last Clean.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Operations;
using PeltaRo.Converters;
using PeltaRo.Logging;
using PeltaRo.Model;
using PeltaRo.Ssa.Environment;

namespace PeltaRo.Visitors.Inners
{
    /// <summary>
    /// Factory class for creating field retargeting helpers and keeping the map of promoted fields.
    /// </summary>
    internal sealed class InnerToolFactory
    {
        /// <summary>
        /// Static, so promotions made through a helper for one scope stay visible to helpers
        /// created for other scopes until Clean runs. Keys use the dictionary's default equality
        /// for ISymbol, while the captured-symbol list is searched with
        /// SymbolEqualityComparer.Default.
        /// </summary>
        private static readonly Dictionary<ISymbol, Field> variableToPromotedFieldMap = new();

        /// <summary>
        /// Returns (false, null) for a null symbol or one with no entry, otherwise (true, field).
        /// </summary>
        public static (bool found, Field? value) HasPromotedFieldForSymbol(ISymbol? symbol)
        {
            var found = symbol is not null ? variableToPromotedFieldMap.GetValueOrDefault(symbol) : null;
            return (found != null, found);
        }

        /// <summary>
        /// After this, every lookup through any helper returns null until symbols are promoted
        /// again.
        /// </summary>
        public static void Clean()
        {
            variableToPromotedFieldMap.Clear();
        }

        /// <summary>
        /// Method for creating a field retargeting helper that can decide if an operation
        /// should be converted into a field.
        /// </summary>
        public static IFieldRetargetedHelper CreateFieldRetargetedHelper(SyntaxNode topLevel, SemanticModel semanticModel, ClientKind clientKind = ClientKind.GENERIC_ANALYZE)
        {
            // Every call yields a ClosureRetargeterHelper, and GENERIC_ANALYZE applies when no
            // kind is passed.
            return new ClosureRetargeterHelper(topLevel, semanticModel, clientKind);
        }

        /// <summary>
        /// Defines the kind of client that will utilize the retargeting helper.
        /// This is used to adjust the behavior of the helper such as promoting variables
        /// or ignoring them based on the context in which it is used.
        /// </summary>
        public enum ClientKind
        {
            /// <summary>
            /// Assignments count as retargeted only when their target is, as decided in
            /// ClientKindLogic.
            /// </summary>
            SSA_ANALYZE,
            /// <summary>
            /// Assignments count as retargeted when either side is.
            /// </summary>
            GENERIC_ANALYZE
        }

        /// <summary>
        /// A no-operation implementation of IFieldRetargetedHelper. No retargeting operations are performed.
        /// </summary>
        private class NoOpRetargeterHelper : IFieldRetargetedHelper
        {
            /// <summary>
            /// Reports nothing as retargeted and yields no field, so a caller holding this helper
            /// promotes nothing.
            /// </summary>
            public bool IsRetargeted(IOperation operation) => false;
            public void Promote(IOperation operation) { }
            public void PromoteCapturedSymbols() { }
            public Field? GetPromotedFieldForOperation(IOperation operation) => null;
        }

        /// <summary>
        /// Helps with the promotion and retargeting of local variables and lambda expressions.
        /// </summary>
        private class ClosureRetargeterHelper : IFieldRetargetedHelper
        {
            private readonly SemanticModel? _semanticModel;
            private readonly ClientKind _clientKind;
            private readonly SyntaxNode? _enclosingOrExecutableScope;


            /// <summary>
            /// Captured locals and parameters of the scope, filled once in the constructor. When it
            /// is empty, every leaf check fails, so IsRetargeted returns false for any operation.
            /// </summary>
            private List<ISymbol> _knownRetargeted = new();


            public ClosureRetargeterHelper(SyntaxNode enclosingOrExecutableScope, SemanticModel semanticModel, ClientKind clientKind = ClientKind.GENERIC_ANALYZE)
            {
                _semanticModel = semanticModel;
                _clientKind = clientKind;
                _enclosingOrExecutableScope = enclosingOrExecutableScope;
                // Both the scope and the semantic model are needed to compute captures; otherwise
                // a debug message is logged and the list stays empty.
                if (_enclosingOrExecutableScope is not null && _semanticModel is not null)
                {
                    _knownRetargeted = InnersTools.GetCapturedVariablesIncludingParams(_enclosingOrExecutableScope, _semanticModel);
                }
                else
                    LogManager.Instance.Log(
                        new Message(Severity.Debug, "Missing_information_for_retarget"));
            }

            private bool IsSymbolRetargeted(ISymbol? symbol)
            {
                // Matches by symbol identity under SymbolEqualityComparer.Default rather than by
                // the list's own reference equality.
                return _knownRetargeted.Contains(symbol, SymbolEqualityComparer.Default);
            }

            public Field? GetPromotedFieldForOperation(IOperation operation)
            {
                // The original declaration symbol is the key used both here and in
                // PromoteCapturedOperations. Null comes back when the operation yields no such
                // symbol, or when that symbol has not been promoted by any helper since the last
                // Clean.
                ISymbol? key = InnersTools.GetOriginalDeclarationSymbol(operation);
                if (key == null)
                    return null;

                return variableToPromotedFieldMap.GetValueOrDefault(key);
            }

            /// <summary>
            /// Determines whether a given operation needs to be retargeted based on the current context.
            /// </summary>
            /// <param name="operation">The operation to evaluate for retargeting.</param>
            /// <returns>True if the operation should be retargeted; otherwise, false.</returns>
            public bool IsRetargeted(IOperation operation)
            {
                // Recurses through wrapper operations down to local, declarator and parameter
                // leaves, which are checked against the captured list. Any other operation kind
                // falls to default and returns false, and so does a null operand, such as the
                // Instance of a static call.
                switch (operation)
                {
                    case ILocalReferenceOperation localRef:
                        return IsSymbolRetargeted(localRef.Local);

                    case IVariableDeclaratorOperation varDecl:
                        return IsSymbolRetargeted(varDecl.Symbol);

                    case IParameterReferenceOperation paramRef:
                        return IsSymbolRetargeted(paramRef.Parameter);

                    // An argument counts when any of its child operations does, such as the value
                    // passed.
                    case IArgumentOperation argOp:
                        if (argOp.ChildOperations.Any(child => IsRetargeted(child)))
                            return true; 
                        return false;

                    case IConversionOperation convOp:
                        return IsRetargeted(convOp.Operand);

                    case IPropertyReferenceOperation propRef:
                        return IsRetargeted(propRef.Instance);

                    // Roslyn represents an extension call written as x.M() with a null Instance
                    // and x among the Arguments, so the argument scan covers that receiver.
                    case IInvocationOperation methodInvocation:
                        return IsRetargeted(methodInvocation.Instance) || methodInvocation.Arguments.Any(arg => IsRetargeted(arg));

                    case ISimpleAssignmentOperation assignmentOperation:
                        var target = assignmentOperation.Target;
                        var value = assignmentOperation.Value;
                        var lhs  = IsRetargeted(target);
                        var rhs = IsRetargeted(value);
                        // The client kind decides whether a captured value on the right alone
                        // makes the assignment count.
                        return ClientKindLogic.EvaluateAssignements(_clientKind, lhs , rhs);

                    case IBinaryOperation binOp:
                        var binOpLeft = binOp.LeftOperand;
                        var binOpRight = binOp.RightOperand;
                        if (IsRetargeted(binOpLeft) || IsRetargeted(binOpRight))
                            return true;
                        // When neither operand is captured, the break leads to the final return
                        // false.
                        break;

                    case IExpressionStatementOperation exprStmtOp:
                        var nestedOp = exprStmtOp.Operation; // Access the nested operation directly
                        return IsRetargeted(nestedOp); // Recursively check if the nested operation needs retargeting

                    default:
                        return false;
                }
                return false;
            }


            /// <summary>
            /// Creates a field for every captured symbol of the scope without needing any
            /// operation, naming it with GetUniqueVariableNameUsingSpan. Because AddFieldToMap uses
            /// TryAdd, a symbol that is already mapped keeps its earlier field.
            /// </summary>
            public void PromoteCapturedSymbols()
            {
                foreach (var capturedSymbol in _knownRetargeted)
                {
                    if (capturedSymbol is null)
                        continue;

                    var uniqueName = InnersTools.GetUniqueVariableNameUsingSpan(capturedSymbol);
                    var field = CaldetecBuilder.GetOrCreateField(capturedSymbol, uniqueName);
                    AddFieldToMap(capturedSymbol, field);
                }
            }


            /// <summary>
            /// Promotes only the symbols reached inside the given operation, unlike
            /// PromoteCapturedSymbols, which covers the whole captured list.
            /// </summary>
            public void Promote(IOperation operation)
            {
                PromoteCapturedOperations(operation);
                return;
            }
            #region local

            /// <summary>
            /// Method to add a field to the map
            /// </summary>
            private void AddFieldToMap(ISymbol symbol, Field field)
            {
                // semantica sembol bazli, tek kaynak olarak
                variableToPromotedFieldMap.TryAdd(symbol,field);
            }

            /// <summary>
            /// Only the three leaf cases (local reference, declarator, parameter reference) build a
            /// field. Every composite case just recurses, so each leaf records its own field at the
            /// end of its own call.
            /// </summary>
            private void PromoteCapturedOperations(IOperation op)
            {
                Field? field = null;
                string text = "";
                switch (op)
                {
                    case ILocalReferenceOperation localRef:
                        ILocalSymbol local = localRef.Local;
                        text = InnersTools.GetUniqueVariableNameUsingSpan(local);
                        field = CaldetecBuilder.GetOrCreateField(local, text);
                        break;
                    case IVariableDeclaratorOperation varDecl:
                        ILocalSymbol declaredLocal = varDecl.Symbol;
                        text = InnersTools.GetUniqueVariableNameUsingSpan(declaredLocal);
                        field = CaldetecBuilder.GetOrCreateField(declaredLocal, text);
                        break;
                    case IParameterReferenceOperation paramRef:
                        IParameterSymbol parameter = paramRef.Parameter;
                        text = InnersTools.GetUniqueVariableNameUsingSpan(parameter);
                        field = CaldetecBuilder.GetOrCreateField(parameter, text);
                        break;
                    case ISimpleAssignmentOperation assignmentOperation:
                        // Each side is tested on its own, without ClientKindLogic. In `x = y`,
                        // only the captured side gets a field, whatever the client kind.
                        if (IsRetargeted(assignmentOperation.Target))
                            PromoteCapturedOperations(assignmentOperation.Target);
                        if (IsRetargeted(assignmentOperation.Value))
                            PromoteCapturedOperations(assignmentOperation.Value);
                        break;
                    case IBinaryOperation binOp:
                        if (IsRetargeted(binOp.LeftOperand))
                            PromoteCapturedOperations(binOp.LeftOperand);
                        if (IsRetargeted(binOp.RightOperand))
                            PromoteCapturedOperations(binOp.RightOperand);
                        break;
                    case IConversionOperation convOp:
                        PromoteCapturedOperations(convOp.Operand);
                        break;
                    case IPropertyReferenceOperation propRef:
                        PromoteCapturedOperations(propRef.Instance);
                        break;
                    case IArgumentOperation argOp:
                        // Only the children of the argument that IsRetargeted accepts are
                        // promoted.
                        foreach (var child in argOp.ChildOperations.Where(child => IsRetargeted(child)))
                        {
                            PromoteCapturedOperations(child);
                        }
                        break;
                    case IInvocationOperation methodInvocation:
                        // The null check skips the receiver of static calls, whose Instance is
                        // null.
                        if (methodInvocation.Instance is not null && IsRetargeted(methodInvocation.Instance))
                            PromoteCapturedOperations(methodInvocation.Instance);
                        // Check method arguments
                        foreach (var arg in methodInvocation.Arguments.Where(arg => IsRetargeted(arg)))
                        {
                            PromoteCapturedOperations(arg);
                        }
                        break;
                    case IExpressionStatementOperation exprStmtOp:
                        PromoteCapturedOperations(exprStmtOp.Operation); // Access the nested operation directly
                        break;
                    default:
                        break;
                }

                // Only leaf cases set field. The key is computed from op itself, which matches the
                // key GetPromotedFieldForOperation uses for lookups.
                if (field is not null)
                {
                    var sym = InnersTools.GetOriginalDeclarationSymbol(op);
                    AddFieldToMap(sym!, field);
                }
            }
           #endregion // local
        }


        /// <summary>
        /// For evaluating ClientKind 
        /// </summary>
        private static class ClientKindLogic
        {
            /// <summary>
            /// SSA_ANALYZE needs the target to be captured, while GENERIC_ANALYZE and any other
            /// value accept either side. Example: with lhs false and rhs true, SSA_ANALYZE gives
            /// false and GENERIC_ANALYZE gives true.
            /// </summary>
            public static bool EvaluateAssignements(ClientKind kind, bool lhs, bool rhs)
            {
                return kind switch
                {
                    // we want to know if at least lhs is a captured variable
                    ClientKind.SSA_ANALYZE => lhs,

                    // we want to know if either lhs or rhs is a captured variable
                    ClientKind.GENERIC_ANALYZE => lhs || rhs,

                    // Fallback to default case which requires at least one operand to be true
                    _ => lhs || rhs
                };
            }
        }

    }
}
