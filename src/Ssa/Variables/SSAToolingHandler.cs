/*
 * Bundles the flow reference solver, the rename provider and the flow name manager into one
 * object. The second constructor takes the same three services with the last two in swapped order
 * and forwards to the first, so either argument order builds the same handler.
 */
using PeltaRo.Ssa.Assignements;
using PeltaRo.Ssa.Caldetec;

namespace PeltaRo.Ssa.Variables;

public class SSAToolingHandler
{
    public SSAToolingHandler(IFlowReferenceSolver theFlowReferenceSolver, ISSATargetRenameProvider ssaNameProvider, ISSAFlowNameManager ssaFlowManager)
    {
        TheFlowReferenceSolver = theFlowReferenceSolver;
        SsaNameProvider = ssaNameProvider;
        SsaFlowManager = ssaFlowManager;
    }
    public SSAToolingHandler(IFlowReferenceSolver theFlowReferenceSolver, ISSAFlowNameManager ssaFlowManager, ISSATargetRenameProvider ssaNameProvider 
        ) : this(theFlowReferenceSolver, ssaNameProvider, ssaFlowManager)
    {
    }

    public IFlowReferenceSolver TheFlowReferenceSolver { get; }
    public ISSATargetRenameProvider SsaNameProvider { get; }
    public ISSAFlowNameManager SsaFlowManager { get; }
}
