namespace PeltaRo.Exit;

using PeltaRo.Logging;

/// <summary>
/// Maps ExitCode boundaries to log severity levels.
/// </summary>
public static class ExitCodeExtensions
{
    /// <summary>
    /// Returns the default log severity for an exit code.
    /// </summary>
    /// <param name="exitCode">Process exit code.</param>
    /// <returns>Default severity for logging.</returns>
    public static Severity ToSeverity(this ExitCode exitCode)
    {
        // Only codes 1 to 49 map to Error; zero, 50 to 99 and any other value, negative ones
        // included, log as Info.
        return ((int)exitCode) switch
        {
            0 => Severity.Info,  // Success
            >= 1 and <= 49 => Severity.Error,  // Client Errors
            >= 50 and <= 99 => Severity.Info,  // Server Errors
            _ => Severity.Info  // Catch-all
        };
    }
}
