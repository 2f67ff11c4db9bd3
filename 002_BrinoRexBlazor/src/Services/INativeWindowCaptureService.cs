/*
 * Declares native window capture. It lists the capture modes and windows, then writes a capture to
 * a file chosen by a mode string and an optional window id, returning only a bool for the outcome.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor.Services
{
    public interface INativeWindowCaptureService
    {
        IReadOnlyList<VisualCaptureModeInfo> GetCaptureModes();

        Task<IReadOnlyList<DiagnosticsWindowInfo>> ListWindowsAsync(CancellationToken cancellationToken = default);

        Task<bool> CaptureToFileAsync(
            string mode,
            string? windowId,
            string filePath,
            CancellationToken cancellationToken = default);
    }
}
