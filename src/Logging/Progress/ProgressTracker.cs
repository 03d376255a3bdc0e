/*
 * Tracks units done against a fixed total and reports a whole-number percent, averaging the child
 * trackers instead once any have been added.
 */
namespace PeltaRo.Logging.Progress;

using System.Collections.Generic;

// status messages for various stages of code building
internal class ProgressTracker : IProgress
{
    private readonly List<IProgress> ChildTrackers;
    protected readonly int TotalUnits;
    protected int CompletedUnits;

    public ProgressTracker(int totalUnits = 0)
    {
        ChildTrackers = new List<IProgress>();
        TotalUnits = totalUnits;
    }

    public virtual void StartUnit(string unitName)
    {
    }

    public virtual void CompleteUnit(string unitName)
    {
        CompletedUnits++;
    }

    public int GetPercentComplete()
    {
        // Once any child exists, the tracker ignores its own unit counts.
        return ChildTrackers.Count > 0 ? GetPercentChildrenComplete() : GetPercentUnitsComplete();
    }

    public void AddChildProgress(IProgress childTracker) => ChildTrackers.Add(childTracker);

    private int GetPercentUnitsComplete()
    {
        if (TotalUnits == 0)
        {
            return 0;
        }

        // Truncates toward zero: 2 of 3 units gives 66, and a total of zero gives 0 instead of
        // dividing by zero.
        return (int)((double)CompletedUnits / TotalUnits * 100);
    }

    private int GetPercentChildrenComplete()
    {
        double percentTotalChildren = 0;
        foreach (var child in ChildTrackers)
        {
            percentTotalChildren += child.GetPercentComplete();
        }

        // Children at 50 and 25 average to 37.5, which is reported as 37.
        return (int)(percentTotalChildren / ChildTrackers.Count);
    }
}
