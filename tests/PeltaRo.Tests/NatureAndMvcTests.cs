/*
 * Tests how a folder's project nature, ASP.NET Core or .NET Framework MVC, is detected and what
 * follows from it. Each case writes sources, runs at Debug level while capturing the console, and
 * inspects the model XML. Controller actions are expected to get a generated entry routine. That
 * entry first calls an external taint source and then passes the result to the action. Compilation
 * errors reported in the console output show which language version each nature received.
 */
using System.Xml.Linq;
using Xunit;

namespace PeltaRo.Tests;

public class NatureAndMvcTests
{
    /// <summary>
    /// Only Index and Buy are expected to get entries, so none may appear for the [NonAction]
    /// Helper, the static Shared, the parameterless About, the abstract BaseController's Inherited,
    /// or FakeController, which has no Controller base.
    /// </summary>
    private const string CoreController = """
        using Microsoft.AspNetCore.Mvc;

        namespace App
        {
            public class HomeController : Controller
            {
                // List, First and StatusCodes come from the injected global usings.
                public IActionResult Index(string name) =>
                    StatusCode(StatusCodes.Status200OK, new List<string> { name }.First());

                [NonAction]
                public string Helper(string value) => value;

                public static string Shared(string value) => value;

                public IActionResult About() => Content("about");
            }

            public abstract class BaseController : Controller
            {
                public string Inherited(string value) => value;
            }

            public class ShopController : BaseController
            {
                public string Buy(string item) => item;
            }

            public class FakeController
            {
                public string Show(string name) => name;
            }
        }
        """;

    /// <summary>
    /// The only expected entry is Index; Helper is excluded by [NonAction], as in the Core sample.
    /// </summary>
    private const string FrameworkController = """
        using System.Web;
        using System.Web.Mvc;

        namespace App
        {
            public class HomeController : Controller
            {
                public ActionResult Index(string name)
                {
                    List<string> names = new List<string> { name };
                    return Content(names.First());
                }

                [NonAction]
                public string Helper(string value) => value;
            }
        }
        """;

    /// <summary>
    /// A switch expression needs C# 8 or later, so whether it compiles shows the language version
    /// chosen for the folder.
    /// </summary>
    private const string SwitchExpression = """
        namespace App
        {
            public class Kinds
            {
                public string Kind(int x) => x switch { 1 => "one", _ => "other" };
            }
        }
        """;

    [Fact]
    public void CoreControllerActionsGetASyntheticEntryFedWithUserInput()
    {
        var (exitCode, xml, output) = Run(new ProgramRunner().With("HomeController.cs", CoreController));

        Assert.Equal(0, exitCode);
        Assert.DoesNotContain("Compilation error", output);
        var generated = GeneratedRoutineNames(xml!);
        // Generated names prefix the action's full name with AspDotNetMvcFramework., even for the
        // Core controller.
        Assert.Equal(
            ["AspDotNetMvcFramework.App.HomeController.Index", "AspDotNetMvcFramework.App.ShopController.Buy"],
            generated.Order());
        AssertFeedsUserInput(xml!, "AspDotNetMvcFramework.App.HomeController.Index", "App.HomeController.Index(System.String)");
    }

    [Fact]
    public void FrameworkControllerActionsGetASyntheticEntryFedWithUserInput()
    {
        var (exitCode, xml, output) = Run(new ProgramRunner().With("HomeController.cs", FrameworkController));

        Assert.Equal(0, exitCode);
        // System.Web.Mvc (zipped), the .NET Framework references and the injected usings all resolve.
        Assert.DoesNotContain("Compilation error", output);
        Assert.Equal(["AspDotNetMvcFramework.App.HomeController.Index"], GeneratedRoutineNames(xml!));
        AssertFeedsUserInput(xml!, "AspDotNetMvcFramework.App.HomeController.Index", "App.HomeController.Index(System.String)");
    }

    [Fact]
    public void NatureChoosesTheLanguageVersion()
    {
        var core = Run(new ProgramRunner()
            .With("HomeController.cs", CoreController)
            .With("Kinds.cs", SwitchExpression));
        var framework = Run(new ProgramRunner()
            .With("HomeController.cs", FrameworkController)
            .With("Kinds.cs", SwitchExpression));
        // Without any marker the scores tie and the folder counts as Core.
        var plain = Run(new ProgramRunner().With("Kinds.cs", SwitchExpression));

        Assert.Equal(0, core.ExitCode);
        Assert.DoesNotContain("Compilation error", core.Output);
        Assert.Equal(0, framework.ExitCode);
        // The same switch expression fails once the folder is detected as Framework; the error is
        // logged as a warning and the run still exits 0.
        Assert.Contains("Warning Compilation error", framework.Output);
        Assert.Equal(0, plain.ExitCode);
        Assert.DoesNotContain("Compilation error", plain.Output);
    }

    /// <summary>
    /// ConsoleOf takes an Action and returns only the text, so the lambda stores Run's result in a
    /// captured local.
    /// </summary>
    private static (int ExitCode, XDocument? Xml, string Output) Run(ProgramRunner runner)
    {
        (int, XDocument?) result = default;
        var output = ProgramRunner.ConsoleOf(() => result = runner.Run("--logLevel", "Debug"));
        return (result.Item1, result.Item2, output);
    }

    private static IEnumerable<XElement> Routines(XDocument xml) => xml.Descendants("Routine");

    /// <summary>
    /// The (string?) cast yields null when ounce_generated is absent, so routines without it are
    /// skipped.
    /// </summary>
    private static List<string> GeneratedRoutineNames(XDocument xml) => Routines(xml)
        .Where(r => (string?)r.Attribute("ounce_generated") == "true")
        .Select(r => (string)r.Attribute("routine_name")!)
        .ToList();

    /// <summary>
    /// Expects the synthetic routine to hold exactly two operations: a call to
    /// &lt;external_taint&gt; returning a string, then a call to the action whose "&lt;User
    /// Input&gt;" argument refers to that call's value.
    /// </summary>
    private static void AssertFeedsUserInput(XDocument xml, string syntheticName, string actionSignature)
    {
        var synthetic = Routines(xml).Single(r => (string?)r.Attribute("routine_name") == syntheticName);
        var calls = synthetic.Descendants("Operation").ToList();
        Assert.Equal(2, calls.Count);
        var source = calls[0].Descendants("CallOperationData").Single();
        Assert.Equal("<external_taint>(...):System.String", (string?)source.Attribute("called_routine_name"));
        // The external source must be in the model itself, not only named by the call.
        Assert.Contains(Routines(xml), r => (string?)r.Attribute("id") == (string?)source.Attribute("called_routine_id"));

        var action = calls[1].Descendants("CallOperationData").Single();
        // Only the prefix up to the colon is compared because the return type differs by nature,
        // IActionResult for Core and ActionResult for Framework.
        Assert.StartsWith(actionSignature + ":", (string?)action.Attribute("called_routine_name"));
        var input = calls[1].Descendants("Argument").Single(a => (string?)a.Attribute("description") == "<User Input>");
        // The taint call must hold exactly one ValueReference, and its id must equal the one on
        // the action's user-input argument, which ties the source's result to the action's
        // parameter.
        var inputReference = (string?)calls[0].Descendants("ValueReference").Single().Attribute("reference_id");
        Assert.Equal(inputReference, (string?)input.Element("ValueReference")!.Attribute("reference_id"));
    }
}
