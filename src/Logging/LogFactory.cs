/*
 * Supplies Microsoft.Extensions.Logging loggers that print to the console, each tagged with the
 * full name of its type argument.
 */
using Microsoft.Extensions.Logging;

namespace PeltaRo.Logging;

internal class LogFactory
{
    public static Microsoft.Extensions.Logging.ILogger GetLogger<T>()
    {
        return new SimpleConsoleLogger<T>();
    }

    private class SimpleConsoleLogger<T> : ILogger<T>
    {
        private readonly string _categoryName;

        public SimpleConsoleLogger()
        {
            // FullName can be null, for example for a generic type parameter, so the category
            // falls back to an empty string.
            _categoryName = typeof(T).FullName ?? string.Empty;
        }

        public IDisposable BeginScope<TState>(TState state)
        {
            return new MockDisposable();
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            // Every level is enabled, so the check in Log never filters anything, and scopes do
            // nothing.
            return true;
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception,
            Func<TState, Exception, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            string message = formatter(state, exception);
            Console.WriteLine($"{logLevel}: {_categoryName} - {message}");

            if (exception != null)
            {
                // Prints the exception's full ToString output, including its stack trace, on the
                // line after the message.
                Console.WriteLine(exception);
            }
        }

        private class MockDisposable : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}
