/*
 * Exposes two capture modes: a supported mode for the app's own active window, and a system-window
 * mode that is listed but marked unavailable. It lists a single window, with id "active". A
 * capture request is checked only by its mode, and the window id is never read. The snapshot
 * itself is handed to MacCatalystWebViewHelper, and the boolean that helper passes to its callback
 * completes the returned task.
 */
using BrinoRex.Core.Services.Diagnostics;
using ObjCRuntime;
using UIKit;

namespace BrinoRex.Blazor.Services;

/// <summary>
/// Apple native window capture service.
///
/// Captures the active app-owned window. System-window capture, which would
/// require screen recording permission, is not supported.
/// </summary>
public sealed class AppleNativeWindowCaptureService : INativeWindowCaptureService
{
    private static readonly IReadOnlyList<VisualCaptureModeInfo> Modes = new[]
    {
        new VisualCaptureModeInfo(
            "appWindow",
            "App window",
            true,
            "Captures the active app-owned UIKit window surface, including native root-view chrome owned by the app."),
        new VisualCaptureModeInfo(
            "systemWindow",
            "System window",
            false,
            "Apple system-window capture requires OS screen-recording permission and is not exposed by default.")
    };

    public IReadOnlyList<VisualCaptureModeInfo> GetCaptureModes() => Modes;

    public Task<IReadOnlyList<DiagnosticsWindowInfo>> ListWindowsAsync(
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult<IReadOnlyList<DiagnosticsWindowInfo>>(
        [
            new DiagnosticsWindowInfo(
                "active",
                "Active app window",
                true,
                "appWindow")
        ]);
    }

    public Task<bool> CaptureToFileAsync(
        string mode,
        string windowId,
        string filePath,
        CancellationToken cancellationToken = default)
    {
        // The mode check ignores case, so "AppWindow" passes. "systemWindow" or any other value
        // returns false at once, without attempting a capture.
        if (!string.Equals(mode, "appWindow", StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult(false);
        }

        var tcs = new TaskCompletionSource<bool>();
        MacCatalystWebViewHelper.CaptureActiveWindowSnapshot(filePath, ok => tcs.TrySetResult(ok));
        // Cancelling the token only ends the wait, which faults the returned task with an
        // OperationCanceledException. The helper's later callback can still complete the source,
        // but the caller no longer observes that result.
        return tcs.Task.WaitAsync(cancellationToken);
    }
}
