/*
 * Locates the source position of the first anonymous function supplied as an argument to an
 * invocation. TryGetLambdaLinePositionSpan chooses which arguments to inspect and hands each
 * argument value to TryGetLambdaSyntaxDeep. That method is a recursive depth-first search that
 * unwraps conversions, delegate creations, initializers, nested calls and other containers until
 * it reaches an anonymous-function operation. Operation kinds without their own case fall through
 * to SearchChildOperations, which recurses back into every child, so the two private methods call
 * each other. The first match wins and its syntax location becomes a line span; no state is kept
 * between calls.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.FlowAnalysis;
using Microsoft.CodeAnalysis.Operations;
using Microsoft.CodeAnalysis.Text;
using System.Collections.Immutable;

namespace PeltaRo.Visitors.Inners;

/// <summary>
/// Gets the source <see cref="LinePositionSpan"/> of the first lambda passed to a member/extension invocation.
/// </summary>
public static class LinqLambdaSpanHelper
{
    /// <summary>
    /// Returns the line span of the first argument that contains an anonymous function (lambda or anonymous method);
    /// for extension methods, skips the first <see cref="IInvocationOperation.Arguments"/> entry (receiver).
    /// Searches nested operations in each argument (e.g. a lambda hidden under a delegate conversion).
    /// </summary>
    public static LinePositionSpan? TryGetLambdaLinePositionSpan(IInvocationOperation operation)
    {
        // A null invocation yields null instead of throwing, the same result as finding no lambda.
        if (operation is null)
        {
            return null;
        }

        ImmutableArray<IArgumentOperation> args = operation.Arguments;
        if (args.IsEmpty)
        {
            return null;
        }

        // Extension calls expose the receiver as argument 0, so it is skipped: for list.Where(x =>
        // x > 0), Arguments holds [list, x => x > 0] and the search starts at index 1. A null
        // TargetMethod does not compare equal to true, so the search starts at 0. An extension
        // call with only the receiver leaves the loop empty and returns null.
        int start =
            operation.TargetMethod?.IsExtensionMethod == true
                ? 1
                : 0;

        for (int i = start; i < args.Length; i++)
        {
            SyntaxNode? syntax = TryGetLambdaSyntaxDeep(args[i].Value);
            if (syntax is not null)
            {
                // GetMappedLineSpan applies any #line remapping, and Span holds the zero-based
                // start and end line and character of the whole lambda syntax.
                return syntax.GetLocation().GetMappedLineSpan().Span;
            }
        }

        return null;
    }

    /// <summary>
    /// Depth-first search for <see cref="IAnonymousFunctionOperation"/> or
    /// <see cref="IFlowAnonymousFunctionOperation"/> starting at <paramref name="operation"/>.
    /// </summary>
    private static SyntaxNode? TryGetLambdaSyntaxDeep(IOperation? operation)
    {
        if (operation is null)
        {
            return null;
        }

        // Both the regular and the control-flow-graph form of an anonymous function end the
        // search, and their syntax is the lambda or anonymous method itself.
        if (operation is IAnonymousFunctionOperation anon)
        {
            return anon.Syntax;
        }

        if (operation is IFlowAnonymousFunctionOperation flow)
        {
            return flow.Syntax;
        }

        switch (operation)
        {
            // A lambda argument usually arrives as a delegate creation whose Target is the
            // anonymous function; if Target yields nothing, every child is searched instead.
            case IDelegateCreationOperation del:
                {
                    SyntaxNode? fromTarget = TryGetLambdaSyntaxDeep(del.Target);
                    return fromTarget ?? SearchChildOperations(del);
                }

            case IConversionOperation conv:
                return TryGetLambdaSyntaxDeep(conv.Operand);

            case IParenthesizedOperation paren:
                return TryGetLambdaSyntaxDeep(paren.Operand);

            case IArgumentOperation arg:
                return TryGetLambdaSyntaxDeep(arg.Value);

            // Only the array expression is searched, not the index expressions.
            case IArrayElementReferenceOperation arrElem:
                return TryGetLambdaSyntaxDeep(arrElem.ArrayReference);

            case IAwaitOperation awaitOp:
                return TryGetLambdaSyntaxDeep(awaitOp.Operation);

            // Branches are tried before the condition, so in c ? a => a : b => b the true-branch
            // lambda is returned.
            case IConditionalOperation conditional:
                return (TryGetLambdaSyntaxDeep(conditional.WhenTrue) ??
                        TryGetLambdaSyntaxDeep(conditional.WhenFalse)) ??
                        TryGetLambdaSyntaxDeep(conditional.Condition);

            case ICoalesceOperation coalesce:
                return TryGetLambdaSyntaxDeep(coalesce.Value) ??
                        TryGetLambdaSyntaxDeep(coalesce.WhenNull);

            // The assigned value is preferred over the target, so a lambda being stored is found
            // before one inside the target expression.
            case IAssignmentOperation assign:
                return TryGetLambdaSyntaxDeep(assign.Value) ??
                        TryGetLambdaSyntaxDeep(assign.Target);

            case IVariableInitializerOperation varInit:
                return TryGetLambdaSyntaxDeep(varInit.Value);

            case IFieldInitializerOperation fieldInit:
                {
                    foreach (IOperation child in fieldInit.Value.ChildOperations)
                    {
                        SyntaxNode? found = TryGetLambdaSyntaxDeep(child);
                        if (found is not null)
                        {
                            return found;
                        }
                    }

                    return null;
                }

            case IPropertyInitializerOperation propInit:
                return TryGetLambdaSyntaxDeep(propInit.Value);

            case IParameterInitializerOperation paramInit:
                return TryGetLambdaSyntaxDeep(paramInit.Value);

            case IReturnOperation ret:
                return TryGetLambdaSyntaxDeep(ret.ReturnedValue);

            case IExpressionStatementOperation exprStmt:
                return TryGetLambdaSyntaxDeep(exprStmt.Operation);

            case IInvocationOperation call:
                {
                    // A nested call's arguments are searched before its receiver; a null Instance,
                    // as in a static call, returns null through the first guard.
                    foreach (IArgumentOperation arg in call.Arguments)
                    {
                        SyntaxNode? found = TryGetLambdaSyntaxDeep(arg.Value);
                        if (found is not null)
                        {
                            return found;
                        }
                    }

                    return TryGetLambdaSyntaxDeep(call.Instance);
                }

            case IObjectCreationOperation create:
                {
                    foreach (IArgumentOperation arg in create.Arguments)
                    {
                        SyntaxNode? found = TryGetLambdaSyntaxDeep(arg.Value);
                        if (found is not null)
                        {
                            return found;
                        }
                    }

                    // The object or collection initializer is searched only after every
                    // constructor argument produced nothing.
                    return create.Initializer is null
                        ? null
                        : TryGetLambdaSyntaxDeep(create.Initializer);
                }

            case ITupleOperation tuple:
                {
                    foreach (IOperation el in tuple.Elements)
                    {
                        SyntaxNode? found = TryGetLambdaSyntaxDeep(el);
                        if (found is not null)
                        {
                            return found;
                        }
                    }

                    return null;
                }

            case IArrayCreationOperation arrayCreate:
                return TryGetLambdaSyntaxDeep(arrayCreate.Initializer);

            case IArrayInitializerOperation arrayInit:
                {
                    foreach (IOperation el in arrayInit.ElementValues)
                    {
                        SyntaxNode? found = TryGetLambdaSyntaxDeep(el);
                        if (found is not null)
                        {
                            return found;
                        }
                    }

                    return null;
                }

            case ICollectionExpressionOperation collection:
                {
                    foreach (IOperation el in collection.Elements)
                    {
                        SyntaxNode? found = TryGetLambdaSyntaxDeep(el);
                        if (found is not null)
                        {
                            return found;
                        }
                    }

                    return null;
                }

            case IObjectOrCollectionInitializerOperation init:
                {
                    foreach (IOperation el in init.Initializers)
                    {
                        SyntaxNode? found = TryGetLambdaSyntaxDeep(el);
                        if (found is not null)
                        {
                            return found;
                        }
                    }

                    return null;
                }

            case IDeclarationExpressionOperation decl:
                return TryGetLambdaSyntaxDeep(decl.Expression);

            // Any other operation kind is searched generically through its children, so an
            // unlisted wrapper cannot hide a lambda.
            default:
                return SearchChildOperations(operation);
        }
    }

    private static SyntaxNode? SearchChildOperations(IOperation operation)
    {
        // Children are tried in the order ChildOperations yields them and the first hit stops the
        // loop, so earlier siblings win.
        foreach (IOperation child in operation.ChildOperations)
        {
            SyntaxNode? found = TryGetLambdaSyntaxDeep(child);
            if (found is not null)
            {
                return found;
            }
        }

        return null;
    }
}
