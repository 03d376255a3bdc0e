/*
 * Guesses whether an application targets modern .NET or .NET Framework by reading its files line
 * by line. Whenever a line contains a known marker, it adds weighted points to a core score or a
 * framework score. The default detector routes .vb files through the Visual Basic scorer and every
 * other path through the general one, then sums the per-file scores; Framework wins only with a
 * strictly higher total. The general scorer picks one branch from the file extension, then runs
 * the project-configuration and shared-runtime checks on each scanned non-empty line of any file
 * kind. The detector is a replaceable static, so the choice is process-wide until reset.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace PeltaRo.Loaders.Dependencies;

public class ApplicationTaintDiscovery
{
    /// <summary>
    /// Result of detection. Core also covers a null or empty file list and tied totals, and the
    /// external dependency loader maps any non-Core value to its Framework reference set.
    /// </summary>
    public enum ApplicationNature
    {
        Core,
        Framework
    }

    /// <summary>
    /// Matches a trimmed line that holds only a file-scoped namespace declaration, such as
    /// "namespace A.B;" but not "namespace A.B {"; it is worth 30 core points in C# and project
    /// files.
    /// </summary>
    private static readonly Regex FileScopedNamespacePattern =
        new("^namespace\\s+[\\w\\.]+;\\s*$", RegexOptions.Compiled);
    /// <summary>
    /// Finds modern monikers after TargetFramework or TargetFrameworks followed by = or &gt;:
    /// netcoreapp1.0 to 3.1, net5.0 to net9.0, two-digit versions such as net10.0, and
    /// netstandard1.x or 2.x, each optionally with a suffix such as -windows. Any text before the
    /// moniker inside the value is allowed, so multi-target lists also match.
    /// </summary>
    private static readonly Regex ModernTargetFrameworkRegex =
        new("TargetFrameworks?\\s*(=|>)\\s*\\\"?[^<\\\"]*\\b(netcoreapp[1-3]\\.[0-1](?:-[\\w\\.-]+)?|net[5-9]\\.0(?:-[\\w\\.-]+)?|net[1-9]\\d\\.0(?:-[\\w\\.-]+)?|netstandard[12](?:\\.\\d)?(?:-[\\w\\.-]+)?)\\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Same shape for short .NET Framework monikers, net11 through net48. A line such as
    /// &lt;TargetFrameworks&gt;net48;net8.0&lt;/TargetFrameworks&gt; matches both this pattern and
    /// the modern one, so it adds 25 to each score.
    /// </summary>
    private static readonly Regex LegacyTargetFrameworkRegex =
        new("TargetFrameworks?\\s*(=|>)\\s*\\\"?[^<\\\"]*\\b(net11|net20|net35|net40|net403|net45|net451|net452|net46|net461|net462|net47|net471|net472|net48)\\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches old-style &lt;TargetFrameworkVersion&gt; values v1.0, v1.1, v2.0, v3.0, v3.5, v4 and
    /// v4.0 to v4.8. There is no end anchor, so v4.7.2 matches through its v4.7 start.
    /// </summary>
    private static readonly Regex LegacyTargetFrameworkVersionRegex =
        new("TargetFrameworkVersion\\s*>\\s*v(?:1\\.[01]|2\\.0|3\\.[05]|4(?:\\.[0-8])?)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// On an import or using line, any of these adds 15 core points once, however many of them the
    /// line contains.
    /// </summary>
    private static readonly string[] CoreArchitectureTokens =
    [
        "Microsoft.Extensions.DependencyInjection",
        "Microsoft.Extensions.Hosting",
        "Microsoft.Extensions.Logging",
        "Microsoft.Extensions.Configuration",
        "Microsoft.Extensions.Options",
        "Microsoft.Extensions.FileProviders",
        "Microsoft.Extensions.Primitives",
        "Microsoft.Extensions.Diagnostics.HealthChecks",
        "Microsoft.AspNetCore",
        "System.Text.Json",
        "System.Runtime.Loader"
    ];

    private static readonly string[] CoreTestingTokens =
    [
        "Microsoft.Testing.Platform",
        "Microsoft.AspNetCore.Mvc.Testing",
        "xunit",
        "nunit",
        "mstest"
    ];

    private static readonly string[] CoreDataTokens =
    [
        "Microsoft.EntityFrameworkCore",
        "Microsoft.AspNetCore.Identity"
    ];

    private static readonly string[] CoreSqlTokens =
    [
        "Microsoft.Data.Sqlite",
        "Npgsql",
        "Microsoft.Data.SqlClient"
    ];

    private static readonly string[] CoreGrpcTokens =
    [
        "Grpc.Net.Client",
        "Grpc.AspNetCore",
        "Grpc.Core"
    ];

    /// <summary>
    /// These tokens are also checked outside import lines: ScoreSharedRuntimePatterns gives 8 core
    /// points for any line containing one. For example, "using System.IO.Pipelines;" gets 10 from
    /// the using scorer plus 8 here, 18 in total.
    /// </summary>
    private static readonly string[] CoreModernRuntimeTokens =
    [
        "System.IO.Pipelines",
        "IAsyncEnumerable",
        "IAsyncDisposable",
        "await foreach",
        "Parallel.ForEachAsync",
        "JsonSerializerContext",
        "OllamaSharp",
        "Microsoft.Extensions.AI",
        "System.Memory"
    ];

    /// <summary>
    /// Only the Visual Basic Imports scorer reads this list; C# using lines test
    /// System.Configuration, System.ServiceModel and System.Web.Services separately.
    /// </summary>
    private static readonly string[] FrameworkBaseTokens =
    [
        "System.Web",
        "System.Configuration",
        "System.Data.Entity",
        "System.ServiceModel",
        "System.Web.Services",
        "Microsoft.AspNet.Identity",
        "Microsoft.AspNet.SignalR",
        "System.EnterpriseServices"
    ];

    private static readonly string[] FrameworkDataTokens =
    [
        "System.Data.Linq",
        "EntityFramework"
    ];

    private static readonly string[] FrameworkSqlTokens =
    [
        "System.Data.SQLite",
        "Microsoft.VisualBasic.Compatibility"
    ];

    private static readonly string[] FrameworkWebTokens =
    [
        "System.Web.Mvc",
        "System.Web.UI",
        "System.Web.Razor",
        "System.Web.Http",
        "System.Web.Routing",
        "System.Web.Optimization",
        "System.Web.Security",
        "System.Web.SessionState",
        "System.Web.Profile",
        "System.Web.Caching",
        "System.Web.Hosting",
        "Microsoft.Web.Infrastructure"
    ];

    private static readonly string[] FrameworkSerializationTokens =
    [
        "System.Web.Script.Serialization",
        "System.Runtime.Serialization.Json"
    ];

    /// <summary>
    /// Checked against every non-empty scanned line of .vb and .vbhtml files, not only against
    /// imports, and adds 10 framework points when any token occurs, for example in
    /// "My.Settings.Value".
    /// </summary>
    private static readonly string[] VisualBasicFrameworkTokens =
    [
        "My.",
        "Microsoft.VisualBasic.ApplicationServices",
        "My.Application",
        "My.Settings",
        "My.Forms"
    ];

    /// <summary>
    /// Process-wide detector used by DetermineApplicationNature and shared by all callers; a
    /// replacement affects every later detection until ResetApplicationNatureDetector runs.
    /// </summary>
    private static IApplicationNatureDetector _applicationNatureDetector =
        new DefaultApplicationNatureDetector();

    public static IApplicationNatureDetector ApplicationNatureDetector
    {
        get => _applicationNatureDetector;
        // Rejects null so that DetermineApplicationNature can dereference the current detector
        // without a check.
        set => _applicationNatureDetector = value ?? throw new ArgumentNullException(nameof(value));
    }

    /// <summary>
    /// Delegates to whichever detector is installed; the default one returns Core for a null or
    /// empty list.
    /// </summary>
    public static ApplicationNature DetermineApplicationNature(List<string> sourceFiles)
    {
        return ApplicationNatureDetector.DetermineApplicationNature(sourceFiles);
    }

    public static void ResetApplicationNatureDetector()
    {
        ApplicationNatureDetector = new DefaultApplicationNatureDetector();
    }

    /// <summary>
    /// Scores one file as C#, Razor or project content depending on its extension. Both scores are
    /// zero when the file does not exist.
    /// </summary>
    public static void DetermineFrameworkFromSourceCode(string filePath, out int coreScore, out int frameworkScore)
    {
        DetermineFrameworkFromSourceCodeInternal(filePath, isVisualBasic: false, out coreScore, out frameworkScore);
    }

    /// <summary>
    /// Applies the Visual Basic rules whatever the extension is. Because that flag is tested first,
    /// .vbhtml and project files need the other entry point to reach their own branches.
    /// </summary>
    public static void DetermineFrameworkFromVBSourceCode(string filePath, out int coreScore, out int frameworkScore)
    {
        DetermineFrameworkFromSourceCodeInternal(filePath, isVisualBasic: true, out coreScore, out frameworkScore);
    }

    /// <summary>
    /// Case-insensitive substring test, so a token matches anywhere in the line, even inside a
    /// longer identifier. An empty token list gives false.
    /// </summary>
    private static bool HasAny(string line, params string[] values)
    {
        return values.Any(value => line.Contains(value, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Adds the score at most once per call: a line naming both xunit and nunit gets 12, not 24.
    /// </summary>
    private static void AddScoreIfContainsAny(string line, string[] values, int score, ref int total)
    {
        if (HasAny(line, values))
        {
            total += score;
        }
    }

    /// <summary>
    /// Applies the list weights to a VB Imports line; core lists give 8 to 15 points and framework
    /// lists 10 to 15. The checks are independent, so one line can raise both scores. For example,
    /// "Imports System.Web.Mvc" gets 12 from the base list and 15 from the web list.
    /// </summary>
    private static void ScoreVisualBasicImportLine(string line, ref int coreScore, ref int frameworkScore)
    {
        AddScoreIfContainsAny(line, CoreArchitectureTokens, 15, ref coreScore);
        AddScoreIfContainsAny(line, CoreTestingTokens, 12, ref coreScore);
        AddScoreIfContainsAny(line, CoreDataTokens, 10, ref coreScore);
        AddScoreIfContainsAny(line, CoreSqlTokens, 8, ref coreScore);
        AddScoreIfContainsAny(line, CoreGrpcTokens, 10, ref coreScore);
        AddScoreIfContainsAny(line, CoreModernRuntimeTokens, 10, ref coreScore);

        AddScoreIfContainsAny(line, FrameworkBaseTokens, 12, ref frameworkScore);
        AddScoreIfContainsAny(line, FrameworkDataTokens, 12, ref frameworkScore);
        AddScoreIfContainsAny(line, FrameworkSqlTokens, 10, ref frameworkScore);
        AddScoreIfContainsAny(line, FrameworkWebTokens, 15, ref frameworkScore);
        AddScoreIfContainsAny(line, FrameworkSerializationTokens, 10, ref frameworkScore);
    }

    /// <summary>
    /// Rewards newer C# syntax, judged per trimmed line: file-scoped namespaces and global usings
    /// weigh 30, #nullable 15, records 5 and using static 3.
    /// </summary>
    private static void ScoreCSharpStructuralPatterns(string line, ref int coreScore)
    {
        if (FileScopedNamespacePattern.IsMatch(line))
        {
            coreScore += 30;
        }

        if (line.StartsWith("global using ", StringComparison.OrdinalIgnoreCase))
        {
            coreScore += 30;
        }

        if (line.StartsWith("using static ", StringComparison.OrdinalIgnoreCase))
        {
            coreScore += 3;
        }

        // The space-delimited form catches records after modifiers, as in "public sealed record
        // Point(int X);". Any line with " record " between spaces also counts.
        if (line.StartsWith("record ", StringComparison.OrdinalIgnoreCase) || line.Contains(" record ", StringComparison.OrdinalIgnoreCase))
        {
            coreScore += 5;
        }

        if (line.StartsWith("#nullable ", StringComparison.OrdinalIgnoreCase))
        {
            coreScore += 15;
        }
    }

    private static void ScoreCshtmlPatterns(string line, ref int coreScore, ref int frameworkScore)
    {
        if (line.StartsWith("@page", StringComparison.OrdinalIgnoreCase))
        {
            coreScore += 30;
        }

        if (HasAny(line, "@addTagHelper", "@removeTagHelper", "@inject "))
        {
            coreScore += 25;
        }

        if (HasAny(line, "asp-for=", "asp-action=", "asp-controller=", "asp-route-", "asp-validation-for="))
        {
            coreScore += 15;
        }

        if (HasAny(line, "@Html.BeginForm", "@Html.LabelFor", "@Html.TextBoxFor", "@Html.HiddenFor", "@Html.ValidationMessageFor", "@Html.DisplayFor"))
        {
            frameworkScore += 15;
        }

        if (HasAny(line, "@Scripts.Render", "@Styles.Render", "Layout = \"~/Views/"))
        {
            frameworkScore += 25;
        }

        if (HasAny(line, "~/Scripts/", "~/Content/"))
        {
            frameworkScore += 10;
        }
    }

    private static void ScoreVbhtmlPatterns(string line, ref int coreScore, ref int frameworkScore)
    {
        // Every non-empty scanned line of a .vbhtml file adds 20 framework points before any
        // pattern check, so a 50-line view contributes at least 1000. This method never changes
        // the core score.
        frameworkScore += 20;

        if (HasAny(line, "@Code", "End Code", "@Imports "))
        {
            frameworkScore += 15;
        }

        if (HasAny(line, "@Html.BeginForm", "@Html.TextBoxFor", "Html.BeginForm(", "Html.TextBoxFor(", "Html.LabelFor("))
        {
            frameworkScore += 15;
        }

        if (HasAny(line, "@Scripts.Render", "@Styles.Render", "Scripts.Render(", "Styles.Render("))
        {
            frameworkScore += 25;
        }
    }

    /// <summary>
    /// Reads MSBuild-style text, but it is also applied to every scanned line of other file kinds.
    /// Framework identifiers or legacy monikers and versions add 25 framework points; Core
    /// identifiers or modern monikers add 25 core points. These are separate ifs, so a multi-target
    /// line can score on both sides.
    /// </summary>
    private static void ScoreProjectConfigurationLine(string line, ref int coreScore, ref int frameworkScore)
    {
        if (HasAny(line,
                "TargetFramework(\".NETFramework",
                "TargetFrameworkIdentifier>.NETFramework",
                "TargetFramework=\"net4",
                "TargetFramework>net4") ||
            LegacyTargetFrameworkRegex.IsMatch(line) ||
            LegacyTargetFrameworkVersionRegex.IsMatch(line))
        {
            frameworkScore += 25;
        }

        if (HasAny(line,
                "TargetFramework(\".NETCoreApp",
                "TargetFrameworkIdentifier>.NETCoreApp",
                "TargetFramework=\"netcoreapp",
                "TargetFramework>netcoreapp") ||
            ModernTargetFrameworkRegex.IsMatch(line))
        {
            coreScore += 25;
        }

        // The Web, Razor, Worker and BlazorWebAssembly SDKs weigh 18, and the plain and
        // WindowsDesktop SDKs only 5; the else keeps one line from getting both.
        if (HasAny(line,
                "Sdk=\"Microsoft.NET.Sdk.Web\"",
                "Sdk=\"Microsoft.NET.Sdk.Razor\"",
                "Sdk=\"Microsoft.NET.Sdk.Worker\"",
                "Sdk=\"Microsoft.NET.Sdk.BlazorWebAssembly\""))
        {
            coreScore += 18;
        }
        else if (HasAny(line, "Sdk=\"Microsoft.NET.Sdk\"", "Sdk=\"Microsoft.NET.Sdk.WindowsDesktop\""))
        {
            coreScore += 5;
        }

        if (HasAny(line, "<ImplicitUsings>enable</ImplicitUsings>", "<ImplicitUsings>true</ImplicitUsings>", "<Nullable>enable</Nullable>"))
        {
            coreScore += 20;
        }

        // Markers of the older project format.
        // <TargetFrameworkVersion>v4.7.2</TargetFrameworkVersion> gets 25 from the version pattern
        // above and 10 here, 35 framework points from this method.
        if (HasAny(line, "TargetFrameworkVersion>", "ProjectTypeGuids", "ToolsVersion=\"", "packages.config", "Microsoft.CSharp.targets", "Microsoft.VisualBasic.targets"))
        {
            frameworkScore += 10;
        }
    }

    /// <summary>
    /// Code-level markers checked on every scanned line of every file kind. Generic-host and
    /// minimal-API calls favour Core; System.Web pipeline types and legacy configuration, AppDomain
    /// or remoting APIs favour Framework.
    /// </summary>
    private static void ScoreSharedRuntimePatterns(string line, ref int coreScore, ref int frameworkScore)
    {
        if (HasAny(line,
                "WebApplication.CreateBuilder",
                "Host.CreateDefaultBuilder",
                "Host.CreateApplicationBuilder",
                "IHostBuilder",
                "IHostApplicationBuilder",
                "HostApplicationBuilder",
                "WebApplicationBuilder",
                "BackgroundService",
                "IHostedService"))
        {
            coreScore += 14;
        }

        if (HasAny(line,
                "builder.Services",
                "app.MapGet",
                "app.MapPost",
                "app.MapPut",
                "app.MapDelete",
                "app.MapPatch",
                "app.MapGroup",
                "MapControllers",
                "MapRazorPages",
                "MapBlazorHub",
                "MapHub<",
                "TypedResults",
                "Results."))
        {
            coreScore += 8;
        }

        // The C# line "using System.Web.Mvc;" gets 16 here from "System.Web." and another 15 from
        // ScoreCSharpUsingLine through the web token list, 31 framework points in total.
        if (HasAny(line,
                "HttpContext.Current",
                "System.Web.",
                "Global.asax",
                "HttpApplication",
                "HttpModule",
                "HttpHandler",
                "IHttpModule",
                "IHttpHandler",
                "HttpContextBase",
                "HttpRequestBase",
                "HttpResponseBase",
                "HttpPostedFileBase",
                "RouteCollection",
                "BundleCollection"))
        {
            frameworkScore += 16;
        }

        if (HasAny(line,
                "ConfigurationManager.AppSettings",
                "ConfigurationManager.ConnectionStrings",
                "AppDomain.CurrentDomain",
                "BinaryFormatter",
                "Remoting",
                "Web.config",
                "machine.config",
                "PreApplicationStartMethod",
                "WebActivator"))
        {
            frameworkScore += 10;
        }

        AddScoreIfContainsAny(line, CoreModernRuntimeTokens, 8, ref coreScore);
    }

    private static void ScoreCSharpUsingLine(string line, ref int coreScore, ref int frameworkScore)
    {
        AddScoreIfContainsAny(line, CoreArchitectureTokens, 15, ref coreScore);

        // A plain "using System.Configuration;" gets 8 framework points here. A line that mentions
        // ConfigurationManager skips this check and is scored only by the shared-runtime checks.
        if (line.Contains("System.Configuration", StringComparison.OrdinalIgnoreCase) &&
            !line.Contains("ConfigurationManager", StringComparison.OrdinalIgnoreCase))
        {
            frameworkScore += 8;
        }

        AddScoreIfContainsAny(line, CoreTestingTokens, 12, ref coreScore);
        AddScoreIfContainsAny(line, CoreDataTokens, 10, ref coreScore);
        if (HasAny(line, FrameworkDataTokens))
        {
            frameworkScore += 12;
        }

        AddScoreIfContainsAny(line, CoreSqlTokens, 8, ref coreScore);
        AddScoreIfContainsAny(line, FrameworkSqlTokens, 10, ref frameworkScore);

        if (HasAny(line, "Microsoft.AspNetCore", "Microsoft.AspNetCore.Mvc", "Microsoft.AspNetCore.Components", "Microsoft.JSInterop"))
        {
            coreScore += 12;
        }
        else if (HasAny(line, FrameworkWebTokens))
        {
            frameworkScore += 15;
        }

        // gRPC takes precedence: a line with a gRPC token gets 10 core points and skips the WCF
        // and OWIN check.
        if (HasAny(line, CoreGrpcTokens))
        {
            coreScore += 10;
        }
        else if (HasAny(line, "System.ServiceModel", "System.Web.Services", "Microsoft.Owin", "Owin"))
        {
            frameworkScore += 15;
        }

        if (HasAny(line, "System.Text.Json", "JsonSerializerOptions", "System.Net.Http.Json"))
        {
            coreScore += 8;
        }
        else if (HasAny(line, FrameworkSerializationTokens))
        {
            frameworkScore += 10;
        }

        if (HasAny(line, "System.IO.Pipelines", "IAsyncEnumerable", "IAsyncDisposable"))
        {
            coreScore += 10;
        }

        if (HasAny(line, "OllamaSharp", "Microsoft.Extensions.AI"))
        {
            coreScore += 5;
        }

        if (line.Contains("StructureMap", StringComparison.OrdinalIgnoreCase))
        {
            frameworkScore += 25;
        }

        // OWIN is scored again outside the if/else above, so "using Microsoft.Owin;" collects 15
        // plus 25, 40 framework points.
        if (HasAny(line, "Microsoft.Owin", "Owin"))
        {
            frameworkScore += 25;
        }

        // System.Data.SqlClient counts for Framework only when the line does not also name
        // Microsoft.Data.SqlClient; that package earns 8 core points through the SQL token list
        // instead.
        if (line.Contains("System.Data.SqlClient", StringComparison.OrdinalIgnoreCase) &&
            !line.Contains("Microsoft.Data.SqlClient", StringComparison.OrdinalIgnoreCase))
        {
            frameworkScore += 10;
        }
    }

    /// <summary>
    /// Resets both scores first, so a missing file yields 0 and 0 and adds nothing to the sum.
    /// Branch order matters: the Visual Basic flag overrides the extension, then .vbhtml and then
    /// .cshtml are tested. Any other file, project files included, takes the C# structural branch.
    /// </summary>
    private static void DetermineFrameworkFromSourceCodeInternal(string filePath, bool isVisualBasic, out int coreScore, out int frameworkScore)
    {
        coreScore = 0;
        frameworkScore = 0;

        if (!File.Exists(filePath))
        {
            return;
        }

        string extension = Path.GetExtension(filePath);
        bool isCshtml = string.Equals(extension, ".cshtml", StringComparison.OrdinalIgnoreCase);
        bool isVbhtml = string.Equals(extension, ".vbhtml", StringComparison.OrdinalIgnoreCase);
        bool isProjectFile = string.Equals(extension, ".csproj", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(extension, ".vbproj", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(extension, ".props", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(extension, ".targets", StringComparison.OrdinalIgnoreCase);
        // Project files are read to the end. Other files contribute only their first 100 lines,
        // and blank lines count toward that limit.
        int maxLinesToScan = isProjectFile ? int.MaxValue : 100;

        using var reader = new StreamReader(filePath);
        string? line;
        int linesScanned = 0;

        // The line is read before the limit is tested, so the 101st line of a non-project file is
        // read but not scored.
        while ((line = reader.ReadLine()) != null && linesScanned < maxLinesToScan)
        {
            linesScanned++;
            // Trimming lets prefix checks such as "using ", "Imports " and "@page" match indented
            // lines, and it lets the anchored namespace pattern see the bare declaration.
            line = line.Trim();

            if (string.IsNullOrEmpty(line))
            {
                continue;
            }

            if (isVisualBasic)
            {
                if (line.StartsWith("Imports ", StringComparison.OrdinalIgnoreCase))
                {
                    ScoreVisualBasicImportLine(line, ref coreScore, ref frameworkScore);
                }

                if (HasAny(line, VisualBasicFrameworkTokens))
                {
                    frameworkScore += 10;
                }
            }
            else if (isVbhtml)
            {
                ScoreVbhtmlPatterns(line, ref coreScore, ref frameworkScore);
                if (line.StartsWith("@Imports ", StringComparison.OrdinalIgnoreCase))
                {
                    // Drops the @ so that "@Imports System.Web.Mvc" is scored as an Imports line.
                    // That line gets 78 framework points in total: 20 plus 15 from
                    // ScoreVbhtmlPatterns, 12 plus 15 from the import lists, and 16 from the
                    // shared checks.
                    ScoreVisualBasicImportLine(line.Substring(1), ref coreScore, ref frameworkScore);
                }

                if (HasAny(line, VisualBasicFrameworkTokens))
                {
                    frameworkScore += 10;
                }
            }
            else if (isCshtml)
            {
                ScoreCshtmlPatterns(line, ref coreScore, ref frameworkScore);
                if (line.StartsWith("@using ", StringComparison.OrdinalIgnoreCase))
                {
                    // Razor @using lines reuse the C# using scorer after the @ is removed. The
                    // generic using check below skips Razor files, so each line is scored once.
                    ScoreCSharpUsingLine(line.Substring(1), ref coreScore, ref frameworkScore);
                }
            }
            else
            {
                // A "global using" line gets 30 here but is not passed to ScoreCSharpUsingLine,
                // because it does not start with "using ".
                ScoreCSharpStructuralPatterns(line, ref coreScore);
            }

            // These two checks run for every branch, so VB and Razor files also score
            // target-framework, host-builder and System.Web text.
            ScoreProjectConfigurationLine(line, ref coreScore, ref frameworkScore);
            ScoreSharedRuntimePatterns(line, ref coreScore, ref frameworkScore);

            // Only C# and project files score using directives here; Razor files were handled
            // through @using, and VB files use Imports.
            if (!isVisualBasic &&
                !isCshtml &&
                !isVbhtml &&
                line.StartsWith("using ", StringComparison.OrdinalIgnoreCase))
            {
                ScoreCSharpUsingLine(line, ref coreScore, ref frameworkScore);
            }
        }
    }

    /// <summary>
    /// Sums per-file scores over the whole list and picks Framework only when its total is strictly
    /// greater. Ties, including 0 to 0 when no listed file exists, therefore give Core.
    /// </summary>
    private sealed class DefaultApplicationNatureDetector : IApplicationNatureDetector
    {
        public ApplicationNature DetermineApplicationNature(List<string> sourceFiles)
        {
            if (sourceFiles == null || sourceFiles.Count == 0)
            {
                return ApplicationNature.Core; // Default to Core for empty project
            }

            // Times the scan only for the log entry below; the result does not depend on it.
            var stopwatch = Stopwatch.StartNew();
            int totalCoreScore = 0;
            int totalFrameworkScore = 0;

            foreach (var filePath in sourceFiles)
            {
                int coreScore = 0;
                int frameworkScore = 0;

                // Only the .vb extension selects Visual Basic scoring. Paths ending in .vbhtml,
                // .vbproj or anything else take the general scorer, which branches again on the
                // extension.
                if (string.Equals(Path.GetExtension(filePath), ".vb", StringComparison.OrdinalIgnoreCase))
                {
                    ApplicationTaintDiscovery.DetermineFrameworkFromVBSourceCode(filePath, out coreScore, out frameworkScore);
                }
                else
                {
                    ApplicationTaintDiscovery.DetermineFrameworkFromSourceCode(filePath, out coreScore, out frameworkScore);
                }

                totalCoreScore += coreScore;
                totalFrameworkScore += frameworkScore;
            }

            stopwatch.Stop();
            var nature = totalFrameworkScore > totalCoreScore
                ? ApplicationNature.Framework
                : ApplicationNature.Core;
            // Logs at Debug severity under the "Application_Nature" key with the file count,
            // chosen nature, elapsed milliseconds, framework total and core total, in that order.
            Logging.LogManager.Instance.Log(
                new Logging.Message(
                    Logging.Severity.Debug,
                    "Application_Nature",
                    new[]
                    {
                        sourceFiles.Count.ToString(),
                        nature.ToString(),
                        stopwatch.ElapsedMilliseconds.ToString(),
                        totalFrameworkScore.ToString(),
                        totalCoreScore.ToString()
                    }));

            return nature;
        }
    }
}
