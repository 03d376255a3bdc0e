/*
 * Checks the C# model built from a two-file folder, and the output written with short element
 * names. In TwoFiles, A has a field, a branch, a lambda and a local function, and B calls A from
 * another file; each call builds a new runner.
 */
using System.Xml.Linq;
using Xunit;

namespace PeltaRo.Tests;

public class CSharpModelTests
{
    private static ProgramRunner TwoFiles() => new ProgramRunner()
        .With("A.cs", """
            using System;
            namespace Demo
            {
                public class A
                {
                    private int count;
                    public int Compute(int x)
                    {
                        int y;
                        if (x > 0) { y = x + count; } else { y = -x; }
                        Func<int, int> twice = v => v * 2;
                        int Local(int z) => z + 1;
                        return Local(twice(y));
                    }
                }
            }
            """)
        .With("B.cs", """
            namespace Demo
            {
                public class B
                {
                    public int Run() { var a = new A(); return a.Compute(3); }
                }
            }
            """);

    /// <summary>
    /// Single throws when no routine, or more than one, carries the name, so a test also fails on
    /// duplicated routines.
    /// </summary>
    internal static XElement Routine(XDocument xml, string name) =>
        xml.Descendants("Routine").Single(r => (string?)r.Attribute("routine_name") == name);

    internal static IEnumerable<string> CalledNames(XElement routine) =>
        routine.Descendants("CallOperationData").Select(c => (string)c.Attribute("called_routine_name")!);

    [Fact]
    public void FolderOfCSharpFilesGivesTheModel()
    {
        var runner = TwoFiles();
        var (exitCode, xml) = runner.Run();

        Assert.Equal(0, exitCode);
        Assert.NotNull(xml);
        // File paths are reduced to names and sorted, so the folder layout and enumeration order
        // do not matter.
        Assert.Equal(["A.cs", "B.cs"], xml.Descendants("File").Select(f => Path.GetFileName((string)f.Attribute("file_path")!)).Order());
        Assert.Contains(xml.Descendants("Field"), f => (string?)f.Attribute("field_name") == "Demo.A.count");

        var compute = Routine(xml, "Demo.A.Compute");
        Assert.Contains(compute.Descendants("Formal"), f => (string?)f.Attribute("formal_name") == "x");
        Assert.NotEmpty(compute.Descendants("Variable"));
        // Compute's if/else assigns y on both branches, and the join is expected to appear as a
        // fullmerge operation.
        Assert.Contains(compute.Descendants("Operation"), o => (string?)o.Attribute("operation_kind") == "fullmerge");
        Assert.Contains(compute.Descendants("Operation"), o => (string?)o.Attribute("operation_kind") == "return");
        // The lambda and the local function have routines of their own, called from Compute.
        Assert.Contains(CalledNames(compute), n => n.StartsWith("Demo.A.anonymous@"));
        Assert.Contains(CalledNames(compute), n => n.StartsWith("Demo.A.Local@"));

        // B's call, made from another file, must name A.Compute by its full signature.
        Assert.Contains("Demo.A.Compute(System.Int32):System.Int32", CalledNames(Routine(xml, "Demo.B.Run")));
    }

    [Fact]
    public void DefaultOutputUsesTheShortNames()
    {
        var runner = TwoFiles();
        var output = Path.Combine(runner.OutputDirectory, "short.xml");

        // RunMain gets the folder and the output options directly, so the test chooses the file
        // name and reads that file back from the output directory.
        Assert.Equal(0, ProgramRunner.RunMain(runner.Folder, "--outputDirectory", runner.OutputDirectory, "--outputFileName", "short.xml"));

        var root = XDocument.Load(output).Root!;
        Assert.Equal("w", root.Name.LocalName);
        // No Routine element may appear, which shows the long element names are not used by
        // default.
        Assert.Empty(root.Descendants("Routine"));
        Assert.Contains(root.Descendants("i"), csc => csc.Attribute("aa") != null && csc.Attribute("err_status") == null);
    }
}
