using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Operations;
using PeltaRo.Converters;
using PeltaRo.Logging;
using PeltaRo.Model;
using PeltaRo.Ssa.Environment;
using static PeltaRo.Visitors.Inners.InnerToolFactory;

namespace PeltaRo.Visitors.Inners
{
    /// <summary>
    /// Wraps a generic-analysis helper for one scope and caches fields per symbol so that repeated
    /// queries skip the shared map.
    /// </summary>
    public class FieldRetargetedHelperFacade(SyntaxNode enclosingOrExecutableScope, SemanticModel semantic) : IFieldRetargetedHelperFacade
    {
        private readonly IFieldRetargetedHelper _innerHelper = InnerToolFactory.CreateFieldRetargetedHelper(enclosingOrExecutableScope, semantic, ClientKind.GENERIC_ANALYZE);
        private readonly Dictionary<ISymbol, Field> _cachedPromotedFields = [];

        /// <summary>
        /// Determines whether a variable has been promoted based on its operation.
        /// </summary>
        /// <remarks>This method checks if the promotion status has already been determined and cached.
        /// If not cached, it computes the promotion status and updates the cache accordingly.</remarks>
        /// <param name="operation">The operation representing the variable in the code to check for promotion.</param>
        /// <returns>true if the variable is promoted; otherwise, false.</returns>
        public bool IsVariablePromoted(IOperation operation)
        {
            ISymbol? symbol = InnersTools.GetOriginalDeclarationSymbol(operation);

            // A cached symbol counts as promoted without checking the shared map again, so a field
            // stays here even after Clean.
            if (symbol != null && _cachedPromotedFields.ContainsKey(symbol))
                return true;

            var field = _innerHelper.GetPromotedFieldForOperation(operation);
            if (field != null)
               _cachedPromotedFields[symbol!] = field;

            return field != null;
        }

        /// <summary>
        /// Retrieves the appropriate variable or field associated with a given operation, considering promotion status.
        /// </summary>
        /// <remarks>If the variable associated with the operation has been promoted, the method retrieves
        /// the corresponding field. Otherwise, it falls back to the original variable or formal parameter associated
        /// with the operation.</remarks>
        /// <param name="operation">The operation for which to retrieve the variable or field. This must be a valid local reference, variable
        /// declaration, or other operation type.</param>
        /// <returns>An <see cref="IVariableFormalOrField"/> representing the promoted field if the variable has been promoted;
        /// otherwise, the original variable or formal parameter associated with the operation, or null.</returns>
        public IVariableFormalOrField? GetVariableFormalOrPromotedField(IOperation operation)
        {
            ISymbol localSymbol;
            if (IsVariablePromoted(operation))
            {
                // The cache is keyed by the original declaration symbol; this lookup relies on
                // GetLocalSymbolFromOperation returning the same symbol.
                localSymbol = InnersTools.GetLocalSymbolFromOperation(operation)!;
                return _cachedPromotedFields[localSymbol];
            }

            // fall back
            switch (operation)
            {
                case ILocalReferenceOperation localRef:
                    // Resolved by name only, so two locals with the same name in different scopes
                    // resolve to the same entry.
                    return CaldetecBuilder.GetVariableOrFormal(localRef.Local.Name, VariableKind.NonTemp);
                case IVariableDeclaratorOperation varDecl:
                    return CaldetecBuilder.GetVariableOrFormal(varDecl.Symbol.Name, VariableKind.NonTemp);
                // Parameter references are not resolved here and return null unless they were
                // promoted.
                default:
                    return null;
            }
        }
    }


}
