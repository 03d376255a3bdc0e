/*
 * Turns a top-level method's control flow graph, symbol, syntax node and semantic model into a
 * control flow graph provider by constructing a CompositeCFGBuilder from them.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.FlowAnalysis;
using PeltaRo.Ssa.ToolKit.LocalFunctions;

namespace PeltaRo.Ssa.ToolKit.Inners;

internal sealed class ToolingFactory
{
    public static IControlFlowGraphProvider GetControlFlowGraphProvider(
        ControlFlowGraph cfgTopLevelMethod,
        Microsoft.CodeAnalysis.IMethodSymbol topLevelMethod,
        Microsoft.CodeAnalysis.SyntaxNode topLevelSyntax,
        Microsoft.CodeAnalysis.SemanticModel semanticModel)
    {
        // Each call returns a new builder, and the arguments are passed on in the same order
        // without being checked here.
        return new Ssa.ToolKit.LocalFunctions.CompositeCFGBuilder(
            cfgTopLevelMethod,
            topLevelMethod,
            topLevelSyntax,
            semanticModel);
    }
}
