/*
 * Defines process exit codes and an interface for objects that report one.
 */
namespace PeltaRo.Exit;
public enum ExitCode
{
    Success = 0, InvalidArguments = 1,CaldetecGenerationFailed=2,
    NoBuildersAvailable_NoSupport = 53
}

public interface IExitCodeProvider
{
    ExitCode ExitCode { get; }
}
