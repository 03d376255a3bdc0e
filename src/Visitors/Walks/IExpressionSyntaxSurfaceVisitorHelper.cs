namespace PeltaRo.Visitors.Walks;

using Microsoft.CodeAnalysis;

/// <summary>
/// Tracks which syntax nodes a walk has already registered as in scope, so that repeated walks
/// don't apply their logic twice.
/// </summary>
public partial interface IExpressionSyntaxSurfaceVisitorHelper
{
    /// <summary>
    /// Accessor for whether a syntax node was already visited once
    /// by the walk(s)
    /// </summary>
    /// <returns>true if it was already visited once, 
    /// and no more logic should be applied</returns>
    bool IsSkipped();

    /// <summary>
    /// Returns true when the syntax node has been registered as in scope.
    /// </summary>
    bool IsInScope(SyntaxNode node);

    /// <summary>
    /// Registers a syntax node as in scope.
    /// </summary>
    void AddSyntaxInScope(SyntaxNode node);
}
