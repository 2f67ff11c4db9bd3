/*
 * Connects a WinUI window and its WebView2 to the page inside the view. It forwards native window
 * events (deactivation, presses and taps on the non-client area, and entering move or size) to the
 * page as a DOM custom event. It also injects theme scripts and a background class, and saves PNG
 * snapshots of either the web content or the whole window. Configure stores the latest view and
 * window in static weak references, which the snapshot entry points read. Each window gets one
 * registration, which hooks window and non-client input, spaces out the events it forwards, and
 * waits for CoreWebView2 initialization when the view is not ready yet.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace BrinoRex.Blazor;

public static class WindowsWebViewHelper
{
    /// <summary>
    /// Weakly keyed by window, so the table does not keep a window alive. GetValue creates at most
    /// one registration per window, so repeated Configure or SetThemeBackgroundEnabled calls reuse
    /// the same event hooks instead of subscribing again.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, NativeOutsideInteractionRegistration> Registrations = new();
    /// <summary>
    /// The view most recently passed to Configure. A later Configure replaces it, so the snapshot
    /// methods only ever see one active view; SetThemeBackgroundEnabled does not change it.
    /// </summary>
    private static WeakReference<WebView2>? _activeWebViewRef;
    private static WeakReference<Window>? _activeWindowRef;

    /// <summary>
    /// A null or whitespace script returns early inside SetStartupThemeScript, so a script stored
    /// by an earlier call stays in place.
    /// </summary>
    public static void Configure(WebView2 webView, Window window, string? startupThemeScript = null)
    {
        ArgumentNullException.ThrowIfNull(webView);
        ArgumentNullException.ThrowIfNull(window);

        _activeWebViewRef = new WeakReference<WebView2>(webView);
        _activeWindowRef = new WeakReference<Window>(window);

        var registration = Registrations.GetValue(window, static win => new NativeOutsideInteractionRegistration(win));
        registration.SetWebView(webView);
        registration.SetStartupThemeScript(webView, startupThemeScript);
    }

    public static void SetThemeBackgroundEnabled(WebView2 webView, Window window, bool enabled)
    {
        ArgumentNullException.ThrowIfNull(webView);
        ArgumentNullException.ThrowIfNull(window);

        var registration = Registrations.GetValue(window, static win => new NativeOutsideInteractionRegistration(win));
        registration.SetWebView(webView);
        registration.SetThemeBackgroundEnabled(webView, enabled);
    }

    /// <summary>
    /// The script runs without being awaited, and the async method swallows its errors, so the
    /// caller never sees a failure.
    /// </summary>
    public static void NotifyNativeOutsideInteraction(WebView2 webView, string source = "windows-native")
    {
        ArgumentNullException.ThrowIfNull(webView);
        _ = DispatchNativeOutsideInteractionAsync(webView, source);
    }

    /// <summary>
    /// Reports false when the path is blank, no view was configured or it has been collected, the
    /// dispatcher refuses the work, or enqueuing throws. Early failures call done on the caller's
    /// thread; otherwise the capture task reports the result.
    /// </summary>
    public static void CaptureActiveSnapshot(string filePath, Action<bool> done)
    {
        if (string.IsNullOrWhiteSpace(filePath) ||
            _activeWebViewRef is null ||
            !_activeWebViewRef.TryGetTarget(out var webView))
        {
            done(false);
            return;
        }

        try
        {
            if (webView.DispatcherQueue.HasThreadAccess)
            {
                _ = CaptureActiveSnapshotAsync(webView, filePath, done);
                return;
            }

            if (!webView.DispatcherQueue.TryEnqueue(() => _ = CaptureActiveSnapshotAsync(webView, filePath, done)))
                done(false);
        }
        catch
        {
            done(false);
        }
    }

    /// <summary>
    /// The view is resolved here, before any queuing; if it is gone, the window is still captured,
    /// just without the web preview painted over it.
    /// </summary>
    public static void CaptureActiveWindowSnapshot(string filePath, Action<bool> done)
    {
        if (string.IsNullOrWhiteSpace(filePath) ||
            _activeWindowRef is null ||
            !_activeWindowRef.TryGetTarget(out var window))
        {
            done(false);
            return;
        }

        var webView = _activeWebViewRef is not null &&
                      _activeWebViewRef.TryGetTarget(out var target)
            ? target
            : null;

        try
        {
            if (window.DispatcherQueue.HasThreadAccess)
            {
                _ = CaptureActiveWindowSnapshotAsync(window, webView, filePath, done);
                return;
            }

            if (!window.DispatcherQueue.TryEnqueue(() => _ = CaptureActiveWindowSnapshotAsync(window, webView, filePath, done)))
                done(false);
        }
        catch
        {
            done(false);
        }
    }

    private static async Task CaptureActiveSnapshotAsync(WebView2 webView, string filePath, Action<bool> done)
    {
        try
        {
            // CoreWebView2 stays null until the control has initialized, and no preview can be
            // taken before then.
            if (webView.CoreWebView2 is null)
            {
                done(false);
                return;
            }

            // For a bare file name the directory part is empty, so nothing is created and the file
            // lands relative to the current directory.
            var directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);

            using var stream = new InMemoryRandomAccessStream();
            await webView.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
            // The capture leaves the stream positioned at its end; without rewinding, the copy
            // would read nothing and write an empty file.
            stream.Seek(0);

            // The bytes are already PNG, so they are copied as they are with no decode or
            // re-encode.
            await using var input = stream.AsStreamForRead();
            await using (var output = File.Create(filePath))
            {
                await input.CopyToAsync(output);
            }

            // Reported after the block has closed the file, so the caller can open it at once. A
            // failure while closing reaches the catch and reports false, once.
            done(true);
        }
        catch
        {
            done(false);
        }
    }

    private static async Task CaptureActiveWindowSnapshotAsync(
        Window window,
        WebView2? webView,
        string filePath,
        Action<bool> done)
    {
        try
        {
            var content = window.Content;
            if (content is null)
            {
                done(false);
                return;
            }

            var directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);

            var renderTarget = new RenderTargetBitmap();
            // The whole content tree is rendered; the web view's own preview is captured
            // separately and copied over these pixels below.
            await renderTarget.RenderAsync(content);

            // A zero size, for example when the content has no layout yet, would give the encoder
            // nothing to write.
            if (renderTarget.PixelWidth <= 0 || renderTarget.PixelHeight <= 0)
            {
                done(false);
                return;
            }

            var pixelBuffer = await renderTarget.GetPixelsAsync();
            // RenderTargetBitmap pixels are BGRA8 premultiplied, width × height × 4 bytes, which
            // matches the format the encoder is given below.
            var pixels = pixelBuffer.ToArray();

            if (webView is not null)
            {
                await TryCompositeWebViewPreviewAsync(webView, pixels, renderTarget.PixelWidth, renderTarget.PixelHeight);
            }

            // FileMode.Create truncates any existing file, and FileShare.None keeps other openers
            // out until the explicit dispose below.
            await using var output = File.Open(filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
            using var randomAccessStream = output.AsRandomAccessStream();
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, randomAccessStream);
            // The pixel dimensions are kept as rendered, and a fixed 96 DPI is only written as
            // metadata.
            encoder.SetPixelData(
                BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Premultiplied,
                (uint)renderTarget.PixelWidth,
                (uint)renderTarget.PixelHeight,
                96,
                96,
                pixels);
            await encoder.FlushAsync();
            // Closed before done, so the caller can open the file at once; a failure while closing
            // reports false, once.
            await output.DisposeAsync();

            done(true);
        }
        catch
        {
            done(false);
        }
    }

    /// <summary>
    /// Best effort: any failure or missing core returns silently and leaves the rendered pixels
    /// untouched. The preview is scaled to the full target width, its height is kept in proportion
    /// but capped at the target height, and it is pinned to the bottom edge.
    /// </summary>
    private static async Task TryCompositeWebViewPreviewAsync(
        WebView2 webView,
        byte[] targetPixels,
        int targetWidth,
        int targetHeight)
    {
        try
        {
            if (webView.CoreWebView2 is null || targetWidth <= 0 || targetHeight <= 0)
                return;

            using var webStream = new InMemoryRandomAccessStream();
            await webView.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, webStream);
            webStream.Seek(0);

            var decoder = await BitmapDecoder.CreateAsync(webStream);
            if (decoder.PixelWidth == 0 || decoder.PixelHeight == 0)
                return;

            var scaledWidth = (uint)targetWidth;
            // Example: target 1000×800 with a 1500×900 preview gives round(900 × 1000 / 1500) =
            // 600 rows. A 1000×2000 preview would give 2000 rows, which is capped to 800, and the
            // Max keeps at least one row.
            var scaledHeight = (uint)Math.Max(
                1,
                Math.Min(targetHeight, (int)Math.Round(decoder.PixelHeight * ((double)targetWidth / decoder.PixelWidth))));

            var transform = new BitmapTransform
            {
                ScaledWidth = scaledWidth,
                ScaledHeight = scaledHeight,
                InterpolationMode = BitmapInterpolationMode.Fant
            };

            var webPixelData = await decoder.GetPixelDataAsync(
                BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Premultiplied,
                transform,
                ExifOrientationMode.IgnoreExifOrientation,
                ColorManagementMode.DoNotColorManage);

            var webPixels = webPixelData.DetachPixelData();
            // Bottom alignment: with 600 scaled rows in an 800-row target, destY is 200, so rows
            // 0–199 keep what RenderTargetBitmap produced.
            var destY = Math.Max(0, targetHeight - (int)scaledHeight);
            // Both buffers use 4 bytes per pixel, and scaledWidth equals targetWidth, so each copy
            // covers exactly one full target row.
            var webRowBytes = (int)scaledWidth * 4;

            // Because scaledHeight never exceeds targetHeight, this bound equals scaledHeight; the
            // Min keeps every write inside targetPixels.
            for (var row = 0; row < Math.Min((int)scaledHeight, targetHeight - destY); row++)
            {
                Buffer.BlockCopy(
                    webPixels,
                    row * webRowBytes,
                    targetPixels,
                    ((destY + row) * targetWidth) * 4,
                    webRowBytes);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Backslashes are escaped before quotes so the backslash added for a quote is not doubled
    /// again. For example, a'b becomes a\'b and stays inside the single-quoted JS string.
    /// </summary>
    internal static string BuildNativeOutsideInteractionScript(string source)
    {
        var safeSource = source.Replace("\\", "\\\\").Replace("'", "\\'");
        // In a $$ raw string, single braces are literal JavaScript and only {{…}} interpolates.
        return $$"""
            (() => {window.dispatchEvent(new CustomEvent('sx-native-outside-interaction', { detail: { source: '{{safeSource}}' } }));})();
            """;
    }

    private static async Task DispatchNativeOutsideInteractionAsync(WebView2 webView, string source)
    {
        try
        {
            await webView.ExecuteScriptAsync(BuildNativeOutsideInteractionScript(source));
        }
        catch
        {
        }
    }

    /// <summary>
    /// toggle with an explicit force adds or removes the class on html and body, and repeating it
    /// is harmless. The optional chaining skips body when a document-created script runs before
    /// body exists.
    /// </summary>
    internal static string BuildNativeThemeBackgroundClassScript(bool enabled)
        => $$"""
            (() => {document.documentElement?.classList?.toggle('sx-native-theme-background', {{(enabled ? "true" : "false")}});document.body?.classList?.toggle('sx-native-theme-background', {{(enabled ? "true" : "false")}});})();
            """;

    /// <summary>
    /// Per-window state holding the non-client input hooks, the pending theme scripts and the
    /// timestamp used to space out notifications.
    /// </summary>
    private sealed class NativeOutsideInteractionRegistration
    {
        private readonly Window _window;
        private WeakReference<WebView2>? _webViewRef;
        /// <summary>
        /// Attached at most once. AppWindow may not be usable at construction, so SetWebView and
        /// every Notify try again while this is null.
        /// </summary>
        private InputNonClientPointerSource? _nonClientPointerSource;
        private string? _startupThemeScript;
        private bool _startupThemeScriptRegistered;
        private bool _themeBackgroundEnabled;
        /// <summary>
        /// Environment.TickCount64 in milliseconds at the last forwarded notification; it starts at
        /// 0, so the first event passes.
        /// </summary>
        private long _lastNotificationTicks;

        public NativeOutsideInteractionRegistration(Window window)
        {
            _window = window;
            _window.Activated += OnWindowActivated;
            TryAttachNonClientPointerSource();
        }

        public void SetWebView(WebView2 webView)
        {
            _webViewRef = new WeakReference<WebView2>(webView);
            TryAttachNonClientPointerSource();
        }

        public void SetStartupThemeScript(WebView2 webView, string? startupThemeScript)
        {
            if (string.IsNullOrWhiteSpace(startupThemeScript))
                return;

            // Clearing the flag lets a new script register even after an earlier one was
            // registered on this view.
            _startupThemeScript = startupThemeScript;
            _startupThemeScriptRegistered = false;

            if (webView.CoreWebView2 is not null)
            {
                _ = RegisterStartupThemeScriptAsync(webView);
                return;
            }

            // Removing the handler before adding it keeps a single subscription when both setters
            // run before initialization.
            webView.CoreWebView2Initialized -= OnCoreWebView2Initialized;
            webView.CoreWebView2Initialized += OnCoreWebView2Initialized;
        }

        public void SetThemeBackgroundEnabled(WebView2 webView, bool enabled)
        {
            // Stored so the initialization handler applies the latest value rather than the value
            // from an earlier call.
            _themeBackgroundEnabled = enabled;
            ApplyThemeBackgroundTransparency(webView, enabled);

            if (webView.CoreWebView2 is not null)
            {
                _ = RegisterThemeBackgroundClassScriptAsync(webView, enabled);
                return;
            }

            webView.CoreWebView2Initialized -= OnCoreWebView2Initialized;
            webView.CoreWebView2Initialized += OnCoreWebView2Initialized;
        }

        private void OnCoreWebView2Initialized(WebView2 sender, CoreWebView2InitializedEventArgs args)
        {
            // The handler unsubscribes itself so it runs once per subscription. The startup script
            // step returns early when there is no script or it is already registered.
            sender.CoreWebView2Initialized -= OnCoreWebView2Initialized;
            _ = RegisterStartupThemeScriptAsync(sender);
            _ = RegisterThemeBackgroundClassScriptAsync(sender, _themeBackgroundEnabled);
        }

        private async Task RegisterStartupThemeScriptAsync(WebView2 webView)
        {
            if (_startupThemeScriptRegistered || string.IsNullOrWhiteSpace(_startupThemeScript))
                return;

            try
            {
                if (webView.CoreWebView2 is null)
                    return;

                // The document-created script covers later navigations, and the execute call
                // applies it to the current document. The flag is set between the two so that a
                // failed execute does not add the script twice.
                await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(_startupThemeScript);
                _startupThemeScriptRegistered = true;
                await webView.ExecuteScriptAsync(_startupThemeScript);
            }
            catch
            {
            }
        }

        private static void ApplyThemeBackgroundTransparency(WebView2 webView, bool enabled)
        {
            // Disabling only removes the class; DefaultBackgroundColor keeps whatever value it
            // had.
            if (!enabled)
            {
                _ = ToggleNativeThemeBackgroundClassAsync(webView, false);
                return;
            }

            try
            {
                webView.DefaultBackgroundColor = Colors.Transparent;
            }
            catch
            {
            }

            _ = ToggleNativeThemeBackgroundClassAsync(webView, true);
        }

        /// <summary>
        /// Each call adds another document-created script rather than replacing an earlier one,
        /// then applies the class to the current page.
        /// </summary>
        private static async Task RegisterThemeBackgroundClassScriptAsync(WebView2 webView, bool enabled)
        {
            try
            {
                if (webView.CoreWebView2 is null)
                    return;

                var script = BuildNativeThemeBackgroundClassScript(enabled);
                await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(script);
                await webView.ExecuteScriptAsync(script);
            }
            catch
            {
            }
        }

        private static async Task ToggleNativeThemeBackgroundClassAsync(WebView2 webView, bool enabled)
        {
            try
            {
                await webView.ExecuteScriptAsync(BuildNativeThemeBackgroundClassScript(enabled));
            }
            catch
            {
            }
        }

        /// <summary>
        /// If the lookup throws, the field stays null and a later call retries.
        /// </summary>
        private void TryAttachNonClientPointerSource()
        {
            if (_nonClientPointerSource is not null)
                return;

            try
            {
                if (_window.AppWindow is null)
                    return;

                _nonClientPointerSource = InputNonClientPointerSource.GetForWindowId(_window.AppWindow.Id);
                _nonClientPointerSource.PointerPressed += OnNonClientPointerPressed;
                _nonClientPointerSource.CaptionTapped += OnCaptionTapped;
                _nonClientPointerSource.EnteringMoveSize += OnEnteringMoveSize;
            }
            catch
            {
            }
        }

        private void OnWindowActivated(object sender, WindowActivatedEventArgs args)
        {
            // Only deactivation is forwarded; activation is ignored.
            if (args.WindowActivationState == WindowActivationState.Deactivated)
                Notify("windows-window-deactivated");
        }

        private void OnNonClientPointerPressed(
            InputNonClientPointerSource sender,
            NonClientPointerEventArgs args)
        {
            Notify("windows-nonclient-pointer");
        }

        private void OnCaptionTapped(
            InputNonClientPointerSource sender,
            NonClientCaptionTappedEventArgs args)
        {
            Notify("windows-caption-tapped");
        }

        private void OnEnteringMoveSize(
            InputNonClientPointerSource sender,
            EnteringMoveSizeEventArgs args)
        {
            Notify("windows-entering-move-size");
        }

        /// <summary>
        /// Example: events at 1000 ms and 1050 ms forward only the first, because 50 &lt; 80, and
        /// an event at 1085 ms passes. Dropped events and a collected view leave the timestamp
        /// unchanged, so the gap is always measured from the last forwarded event.
        /// </summary>
        private void Notify(string source)
        {
            TryAttachNonClientPointerSource();

            if (_webViewRef?.TryGetTarget(out var webView) != true)
                return;

            var now = Environment.TickCount64;
            if (now - _lastNotificationTicks < 80)
                return;

            _lastNotificationTicks = now;
            NotifyNativeOutsideInteraction(webView, source);
        }
    }
}
