namespace PeltaRo.Visitors.Inners;

using PeltaRo.Model;
using Microsoft.CodeAnalysis;

/// <summary>
/// Helper used while building dataflow to resolve an expression to the
/// <see cref="IVariableFormalOrField"/> occurrence it refers to — Variable,
/// Formal, or Field.
/// </summary>
public interface IFieldRetargetedHelperFacade
{
    /// <summary>
    /// Returns true when the <paramref name="operation"/> is a variable‑read
    /// occurrence that should (or already has been) promoted.
    /// </summary>
    bool IsVariablePromoted(IOperation operation);

    /// <summary>
    /// Returns the <see cref="IVariableFormalOrField"/> occurrence that a
    /// Variable‑annotated operation actually refers to.
    /// </summary>
    /// <param name="operation">a Variable‑annotated read IOperation</param>
    /// <returns>an IVariableFormalOrField instance (Variable or Formal or Field occurrence)</returns>
    IVariableFormalOrField GetVariableFormalOrPromotedField(IOperation operation);
}
