/*
 * Decides whether a deconstruction assignment writes any variable that takes part in SSA renaming,
 * and collects the target infos for a tuple target. Targets are resolved through the target
 * resolver of the shared SSANaming, and each flattened element is checked with its
 * IsSSAInvolvedForFinalTarget filter. GetSSATargetNames passes each accepted element to
 * SSANaming.AddSSATargetInfos, which calls back here for any element that is itself a tuple.
 */
using PeltaRo.Ssa.Assignements;
using PeltaRo.Ssa.Environment;
using Microsoft.CodeAnalysis.Operations;

namespace PeltaRo.Ssa.Variables;
internal sealed class DeConstructionVariableTool
{
    private readonly SSANaming sSANaming;
    private IFieldRetargetedHelper _retarget_helper;

    internal DeConstructionVariableTool(SSANaming sSANaming, IFieldRetargetedHelper helper)
    {
        this.sSANaming = sSANaming;
        _retarget_helper = helper;
    }

    /// <summary>
    /// A tuple target counts as soon as one flattened element passes the filter. Any other target
    /// is checked on its own. A retargeted target is rejected before either check.
    /// </summary>
    public bool IsSSAInvolved(IDeconstructionAssignmentOperation operation)
    {
        var target = sSANaming.TargetReferenceSolver.GetOneToOneOrNull(operation.Target);
        if (_retarget_helper.IsRetargeted(target)) { return false; }
        if ( target is ITupleOperation tupleOperation )
        {
            // The iterator has already dropped discards and elements that resolve to null, so only
            // real leaf targets are tested here.
            foreach ( var element in new TupleIterator(tupleOperation, sSANaming.TargetReferenceSolver) )
            {
                if ( sSANaming.IsSSAInvolvedForFinalTarget(element) )
                {
                    return true;
                }
            }
        }
        else
        {
            if ( sSANaming.IsSSAInvolvedForFinalTarget(target) )
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Results follow the iterator's depth-first, left-to-right order, so (a, (b, c)) yields a, b,
    /// c. Elements that fail the filter, and fields or properties, add nothing.
    /// </summary>
    public IEnumerable<SSATargetInfo> GetSSATargetNames(ITupleOperation operation)
    {
        var ssaTargetInfos = new List<SSATargetInfo>();

        foreach ( var element in new TupleIterator(operation, sSANaming.TargetReferenceSolver) )
        {
            if ( sSANaming.IsSSAInvolvedForFinalTarget(element) )
            {
                // Recursive handle nesting
                SSANaming.AddSSATargetInfos(element, ref ssaTargetInfos, this);
            }
        }
        return ssaTargetInfos;
    }
}
