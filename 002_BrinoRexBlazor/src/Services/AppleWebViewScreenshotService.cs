using ObjCRuntime;
using UIKit;

namespace BrinoRex.Blazor.Services;

/// <summary>
/// Standard UIKit screenshot service for all Apple platforms (Mac Catalyst, iOS, iPadOS, visionOS).
/// </summary>
public class AppleWebViewScreenshotService : ISxScreenshotService
{
    public bool IsSupported => true;

    public Task<bool> CaptureToFileAsync(string filePath)
    {
        // Completes when the helper invokes the callback; a callback that never arrives leaves the
        // task pending, and there is no timeout.
        var tcs = new TaskCompletionSource<bool>();

        MacCatalystWebViewHelper.CaptureActiveSnapshot(filePath, ok => tcs.TrySetResult(ok));

        return tcs.Task;
    }
}
