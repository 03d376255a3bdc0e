using Xunit;

namespace PeltaRo.Tests;

public class LoggingTests
{
    private static string ConsoleOf(Action run)
    {
        var original = Console.Out;
        var captured = new StringWriter();
        Console.SetOut(captured);
        try { run(); }
        finally { Console.SetOut(original); }
        return captured.ToString();
    }

    [Fact]
    public void DebugLinesFollowTheLogLevelAndTheLogFileReceivesTheRun()
    {
        var runner = new ProgramRunner().With("A.cs", "namespace Demo { public class A { public int One() { return 1; } } }");
        var logFile = Path.Combine(AppContext.BaseDirectory, "..", "logs", "DotNetFrontEnd.log");

        var debug = ConsoleOf(() => runner.Run("--logLevel", "Debug"));
        var info = ConsoleOf(() => runner.Run());

        Assert.Contains("Debug   Build executed", debug);
        Assert.Contains("Info    Processing file", info);
        Assert.DoesNotContain("Build executed", info);
        Assert.Contains("Processing file", File.ReadAllText(logFile));
    }
}
