/*
 * Turns MSBuild workspace project-load reports into Info log lines: the operation padded to
 * fifteen characters, then the project file name and any target framework.
 */
using Microsoft.CodeAnalysis.MSBuild;

namespace PeltaRo.Logging;

public class SolutionLoadProgress : IProgress<ProjectLoadProgress>
{
    public void Report(ProjectLoadProgress progress)
    {
        var projectDisplay = Path.GetFileName(progress.FilePath);
        if (progress.TargetFramework != null)
            projectDisplay += $" ({progress.TargetFramework})";

        var start = $"{progress.Operation,-15} {projectDisplay}";
        LogManager.Instance.Log(new Message(Severity.Info, "_", new[] { start }));
    }
}
