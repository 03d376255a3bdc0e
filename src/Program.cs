/*
 * Command-line entry point: the first argument is the input folder or file, and the rest go to the
 * settings before a builder reads the input, builds the model and writes XML to the configured
 * output directory. It returns 1 when no argument is given, 2 for an unexpected exception, the
 * exception's own exit code when it supplies one, and 0 on success.
 */
using PeltaRo.Exit;
using PeltaRo.Logging;
using PeltaRo.Settings;
using System.Diagnostics;
using PeltaRo.Converters;

namespace PeltaRo;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args == null || args.Length == 0)
        {
            LogManager.Instance.Log(new Message(Severity.Error, "No_Input_Argument"));
            return 1;
        }

        var gu = new GlobalizationUpdater();
        // With a single argument this range is empty, so settings start with no extra options.
        SettingsGetter.Initialize(args[1..], false);
        var stopwatch = Stopwatch.StartNew();
        try
        {
            string inputFolderOrFile = args[0];
            
            CaldetecBuilder caldetecBuilder = new CaldetecBuilder(inputFolderOrFile,
                SettingsGetter.GetSetting("outputDirectory"));

            caldetecBuilder.Build();

            // The timer stops before GenerateXml, so the logged time covers only builder
            // construction and Build.
            stopwatch.Stop();
            LogManager.Instance.Log(new Message(Severity.Debug, "Build_Executed", stopwatch.ElapsedMilliseconds.ToString()));

            caldetecBuilder.GenerateXml();
        }
        catch (Exception e)
        {
            if (e is IExitCodeProvider provider)
            {
                var exitCode = provider.ExitCode;
                LogManager.Instance.Log(new Message(exitCode.ToSeverity(), e.Message));
                return (int)exitCode;
            }
            LogManager.Instance.Log(new Message(Severity.Error, "Unknown_Error", e.Message));
            return 2;
        }

        return 0;
    }
}
