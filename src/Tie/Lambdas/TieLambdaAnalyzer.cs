/*
 * Returns an invocation's receiver together with the variable symbol it refers to. The variable is
 * null for a null invocation, a call without an instance, or a delegate creation receiver.
 * Otherwise TieTypeAnalyzer.ExtractReferenceSymbol decides the symbol.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Operations;

namespace PeltaRo.Tie.Lambdas;

public static class TieLambdaAnalyzer
{
    private static ISymbol? ExtractVariableFromInstance(IOperation? instance)
    {
        if ( instance == null ) { return null; }
            // Reject delegate creation operations - they're not variables
        if ( instance is IDelegateCreationOperation ) { return null; }
        return Types.TieTypeAnalyzer.ExtractReferenceSymbol(instance);
    }
    public static (IOperation? Instance, ISymbol? Variable) ExtractInstanceAndVariable(IInvocationOperation invocation)
    {
        if ( invocation == null ) { return (null, null); }
        var instance = invocation.Instance;
        ISymbol? variable = ExtractVariableFromInstance(instance);
        return (instance, variable);
    }
}
