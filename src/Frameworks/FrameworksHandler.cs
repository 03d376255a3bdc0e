/*
 * Passes a symbol and its syntax node to each handler in a fixed static list that reports itself
 * applicable, in list order, so one pair can reach several handlers.
 */
using System.Collections.Generic;
using System.Linq;
using PeltaRo.Frameworks.Handlers;
using PeltaRo.Frameworks.Handlers.Mvc;
using Microsoft.CodeAnalysis;

namespace PeltaRo.Frameworks;

public static class FrameworksHandler
{
    private static readonly List<IFrameworkHandler> Handlers =
    [
        new NetCoreMvcHandler(),
        new NetFrameworkMvcHandler()
    ];

    public static void Run(ISymbol symbol, SyntaxNode node)
    {
        foreach (var handler in Handlers.Where(handler => handler.IsApplicable(symbol, node)))
        {
            handler.Run(symbol, node);
        }
    }
}
