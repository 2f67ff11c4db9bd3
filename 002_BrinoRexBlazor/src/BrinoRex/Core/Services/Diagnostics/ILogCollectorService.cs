namespace BrinoRex.Core.Services.Diagnostics;

public enum LogSeverity
{
    Debug,
    Info,
    Warning,
    Error,
    Critical,
}

/// <summary>
/// Collects log entries from the UI, the host and JavaScript for diagnostics.
/// </summary>
public interface ILogCollectorService
{
    void Log(LogSeverity severity, string message, string source, string? stackTrace = null);
}
