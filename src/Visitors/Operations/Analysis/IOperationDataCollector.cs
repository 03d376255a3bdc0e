namespace PeltaRo.Visitors.Operations.Analysis;

using PeltaRo.Model;
using Microsoft.CodeAnalysis;
using System.Collections.Generic;

/// <summary>
/// The visitor reports what it actually visited, and what it created for each thing.
/// </summary>
public interface IOperationDataCollector
{
    /// <summary>
    /// The node that is being converted into the current CALDETEC operation.
    /// Must be called before processing of that node.
    /// </summary>
    void CurrentTarget(IOperation op);

    /// <summary>
    /// The operation created for the current target.
    /// Must be called even if <paramref name="operationCreatedForTarget"/> is <c>null</c>,
    /// so that the data for the current target is recorded.
    /// </summary>
    void CurrentCALDETECOperation(Operation? operationCreatedForTarget);

    /// <summary>
    /// Registers a pre‑visit of a target or a parameter: a (context, forIt) pair.
    /// </summary>
    /// <param name="kind">whether this is a target or a parameter.</param>
    /// <param name="context">the target or the parameter.</param>
    /// <param name="forIt">the operation the pre‑visit is registered for.</param>
    void PreVisitToDo(IOperationDataCollector.PreVisitKind kind, IOperation context, IOperation forIt);
    /// <summary>
    /// Returns the pairs in the order they were registered for the given kind; an empty sequence
    /// means nothing was registered.
    /// </summary>
    IEnumerable<(IOperation context, IOperation forIt)> GetPreVisitsByKind(
        IOperationDataCollector.PreVisitKind kind);

    /// <summary>
    /// kind of values passed for pre-visit.
    /// </summary>
    enum PreVisitKind
    {
        /// <summary>
        /// The target is the node being converted, and the parameter is an argument value that is
        /// visited ahead of it.
        /// </summary>
        Target,
        Parameter
    }
}
