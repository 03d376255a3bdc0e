/*
 * Writes each log message to standard output as one line: the severity padded to seven characters,
 * then the formatted text.
 */
namespace PeltaRo.Logging;

public class ConsoleLogger : ILogger
{
    public void Log(Message message)
    {
        // Text without parameters skips string.Format, so literal braces in it are kept as
        // written.
        var text = message.Parameters.Length == 0 
            ? message.Text
            : string.Format(message.Text, message.Parameters);
        Console.WriteLine($"{message.Severity, -7} {text}");
    }

    public void Log(Message message, Exception e)
    {
        var text = message.Parameters.Length == 0
            ? message.Text
            : string.Format(message.Text, message.Parameters);
        Console.WriteLine($"{message.Severity, -7} {text}\nException: {e.Message}");
    }

    public void Dispose()
    {
    }
}
