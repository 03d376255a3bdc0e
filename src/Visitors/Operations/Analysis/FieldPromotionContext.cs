namespace PeltaRo.Visitors.Operations.Analysis;

using PeltaRo.Model;
using Microsoft.CodeAnalysis;

/// <summary>
/// Per-assignment record of the operation that already received the promoted property's value as
/// an argument; one assignment promotes at most its own target.
/// </summary>
internal sealed class FieldPromotionContext : IFieldPromotionContext
{
    private Operation? _promotionOperation;

    /// <summary>
    /// The assignment's recorded promotion operation, whatever part of its target is asked for.
    /// </summary>
    public Operation? getPromotionOperationFor(IOperation op) => _promotionOperation;

    public bool hasCreatedArgumentFor(Operation op) => _promotionOperation != null && _promotionOperation == op;

    /// <summary>
    /// Marks op as already holding the argument for the promoted value.
    /// </summary>
    public void setCreatedArgumentFor(Operation op) => _promotionOperation = op;
}
