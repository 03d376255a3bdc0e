/*
 * Chooses a syntax visitor by the semantic model's Language string. C# and Visual Basic each get a
 * type visitor, which also receives the known type matches, or a lambda visitor; any other
 * language throws InvalidOperationException.
 */
using PeltaRo.Tie.Lambdas;
using PeltaRo.Tie.Types;
using Microsoft.CodeAnalysis;
using System;

namespace PeltaRo.Tie
{
    internal static class TieSyntaxVisitorFactory
    {
        /// <summary>
        /// Language names are matched exactly, so any other spelling reaches the throwing arm.
        /// </summary>
        public static ITieSyntaxVisitor<ITypeSymbol> CreateSyntaxTypeVisitorForITypeSymbol(SemanticModel model, ITypesMatches typesMatches) => model.Language switch
        {
            "C#" => new CSharpTieSyntaxTypeVisitor(model, typesMatches),
            "Visual Basic" => new VbTieSyntaxTypeVisitor(model, typesMatches),
            _ => throw new InvalidOperationException($"Unsupported language: {model.Language}")
        };
        public static ITieSyntaxVisitor<IMethodSymbol> CreateSyntaxTypeVisitorForIMethodSymbol(SemanticModel model) => model.Language switch
        {
            "C#" => new CSharpTieSyntaxLambdaVisitor(model),
            "Visual Basic" => new VbTieSyntaxLambdaVisitor(model),
            _ => throw new InvalidOperationException($"Unsupported language: {model.Language}")
        };

    }
}
