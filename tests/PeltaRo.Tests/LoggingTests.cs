/*
 * Checks that Debug lines reach the console only with --logLevel Debug, and that the log file in
 * the logs folder beside the test binaries receives the run's Info lines.
 */
using Xunit;

namespace PeltaRo.Tests;

public class LoggingTests
{
    [Fact]
    public void DebugLinesFollowTheLogLevelAndTheLogFileReceivesTheRun()
    {
        var runner = new ProgramRunner().With("A.cs", "namespace Demo { public class A { public int One() { return 1; } } }");
        var logFile = Path.Combine(AppContext.BaseDirectory, "..", "logs", "DotNetFrontEnd.log");

        var debug = ProgramRunner.ConsoleOf(() => runner.Run("--logLevel", "Debug"));
        var info = ProgramRunner.ConsoleOf(() => runner.Run());

        Assert.Contains("Debug   Build executed", debug);
        Assert.Contains("Info    Processing file", info);
        // A default run must not show the Debug line.
        Assert.DoesNotContain("Build executed", info);
        Assert.Contains("Processing file", File.ReadAllText(logFile));
    }
}
