/*
 * Bridges Microsoft.Extensions.Logging into the log collector. The provider creates one logger per
 * category. Each logger forwards Warning, Error and Critical entries to the collector. It uses the
 * category, tagged with the event id and name when either is set, as the owner, and passes the
 * exception's full text as detail. Scopes do nothing.
 */
using Microsoft.Extensions.Logging;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor.Services;

public sealed class SxLogCollectorLoggerProvider(ILogCollectorService logCollector) : ILoggerProvider
{
    private readonly ILogCollectorService _logCollector = logCollector;

    public ILogger CreateLogger(string categoryName) => new LogCollectorLogger(_logCollector, categoryName);

    public void Dispose()
    {
    }
    private sealed class LogCollectorLogger(ILogCollectorService logCollector, string categoryName) : ILogger
    {
        private readonly ILogCollectorService _logCollector = logCollector;
        private readonly string _categoryName = categoryName;

        public IDisposable BeginScope<TState>(TState state) => NullScope.Instance;

        /// <summary>
        /// LogLevel.None ranks above Critical, so it has to be excluded explicitly for only
        /// Warning, Error and Critical to pass.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Warning && logLevel != LogLevel.None;

        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;

            var message = formatter(state, exception);
            // An entry needs text or an exception; when the message is blank, the exception's
            // Message is used instead, which is why the null-forgiving access below holds.
            if (string.IsNullOrWhiteSpace(message) && exception == null) return;

            // Example: category "Api" with event 12 "Timeout" gives owner "Api [12:Timeout]";
            // event 0 with no name leaves just "Api".
            var owner = eventId.Id == 0 && string.IsNullOrWhiteSpace(eventId.Name)
                ? _categoryName
                : $"{_categoryName} [{eventId.Id}:{eventId.Name}]";
            _logCollector.Log(
                ToSeverity(logLevel),
                string.IsNullOrWhiteSpace(message) ? exception!.Message : message,
                owner,
                exception?.ToString());
        }

        private static LogSeverity ToSeverity(LogLevel logLevel) => logLevel switch
        {
            LogLevel.Warning => LogSeverity.Warning,
            LogLevel.Error => LogSeverity.Error,
            LogLevel.Critical => LogSeverity.Critical,
            _ => LogSeverity.Info
        };
    }

    private sealed class NullScope : IDisposable
    {
        public static readonly NullScope Instance = new();

        public void Dispose()
        {
        }
    }
}
