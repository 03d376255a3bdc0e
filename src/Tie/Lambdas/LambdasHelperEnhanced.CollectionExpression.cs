using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Operations;

namespace PeltaRo.Tie.Lambdas;

internal sealed partial class LambdasHelperEnhanced
{
    /// <summary>
    /// Inspects collection expressions: Action[] arr = [() => {}, Log, ..others]
    /// </summary>
    private void DiscoverLambdasInCollectionExpression(
        ICollectionExpressionOperation collectionExpression,
        Dictionary<ISymbol, HashSet<IMethodSymbol>> currentLambdas,
        Dictionary<ISymbol, HashSet<ITypeSymbol>> currentTypes)
    {
        foreach (var element in collectionExpression.Elements)
        {
            // A spread element contributes its operand.
            var value = element is ISpreadOperation spread ? spread.Operand : element;

            // As in array initializers, a lambda or a local has no target to record it against.
            // Any other element may hold assignments or invocations, so it is dispatched again.
            if (value is IAnonymousFunctionOperation or ILocalReferenceOperation) continue;

            TrackLambdaAssignments(value, currentLambdas, currentTypes);
        }
    }
}
