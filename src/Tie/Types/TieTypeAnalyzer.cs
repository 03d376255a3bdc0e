/*
 * Resolves which Roslyn symbol an operation or syntax node refers to, finds a type's method by
 * name and exact parameter types, and estimates the types an operation may hold. GetPossibleTypes
 * checks per-operation flow data for locals, fields and properties and falls back to the declared
 * type. Other operation shapes go to an ExpressionTypeVisitor. GetISymbol follows flow-capture
 * references through the supplied solver before resolving. GetReferencedSymbol tries known
 * operation kinds first and then asks the semantic model about the syntax node.
 */
using PeltaRo.Ssa.Assignements;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.FlowAnalysis;
using Microsoft.CodeAnalysis.Operations;
using PeltaRo.Visitors.Tie;
using System.Collections.Immutable;

namespace PeltaRo.Tie.Types;
public static class TieTypeAnalyzer
{
    public static bool HasMatchingMethod(INamedTypeSymbol type, IMethodSymbol method)
    {
        var member = FindMatchingMethod(type, method);
        return member != null;
    }

    /// <summary>
    /// Scans only the members returned by GetMembers on this type and returns the first method with
    /// the same name and pairwise identical parameter types. Return types and ref kinds are not
    /// compared, so when overloads differ only in those, the earlier member in GetMembers order
    /// wins.
    /// </summary>
    public static IMethodSymbol? FindMatchingMethod(INamedTypeSymbol type, IMethodSymbol referenceMethod)
    {
        var members = type.GetMembers();
        foreach (var member in members.OfType<IMethodSymbol>())
        {
            if (member.Name != referenceMethod.Name)
            {
                continue;
            }

            if (member.Parameters.Length != referenceMethod.Parameters.Length)
            {
                continue;
            }

            // Zip pairs parameters by position, and the lengths are already equal, so no parameter
            // is dropped. With zero parameters All sees an empty sequence and yields true, so a
            // parameterless method with the same name matches.
            bool parametersMatch = member.Parameters.Zip(
                referenceMethod.Parameters,
                (a, b) => SymbolEqualityComparer.Default.Equals(a.Type, b.Type)
            ).All(match => match);

            if (parametersMatch)
            {
                return member;
            }
        }

        return null;
    }

    /// <summary>
    /// Keeps the symbols for which the predicate returns false, in their original order, in a new
    /// list. The predicate runs once per input symbol.
    /// </summary>
    public static IEnumerable<ITypeSymbol> filterOut(IEnumerable<ITypeSymbol> symbols, Func<ITypeSymbol, bool> predicateFilterOut)
    {
        var filteredOutSymbols = new List<ITypeSymbol>();
        foreach (var symbol in symbols)
        {
            if (!predicateFilterOut(symbol))
                filteredOutSymbols.Add(symbol);
        }

        return filteredOutSymbols;
    }

    /// <summary>
    /// A flow capture is replaced by the single operation the solver maps it to, and resolution
    /// recurses, so chains of captures are followed. If the solver gives no one-to-one target, the
    /// result is null.
    /// </summary>
    public static ISymbol? GetISymbol(IOperation target, SemanticModel model, IFlowReferenceSolver solver)
    {
        if (target is IFlowCaptureReferenceOperation flowCapture)
        {
            var flowOBject = solver.GetOneToOneOrNull(flowCapture);
            if (flowOBject != null)
                return GetISymbol(flowOBject, model, solver);
        }
        else
        {
            return GetReferencedSymbol(target, model);
        }

        return null;
    }

    /// <summary>
    /// Tries to resolve the symbol referenced by the given operation using the provided semantic model.
    /// </summary>
    /// <returns>The resolved symbol, or null if unable to resolve.</returns>
    public static ISymbol? GetReferencedSymbol(IOperation operation, SemanticModel semanticModel)
    {
        // The checks run in order. Delegate creations and conversions are unwrapped to their inner
        // operation and resolved recursively. Any other operation falls back to the semantic model
        // on its syntax, which yields null when Roslyn reports only candidate symbols rather than
        // one symbol.
        ISymbol? symbol =
            (operation is IFieldReferenceOperation fieldRef) ? fieldRef.Field :
            (operation is IPropertyReferenceOperation propRef) ? propRef.Property :
            (operation is IMethodReferenceOperation methodRef) ? methodRef.Method :
            (operation is ILocalReferenceOperation localRef) ? localRef.Local :
            (operation is IParameterReferenceOperation paramRef) ? paramRef.Parameter :
            (operation is IInvocationOperation invocationRef) ? invocationRef.TargetMethod :
            (operation is IAnonymousFunctionOperation anonymousFunction) ? anonymousFunction.Symbol :
            (operation is IFlowAnonymousFunctionOperation flowAnonymousFunction) ? flowAnonymousFunction.Symbol :
            (operation is IDelegateCreationOperation delegateCreation) ? GetReferencedSymbol(delegateCreation.Target, semanticModel) :
            (operation is IConversionOperation conv) ? GetReferencedSymbol(conv.Operand, semanticModel) :
            GetReferencedSymbol(operation.Syntax, semanticModel);

        return symbol;
    }

