/*
 * Logs the start and the completion of each unit of a build, numbering units from one. Percent
 * done comes from the parent tracker when one is set.
 */
namespace PeltaRo.Logging.Progress;


internal class BuilderProgress : ProgressTracker
{
    private IProgress _parentProgress;

    public BuilderProgress(int totalUnits, IProgress parentProgress = null) : base(totalUnits)
    {
        _parentProgress = parentProgress;
    }

    public override void StartUnit(string unitName)
    {
        LogManager.Instance.Log(new Message(Severity.Info, "Processing_File", [unitName, $"{CompletedUnits + 1}", $"{TotalUnits}"]));
    }

    public override void CompleteUnit(string unitName)
    {
        base.CompleteUnit(unitName);
        // Runs after the base increment, so with 4 units and no parent the first completion
        // reports 25.
        int percent = _parentProgress?.GetPercentComplete() ?? GetPercentComplete();
        LogManager.Instance.Log(new Message(Severity.Info, "Completed_File", [unitName, $"{percent}"]));
    }

    public void SetParentProgress(IProgress progress) => _parentProgress = progress;
}
