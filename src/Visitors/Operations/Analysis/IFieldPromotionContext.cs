namespace PeltaRo.Visitors.Operations.Analysis;

using PeltaRo.Model;
using Microsoft.CodeAnalysis;

/// <summary>
/// Minimal contract used to record field promotion while visiting operations.
/// </summary>
internal interface IFieldPromotionContext
{
    /// <summary>
    /// Returns null when no promotion operation was recorded for the given Roslyn operation.
    /// </summary>
    Operation? getPromotionOperationFor(IOperation op);
    /// <summary>
    /// Lets a caller avoid creating a second argument for the same promoted operation.
    /// </summary>
    bool hasCreatedArgumentFor(Operation op); // getting true, if an argument was created for it.
}
