/*
 * A minimal ILogger that writes timestamped lines to the console, dropping entries below a chosen
 * level. The formatter supplied by the logging extensions builds the message, and any exception is
 * printed on a separate line.
 */
using Microsoft.Extensions.Logging;
using System;

namespace RalneVel
{
    public class CConsoleLogger : ILogger
    {
        private readonly string _name;
        private readonly LogLevel _minLogLevel;

        public CConsoleLogger(string name, LogLevel minLogLevel = LogLevel.Information)
        {
            _name = name;
            _minLogLevel = minLogLevel;
        }

        /// <summary>
        /// Scopes are not supported; callers get null rather than a disposable.
        /// </summary>
        public IDisposable BeginScope<TState>(TState state) => null;

        /// <summary>
        /// With the default Information, Debug and Trace entries are dropped.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= _minLogLevel;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;

            string message = formatter(state, exception);
            Console.WriteLine($"{DateTime.Now} [{logLevel}] {_name}: {message}");
            if (exception != null)
                Console.WriteLine(exception);
        }
    }
}
