/*
 * Capture service with no native capability: it reports two capture modes, each flagged false with
 * a message explaining why it is unavailable, lists no windows, and answers every capture request
 * with false without writing a file.
 */
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor.Services;

public sealed class NullNativeWindowCaptureService : INativeWindowCaptureService
{
    private static readonly IReadOnlyList<VisualCaptureModeInfo> Modes =
    [
        new("appWindow", "App window", false, "App-window capture requires a native host implementation."),
        new("systemWindow", "System window", false, "System-window capture requires explicit platform permission and is not enabled by default.")
    ];

    public IReadOnlyList<VisualCaptureModeInfo> GetCaptureModes() => Modes;

    public Task<IReadOnlyList<DiagnosticsWindowInfo>> ListWindowsAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<DiagnosticsWindowInfo>>([]);

    public Task<bool> CaptureToFileAsync(string mode, string? windowId, string filePath, CancellationToken cancellationToken = default)
        => Task.FromResult(false);
}
