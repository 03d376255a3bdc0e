/*
 * Every test uses shared sources: VbModule has a call, a branch and two returns, and CsClass has
 * Twice calling Add. RunOk fails the test unless the run exits with 0. The lookups read routines,
 * operation kinds, call names and file names from the resulting XML.
 */
using System.Xml.Linq;
using Xunit;

namespace PeltaRo.Tests;

/// <summary>
/// The VB, mixed C#/VB and Razor (.cshtml) runs, from Program.Main to the plain XML.
/// </summary>
public class LanguageTests
{
    private const string VbModule = """
        Public Module Greeter
            Public Sub Greet(ByVal name As String)
                Console.WriteLine(name)
            End Sub

            Public Function Pick(ByVal x As Integer) As Integer
                If x > 0 Then
                    Greet("pos")
                    Return 1
                Else
                    Return 2
                End If
            End Function
        End Module
        """;

    private const string CsClass = """
        public static class Calc
        {
            public static int Twice(int x) { return Add(x, x); }
            public static int Add(int a, int b) { return a + b; }
        }
        """;

    private static XDocument RunOk(ProgramRunner runner)
    {
        var (exitCode, xml) = runner.Run();
        Assert.Equal(0, exitCode);
        return xml!;
    }

    /// <summary>
    /// Same lookup as in CSharpModelTests: Single fails on a missing or duplicated routine name.
    /// </summary>
    private static XElement Routine(XDocument xml, string name) =>
        xml.Descendants("Routine").Single(r => (string?)r.Attribute("routine_name") == name);

    /// <summary>
    /// Kinds keeps document order, so tests compare it as an exact sequence.
    /// </summary>
    private static IEnumerable<string> Kinds(XElement routine) =>
        routine.Descendants("Operation").Select(o => (string)o.Attribute("operation_kind")!);

    private static IEnumerable<string> Calls(XElement routine) =>
        routine.Descendants("CallOperationData").Select(c => (string)c.Attribute("called_routine_name")!);

    private static IEnumerable<string> Files(XDocument xml) =>
        xml.Descendants("File").Select(f => Path.GetFileName((string)f.Attribute("file_path")!));

    [Fact]
    public void VbModuleGivesItsRoutinesOperationsAndCall()
    {
        // No "Imports System": Console comes from the compilation's global imports.
        var xml = RunOk(new ProgramRunner().With("Greeter.vb", VbModule));

        var greet = Routine(xml, "Greeter.Greet");
        // Parameter and return types are written in full, and a Sub returns System.Void.
        Assert.Equal("Greeter.Greet(System.String):System.Void", (string?)greet.Attribute("vdb_signature_text"));
        Assert.Contains("System.Console.WriteLine(System.String):System.Void", Calls(greet));

        var pick = Routine(xml, "Greeter.Pick");
        // The If branch gives a call and a return and the Else branch a return; no merge operation
        // is expected, since no variable is joined after the branches.
        Assert.Equal(["simplecall", "return", "return"], Kinds(pick));
        Assert.Equal(["Greeter.Greet(System.String):System.Void"], Calls(pick));
        Assert.Equal(["Greeter.vb"], Files(xml));
    }

    [Fact]
    public void MixedFolderPutsBothLanguagesInOneXml()
    {
        // The VB file sits in a subfolder, so sources below the top folder must be found too.
        var xml = RunOk(new ProgramRunner().With("Calc.cs", CsClass).With("vb/Greeter.vb", VbModule));

        Assert.Equal(["Calc.cs", "Greeter.vb"], Files(xml).Order());
        // Exactly two CSC elements are expected for the two sources.
        Assert.Equal(2, xml.Descendants("CSC").Count());
        // Parameter types in a signature are separated by semicolons.
        Assert.Contains("Calc.Add(System.Int32;System.Int32):System.Int32", Calls(Routine(xml, "Calc.Twice")));
        Assert.Contains("Greeter.Greet(System.String):System.Void", Calls(Routine(xml, "Greeter.Pick")));
    }

