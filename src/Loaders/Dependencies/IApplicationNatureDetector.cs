/*
 * Declares a classifier that returns an ApplicationTaintDiscovery.ApplicationNature value for a
 * list of source file strings.
 */
using System.Collections.Generic;
using Microsoft.CodeAnalysis;

namespace PeltaRo.Loaders.Dependencies;

public interface IApplicationNatureDetector
{
    ApplicationTaintDiscovery.ApplicationNature DetermineApplicationNature(
        List<string> sourceFiles);
}
