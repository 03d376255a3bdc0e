/*
 * Decides which parts of an expression form its surface, meaning the nodes whose value can itself
 * be the result, at both the syntax and the operation level. Both walkers keep a stack of skip
 * flags. Entering a call, object creation, member access or property access pushes true, and so
 * does the condition, governing value or pattern of a conditional, switch or is-pattern. Popping
 * restores the outer state, while branches and arms are visited at the surrounding state. The
 * operation walker adds every operation it visits while not skipped to IOperationInScope, which
 * IsInScope queries. The syntax walker keeps its flag and node state in a SyntaxInScopeTracker.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.FlowAnalysis;
using Microsoft.CodeAnalysis.Operations;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PeltaRo.Visitors.Walks
{    
    #region ICSharpOperationAnalyzerHelper
    partial interface IExpressionSyntaxSurfaceVisitorHelper
    {
        public IReadOnlyList<SyntaxNode> GetSyntaxInScope();
    }
    #endregion

    #region CSharpExpressionSyntaxVisitor
    abstract class CSharpExpressionSyntaxSurfaceVisitorHelper : CSharpSyntaxWalker, IExpressionSyntaxSurfaceVisitorHelper
    {
        private readonly SyntaxInScopeTracker _syntaxTracker = new SyntaxInScopeTracker();

        /// <summary>
        /// Token depth makes the walker descend into tokens as well as nodes.
        /// </summary>
        protected CSharpExpressionSyntaxSurfaceVisitorHelper() : base(SyntaxWalkerDepth.Token)
        {
        }

        public bool IsSkipped()
        {
            return _syntaxTracker.IsSkipped;
        }

        public bool IsInScope(SyntaxNode node)
        {
            return _syntaxTracker.SyntaxInScope.Contains(node);
        }

        public void AddSyntaxInScope(SyntaxNode node)
        {
            _syntaxTracker.AddSyntaxInScope(node);
        }

        public IReadOnlyList<SyntaxNode> GetSyntaxInScope() => _syntaxTracker.SyntaxInScope;

        public override void VisitObjectCreationExpression(ObjectCreationExpressionSyntax node)
        {
            _syntaxTracker.PushSkipFlag(true);
            // ArgumentList is null for a creation written without parentheses, so an empty list is
            // used. An initializer, if any, is not visited.
            foreach (ArgumentSyntax argument in node.ArgumentList?.Arguments ?? new SeparatedSyntaxList<ArgumentSyntax>())
            {
                Visit(argument);
            }
            _syntaxTracker.PopSkipFlag();
        }

        public override void VisitInvocationExpression(InvocationExpressionSyntax node)
        {
            _syntaxTracker.PushSkipFlag(true);
            if (node.Expression != null)
            {
                Visit(node.Expression);
            }
            foreach (ArgumentSyntax argument in node.ArgumentList?.Arguments ?? new SeparatedSyntaxList<ArgumentSyntax>())
            {
                Visit(argument);
            }
            _syntaxTracker.PopSkipFlag();
        }

        /// <summary>
        /// Only the condition is skipped; the branches are walked at the caller's skip state, since
        /// either can be the result.
        /// </summary>
        public override void VisitConditionalExpression(ConditionalExpressionSyntax node)
        {
            _syntaxTracker.PushSkipFlag(true);
            if (node.Condition != null)
            {
                Visit(node.Condition);
            }
            _syntaxTracker.PopSkipFlag();

            if (node.WhenTrue != null)
            {
                Visit(node.WhenTrue);
            }

            if (node.WhenFalse != null)
            {
                Visit(node.WhenFalse);
            }
        }

        public override void VisitSwitchExpression(SwitchExpressionSyntax node)
        {
            _syntaxTracker.PushSkipFlag(true);
            if (node.GoverningExpression != null)
            {
                Visit(node.GoverningExpression);
            }
            _syntaxTracker.PopSkipFlag();

            foreach (var arm in node.Arms)
            {
                Visit(arm.Expression);
            }
        }

        /// <summary>
        /// Only the receiver is walked, under the skip flag; the member name is not visited.
        /// </summary>
        public override void VisitMemberAccessExpression(MemberAccessExpressionSyntax node)
        {
            _syntaxTracker.PushSkipFlag(true);
            if (node.Expression != null)
            {
                Visit(node.Expression);
            }
            _syntaxTracker.PopSkipFlag();
        }

        /// <summary>
        /// The pattern is skipped, while the tested expression is walked at the outer state.
        /// </summary>
        public override void VisitIsPatternExpression(IsPatternExpressionSyntax node)
        {
            _syntaxTracker.PushSkipFlag(true);
            if (node.Pattern != null)
            {
                Visit(node.Pattern);
            }
            _syntaxTracker.PopSkipFlag();

            if (node.Expression != null)
            {
                Visit(node.Expression);
            }
        }

        /// <summary>
        /// For ?? both operands can be the result, so both are walked without a flag change; other
        /// binary expressions use the default walk.
        /// </summary>
        public override void VisitBinaryExpression(BinaryExpressionSyntax node)
        {
            if (node.IsKind(SyntaxKind.CoalesceExpression))
            {
                if (node.Left != null)
                {
                    Visit(node.Left);
                }

                if (node.Right != null)
                {
                    Visit(node.Right);
                }
            }
            else
            {
                base.VisitBinaryExpression(node);
            }
        }
    }
    #endregion ICSharpExpressionSyntaxVisitor

    #region ExpressionSurfaceVisitorHelper
    class ExpressionSurfaceVisitorHelper : OperationInScopeTracker
    {
        /// <summary>
        /// Recording happens before dispatch, so an operation is in scope even when its own
        /// override then skips its children. For example, in return new Foo(x), the creation is
        /// recorded but its argument is not.
        /// </summary>
        public override void Visit(IOperation operation)
        {
            if (!IsSkipped && operation != null)
            {
                IOperationInScope.Add(operation);
            }

            base.Visit(operation);
        }

        public ExpressionSurfaceVisitorHelper(IOperation op) : base(op)
        {
        }

        public override void VisitObjectCreation(IObjectCreationOperation operation)
        {
            PushSkipFlag(true);
            foreach (var argument in operation.Arguments)
            {
                Visit(argument);
            }
            PopSkipFlag();
        }
        public override void VisitInvocation(IInvocationOperation operation)
        {
            PushSkipFlag(true);
            Visit(operation.Instance);
            foreach (var argument in operation.Arguments)
            {
                Visit(argument);
            }
            PopSkipFlag();
        }

        public override void VisitConditional(IConditionalOperation operation)
        {
            PushSkipFlag(true);
            Visit(operation.Condition);
            PopSkipFlag();

            Visit(operation.WhenTrue);
            Visit(operation.WhenFalse);
        }

        public override void VisitSwitch(ISwitchOperation operation)
        {
            PushSkipFlag(true);
            Visit(operation.Value);
            PopSkipFlag();

            foreach (var s in operation.Cases)
            {
                foreach (var statement in s.Body)
                {
                    Visit(statement);
                }
            }
        }

        /// <summary>
        /// The property reference itself is recorded by Visit, but its instance and index arguments
        /// are not.
        /// </summary>
        public override void VisitPropertyReference(IPropertyReferenceOperation operation)
        {
            PushSkipFlag(true);
            Visit(operation.Instance);
            foreach (var argument in operation.Arguments)
            {
                Visit(argument);
            }
            PopSkipFlag();
        }

        public override void VisitIsPattern(IIsPatternOperation operation)
        {
            PushSkipFlag(true);
            Visit(operation.Pattern);
            PopSkipFlag();

            Visit(operation.Value);
        }

        /// <summary>
        /// The captured value is visited explicitly when present, before the base walk handles the
        /// capture.
        /// </summary>
        public override void VisitFlowCapture(IFlowCaptureOperation operation)
        {
            if (operation.Value != null)
            {
                Visit(operation.Value);
            }

            base.VisitFlowCapture(operation);
        }
    }
    #endregion ExpressionSurfaceVisitorHelper

    #region OperationInScopeTracker
    abstract class OperationInScopeTracker : OperationVisitor_WalkBehavior
    {
        /// <summary>
        /// Reads IOperationInScope, which Visit fills.
        /// </summary>
        protected bool IsInScope(IOperation operation)
        {
            return IOperationInScope.Contains(operation);
        }

        /// <summary>
        /// A list, so an operation reached twice appears twice; Contains scans it linearly.
        /// </summary>
        protected List<IOperation> IOperationInScope { get; set; } = new List<IOperation>();

        protected Stack<bool> skipStack = new Stack<bool>();


        protected OperationInScopeTracker(IOperation op) : base(op)
        {
        }

        protected bool IsSkipped
        {
            get
            {
                // An empty stack means recording is on. Only the top flag counts, so pushing false
                // inside a skipped region would resume recording.
                return skipStack.Count > 0 && skipStack.Peek();
            }
        }

        protected void PushSkipFlag(bool skip = true)
        {
            skipStack.Push(skip);
        }

        /// <summary>
        /// Popping an empty stack is ignored, so an extra pop cannot throw.
        /// </summary>
        protected void PopSkipFlag()
        {
            if (skipStack.Count > 0)
            {
                skipStack.Pop();
            }
        }
    }
    #endregion OperationInScopeTracker
}
