using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Operations;

namespace PeltaRo.Visitors.Operations.Conversions;

/// <summary>
/// Decides whether a conversion is modeled as an explicit call, and which method that call
/// targets: the operator method of a user-defined conversion, or ToString for an implicit
/// conversion of a non-string value to string.
/// </summary>
internal sealed class ConversionHelper
{
    private readonly IConversionOperation _conversion;

    public ConversionHelper(IConversionOperation conversion)
    {
        _conversion = conversion;
    }

    /// <summary>
    /// True for a conversion of a typed non-string value to string that is not written in source
    /// (e.g. VB's Dim s As String = i) and is not user-defined.
    /// </summary>
    public bool HasNoUserDefinedConversionToString() => IsImplicitToStringConversion(_conversion);

    /// <summary>
    /// True when the operand is an operation of the given kind (an IOperation interface type),
    /// i.e. one whose own call supplies the value the ToString call is made on.
    /// </summary>
    public bool hasToExplicitlyDeclareAToStringCall(Type operandOperationKind)
        => operandOperationKind.IsInstanceOfType(_conversion.Operand);

    /// <summary>
    /// Only C# and Visual Basic conversions are modeled.
    /// </summary>
    public bool SupportLanguage()
        => _conversion.Language is LanguageNames.CSharp or LanguageNames.VisualBasic;

    /// <summary>
    /// A conversion needs a call when it is user-defined or an implicit conversion to string;
    /// every other conversion is looked through.
    /// </summary>
    public bool NeedToCreateOperation(IConversionOperation conversion)
        => conversion.OperatorMethod != null
           || conversion.Conversion.IsUserDefined
           || IsImplicitToStringConversion(conversion);

    /// <summary>
    /// The operator method of a user-defined conversion, else the parameterless ToString of the
    /// operand's type for a conversion to string; null when neither is found.
    /// </summary>
    public IMethodSymbol? CanCreateCallBasedOn()
    {
        if (_conversion.OperatorMethod != null)
        {
            return _conversion.OperatorMethod;
        }

        return IsImplicitToStringConversion(_conversion) ? FindToString(_conversion.Operand.Type!) : null;
    }

    /// <summary>
    /// Implicit means compiler-inserted: VB's Integer to String is a narrowing conversion, so the
    /// conversion's own IsImplicit would be false.
    /// </summary>
    private static bool IsImplicitToStringConversion(IConversionOperation conversion)
        => conversion.Type?.SpecialType == SpecialType.System_String
           && conversion.Operand.Type != null
           && conversion.Operand.Type.SpecialType != SpecialType.System_String
           && conversion.IsImplicit
           && !conversion.Conversion.IsUserDefined;

    /// <summary>
    /// Walks the type and its base types, so an inherited override or object's ToString is found.
    /// </summary>
    private static IMethodSymbol? FindToString(ITypeSymbol type)
    {
        for (ITypeSymbol? current = type; current != null; current = current.BaseType)
        {
            var toString = current.GetMembers(nameof(ToString))
                .OfType<IMethodSymbol>()
                .FirstOrDefault(m => !m.IsStatic && m.Parameters.IsEmpty);
            if (toString != null)
            {
                return toString;
            }
        }

        return null;
    }
}
