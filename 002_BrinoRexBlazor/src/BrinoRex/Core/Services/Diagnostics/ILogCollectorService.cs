namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>One entry held by an <see cref="ILogCollectorService"/>.</summary>
public sealed record LogEntry(
    DateTimeOffset Timestamp,
    LogSeverity Severity,
    string Message,
    string Source,
    string? StackTrace);

/// <summary>Collects host, Blazor, JavaScript and logger entries so diagnostics can list them.</summary>
public interface ILogCollectorService
{
    void Log(LogSeverity severity, string message, string source, string? stackTrace = null);

    /// <summary>The collected entries, oldest first, optionally only those at or above <paramref name="minimumSeverity"/>.</summary>
    IReadOnlyList<LogEntry> GetEntries(LogSeverity minimumSeverity = LogSeverity.Debug);
}
