/*
 * Appends log entries to a file in a log directory, which by default is a logs folder one level
 * above the application base directory. Construction creates the directory if needed, opens a
 * trace listener on the file and writes a start-of-session marker. Every later write goes through
 * Write, which flushes at once, and Dispose closes the session with an end marker.
 */
using System.Diagnostics;
using System.Globalization;

namespace PeltaRo.Logging;

public class FileLogger : ILogger
{
    private const string LogName = "DotNetFrontEnd.log";
    private const string StartSession = "**********START LOG SESSION**********";
    private const string EndSession = "**********END LOG SESSION**********";

    private readonly TextWriterTraceListener _writer;

    public FileLogger() : this(GetLogsDir())
    {
    }

    public FileLogger(string logDir)
    {
        if (!Directory.Exists(logDir))
        {
            Directory.CreateDirectory(logDir);
        }
        string logPath = Path.Combine(logDir, LogName);
        _writer = new TextWriterTraceListener(logPath);

        WriteStartSession();
    }

    public void Log(Message message)
    {
        var text = message.Parameters.Length == 0 
            ? message.Text
            : string.Format(message.Text, message.Parameters);

        // Each entry is a timestamp line, then "Severity: text", then a blank line.
        Write(GetTimeStamp() + "\n" + message.Severity + ": " + text + "\n");
    }

    public void Log(Message message, Exception e)
    {
        var text = message.Parameters.Length == 0 
            ? message.Text
            : string.Format(message.Text, message.Parameters);
        
        Write(GetTimeStamp() + "\n" + message.Severity + ": " + text + "\n");
        // Walks the InnerException chain, writing each inner exception's message on its own line
        // after the entry.
        while (e.InnerException != null)
        {
            e = e.InnerException;
            Write(e.Message);
        }
    }

    /// <summary>
    ///     Gets the log directory relative to the application base directory.
    /// </summary>
    private static string GetLogsDir()
    {
        var logsDir = Path.Combine(AppContext.BaseDirectory, "..", "logs");
        if (!Directory.Exists(logsDir))
        {
            Directory.CreateDirectory(logsDir);
        }

        return logsDir;
    }

    private static string GetTimeStamp()
    {
        // Uses local time formatted by the current culture, so the layout follows whichever
        // culture is active.
        return DateTime.Now.ToString(CultureInfo.CurrentCulture);
    }

    private void WriteStartSession()
    {
        Write(StartSession);
    }
    
    private void Write(string text)
    {
        _writer.WriteLine(text);
        _writer.Flush();
    }

    public void Dispose()
    {
        if (_writer == null)
        {
            return;
        }
        Write(EndSession);
        _writer.Dispose();
    }
}
