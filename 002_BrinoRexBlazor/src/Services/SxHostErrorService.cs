/*
 * Collects host-level failures and browser diagnostics and forwards them to an optional log
 * collector. JavaScript callbacks report script errors, rejected promises, blank-screen suspicions
 * and WebView probes, while .NET callers report native-host and background errors. Only Blazor
 * host and native host errors are treated as fatal: they set LastError and raise OnError, and the
 * rest are only logged. Probe snapshots are kept in a bounded queue so that later JSON incident
 * reports can include the most recent ones.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.JSInterop;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor.Services;

public sealed class SxHostErrorService
{
    /// <summary>
    /// With a cap of 16, the seventeenth stored snapshot pushes out the oldest.
    /// </summary>
    private const int MaxRecentWebViewProbeSnapshots = 16;
    private readonly ILogCollectorService? _logCollector;
    private readonly Queue<string> _recentWebViewProbeSnapshots = new();
    private readonly object _recentWebViewProbeLock = new();
    /// <summary>
    /// Web defaults give camelCase property names, and relaxed escaping leaves characters such as
    /// '&lt;' and non-ASCII text unescaped in the logged JSON.
    /// </summary>
    private static readonly JsonSerializerOptions HostIncidentJsonOptions = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public SxHostErrorService(ILogCollectorService? logCollector = null)
    {
        _logCollector = logCollector;
    }

    public event Action<Exception>? OnError;
    public Exception? LastError { get; private set; }
    public bool HasError => LastError != null;

    public void HandleError(Exception exception)
    {
        Log(LogSeverity.Error, exception.Message, "Host", exception.ToString());
        LastError = exception;
        OnError?.Invoke(exception);
    }

    public void ClearError()
    {
        LastError = null;
    }

    /// <summary>
    /// Unlike the fatal handlers, this only logs the script error and leaves LastError and OnError
    /// untouched. ResizeObserver messages are dropped before logging.
    /// </summary>
    [JSInvokable]
    public void HandleJsError(string message, string url, int line, int column, string? stackTrace = null)
    {
        if (IsIgnorableBrowserError(message))
        {
            return;
        }

        Log(LogSeverity.Error, message, $"JavaScript at {url}:{line}:{column}", stackTrace);
    }

    [JSInvokable]
    public void HandleUnhandledRejection(string message, string? stackTrace)
    {
        Log(LogSeverity.Error, message, "JavaScript unhandled promise rejection", stackTrace);
    }

    /// <summary>
    /// The snapshot is logged inside an incident report that also carries the recent probe
    /// snapshots, showing what the WebView reported before the suspected blank screen.
    /// </summary>
    [JSInvokable]
    public void HandleBlankScreenSuspected(string? snapshotJson)
    {
        Log(
            LogSeverity.Error,
            "Possible blank screen detected by the browser watchdog.",
            "Blank screen watchdog",
            BuildHostIncidentDetail(category: "blank-screen-watchdog", snapshotJson: snapshotJson));
    }

    /// <summary>
    /// Each probe is remembered for later incident reports and also logged on its own at Debug
    /// severity, with the raw snapshot as detail.
    /// </summary>
    [JSInvokable]
    public void HandleWebViewActivityProbe(string? snapshotJson)
    {
        RememberWebViewProbe(snapshotJson);
        Log(LogSeverity.Debug, "WebView native activity probe captured.", "WebView activity probe", snapshotJson);
    }

    [JSInvokable]
    public void HandleWebViewPaintProbe(string? snapshotJson)
    {
        RememberWebViewProbe(snapshotJson);
        Log(LogSeverity.Debug, "WebView paint probe captured.", "WebView paint probe", snapshotJson);
    }

    [JSInvokable]
    public void HandleBlazorHostError(string? message)
    {
        TryRecordDisplayContextFailure("Blazor host error", message);

        // Logged at Critical with an incident report and then made fatal; a null message still
        // produces the prefix text.
        var exception = new Exception($"Blazor host error: {message}");
        Log(
            LogSeverity.Critical,
            exception.Message,
            "Blazor host",
            BuildHostIncidentDetail(
                category: "blazor-host-error",
                message: message,
                exception: exception));
        ApplyFatalError(exception);
    }

    /// <summary>
    /// The original exception becomes InnerException of the fatal error, while the incident report
    /// describes the original exception rather than the wrapper.
    /// </summary>
    public void HandleNativeHostError(string source, Exception exception)
    {
        TryRecordDisplayContextFailure(source, exception.Message, exception);
        var hostException = new Exception($"{source}: {exception.Message}", exception);
        Log(
            LogSeverity.Critical,
            hostException.Message,
            source,
            BuildHostIncidentDetail(
                category: "native-host-error",
                message: exception.Message,
                exception: exception));
        ApplyFatalError(hostException);
    }

    public void HandleNativeHostError(string source, string message)
    {
        TryRecordDisplayContextFailure(source, message);

        var exception = new Exception($"{source}: {message}");
        Log(
            LogSeverity.Critical,
            exception.Message,
            source,
            BuildHostIncidentDetail(
                category: "native-host-error",
                message: message,
                exception: exception));
        ApplyFatalError(exception);
    }

    /// <summary>
    /// Background errors get an incident report at Error severity but never set LastError or raise
    /// OnError.
    /// </summary>
    public void HandleBackgroundError(string source, Exception exception)
    {
        TryRecordDisplayContextFailure(source, exception.Message, exception);
        Log(
            LogSeverity.Error,
            $"{source}: {exception.Message}",
            source,
            BuildHostIncidentDetail(
                category: "background-error",
                message: exception.Message,
                exception: exception));
    }

    public void HandleBackgroundError(string source, string message)
    {
        TryRecordDisplayContextFailure(source, message);

        Log(
            LogSeverity.Error,
            $"{source}: {message}",
            source,
            BuildHostIncidentDetail(
                category: "background-error",
                message: message));
    }

    /// <summary>
    /// LastError keeps this exception until ClearError is called.
    /// </summary>
    private void ApplyFatalError(Exception exception)
    {
        LastError = exception;
        OnError?.Invoke(exception);
    }

    private void Log(LogSeverity severity, string message, string source, string? stackTrace = null)
    {
        _logCollector?.Log(severity, message, source, stackTrace);
    }

    /// <summary>
    /// Blank or whitespace snapshots are not stored. Trimming happens under the queue's own lock,
    /// so an enqueue and a concurrent read see a consistent queue.
    /// </summary>
    private void RememberWebViewProbe(string? snapshotJson)
    {
        if (string.IsNullOrWhiteSpace(snapshotJson))
        {
            return;
        }

        lock (_recentWebViewProbeLock)
        {
            _recentWebViewProbeSnapshots.Enqueue(snapshotJson);
            while (_recentWebViewProbeSnapshots.Count > MaxRecentWebViewProbeSnapshots)
            {
                _ = _recentWebViewProbeSnapshots.Dequeue();
            }
        }
    }

    /// <summary>
    /// Returns a copy, so callers can enumerate it after the lock is released.
    /// </summary>
    private IReadOnlyList<string> GetRecentWebViewProbeSnapshots()
    {
        lock (_recentWebViewProbeLock)
        {
            return [.. _recentWebViewProbeSnapshots];
        }
    }

    /// <summary>
    /// Each call gets a fresh incident id and UTC timestamp. Snapshots that parse as JSON are
    /// embedded as JSON values, others are embedded as strings, and absent ones become null. The
    /// exception section is present only when an exception is passed.
    /// </summary>
    private string BuildHostIncidentDetail(
        string category,
        string? snapshotJson = null,
        string? message = null,
        Exception? exception = null)
    {
        var recentWebViewProbes = GetRecentWebViewProbeSnapshots()
            .Select(ParseJsonOrString)
            .ToArray();

        var payload = new
        {
            incidentId = Guid.NewGuid().ToString("N"),
            category,
            capturedAtUtc = DateTimeOffset.UtcNow,
            message,
            latestSnapshot = ParseJsonOrString(snapshotJson),
            exception = exception is null ? null : new
            {
                type = exception.GetType().FullName,
                message = exception.Message,
                stackTrace = exception.StackTrace,
                details = exception.ToString(),
            },
            recentWebViewProbeSnapshots = recentWebViewProbes,
        };

        return JsonSerializer.Serialize(payload, HostIncidentJsonOptions);
    }

    /// <summary>
    /// Clone detaches the element from the JsonDocument, which is disposed on return. Invalid JSON
    /// such as "not json" comes back unchanged as a string.
    /// </summary>
    private static object? ParseJsonOrString(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return json;
        }
    }

    private static void TryRecordDisplayContextFailure(string source, string? message, Exception? exception = null)
    {
        return;
    }

    private static bool IsIgnorableBrowserError(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        return message.Contains("ResizeObserver loop limit exceeded", StringComparison.OrdinalIgnoreCase)
               || message.Contains("ResizeObserver loop completed with undelivered notifications", StringComparison.OrdinalIgnoreCase);
    }
}
