using ObjCRuntime;
using UIKit;

namespace BrinoRex.Blazor.Services;

/// <summary>
/// Screenshot service for Mac Catalyst. Inherits all UIKit capture logic from
/// <see cref="AppleWebViewScreenshotService"/>.
/// </summary>
public sealed class MacCatalystScreenshotService : AppleWebViewScreenshotService;
