/*
 * Sends each log message to a shared list of loggers through a lazily created single instance,
 * which starts with a console logger and a file logger. Messages below the configured LogLevel are
 * dropped before any logger sees them.
 */
using PeltaRo.Settings;

namespace PeltaRo.Logging;

internal class LogManager : IDisposable
{
    private static LogManager? _instance = null;
    private static readonly List<ILogger> Loggers = new();
    private static readonly object Lock = new();

    public static LogManager Instance
    {
        get
        {
            // Double-checked locking: the lock is taken only while no instance exists, and ??=
            // stops a second thread from creating another one.
            if (_instance != null)
            {
                return _instance;
            }
            lock (Lock)
            {
                _instance ??= new LogManager();
            }
            return _instance;
        }
    }

    /// <summary>
    /// Read once from the logLevel setting; a missing or unparsable value gives Info.
    /// </summary>
    public static Severity LogLevel { get; set; } = SeverityHelper.FromString(SettingsGetter.GetSetting("logLevel"));

    private LogManager()
    {
        Loggers.Add(new ConsoleLogger());
        Loggers.Add(new FileLogger());
    }
    
    public void Shutdown()
    {
        // Disposes every logger but leaves them all in the list.
        foreach (var logger in Loggers)
        {
            logger.Dispose();
        }
    }

    public void RegisterLogger(ILogger logger)
    {
        Loggers.Add(logger);
    }

    public void UnregisterLogger(ILogger logger)
    {
        Loggers.Remove(logger);
        logger.Dispose();
    }

    public void Log(Message message)
    {
        if (message.Severity < LogLevel)
        {
            return;
        }
        foreach (var logger in Loggers)
        {
            logger.Log(message);
        }
    }

    public void Log(Message message, Exception e)
    {
        if (message.Severity < LogLevel)
        {
            return;
        }
        foreach (var logger in Loggers)
        {
            logger.Log(message, e);
        }
    }

    public void Dispose()
    {
        Shutdown();
    }
}
