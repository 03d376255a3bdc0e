/*
 * Declares a helper that checks whether an operation is retargeted, promotes an operation or the
 * captured symbols, and returns the Field promoted for an operation.
 */
using Microsoft.CodeAnalysis;
using PeltaRo.Model;

namespace PeltaRo.Ssa.Environment;

public interface IFieldRetargetedHelper
{
    public bool IsRetargeted(IOperation operation);

    public void Promote(IOperation operation);

    public void PromoteCapturedSymbols();

    public Field GetPromotedFieldForOperation(IOperation operation);
}
