/*
 * Declares a loader that produces a list of Roslyn compilations.
 */
using System.Collections.Generic;
using Microsoft.CodeAnalysis;

namespace PeltaRo.Loaders;

public interface ILoader
{
    List<Compilation> CreateCompilations();
}
