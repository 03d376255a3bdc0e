namespace PeltaRo.Visitors.Return;

using Microsoft.CodeAnalysis;

/// <summary>
/// Helper queries answered on the <see cref="IOperation"/> for the
/// IOperation‑based analysis.
/// </summary>
public interface IOperationAnalyzeHelper
{
    /// <summary>
    /// Returns true when the <paramref name="operation"/> lies within the scope
    /// being analyzed.
    /// </summary>
    bool IsInScope(IOperation operation);
}