    [Fact]
    public void EachRazorViewIsAnalysedWithTheFolderCSharpInARoutineOfItsOwn()
    {
        var xml = RunOk(new ProgramRunner()
            .With("Calc.cs", CsClass)
            .With("Views/Home/Index.cshtml", """
                @{ var title = "Hello"; }
                <h1>@title @Calc.Twice(1)</h1>
                """)
            .With("Views/Shop/Index.cshtml", "<p>@Calc.Add(1, 2)</p>"));

        // Both views are named Index.cshtml, so the same file name appears twice next to Calc.cs.
        Assert.Equal(["Calc.cs", "Index.cshtml", "Index.cshtml"], Files(xml).Order());
        // A view's routine is named from its folder and file, so Views/Home/Index.cshtml gives
        // Razor.Home_Index.ExecuteAsync.
        var home = Calls(Routine(xml, "Razor.Home_Index.ExecuteAsync")).ToList();
        // Literal markup is written with WriteLiteral and @title with Write, and both take a
        // string.
        Assert.Contains(home, c => c.Contains(".WriteLiteral(System.String)"));
        Assert.Contains(home, c => c.Contains(".Write(System.String)"));
        Assert.Contains("Calc.Twice(System.Int32):System.Int32", home);
        // Calls are recorded per routine: the Home view calls Twice, and Add, which only Twice
        // calls, must not appear in its list.
        Assert.DoesNotContain("Calc.Add(System.Int32;System.Int32):System.Int32", home);
        Assert.Contains("Calc.Add(System.Int32;System.Int32):System.Int32", Calls(Routine(xml, "Razor.Shop_Index.ExecuteAsync")));
    }

    [Fact]
    public void VbConcatenationIsAStringConcatCallInAVbOnlyFolder()
    {
        var xml = RunOk(new ProgramRunner().With("Hello.vb", """
            Public Class Hello
                Public Function Say(ByVal name As String) As String
                    Return "Hi " & name
                End Function
            End Class
            """));

        // Single demands exactly one operation that calls the two-string String.Concat, the one
        // built from VB's & operator.
        var concat = Routine(xml, "Hello.Say").Descendants("Operation")
            .Single(o => o.Descendants("CallOperationData").Any(c =>
                (string?)c.Attribute("called_routine_name") == "System.String.Concat(System.String;System.String):System.String"));
        // The variable name must stay as an argument of the Concat call.
        Assert.Contains("name", concat.Descendants("Argument").Select(a => (string?)a.Attribute("description")));
    }

    [Fact]
    public void VbMvcActionsGetTheSyntheticFrameworkRoutine()
    {
        var xml = RunOk(new ProgramRunner().With("HomeController.vb", """
            Imports Microsoft.AspNetCore.Mvc

            Public Class HomeController
                Inherits Controller

                Public Function Search(ByVal q As String) As IActionResult
                    Return Content(q)
                End Function

                <NonAction>
                Public Function Hidden(ByVal q As String) As String
                    Return q
                End Function
            End Class
            """));

        // The synthetic routine for the Search action calls <external_taint>, which yields a
        // string, and then the action, in that order.
        var synthetic = Routine(xml, "AspDotNetMvcFramework.HomeController.Search");
        Assert.Equal(["<external_taint>(...):System.String", "HomeController.Search(System.String):Microsoft.AspNetCore.Mvc.IActionResult"],
            Calls(synthetic));
        // Hidden carries NonAction, so no synthetic routine is made for it.
        Assert.DoesNotContain(xml.Descendants("Routine"),
            r => (string?)r.Attribute("routine_name") == "AspDotNetMvcFramework.HomeController.Hidden");
    }

    [Fact]
    public void VbCompilerInfrastructureFilesAreLeftOut()
    {
        var xml = RunOk(new ProgramRunner()
            .With("Greeter.vb", VbModule)
            .With("Both.vb", """
                <System.Runtime.CompilerServices.CompilerGenerated>
                <System.Diagnostics.DebuggerNonUserCode>
                Public Class Both
                    Public Function Value() As Integer
                        Return 1
                    End Function
                End Class
                """)
            .With("OnlyOne.vb", """
                <System.Runtime.CompilerServices.CompilerGenerated>
                Public Class OnlyOne
                    Public Function Value() As Integer
                        Return 2
                    End Function
                End Class
                """)
            .With("MyHelper.vb", """
                Namespace My
                    <Global.Microsoft.VisualBasic.Embedded>
                    Friend Class MyHelper
                        Public Function Value() As Integer
                            Return 3
                        End Function
                    End Class
                End Namespace
                """)
            .With("Form1.Designer.vb", """
                Public Class Form1
                    Public Function Value() As Integer
                        Return 4
                    End Function
                End Class
                """));

        // These files are left out: Both.vb, which has CompilerGenerated and DebuggerNonUserCode
        // together; MyHelper.vb, which is in the My namespace with Embedded; and
        // Form1.Designer.vb. OnlyOne.vb has CompilerGenerated alone and is kept.
        Assert.Equal(["Greeter.vb", "OnlyOne.vb"], Files(xml).Order());
        // Names starting with System. are dropped, so routines for library members do not affect
        // the comparison.
        Assert.Equal(["Greeter.Greet", "Greeter.Pick", "OnlyOne.Value"],
            xml.Descendants("Routine").Select(r => (string)r.Attribute("routine_name")!)
                .Where(n => !n.StartsWith("System.")).Order());
    }
}
