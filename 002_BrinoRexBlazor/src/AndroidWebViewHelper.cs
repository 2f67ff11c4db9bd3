/*
 * Manages an Android WebView that hosts the app's web UI: it sets system bar appearance and
 * colours, switches the host background between a solid colour and transparency, pushes safe-area
 * insets into the page, and writes PNG snapshots of views. The helper keeps shared static state: a
 * weak reference to the last WebView passed to any theme or inset method, an edge-to-edge flag
 * that picks the inset strategy, and a theme-background flag that InjectStartupTheme reads back.
 * For insets, CaptureSafeAreaSnapshot reads root window insets from up to three views and chooses
 * a value for each edge. ApplyNativeViewportInsets then either moves the WebView's parent natively
 * or clears that offset. A script then publishes matching CSS variables and a page event.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using AndroidX.Core.Graphics;
using AndroidX.Core.View;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Webkit;
using Android.Views;
using Java.Lang;
using Microsoft.Maui.ApplicationModel;
using AndroidContext = Android.Content.Context;
using AppMath = System.Math;

namespace BrinoRex.Blazor;

public static class AndroidWebViewHelper
{
    private const string LogTag = "BrinoRex.SafeArea";
    /// <summary>
    /// Each entry posts its own runnable, so one schedule call produces four re-injections at 32,
    /// 96, 192 and 384 ms, all measured from the moment of scheduling rather than chained one after
    /// another.
    /// </summary>
    private static readonly long[] RefreshDelaysMs = [32, 96, 192, 384];
    /// <summary>
    /// Held weakly so the helper does not keep a destroyed WebView alive; every public method
    /// taking a WebView replaces it, so the last caller wins, and the snapshot methods read it.
    /// </summary>
    private static WeakReference<WebView>? _activeWebViewRef;
    /// <summary>
    /// Picks one of two inset strategies: when true, the page gets the insets as CSS variables and
    /// the host's margins and padding are zeroed; when false, the insets are applied natively to
    /// the WebView's parent and the CSS variables are all 0.
    /// </summary>
    private static bool _androidUsesEdgeToEdge;
    /// <summary>
    /// Written only by SetThemeBackgroundEnabled and read by InjectStartupTheme, so a later page
    /// start keeps the transparent host background.
    /// </summary>
    private static bool _themeBackgroundEnabled;

    public static void ConfigureEdgeToEdge(Activity activity)
    {
        var window = activity.Window;
        if (window is null)
            return;

        _androidUsesEdgeToEdge = false;
        // The window setting is derived from the flag, so the two stay in step; with the flag
        // false this passes true, and the window lays content out inside the system bars.
        WindowCompat.SetDecorFitsSystemWindows(window, !_androidUsesEdgeToEdge);
    }

    public static void ApplySystemBarTheme(bool isDark, string? statusBarHex = null, string? navigationBarHex = null, Activity? activity = null)
    {
        // If neither the given activity nor the current one has a window, the call does nothing.
        activity ??= Platform.CurrentActivity;
        var window = activity?.Window;
        if (window is null)
            return;

        try
        {
            var controller = WindowCompat.GetInsetsController(window, window.DecorView);
            if (controller is not null)
            {
                // A light bar appearance means dark icons, so it is the inverse of isDark.
                controller.AppearanceLightStatusBars = !isDark;
                controller.AppearanceLightNavigationBars = !isDark;
            }

            // Color.ParseColor throws on a malformed string; the catch only logs, so steps already
            // done (the appearance flags, and the status colour when the navigation colour fails)
            // stay applied.
            if (!string.IsNullOrWhiteSpace(statusBarHex))
                window.SetStatusBarColor(Color.ParseColor(statusBarHex));

            if (!string.IsNullOrWhiteSpace(navigationBarHex))
                window.SetNavigationBarColor(Color.ParseColor(navigationBarHex));

            Android.Util.Log.Debug(
                LogTag,
                $"System bar theme applied. isDark={isDark}; statusBar={statusBarHex ?? "default"}; navigationBar={navigationBarHex ?? "default"}");
        }
        catch (System.Exception ex)
        {
            Android.Util.Log.Warn(LogTag, "Applying system bar theme failed: " + ex.Message);
        }
    }

    public static void InjectStartupTheme(WebView webView, BrinoRex.Core.BrinoRexThemeSurfaceSnapshot startupTheme)
    {
        RememberActiveWebView(webView);

        if (startupTheme is null)
        {
            // With no theme, only the transparent background is re-asserted, and no startup script
            // runs.
            if (_themeBackgroundEnabled)
                SetThemeBackgroundEnabled(webView, true);

            return;
        }

        try
        {
            if (_themeBackgroundEnabled)
            {
                // Passing enabled as true means the fallback colour is ignored, so the WebView
                // becomes transparent instead of taking PageBackgroundHex.
                SetThemeBackgroundEnabled(webView, true, startupTheme.PageBackgroundHex);
            }
            else
            {
                // Paints the page colour natively and removes the page's background class, so host
                // and page agree.
                webView.SetBackgroundColor(Color.ParseColor(startupTheme.PageBackgroundHex));
                ToggleNativeThemeBackgroundClass(webView, enabled: false);
            }

            // Runs after the background step; a colour that fails to parse throws first, so the
            // startup script is skipped.
            webView.EvaluateJavascript(startupTheme.BuildDocumentStartupScript(), null);
        }
        catch (System.Exception ex)
        {
            Android.Util.Log.Warn(LogTag, "Startup theme injection failed: " + ex.Message);
        }
    }

    public static void SetThemeBackgroundEnabled(WebView webView, bool enabled, string? fallbackHexColor = null)
    {
        RememberActiveWebView(webView);
        // Stored before the try, so the flag changes even if the native calls below fail.
        _themeBackgroundEnabled = enabled;

        try
        {
            if (enabled)
            {
                webView.SetBackgroundColor(Color.Transparent);
                // The parent is cleared too, so it does not paint its own colour behind the
                // transparent WebView.
                if (webView.Parent is Android.Views.View parentView)
                    parentView.SetBackgroundColor(Color.Transparent);
            }
            else if (!string.IsNullOrWhiteSpace(fallbackHexColor))
            {
                // Disabling without a fallback leaves the current colour as it is; only the page
                // class is removed below.
                webView.SetBackgroundColor(Color.ParseColor(fallbackHexColor));
            }

            // Runs on both branches so the page class always mirrors the flag.
            ToggleNativeThemeBackgroundClass(webView, enabled);
        }
        catch (System.Exception ex)
        {
            Android.Util.Log.Warn(LogTag, "Host background transparency failed: " + ex.Message);
        }
    }

    public static void InjectSafeAreaInsets(WebView webView, string reason = "manual", bool scheduleDelayedRefreshes = false)
    {
        RememberActiveWebView(webView);

        // Null when none of the probed views reports root window insets.
        SafeAreaSnapshot? snapshot = CaptureSafeAreaSnapshot(webView);
        if (snapshot is null)
        {
            Android.Util.Log.Warn(LogTag, $"Skip safe area injection ({reason}): no root WindowInsets available yet.");
            // The retries call InjectSafeAreaInsets without scheduling, so they never schedule
            // further retries.
            if (scheduleDelayedRefreshes)
                ScheduleSafeAreaRefreshes(webView, reason + ":await-insets");
            return;
        }

        LogSnapshot(reason, snapshot);
        // Native insets are applied before the script and are kept even if the script call fails.
        ApplyNativeViewportInsets(webView, snapshot, reason);

        // Example with the flag true: density 2.75 and TopPx 66 give 24.0 CSS px. With the flag
        // false all four are 0, because the native margins or padding already move the WebView.
        float safeAreaTop = _androidUsesEdgeToEdge ? snapshot.ToCssPx(snapshot.TopPx) : 0f;
        float safeAreaBottom = _androidUsesEdgeToEdge ? snapshot.ToCssPx(snapshot.BottomPx) : 0f;
        float safeAreaLeft = _androidUsesEdgeToEdge ? snapshot.ToCssPx(snapshot.LeftPx) : 0f;
        float safeAreaRight = _androidUsesEdgeToEdge ? snapshot.ToCssPx(snapshot.RightPx) : 0f;
        // Width can still be 0 before layout, so the larger of the laid-out and measured sizes is
        // used.
        int viewportWidthPx = AppMath.Max(webView.Width, webView.MeasuredWidth);
        int viewportHeightPx = AppMath.Max(webView.Height, webView.MeasuredHeight);
        float viewportWidthCss = snapshot.ToCssPx(viewportWidthPx);
        float viewportHeightCss = snapshot.ToCssPx(viewportHeightPx);

        // InvariantCulture makes F1 print with a '.' decimal separator on every device locale, as
        // CSS and JavaScript need. In the $$ raw string, single braces are literal JavaScript and
        // double braces are holes. The reason is escaped because it sits inside quotes, while the
        // source names come from fixed names or "none".
        string script = string.Create(
            CultureInfo.InvariantCulture,
            $$"""
        (function(){
            var id='__sx_android_safe_area';
            var el=document.getElementById(id);
            var parent=document.head||document.documentElement;
            if(!el){el=document.createElement('style');el.id=id;if(parent)parent.appendChild(el)}
            el.textContent=':root{--sx-safe-area-inset-top:{{safeAreaTop:F1}}px !important;--sx-safe-area-inset-bottom:{{safeAreaBottom:F1}}px !important;--sx-safe-area-inset-left:{{safeAreaLeft:F1}}px !important;--sx-safe-area-inset-right:{{safeAreaRight:F1}}px !important}';
            document.documentElement.classList.add('sx-mobile');
            window.__sxAndroidSafeArea={
                reason:'{{System.Web.HttpUtility.JavaScriptStringEncode(reason)}}',
                top:{{safeAreaTop:F1}},
                right:{{safeAreaRight:F1}},
                bottom:{{safeAreaBottom:F1}},
                left:{{safeAreaLeft:F1}},
                edgeToEdge:{{(_androidUsesEdgeToEdge ? "true" : "false")}},
                nativeTopPx:{{snapshot.TopPx}},
                nativeRightPx:{{snapshot.RightPx}},
                nativeBottomPx:{{snapshot.BottomPx}},
                nativeLeftPx:{{snapshot.LeftPx}},
                nativeViewportWidthPx:{{viewportWidthPx}},
                nativeViewportHeightPx:{{viewportHeightPx}},
                nativeViewportWidthCss:{{viewportWidthCss:F1}},
                nativeViewportHeightCss:{{viewportHeightCss:F1}},
                topSource:'{{snapshot.TopSource}}',
                rightSource:'{{snapshot.RightSource}}',
                bottomSource:'{{snapshot.BottomSource}}',
                leftSource:'{{snapshot.LeftSource}}'
            };
            window.dispatchEvent(new Event('sx-native-viewport-changed'));
        })()
        """);

        try
        {
            // The null callback means the script result is discarded; only an exception from the
            // call itself is caught.
            webView.EvaluateJavascript(script, null);
        }
        catch (System.Exception ex)
        {
            Android.Util.Log.Warn(LogTag, $"Safe area injection failed ({reason}): {ex.Message}");
        }

        // Refreshes are scheduled even when the script call failed.
        if (scheduleDelayedRefreshes)
            ScheduleSafeAreaRefreshes(webView, reason);
    }

    public static void CaptureActiveSnapshot(string filePath, System.Action<bool> done)
    {
        // Reports false at once when there is no path or the remembered WebView has been
        // collected; otherwise done is called later from the view's thread.
        if (string.IsNullOrWhiteSpace(filePath) || _activeWebViewRef is null || !_activeWebViewRef.TryGetTarget(out var webView))
        {
            done(false);
            return;
        }

        CaptureViewSnapshot(webView, filePath, done);
    }

    public static void CaptureActiveWindowSnapshot(string filePath, System.Action<bool> done)
    {
        // Prefers the current activity's whole decor view and falls back to the root of the
        // remembered WebView.
        var view = Platform.CurrentActivity?.Window?.DecorView
            ?? (_activeWebViewRef is not null && _activeWebViewRef.TryGetTarget(out var webView) ? webView.RootView : null);
        if (string.IsNullOrWhiteSpace(filePath) || view is null)
        {
            done(false);
            return;
        }

        CaptureViewSnapshot(view, filePath, done);
    }

    private static void CaptureViewSnapshot(Android.Views.View view, string filePath, System.Action<bool> done)
    {
        // Posted so the drawing runs on the view's UI thread after pending work; done is invoked
        // from that thread.
        view.Post(new Runnable(() =>
        {
            try
            {
                // A view that has not been laid out has no size, and a bitmap cannot be created
                // with zero width or height.
                if (view.Width <= 0 || view.Height <= 0)
                {
                    done(false);
                    return;
                }

                var directory = System.IO.Path.GetDirectoryName(filePath);
                if (!string.IsNullOrWhiteSpace(directory))
                    Directory.CreateDirectory(directory);

                // The bitmap matches the view in physical pixels; ARGB_8888 keeps alpha, so
                // transparent areas stay transparent in the PNG.
                using var bitmap = Bitmap.CreateBitmap(view.Width, view.Height, Bitmap.Config.Argb8888!);
                using var canvas = new Canvas(bitmap);
                view.Draw(canvas);

                using var stream = File.Open(filePath, FileMode.Create, FileAccess.Write);
                // PNG is lossless, so the quality argument has no effect.
                var ok = bitmap.Compress(Bitmap.CompressFormat.Png, 100, stream);
                // Closed before done, so the caller reads the whole file; a failure while closing
                // reports false, once.
                stream.Dispose();
                done(ok);
            }
            catch
            {
                done(false);
            }
        }));
    }

    private static void RememberActiveWebView(WebView webView)
    {
        _activeWebViewRef = new WeakReference<WebView>(webView);
    }

    public static void ScheduleSafeAreaRefreshes(WebView webView, string reason)
    {
        foreach (var delayMs in RefreshDelaysMs)
        {
            webView.PostDelayed(new Runnable(() =>
            {
                // A zero handle means the Java peer was disposed before the delay elapsed, so the
                // runnable skips the injection.
                if (webView.Handle == System.IntPtr.Zero)
                    return;

                // Each retry gets a distinct reason, e.g. "resize:delay-96ms", which shows up in
                // the log and in window.__sxAndroidSafeArea.reason.
                InjectSafeAreaInsets(webView, reason: $"{reason}:delay-{delayMs}ms");
            }), delayMs);
        }
    }

    public static WebView? FindWebView(Android.Views.View view)
    {
        // Depth-first search in child order: the view itself wins, then the first WebView found in
        // the earliest child subtree.
        if (view is WebView typedWebView)
            return typedWebView;

        if (view is ViewGroup viewGroup)
        {
            for (var index = 0; index < viewGroup.ChildCount; index++)
            {
                var child = FindWebView(viewGroup.GetChildAt(index));
                if (child is not null)
                    return child;
            }
        }

        return null;
    }

    private static void ApplyNativeViewportInsets(WebView webView, SafeAreaSnapshot snapshot, string reason)
    {
        // The WebView's parent when it is a View, otherwise the WebView itself.
        var targetView = FindViewportInsetTarget(webView);

        if (_androidUsesEdgeToEdge)
        {
            ResetNativeViewportInsets(targetView, reason);
            return;
        }

        var appliedWithMargins = false;

        var left = snapshot.LeftPx;
        var top = snapshot.TopPx;
        var right = snapshot.RightPx;
        var bottom = snapshot.BottomPx;

        // Margins are used when the target's layout params support them. Values are only written
        // when they differ, so repeated refresh calls do not request layout each time.
        if (targetView.LayoutParameters is ViewGroup.MarginLayoutParams marginParams)
        {
            if (marginParams.LeftMargin != left
                || marginParams.TopMargin != top
                || marginParams.RightMargin != right
                || marginParams.BottomMargin != bottom)
            {
                marginParams.LeftMargin = left;
                marginParams.TopMargin = top;
                marginParams.RightMargin = right;
                marginParams.BottomMargin = bottom;
                // Reassigning the same params object makes the view pick up the changed margins.
                targetView.LayoutParameters = marginParams;
                targetView.RequestLayout();
            }

            appliedWithMargins = true;
        }

        // Padding is the fallback when there are no margin params; it insets the target's children
        // instead of moving the target.
        if (!appliedWithMargins)
        {
            if (targetView.PaddingLeft != left
                || targetView.PaddingTop != top
                || targetView.PaddingRight != right
                || targetView.PaddingBottom != bottom)
            {
                targetView.SetPadding(left, top, right, bottom);
                targetView.RequestLayout();
            }
        }

        Android.Util.Log.Debug(
            LogTag,
            $"Applied native viewport insets ({reason}): left={left}px, top={top}px, right={right}px, bottom={bottom}px, strategy={(appliedWithMargins ? "margin" : "padding")}, target={targetView.Class?.SimpleName ?? targetView.GetType().Name}");
    }

    private static Android.Views.View FindViewportInsetTarget(WebView webView)
    {
        return webView.Parent as Android.Views.View ?? webView;
    }

    private static void ResetNativeViewportInsets(Android.Views.View targetView, string reason)
    {
        var changed = false;

        // Both margins and padding are cleared, since either strategy may have been used earlier.
        if (targetView.LayoutParameters is ViewGroup.MarginLayoutParams marginParams)
        {
            if (marginParams.LeftMargin != 0
                || marginParams.TopMargin != 0
                || marginParams.RightMargin != 0
                || marginParams.BottomMargin != 0)
            {
                marginParams.LeftMargin = 0;
                marginParams.TopMargin = 0;
                marginParams.RightMargin = 0;
                marginParams.BottomMargin = 0;
                targetView.LayoutParameters = marginParams;
                changed = true;
            }
        }

        if (targetView.PaddingLeft != 0
            || targetView.PaddingTop != 0
            || targetView.PaddingRight != 0
            || targetView.PaddingBottom != 0)
        {
            // Padding is checked whatever the layout params, so padding left over from the
            // fallback path is cleared as well.
            targetView.SetPadding(0, 0, 0, 0);
            changed = true;
        }

        if (changed)
        {
            targetView.RequestLayout();
            Android.Util.Log.Debug(LogTag, $"Reset native viewport insets ({reason}) for edge-to-edge mode.");
        }
    }

    private static void ToggleNativeThemeBackgroundClass(WebView webView, bool enabled)
    {
        // Optional chaining makes the script do nothing for a missing body. Calling toggle with a
        // force argument sets the class rather than flipping it, so repeated calls are harmless.
        var script = "(() => {" +
            "document.documentElement?.classList?.toggle('sx-native-theme-background', " + (enabled ? "true" : "false") + ");" +
            "document.body?.classList?.toggle('sx-native-theme-background', " + (enabled ? "true" : "false") + ");" +
            "})();";

        try
        {
            webView.EvaluateJavascript(script, null);
        }
        catch (System.Exception ex)
        {
            Android.Util.Log.Warn(LogTag, $"Host background class injection failed: {ex.Message}");
        }
    }

    private static SafeAreaSnapshot? CaptureSafeAreaSnapshot(WebView webView)
    {
        var activity = Platform.CurrentActivity;
        // Prefers the WebView's density, then the activity's, and finally assumes 3.
        var density = webView.Resources?.DisplayMetrics?.Density
            ?? activity?.Resources?.DisplayMetrics?.Density
            ?? 3f;

        // Order matters: SelectEdge takes the first positive value in list order, so the WebView's
        // readings win over its root view, and both win over the decor view.
        var sources = new List<SafeAreaSourceSnapshot>(3)
        {
            CaptureSource("webView", webView),
        };

        var webViewRoot = webView.RootView;
        // A view that is the same object as one already probed is not added again.
        if (webViewRoot is not null && !ReferenceEquals(webViewRoot, webView))
            sources.Add(CaptureSource("webViewRoot", webViewRoot));

        var decorView = activity?.Window?.DecorView;
        if (decorView is not null && !ReferenceEquals(decorView, webView) && !ReferenceEquals(decorView, webViewRoot))
            sources.Add(CaptureSource("decorView", decorView));

        // Views without insets are left out of edge selection, but the full list is kept for
        // logging.
        var resolvedSources = sources.Where(x => x.HasInsets).ToList();
        if (resolvedSources.Count == 0)
            return null;

        return new SafeAreaSnapshot(
            density,
            SelectEdge(resolvedSources, source => source.Effective.Top, snapshot => snapshot.Top, defaultSource: "none"),
            SelectEdge(resolvedSources, source => source.Effective.Right, snapshot => snapshot.Right, defaultSource: "none"),
            SelectEdge(resolvedSources, source => source.Effective.Bottom, snapshot => snapshot.Bottom, defaultSource: "none"),
            SelectEdge(resolvedSources, source => source.Effective.Left, snapshot => snapshot.Left, defaultSource: "none"),
            sources);
    }

    private static SafeAreaSourceSnapshot CaptureSource(string name, Android.Views.View view)
    {
        // Without root insets (for example when detached) the source records zeros and is later
        // excluded from selection.
        var windowInsets = ViewCompat.GetRootWindowInsets(view);
        if (windowInsets is null)
        {
            return new SafeAreaSourceSnapshot(
                name,
                view.IsAttachedToWindow,
                hasInsets: false,
                default,
                default,
                default,
                default);
        }

        var systemBars = ToEdgeInsets(windowInsets.GetInsets(WindowInsetsCompat.Type.SystemBars()));
        var statusBars = ToEdgeInsets(windowInsets.GetInsets(WindowInsetsCompat.Type.StatusBars()));
        var displayCutout = ToEdgeInsets(windowInsets.GetInsets(WindowInsetsCompat.Type.DisplayCutout()));

        // The effective edge is the largest of the three inset types; for example system top 63,
        // status top 63 and cutout top 80 give 80.
        return new SafeAreaSourceSnapshot(
            name,
            view.IsAttachedToWindow,
            hasInsets: true,
            systemBars,
            statusBars,
            displayCutout,
            new EdgeInsets(
                AppMath.Max(AppMath.Max(systemBars.Left, statusBars.Left), displayCutout.Left),
                AppMath.Max(AppMath.Max(systemBars.Top, statusBars.Top), displayCutout.Top),
                AppMath.Max(AppMath.Max(systemBars.Right, statusBars.Right), displayCutout.Right),
                AppMath.Max(AppMath.Max(systemBars.Bottom, statusBars.Bottom), displayCutout.Bottom)));
    }

    private static EdgeInsets ToEdgeInsets(AndroidX.Core.Graphics.Insets? insets)
    {
        // Missing insets count as zero on every edge.
        return insets is null
            ? default
            : new EdgeInsets(insets.Left, insets.Top, insets.Right, insets.Bottom);
    }

    /// <summary>
    /// Returns the first positive value with that source's name. If every source is 0 on this edge,
    /// it reports the first source, with that source's value for the edge. The caller guarantees
    /// the list is non-empty, which sources[0] needs. Example: webView top 0 and decorView top 80
    /// give (80, "decorView").
    /// </summary>
    private static SelectedEdge SelectEdge(
        IReadOnlyList<SafeAreaSourceSnapshot> sources,
        Func<SafeAreaSourceSnapshot, int> selector,
        Func<EdgeInsets, int> fallbackSelector,
        string defaultSource)
    {
        foreach (var source in sources)
        {
            var valuePx = selector(source);
            if (valuePx > 0)
                return new SelectedEdge(valuePx, source.Name);
        }

        var fallbackSource = sources[0];
        return new SelectedEdge(fallbackSelector(fallbackSource.Effective), fallbackSource.Name);
    }

    private static void LogSnapshot(string reason, SafeAreaSnapshot snapshot)
    {
        var details = string.Join(
            " | ",
            snapshot.Sources.Select(FormatSource));

        var line =
            $"reason={reason}; edgeToEdge={_androidUsesEdgeToEdge}; selected={{top:{snapshot.TopPx}px/{snapshot.TopSource}, right:{snapshot.RightPx}px/{snapshot.RightSource}, bottom:{snapshot.BottomPx}px/{snapshot.BottomSource}, left:{snapshot.LeftPx}px/{snapshot.LeftSource}}}; density={snapshot.Density:F2}; {details}";

        // A zero top inset is logged as a warning, because the other edges can legitimately be 0.
        if (snapshot.TopPx == 0)
        {
            Android.Util.Log.Warn(LogTag, "Safe area top inset is 0. " + line);
            return;
        }

        Android.Util.Log.Debug(LogTag, "Safe area snapshot. " + line);
    }

    private static string FormatSource(SafeAreaSourceSnapshot source)
    {
        if (!source.HasInsets)
            return $"{source.Name}[attached={source.IsAttachedToWindow}; insets=null]";

        return $"{source.Name}[attached={source.IsAttachedToWindow}; system={FormatEdges(source.SystemBars)}; status={FormatEdges(source.StatusBars)}; cutout={FormatEdges(source.DisplayCutout)}; effective={FormatEdges(source.Effective)}]";
    }

    private static string FormatEdges(EdgeInsets insets)
    {
        return $"L{insets.Left}/T{insets.Top}/R{insets.Right}/B{insets.Bottom}";
    }

    /// <summary>
    /// Values are physical pixels, in Left, Top, Right, Bottom order.
    /// </summary>
    private readonly record struct EdgeInsets(int Left, int Top, int Right, int Bottom);

    private readonly record struct SelectedEdge(int ValuePx, string Source);

    /// <summary>
    /// Readings from one probed view: its raw insets by type, their per-edge maximum, and whether
    /// any insets were available.
    /// </summary>
    private sealed class SafeAreaSourceSnapshot
    {
        public SafeAreaSourceSnapshot(
            string name,
            bool isAttachedToWindow,
            bool hasInsets,
            EdgeInsets systemBars,
            EdgeInsets statusBars,
            EdgeInsets displayCutout,
            EdgeInsets effective)
        {
            Name = name;
            IsAttachedToWindow = isAttachedToWindow;
            HasInsets = hasInsets;
            SystemBars = systemBars;
            StatusBars = statusBars;
            DisplayCutout = displayCutout;
            Effective = effective;
        }

        public string Name { get; }

        public bool IsAttachedToWindow { get; }

        public bool HasInsets { get; }

        public EdgeInsets SystemBars { get; }

        public EdgeInsets StatusBars { get; }

        public EdgeInsets DisplayCutout { get; }

        public EdgeInsets Effective { get; }
    }

    /// <summary>
    /// The chosen value for each edge in physical pixels, the name of the view it came from, and
    /// every probed source for the log.
    /// </summary>
    private sealed class SafeAreaSnapshot
    {
        public SafeAreaSnapshot(
            float density,
            SelectedEdge top,
            SelectedEdge right,
            SelectedEdge bottom,
            SelectedEdge left,
            IReadOnlyList<SafeAreaSourceSnapshot> sources)
        {
            Density = density;
            TopPx = top.ValuePx;
            TopSource = top.Source;
            RightPx = right.ValuePx;
            RightSource = right.Source;
            BottomPx = bottom.ValuePx;
            BottomSource = bottom.Source;
            LeftPx = left.ValuePx;
            LeftSource = left.Source;
            Sources = sources;
        }

        public float Density { get; }

        public int TopPx { get; }

        public string TopSource { get; }

        public int RightPx { get; }

        public string RightSource { get; }

        public int BottomPx { get; }

        public string BottomSource { get; }

        public int LeftPx { get; }

        public string LeftSource { get; }

        public IReadOnlyList<SafeAreaSourceSnapshot> Sources { get; }

        /// <summary>
        /// Converts physical pixels to CSS pixels by dividing by density; for example 132 px at
        /// density 2.75 gives 48 CSS px.
        /// </summary>
        public float ToCssPx(int valuePx) => valuePx / Density;
    }
}
