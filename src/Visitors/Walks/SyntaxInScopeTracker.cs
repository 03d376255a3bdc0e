/*
 * Holds two pieces of walk state for syntax visitors: a growing list of nodes marked in scope, and
 * a stack of skip flags that nested visits push and pop.
 */
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis;
using System.Collections.Generic;

namespace PeltaRo.Visitors.Walks
{
    internal class SyntaxInScopeTracker
    {
        private readonly List<SyntaxNode> _syntaxInScope = new();
        private readonly Stack<bool> _skipStack = new();

        // ------------------------------------------------------------- Properties

        public bool IsSkipped => _skipStack.Count > 0 && _skipStack.Peek();

        public IReadOnlyList<SyntaxNode> SyntaxInScope => _syntaxInScope;

        // ------------------------------------------------------------------ Methods

        public void AddSyntaxInScope(SyntaxNode? node)
        {
            // Nulls are dropped, so the list never holds null.
            if (node is not null)
            {
                _syntaxInScope.Add(node);
            }
        }

        public void PushSkipFlag(bool skip)
        {
            _skipStack.Push(skip);
        }

        public void PopSkipFlag()
        {
            // Popping an empty stack does nothing, so an unmatched pop cannot throw.
            if (_skipStack.Count > 0)
            {
                _skipStack.Pop();
            }
        }
    }
}
