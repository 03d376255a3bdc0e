/*
 * Checks the exit codes for a missing argument, a missing folder and a folder with no source
 * files.
 */
using Xunit;

namespace PeltaRo.Tests;

public class ExitCodeTests
{
    [Fact]
    public void NoArgumentExitsWithOne()
    {
        Assert.Equal(1, Program.Main([]));
    }

    [Fact]
    public void MissingFolderExitsWithTwoAndAFolderWithoutSourcesWithFiftyThree()
    {
        // A new Guid gives a path that does not exist.
        var missing = Path.Combine(Path.GetTempPath(), "peltaro-missing-" + Guid.NewGuid());
        Assert.Equal(2, ProgramRunner.RunMain(missing));

        var runner = new ProgramRunner().With("notes.txt", "no sources here");
        Assert.Equal(53, runner.Run().ExitCode);
    }
}
