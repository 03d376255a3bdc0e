/*
 * Logs Roslyn compilation diagnostics and C# language versions through the shared LogManager
 * instance. Both LogErrorDiagnostics overloads go through one core routine that logs up to five
 * error diagnostics as warnings, plus one "..." entry when there are more. The overload without a
 * project name logs only when the "logLevel" setting is Debug. GetCompilationDiagnosticsOrLog runs
 * a caller-supplied diagnostics query. An InvalidCastException from that query becomes a warning
 * and a null result, whether it is thrown directly or every inner exception of an
 * AggregateException is one. Any other exception propagates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PeltaRo.Logging;
using PeltaRo.Settings;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
namespace PeltaRo.Utils;

internal class LoaderUtil
{
    private const int MAX_ERRORS_LOGGED = 5;

    private static void LogErrorDiagnosticsCore(string messageId, IEnumerable<Diagnostic> errors, params string[] prefixArgs)
    {
        // The list is built once so that Take and Count do not enumerate the source twice.
        var errorList = errors.ToList();

        foreach (var error in errorList.Take(MAX_ERRORS_LOGGED))
        {
            // Prefix arguments, such as the project name, come before the diagnostic text in the
            // message arguments.
            var args = prefixArgs.Length > 0 ? prefixArgs.Concat([error.ToString()]).ToArray() : [error.ToString()];
            LogManager.Instance.Log(new Message(Severity.Warning, messageId, args));
        }

        // With seven errors, five are logged and then one "..." entry; with exactly five, no
        // trailer is logged.
        if (errorList.Count > MAX_ERRORS_LOGGED)
        {
            var args = prefixArgs.Length > 0 ? prefixArgs.Concat(["..."]).ToArray() : ["..."];
            LogManager.Instance.Log(new Message(Severity.Warning, messageId, args));
        }
    }

    public static void LogErrorDiagnostics(IEnumerable<Diagnostic> errors)
    {
        // The comparison ignores case, and the project-name overload below has no such gate.
        if (SettingsGetter.GetSetting("logLevel").Equals("Debug", StringComparison.OrdinalIgnoreCase))
        {
            LogErrorDiagnosticsCore("Compilation_error", errors);
        }
    }

    public static void LogErrorDiagnostics(string projectName, IEnumerable<Diagnostic> errors)
    {
        LogErrorDiagnosticsCore("Project_compilation_error", errors, projectName);
    }

    public static IEnumerable<Diagnostic>? GetCompilationDiagnosticsOrLog(Compilation? compilation, Func<Compilation?, IEnumerable<Diagnostic>?> getDiagnostics)
    {
        try
        {
            return getDiagnostics(compilation);
        }
        catch (Exception exception) when (IsRoslynInvalidCastDiagnosticFailure(exception))
        {
            LogManager.Instance.Log(new Message(Severity.Warning, "Roslyn_Diagnostics_Failed", compilation!.Language, exception.Message), exception);
            // A null result means the diagnostics could not be read, not that there were none.
            return null;
        }
    }

    /// <summary>
    /// Flatten unwraps nested aggregates. The count check makes an empty AggregateException return
    /// false, since All on an empty sequence is true.
    /// </summary>
    private static bool IsRoslynInvalidCastDiagnosticFailure(Exception? exception) =>
        exception is InvalidCastException ||
        (exception is AggregateException aggregateException &&
        aggregateException.Flatten().InnerExceptions.Count > 0 &&
        aggregateException.Flatten().InnerExceptions.All(innerException => innerException is InvalidCastException));

    /// <summary>
    /// Only C# compilations are logged; a null or non-C# compilation logs nothing.
    /// </summary>
    public static void LogLanguageVersion(Compilation? compilation, string projectName)
    {
        LanguageVersion version;
        if (compilation is CSharpCompilation cSharpCompilation)
        {
            version = cSharpCompilation.LanguageVersion;
            LogManager.Instance.Log(new Message(Severity.Debug, "Project_uses_language_version", projectName, version.ToDisplayString()));
        }
    }

    public static void LogLanguageVersion(Compilation? compilation)
    {
        if (compilation is CSharpCompilation cSharpCompilation)
        {
            LanguageVersion version = cSharpCompilation.LanguageVersion;
            LogManager.Instance.Log(new Message(Severity.Debug, "CompilationObject_language_version", version.ToDisplayString()));
        }
    }
}
