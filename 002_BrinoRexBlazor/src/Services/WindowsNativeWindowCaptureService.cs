/*
 * Offers Windows visual capture limited to the app's own active window. Two modes are advertised
 * but only "appWindow" is enabled. The window list is a single fixed "active" entry, and capture
 * hands off to WindowsWebViewHelper, turning its completion callback into a task.
 */
using BrinoRex.Core.Services.Diagnostics;
#pragma warning disable CS1591
namespace BrinoRex.Blazor.Services;
public sealed class WindowsNativeWindowCaptureService : INativeWindowCaptureService
{
    private static readonly IReadOnlyList<VisualCaptureModeInfo> Modes =
    [
        new VisualCaptureModeInfo("appWindow", "App window", true, "Captures the active app-owned WinUI window content surface."),
        new VisualCaptureModeInfo("systemWindow", "System window", false, "System-window capture requires explicit OS capture permission and is not exposed by default.")
    ];

    public IReadOnlyList<VisualCaptureModeInfo> GetCaptureModes()
    {
        return Modes;
    }

    public Task<IReadOnlyList<DiagnosticsWindowInfo>> ListWindowsAsync(CancellationToken cancellationToken = default)
    {
        return Task.FromResult<IReadOnlyList<DiagnosticsWindowInfo>>(
        [
            new DiagnosticsWindowInfo("active", "Active app window", true, "appWindow")
        ]);
    }

    public Task<bool> CaptureToFileAsync(
        string mode,
        string windowId,
        string filePath,
        CancellationToken cancellationToken = default)
    {
        // Any mode other than appWindow, compared case-insensitively, yields false without
        // capturing. windowId is never read, so the active window is always the target.
        if (!string.Equals(mode, "appWindow", StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult(false);
        }

        var completion = new TaskCompletionSource<bool>();
        WindowsWebViewHelper.CaptureActiveWindowSnapshot(filePath, ok => completion.TrySetResult(ok));
        // WaitAsync cancels only the wait, so the snapshot can still finish and write filePath
        // after the caller has given up.
        return completion.Task.WaitAsync(cancellationToken);
    }
}
#pragma warning restore CS1591
