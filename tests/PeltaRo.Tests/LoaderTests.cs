/*
 * Checks how a run picks its sources. Each case writes a temporary folder through ProgramRunner,
 * runs the program with some settings, and reads the defined routines back from the XML it writes.
 * The cases cover a solution that lists three projects, a bare source folder in Thorough mode, and
 * a folder whose test-like paths are filtered by a pattern.
 */
using System.Xml.Linq;
using Xunit;

namespace PeltaRo.Tests;

public class LoaderTests
{
    /// <summary>
    /// The {0} slot takes the ItemGroup contents through string.Format, and "" gives a project with
    /// no references; the template holds no other braces, so Format accepts it.
    /// </summary>
    private const string Project = """
        <Project Sdk="Microsoft.NET.Sdk">
          <PropertyGroup><TargetFramework>net10.0</TargetFramework></PropertyGroup>
          <ItemGroup>{0}</ItemGroup>
        </Project>
        """;

    private static string Reference(string path) => $"<ProjectReference Include=\"{path}\" />";

    /// <summary>
    /// Doubled braces in the interpolated string produce literal ones, so a guid such as D54C… is
    /// written as {D54C…}; the project path name\name.csproj matches the paths given to With.
    /// </summary>
    private static string SlnProject(string name, string guid) =>
        $"Project(\"{{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}}\") = \"{name}\", \"{name}\\{name}.csproj\", \"{{{guid}}}\"\nEndProject\n";

    /// <summary>
    /// Only Routine elements marked is_defined="true" count, so routines the sources merely call
    /// are left out; a missing output file makes xml null and throws here instead of failing an
    /// assertion.
    /// </summary>
    private static string[] RoutineNames(XDocument? xml) =>
        [.. xml!.Descendants("Routine").Where(r => r.Attribute("is_defined")?.Value == "true").Select(r => r.Attribute("routine_name")!.Value)];

    [Fact]
    public void ThoroughLoadsTheSolutionsProjectsAndLeavesOutItsTestProject()
    {
        var runner = new ProgramRunner()
            .With("Lib/Lib.csproj", string.Format(Project, ""))
            .With("Lib/Greeter.cs", "namespace Lib; public class Greeter { public static string Greet(string name) { return \"Hello \" + name; } }")
            .With("App/App.csproj", string.Format(Project, Reference("../Lib/Lib.csproj")))
            .With("App/Caller.cs", "namespace App; public class Caller { public string Run(string n) { return Lib.Greeter.Greet(n); } }")
            .With("App.Tests/App.Tests.csproj", string.Format(Project, Reference("../App/App.csproj")))
            .With("App.Tests/CallerCheck.cs", "namespace App.Tests; public class CallerCheck { public void Check() { new App.Caller().Run(\"x\"); } }")
            .With("Sol.sln", "Microsoft Visual Studio Solution File, Format Version 12.00\n"
                + SlnProject("Lib", "D54C9A42-6808-460E-BF7B-7D09B5442E93")
                + SlnProject("App", "33344F76-7D42-4818-A8FC-7420270025E7")
                + SlnProject("App.Tests", "7AD6A931-E81C-4536-9629-2A2D0F2ADF68"));

        var (exitCode, xml) = runner.Run("--analysisLevel", "Thorough");

        Assert.Equal(0, exitCode);
        // Sorted before comparing because the output order is not asserted; CallerCheck.Check from
        // App.Tests must not appear.
        Assert.Equal(["App.Caller.Run", "Lib.Greeter.Greet"], RoutineNames(xml).Order());
        var call = xml!.Descendants("Routine").Single(r => r.Attribute("routine_name")!.Value == "App.Caller.Run")
            .Descendants("CallOperationData").Single();
        // The called name carries the parameter types and, after a colon, the return type.
        Assert.Equal("Lib.Greeter.Greet(System.String):System.String", call.Attribute("called_routine_name")!.Value);
    }

    [Fact]
    public void ThoroughWithoutASolutionAnalysesTheFoldersSources()
    {
        var (exitCode, xml) = new ProgramRunner()
            .With("Foo.cs", "public class Foo { public int A(int x) { return x + 1; } }")
            .Run("--analysisLevel", "Thorough");

        Assert.Equal(0, exitCode);
        Assert.Equal(["Foo.A"], RoutineNames(xml));
    }

    [Fact]
    public void FolderModeDropsTestPathsUnlessThePatternMatchesNothing()
    {
        var runner = new ProgramRunner()
            .With("Foo.cs", "public class Foo { public int A(int x) { return x + 1; } }")
            .With("FooTests.cs", "public class FooTests { public int T() { return new Foo().A(1); } }")
            .With("Tests/Helper.cs", "public class Helper { public int H() { return 2; } }");

        // With the default pattern both FooTests.cs and Tests/Helper.cs are left out, the first by
        // its file name and the second by its folder.
        var dropped = runner.Run();
        Assert.Equal(0, dropped.ExitCode);
        Assert.Equal(["Foo.A"], RoutineNames(dropped.Xml));

        // "(?!)" is an empty negative lookahead that matches no string, so no path counts as a
        // test path and all three routines are kept.
        var (exitCode, xml) = runner.Run("--unitTestPathPartPattern", "(?!)");
        Assert.Equal(0, exitCode);
        Assert.Equal(["Foo.A", "FooTests.T", "Helper.H"], RoutineNames(xml).Order());
    }
}
