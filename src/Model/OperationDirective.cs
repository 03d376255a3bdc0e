/*
 * Pairs an operation with a pre-visit kind and a directive kind, Visit or Create. Each constructor
 * accepts only its own kind and throws ArgumentException for the other, so OperationKind is set
 * only on Create directives and stays null on Visit ones.
 */
using Microsoft.CodeAnalysis;

namespace PeltaRo.Model;

public class OperationDirective
{
    public enum DirectiveKind : int
    {
        Visit,
        Create
    }

    public DirectiveKind Kind { get; }
    public PeltaRo.Visitors.Operations.Analysis.IOperationDataCollector.PreVisitKind PreVisitKind { get; }
    public IOperation Operation { get; }
    public OperationKind? OperationKind { get; }
    public OperationDirective(Visitors.Operations.Analysis.IOperationDataCollector.PreVisitKind preVisit, DirectiveKind kind, IOperation operation)
    {
        if (kind != DirectiveKind.Visit)
        {
            throw new ArgumentException("kind");
        }
        this.Kind = kind;
        this.PreVisitKind = preVisit;
        this.Operation = operation;
    }

    /// <summary>
    /// The extra OperationKind parameter is what separates a Create directive from a Visit
    /// directive built on the same operation.
    /// </summary>
    public OperationDirective(Visitors.Operations.Analysis.IOperationDataCollector.PreVisitKind preVisit, DirectiveKind kind, OperationKind operationKind, IOperation operation)
    {
        if (kind != DirectiveKind.Create)
        {
            throw new ArgumentException("kind");
        }

        this.Kind = kind;
        this.PreVisitKind = preVisit;
        this.OperationKind = operationKind;
        this.Operation = operation;
    }
}
