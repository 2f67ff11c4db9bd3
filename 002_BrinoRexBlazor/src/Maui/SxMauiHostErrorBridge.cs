/*
 * Routes process-wide crash and unobserved-task exceptions into SxHostErrorService, labelled by
 * their source event. EnsureInitialized attaches both handlers once per instance, and Dispose
 * detaches them.
 */
using System;
using System.Threading.Tasks;
using BrinoRex.Blazor.Services;

namespace BrinoRex.Blazor.Maui;

public sealed class SxMauiHostErrorBridge : IDisposable
{
    private readonly SxHostErrorService _hostErrors;
    private bool _initialized;

    public SxMauiHostErrorBridge(SxHostErrorService hostErrors)
    {
        _hostErrors = hostErrors;
    }

    public void EnsureInitialized()
    {
        // Without this flag, a second call would attach both handlers again, and each error would
        // be reported twice.
        if (_initialized)
            return;

        _initialized = true;
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
    }

    private void OnUnhandledException(object? sender, UnhandledExceptionEventArgs args)
    {
        // ExceptionObject need not be an Exception, so other payloads are wrapped using their
        // text, or a fixed message when null.
        var error = args.ExceptionObject as Exception
            ?? new Exception(args.ExceptionObject?.ToString() ?? "Unknown unhandled exception.");
        _hostErrors.HandleNativeHostError("AppDomain.CurrentDomain.UnhandledException", error);
    }

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs args)
    {
        _hostErrors.HandleBackgroundError("TaskScheduler.UnobservedTaskException", args.Exception);
        args.SetObserved();
    }

    public void Dispose()
    {
        // Removing a handler that was never added does nothing, so Dispose is harmless before
        // initialization.
        AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
        TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
    }
}
