/*
 * Walks C# syntax down to individual tokens, with no overrides, so every node and token is
 * visited.
 */
using PeltaRo.Logging;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Operations;

namespace PeltaRo.Visitors.Walks
{
    internal class SyntaxVisitor_WalkBehavior : CSharpSyntaxWalker
    {
        public SyntaxVisitor_WalkBehavior() : base(SyntaxWalkerDepth.Token) { }
    }
}
