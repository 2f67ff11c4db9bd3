/*
 * Reports screenshots as always supported and turns WindowsWebViewHelper's completion callback
 * into a task that has no timeout or cancellation.
 */
namespace BrinoRex.Blazor.Services;

public sealed class WindowsWebViewScreenshotService : ISxScreenshotService
{
    public bool IsSupported => true;

    public Task<bool> CaptureToFileAsync(string filePath)
    {
        var tcs = new TaskCompletionSource<bool>();
        WindowsWebViewHelper.CaptureActiveSnapshot(filePath, ok => tcs.TrySetResult(ok));
        return tcs.Task;
    }
}
