/*
 * Holds small strategy types for walking Roslyn syntax trees. Each ISyntaxContext decides per node
 * whether a visit goes ahead, and CountVisitsListener, an IVisitListener, keeps a running tally of
 * the visits it is told about.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace PeltaRo.Converters.Context;

internal class CaldetecBuilderContext
{
    internal sealed class CountVisitsListener : IVisitListener
    {
        public int Count { get; private set; }

        /// <summary>
        /// Sets the tally back to zero so the same listener can count another walk.
        /// </summary>
        public void Reset()
        {
            Count = 0;
        }

        /// <summary>
        /// Ignores the argument, increments the tally and always returns true.
        /// </summary>
        public bool Visited(object nodeInformation)
        {
            Count++;
            return true;
        }
    }

    internal interface IVisitListener
    {
        bool Visited(object node);
    }

    internal sealed class DoAllSyntaxContext : ISyntaxContext
    {
        public bool HasToDoVisit(SyntaxNode node)
        {
            return true;
        }
    }

    internal sealed class CaptureFieldContext : ISyntaxContext
    {
        public bool HasToDoVisit(SyntaxNode node)
        {
            // Accepts only class and field declarations; methods, properties and every other node
            // kind return false.
            return node is ClassDeclarationSyntax || node is FieldDeclarationSyntax;
        }
    }

    internal sealed class DoAllButFieldsContext : ISyntaxContext
    {
        public bool HasToDoVisit(SyntaxNode node)
        {
            // Rejects only field declarations; every other node kind returns true.
            return !(node is FieldDeclarationSyntax);
        }
    }

    internal interface ISyntaxContext
    {
        bool HasToDoVisit(SyntaxNode node);
    }
}
