/*
 * Declares a source of directives to apply before and after an operation. Flags say whether pre or
 * post actions are needed, getters return them, and lookups filter tracked operations by pre-visit
 * kind.
 */
using Microsoft.CodeAnalysis;
using PeltaRo.Model;

public interface IOperationActionProvider
{
    bool RequiresPreOperation { get; }
    bool RequiresPostOperation { get; }
    IEnumerable<OperationDirective> GetPreActions();
    IEnumerable<OperationDirective> GetPostActions();
    void AddPreActionOnperation(Operation currentOperation,OperationDirective action);
    bool HasKind(PeltaRo.Visitors.Operations.Analysis.IOperationDataCollector.PreVisitKind target);
    /// <summary>
    /// Each tuple pairs a tracking Operation with the IOperation it started from.
    /// </summary>
    List<(Operation Tracker, IOperation Initial)> GetKindWithInitialOperation(PeltaRo.Visitors.Operations.Analysis.IOperationDataCollector.PreVisitKind target);
}
