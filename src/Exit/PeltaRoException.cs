/*
 * Exception that carries an ExitCode. Both constructors store the code and also copy its integer
 * value into HResult, so code that reads only HResult sees the same number.
 */
using PeltaRo.Exit;

namespace PeltaRo.Exit;

/// <summary>
/// Represents an PeltaRo-specific exception with an associated exit code.
/// </summary>
public class PeltaRoException : Exception, IExitCodeProvider
{
    private ExitCode Code;

    public PeltaRoException(ExitCode errorCode, string message)
        : base(message)
    {
        Code = errorCode;
        HResult = (int)errorCode;
    }

    public PeltaRoException(ExitCode errorCode, string message, Exception innerException)
        : base(message, innerException)
    {
        Code = errorCode;
        HResult = (int)errorCode;
    }

    public ExitCode ExitCode => Code;
}
