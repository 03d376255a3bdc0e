using Microsoft.CodeAnalysis;

namespace PeltaRo.Visitors.Return;

/// <summary>
/// This class is needed to provide a context to a visitor walk.
/// </summary>
internal class VisitContext
{
    private readonly IOperationAnalyzeHelper? operationCountInformation;

    public VisitContext()
    {
        this.operationCountInformation = null;
    }

    /// <summary>
    /// Walks the operation once at construction, so later scope queries are set lookups. The
    /// visitor argument is not used.
    /// </summary>
    public VisitContext(ReturnOperationVisitor visitor, IOperation operation)
    {
        var OperationHelper = new OperationAnalyzeVisitorHelper(operation); 
        OperationHelper.Visit(operation);
        this.operationCountInformation = OperationHelper;
    }

    public IOperationAnalyzeHelper? GetOperationAnalyzerHelper() => operationCountInformation;
}
