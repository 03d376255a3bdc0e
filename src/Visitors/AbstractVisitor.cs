/*
 * Base type for visitors whose single Visit call runs the whole traversal.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Operations;

namespace PeltaRo.Visitors
{
    public abstract class AbstractVisitor
    {
        public abstract void Visit();
    }
}
