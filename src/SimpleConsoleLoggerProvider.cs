/*
 * Supplies a logger that writes each formatted message to standard output on a line of its own,
 * with no category, level or scope added; every category name gets a new logger of the same kind.
 */
using System;
using Microsoft.Extensions.Logging;

namespace Police.Utility
{
    class SimpleConsoleLoggerProvider : ILoggerProvider
    {
        public ILogger CreateLogger(string categoryName)
        {
            return new SimpleConsoleLogger();
        }

        public void Dispose()
        {
        }

        private class SimpleConsoleLogger : ILogger
        {
            public IDisposable BeginScope<TState>(TState state)
            {
                // Returns null instead of a scope object, so scopes have no effect on the output.
                return null;
            }

            public bool IsEnabled(LogLevel logLevel)
            {
                // Every level except None counts as enabled, so nothing is filtered by level.
                return logLevel != LogLevel.None;
            }

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                Console.WriteLine(formatter(state, exception));
            }
        }
    }
}