    public static ISymbol? GetReferencedSymbol(SyntaxNode syntaxNode, SemanticModel semanticModel)
    {
        if (syntaxNode is null)
            return null;

        SymbolInfo symbolInfo = semanticModel.GetSymbolInfo(syntaxNode);
        return symbolInfo.Symbol;
    }

    /// <summary>
    /// typesAtOperation maps each operation to per-symbol type sets that the CFG visitor reads. For
    /// example, a local declared as IAnimal with flow types {Dog, Cat} at this operation yields Dog
    /// and Cat. With no flow entry it yields just IAnimal. Parameter references are not handled
    /// here and go to the default visitor.
    /// </summary>
    public static IEnumerable<ITypeSymbol> GetPossibleTypes(IOperation instance, Dictionary<IOperation, Dictionary<ISymbol, (HashSet<ITypeSymbol>, HashSet<ITypeSymbol>)>> typesAtOperation, IFlowReferenceSolver? solver = null)
    {
        if (instance is null)
            return [];

        // The solver is used only by the coalesce recursion and the default visitor. A null solver
        // is replaced so that neither of them receives null.
        solver ??= IFlowReferenceSolver.NoOpInstance;

        switch (instance)
        {
            case ILocalReferenceOperation localRef:
                var localTaints = TieCfgVisitor.GetPossibleTypesAtOperation(instance, localRef.Local, typesAtOperation);
                if (localTaints.Count > 0)
                    return localTaints;

                if (localRef.Type is null)
                    return [];

                return [localRef.Type];

            case IFieldReferenceOperation fieldRef:
                var fieldTaints = TieCfgVisitor.GetPossibleTypesAtOperation(instance, fieldRef.Field, typesAtOperation);
                if (fieldTaints.Count > 0)
                    return fieldTaints;

                if (fieldRef.Type is null)
                    return [];

                return [fieldRef.Type];

            case IPropertyReferenceOperation propertyRef:
                var propertyTaints = TieCfgVisitor.GetPossibleTypesAtOperation(instance, propertyRef.Property, typesAtOperation);
                if (propertyTaints.Count > 0)
                    return propertyTaints;

                if (propertyRef.Type is null)
                    return [];

                return [propertyRef.Type];

            // Both sides are unioned and duplicates are removed by symbol equality. For example,
            // for `a ?? new B()` where a's flow types are {A}, the result is {A, B}.
            case ICoalesceOperation coalesce:
                var fromValue = GetPossibleTypes(coalesce.Value, typesAtOperation, solver);
                var fromWhenNull = GetPossibleTypes(coalesce.WhenNull, typesAtOperation, solver);
                var aggregated = new HashSet<ITypeSymbol>(fromValue, SymbolEqualityComparer.Default);
                aggregated.UnionWith(fromWhenNull);
                return aggregated;

            // Only the conversion's target type is returned. The operand's flow types are not
            // consulted.
            case IConversionOperation conv:
                if (conv.Type is null)
                    return [];

                return [conv.Type];

            case IObjectCreationOperation objectCreation:
                if (objectCreation.Type is null)
                    return [];

                return [objectCreation.Type];

            // The visitor is given the default matches table, so it adds no symbol-keyed types of
            // its own beyond what it observes.
            default:
                var expressionTypeVisitor = new ExpressionTypeVisitor(instance, solver, null, ITypesMatches.Default);
                expressionTypeVisitor.Visit(instance);
                return expressionTypeVisitor.ObservedSymbols;
        }
    }

    /// <summary>
    /// Unlike GetReferencedSymbol, only the four plain reference kinds are recognised, with no
    /// unwrapping and no semantic-model fallback. Anything else gives null.
    /// </summary>
    internal static ISymbol? ExtractReferenceSymbol(IOperation instance)
    {
        ISymbol? symbol = instance switch
        {
            ILocalReferenceOperation localRef => localRef.Local,
            IFieldReferenceOperation fieldRef => fieldRef.Field,
            IPropertyReferenceOperation propertyRef => propertyRef.Property,
            IParameterReferenceOperation parameterRef => parameterRef.Parameter,
            _ => null
        };
        return symbol;
    }
}
