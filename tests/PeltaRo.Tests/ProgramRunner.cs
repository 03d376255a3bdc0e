using System.Xml.Linq;
using PeltaRo.Converters;
using PeltaRo.Logging;
using PeltaRo.Settings;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PeltaRo.Tests;

/// <summary>
/// Writes a folder of sources, runs Program.Main on it as a user does and reads the XML it writes.
/// </summary>
internal sealed class ProgramRunner
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("peltaro-in-").FullName;
    public string OutputDirectory { get; } = Directory.CreateTempSubdirectory("peltaro-out-").FullName;

    public ProgramRunner With(string relativePath, string content)
    {
        var path = Path.Combine(Folder, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return this;
    }

    public static int RunMain(params string[] args)
    {
        // Main's state is static: each run starts from fresh settings and an empty model.
        SettingsGetter.Initialize(args.Skip(1).ToArray(), true);
        CaldetecBuilder.ClearStaticInformation();
        LogManager.LogLevel = SeverityHelper.FromString(SettingsGetter.GetSetting("logLevel"));
        return Program.Main(args);
    }

    /// <summary>What the run writes to the console.</summary>
    public static string ConsoleOf(Action run)
    {
        var original = Console.Out;
        var captured = new StringWriter();
        Console.SetOut(captured);
        try { run(); }
        finally { Console.SetOut(original); }
        return captured.ToString();
    }

    /// <summary>Runs on the folder with plain XML and returns the exit code and the document.</summary>
    public (int ExitCode, XDocument? Xml) Run(params string[] settings)
    {
        string[] args = [Folder, "--outputDirectory", OutputDirectory, "--outputFileName", "model.xml", "--obfuscate", "false", .. settings];
        var exitCode = RunMain(args);
        var file = Path.Combine(OutputDirectory, "model.xml");
        return (exitCode, File.Exists(file) ? XDocument.Load(file) : null);
    }
}
