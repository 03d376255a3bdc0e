/*
 * Declares an object that exposes its list of phi functions.
 */
using Microsoft.CodeAnalysis.FlowAnalysis;
using PeltaRo.Model;

namespace PeltaRo.Ssa.Caldetec;

internal interface ISSAPhiContainer
{
    List<PhiFunction> PhiFunctions { get; }
}
