/*
 * Records errors from .NET code and from JavaScript callbacks in one place. Each handled error is
 * logged to the optional log collector, stored as LastError and raised through OnError. LastError
 * stays set until ClearError is called.
 */
using Microsoft.JSInterop;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor.Services;

public class SxErrorService
{
    private readonly ILogCollectorService? _logCollector;

    public event Action<Exception>? OnError;
    public Exception? LastError { get; private set; }
    public bool HasError => LastError != null;

    public SxErrorService(IJSRuntime? js = null, ILogCollectorService? logCollector = null)
    {
        _logCollector = logCollector;
    }

    public void HandleError(Exception ex)
    {
        _logCollector?.Log(LogSeverity.Error, ex.Message, "Blazor", ex.ToString());
        LastError = ex;
        OnError?.Invoke(ex);
    }

    public void ClearError()
    {
        LastError = null;
    }

    /// <summary>
    /// Called from JavaScript by name. Browser ResizeObserver warnings are dropped before anything
    /// is logged or stored. Other messages are wrapped in an Exception whose text carries the
    /// script URL, line and column.
    /// </summary>
    [JSInvokable]
    public void HandleJsError(string message, string url, int line, int column)
    {
        if (IsIgnorableBrowserError(message))
        {
            return;
        }

        var ex = new Exception($"JS Error: {message} at {url}:{line}:{column}");
        _logCollector?.Log(LogSeverity.Error, message, $"JavaScript at {url}:{line}:{column}", ex.ToString());
        LastError = ex;
        OnError?.Invoke(ex);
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
