/*
 * Connects one Mac Catalyst WKWebView to the native host through a weak reference, stored by
 * ApplyInitialBackground or Configure, that every later call goes through. It paints the view's
 * native background, which is a theme-transparent layer, a fallback color or a dark dialog shield,
 * and it mirrors native window activity, titlebar sizes and theme classes into the page with
 * injected user scripts and EvaluateJavaScript. Configure installs page message bridges,
 * notification observers, a 250 ms activity poll, a 10 s health watchdog that reloads after
 * repeated failures, and an AppKit mouse-down monitor. Clipboard work goes through
 * ISystemCapabilityGate from the registered service provider.
 */
using System.Runtime.InteropServices;
using UIKit;
using Foundation;
using Markdig;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Graphics;
using BrinoRex.Core;
using WebKit;
using ObjCRuntime;
using CoreGraphics;
using System.Text;
using System.Text.Json;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor;

public static class MacCatalystWebViewHelper
{
    /// <summary>
    /// Web defaults serialize camelCase names and read property names case-insensitively.
    /// Snapshots, health details and edit results therefore use the field names the page scripts
    /// read, and the page's camelCase edit messages bind to the PascalCase DTOs below.
    /// </summary>
    private static readonly JsonSerializerOptions ActivityDiagnosticJsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Window and scene notifications are observed by their raw names, so the names are built once
    /// here and reused by each observer registration.
    /// </summary>
    private static readonly NSString UIWindowDidBecomeKeyNotificationName = new("UIWindowDidBecomeKeyNotification");
    private static readonly NSString UIWindowDidResignKeyNotificationName = new("UIWindowDidResignKeyNotification");
    private static readonly NSString UISceneDidActivateNotificationName = new("UISceneDidActivateNotification");
    private static readonly NSString UISceneWillDeactivateNotificationName = new("UISceneWillDeactivateNotification");
    /// <summary>
    /// Held weakly, so the helper does not keep the view alive. Each ApplyInitialBackground or
    /// Configure call replaces it. Once the view is collected, every public call and timer tick
    /// that resolves it does nothing.
    /// </summary>
    private static WeakReference<WKWebView>? _webViewRef;
    private static bool _themeBackgroundEnabled;
    /// <summary>
    /// Only true while theme mode is enabled; SetThemeBackgroundEnabled clears it when disabling
    /// regardless of the requested flag.
    /// </summary>
    private static bool _themeBackgroundUsesDirectNativeLayer;
    /// <summary>
    /// The handle and the two flags below record which document-start theme script was last added.
    /// EnsureThemeBackgroundDocumentScript adds another only when any of them differ. A null flag
    /// means no script was added yet.
    /// </summary>
    private static nint _themeBackgroundDocumentScriptWebView;
    private static bool? _themeBackgroundDocumentScriptEnabled;
    private static bool? _themeBackgroundDocumentScriptDirectNativeLayer;
    /// <summary>
    /// Set when the theme class is pushed or confirmed on. It keeps
    /// ShouldSyncThemeBackgroundDocumentState true after theme mode is turned off, so the page
    /// class is still removed.
    /// </summary>
    private static bool _themeBackgroundClassApplied;
    /// <summary>
    /// Retry window for pushing the theme class. It is opened by enabling theme mode and closed by
    /// a confirming script result or by passing the deadline, which lies two minutes after
    /// enabling.
    /// </summary>
    private static bool _themeBackgroundClassSyncPending;
    private static DateTimeOffset _themeBackgroundClassSyncDeadline;
    private static readonly TimeSpan ThemeBackgroundClassSyncInterval = TimeSpan.FromSeconds(1);
    private static string? _lastNativeBackgroundHexColor;
    /// <summary>
    /// While true, every background repaint ends by reapplying the dim shield, so an open dialog
    /// keeps its backdrop across theme or color changes.
    /// </summary>
    private static bool _dialogResizeShieldActive;
    /// <summary>
    /// Handle of the web view whose dialog bridge is installed; compared so each view gets its
    /// handler and script once.
    /// </summary>
    private static nint _dialogResizeShieldScriptWebView;
    private static DialogResizeShieldMessageHandler? _dialogResizeShieldMessageHandler;
    /// <summary>
    /// Handle of the web view whose native edit bridge is installed; it plays the same
    /// once-per-view role as the dialog bridge handle.
    /// </summary>
    private static nint _nativeEditScriptWebView;
    private static NativeEditMessageHandler? _nativeEditMessageHandler;
    private static NSObject? _appDidBecomeActiveObserver;
    private static NSObject? _appWillResignActiveObserver;
    private static IServiceProvider? _serviceProvider;
    /// <summary>
    /// Both timers are created once per process and repeat for its lifetime; they act on whatever
    /// web view the weak reference currently holds.
    /// </summary>
    private static NSTimer? _activityPollTimer;
    private static NSTimer? _webViewHealthTimer;
    /// <summary>
    /// Probe cadence: a probe starts every 10 s. It is treated as timed out after 3 s. Throttled
    /// incidents are logged at least every 30 s. A reload is attempted at most once per 2 minutes.
    /// </summary>
    private static readonly TimeSpan WebViewHealthProbeInterval = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan WebViewHealthProbeTimeout = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan WebViewHealthIncidentLogInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan WebViewHealthRecoveryCooldown = TimeSpan.FromMinutes(2);
    private static DateTimeOffset _lastThemeBackgroundClassSyncAttempt;
    private static NSObject? _windowDidBecomeKeyObserver;
    private static NSObject? _windowDidResignKeyObserver;
    private static NSObject? _sceneDidActivateObserver;
    private static NSObject? _sceneWillDeactivateObserver;
    /// <summary>
    /// Mask with only bit 1 set, passed to the AppKit local event monitor so that it reports left
    /// mouse-down events only.
    /// </summary>
    private const ulong NSEventMaskLeftMouseDown = 1UL << 1;
    /// <summary>
    /// The managed callback and its block are kept in static fields so they stay alive for as long
    /// as the native monitor holds the block.
    /// </summary>
    private static EventMonitorCallback? _eventMonitorCallback;
    private static BlockLiteral _eventMonitorBlock;
    /// <summary>
    /// Token returned when the monitor was registered; a non-zero value means it is installed and
    /// stops further installs.
    /// </summary>
    private static nint _nativeOutsideMonitorToken;
    /// <summary>
    /// Last active state pushed to the page, null until the first update. The activity poll
    /// compares against it to decide whether a new push is needed.
    /// </summary>
    private static bool? _nativeWindowActiveState;
    private const string DialogResizeShieldMessageHandlerName = "sxDialogResizeShield";
    private const string NativeEditMessageHandlerName = "sxNativeEdit";
    /// <summary>
    /// Two consecutive failures allow a reload attempt, and from then on every failure is also
    /// logged.
    /// </summary>
    private const int WebViewHealthFailureRecoveryThreshold = 2;
    /// <summary>
    /// Sequence for probe ids. Each probe takes the next value, so a callback from an older probe
    /// never matches the current in-flight id.
    /// </summary>
    private static int _webViewHealthProbeSequence;
    /// <summary>
    /// Null when no probe is running. Together with the handle and start time below it identifies
    /// the single in-flight probe.
    /// </summary>
    private static int? _webViewHealthProbeInFlightId;
    private static nint _webViewHealthProbeInFlightWebView;
    private static DateTimeOffset _webViewHealthProbeStartedAt;
    private static int _webViewHealthFailureCount;
    private static DateTimeOffset? _lastWebViewHealthSuccessAt;
    private static string? _lastWebViewHealthSuccessJson;
    private static DateTimeOffset _lastWebViewHealthIncidentAt;
    private static DateTimeOffset _lastWebViewRecoveryAttemptAt;

    /// <summary>
    /// Without a provider, ResolveSystemCapabilityGate returns null: clipboard reads then yield
    /// null and clipboard writes are skipped.
    /// </summary>
    public static void SetServiceProvider(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Objective-C runtime entry points used to reach AppKit objects such as NSApplication and
    /// NSEvent by name from the Catalyst process.
    /// </summary>
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_getClass")]
    private static extern nint objc_getClass(string className);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "sel_registerName")]
    private static extern nint sel_registerName(string name);

    /// <summary>
    /// objc_msgSend is declared once per call shape needed here. Each declaration must match the
    /// selector's real return and argument types, or the values read back are wrong.
    /// </summary>
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint IntPtr_objc_msgSend(nint receiver, nint selector);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern byte Bool_objc_msgSend(nint receiver, nint selector);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint IntPtr_UInt64_Block_objc_msgSend(nint receiver, nint selector, ulong arg1, ref BlockLiteral arg2);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern NSPoint NSPoint_objc_msgSend(nint receiver, nint selector);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern NSRect NSRect_objc_msgSend(nint receiver, nint selector);

    /// <summary>
    /// On x64, NSRect is returned through a hidden pointer and needs the stret entry point.
    /// ShouldDispatchNativeOutsideInteraction picks this variant or the plain one by process
    /// architecture.
    /// </summary>
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend_stret")]
    private static extern NSRect NSRect_objc_msgSend_stret(nint receiver, nint selector);

    /// <summary>
    /// The managed handler gets the NSEvent pointer and returns the event to pass on. The proxy has
    /// the block-invoke signature, with the block pointer first.
    /// </summary>
    private delegate nint EventMonitorCallback(nint nsEvent);
    
    private delegate nint EventMonitorCallbackProxy(nint block, nint nsEvent);

    /// <summary>
    /// Static field so the delegate that native code calls through is never collected.
    /// </summary>
    private static readonly EventMonitorCallbackProxy EventMonitorTrampoline = OnEventMonitor;

    public static void ApplyInitialBackground(WKWebView webView)
    {
        ApplyInitialBackground(webView, null);
    }

    /// <summary>
    /// Records the view as current and remembers a non-blank color. In theme mode it hands off to
    /// the transparency path; otherwise it paints a solid color on the view and its scroll view.
    /// Failures are recorded in startup diagnostics and then rethrown to the caller.
    /// </summary>
    public static void ApplyInitialBackground(WKWebView webView, string? hexColor)
    {
        try
        {
            _webViewRef = new WeakReference<WKWebView>(webView);

            if (!string.IsNullOrWhiteSpace(hexColor))
            {
                _lastNativeBackgroundHexColor = hexColor;
            }

            // Theme mode ignores the passed color for painting. The shield is reapplied after the
            // transparency path, because that path has just replaced the background.
            if (_themeBackgroundEnabled)
            {
                ApplyThemeBackgroundTransparency(webView, true, null, _themeBackgroundUsesDirectNativeLayer);
                if (_dialogResizeShieldActive)
                {
                    ApplyDialogResizeShield(webView, true);
                }

                return;
            }

            // With no color given, a dynamic UIColor is built that resolves per trait collection,
            // so the default follows dark or light appearance without repainting.
            var uiColor = string.IsNullOrWhiteSpace(hexColor)
                ? new UIColor(traits => traits.UserInterfaceStyle == UIUserInterfaceStyle.Dark
                    ? UIColor.FromRGB(41, 41, 41)
                    : UIColor.FromRGB(245, 245, 245))
                : ToUIColor(hexColor);

            // Non-opaque so the view's background color, rather than an opaque default, shows
            // wherever the page has not painted.
            webView.Opaque = false;
            webView.BackgroundColor = uiColor;

            if (webView.ScrollView is not null)
            {
                webView.ScrollView.BackgroundColor = uiColor;
            }

            // Applied last so the shield color overrides the base color just set.
            if (_dialogResizeShieldActive)
            {
                ApplyDialogResizeShield(webView, true);
            }
        }
        catch (Exception ex)
        {
            MacCatalystStartupDiagnostics.RecordWebViewInitializationFailure(
                "ApplyInitialBackground",
                ex);
            throw;
        }
    }

    /// <summary>
    /// Adds the snapshot's script at document start in all frames, so each later page load applies
    /// the theme before its content renders. A null snapshot does nothing, and every call appends
    /// another user script.
    /// </summary>
    public static void InjectStartupTheme(
        WKWebView webView,
        BrinoRexThemeSurfaceSnapshot? startupTheme)
    {
        if (startupTheme is null)
        {
            return;
        }

        try
        {
            var script = new WKUserScript(
                new NSString(startupTheme.BuildDocumentStartupScript()),
                WKUserScriptInjectionTime.AtDocumentStart,
                false);

            webView.Configuration.UserContentController.AddUserScript(script);
        }
        catch (Exception ex)
        {
            MacCatalystStartupDiagnostics.RecordWebViewInitializationFailure(
                "InjectStartupTheme",
                ex);
            throw;
        }
    }

    /// <summary>
    /// Re-applies the native WebView background color.
    /// </summary>
    public static void UpdateBackground(string hexColor)
    {
        // Remembered even when no view is alive, so a later shield removal or theme disable
        // restores this color.
        _lastNativeBackgroundHexColor = hexColor;

        if (_webViewRef is null || !_webViewRef.TryGetTarget(out var webView))
        {
            return;
        }

        if (_themeBackgroundEnabled)
        {
            ApplyThemeBackgroundTransparency(webView, true, null, _themeBackgroundUsesDirectNativeLayer);
            return;
        }

        var uiColor = ToUIColor(hexColor);
        webView.BackgroundColor = uiColor;

        if (webView.ScrollView is not null)
        {
            webView.ScrollView.BackgroundColor = uiColor;
        }

        if (_dialogResizeShieldActive)
        {
            ApplyDialogResizeShield(webView, true);
        }
    }

    /// <summary>
    /// Switches theme mode and opens or closes the class retry window. The last-attempt time is
    /// reset so the next poll may retry immediately. The change is then applied to the live view,
    /// and the shield is reapplied because the transparency step overwrote the background.
    /// </summary>
    public static void SetThemeBackgroundEnabled(
        bool enabled,
        string? fallbackHexColor = null,
        bool directNativeLayer = false)
    {
        _themeBackgroundEnabled = enabled;
        // The direct-layer option only takes effect while enabled; disabling always clears it.
        _themeBackgroundUsesDirectNativeLayer = enabled && directNativeLayer;

        if (!string.IsNullOrWhiteSpace(fallbackHexColor))
        {
            _lastNativeBackgroundHexColor = fallbackHexColor;
        }

        _themeBackgroundClassSyncPending = enabled;
        // Example: enabling at time T lets the poll retry the class until T plus two minutes;
        // disabling sets MinValue, so no retry is ever due.
        _themeBackgroundClassSyncDeadline = enabled
            ? DateTimeOffset.UtcNow.AddMinutes(2)
            : DateTimeOffset.MinValue;
        _lastThemeBackgroundClassSyncAttempt = DateTimeOffset.MinValue;

        if (_webViewRef is null || !_webViewRef.TryGetTarget(out var webView))
        {
            return;
        }

        ApplyThemeBackgroundTransparency(
            webView,
            enabled,
            fallbackHexColor,
            _themeBackgroundUsesDirectNativeLayer);

        if (_dialogResizeShieldActive)
        {
            ApplyDialogResizeShield(webView, true);
        }
    }

    /// <summary>
    /// Pushes the height into a page CSS custom property. Non-finite or non-positive input becomes
    /// 0, and the value is rounded to two decimals. For example, 28.456 becomes "28.46px", 30
    /// becomes "30px" and NaN becomes "0px".
    /// </summary>
    public static void UpdateThemeBackgroundTitlebarHeight(double height)
    {
        if (_webViewRef is null || !_webViewRef.TryGetTarget(out var webView))
        {
            return;
        }

        var normalizedHeight = double.IsFinite(height) && height > 0
            ? Math.Round(height, 2)
            : 0;
        var cssValue = FormattableString.Invariant($"{normalizedHeight:0.##}px");
        // JSON serialization yields a quoted, escaped string literal that can be spliced straight
        // into the JavaScript.
        var encodedValue = JsonSerializer.Serialize(cssValue);
        var javaScript =
            "document.documentElement?.style?.setProperty('--sx-native-theme-background-titlebar-height', " + encodedValue + ");";

        // Only display-context failures are reported; any other evaluation error is dropped.
        webView.EvaluateJavaScript(javaScript, (result, error) =>
        {
            if (error is not null && MacCatalystStartupDiagnostics.IsDisplayContextFailure(
                    "WKWebView.EvaluateJavaScript",
                    error.LocalizedDescription))
            {
                MacCatalystStartupDiagnostics.RecordWebContentDisplayContextFailure(
                    "WKWebView.EvaluateJavaScript",
                    error.LocalizedDescription);
            }
        });
    }

    /// <summary>
    /// Mirrors the native traffic-light reserve into CSS for Window Mode.
    /// </summary>
    public static void SetWindowModeTrafficReserve(double px)
    {
        if (_webViewRef is not null &&
            _webViewRef.TryGetTarget(out var webView))
        {
            SetWindowModeTrafficReserve(webView, px);
        }
    }

    /// <summary>
    /// Normalizes like the titlebar height: for example, 78 becomes "78px" and -5 becomes "0px".
    /// The result is written through SetCssVariable.
    /// </summary>
    public static void SetWindowModeTrafficReserve(WKWebView webView, double px)
    {
        var normalized = double.IsFinite(px) && px > 0 ? Math.Round(px, 2) : 0;
        var cssValue = FormattableString.Invariant($"{normalized:0.##}px");
        SetCssVariable(webView, "--sx-winmode-traffic-reserve", cssValue);
    }

    /// <summary>
    /// Mirrors the native visible titlebar height into CSS for Window Mode.
    /// </summary>
    public static void SetWindowModeTitlebarHeight(double px)
    {
        if (_webViewRef is not null &&
            _webViewRef.TryGetTarget(out var webView))
        {
            SetWindowModeTitlebarHeight(webView, px);
        }
    }

    public static void SetWindowModeTitlebarHeight(WKWebView webView, double px)
    {
        var normalized = double.IsFinite(px) && px > 0 ? Math.Round(px, 2) : 0;
        var cssValue = FormattableString.Invariant($"{normalized:0.##}px");
        SetCssVariable(webView, "--sx-winmode-titlebar-height", cssValue);
    }

    /// <summary>
    /// Both name and value are JSON-encoded into string literals. Optional chaining makes the
    /// script do nothing when the document element or its style is missing.
    /// </summary>
    private static void SetCssVariable(WKWebView webView, string name, string value)
    {
        if (webView is null)
        {
            return;
        }

        var encodedName = JsonSerializer.Serialize(name);
        var encodedValue = JsonSerializer.Serialize(value);
        var javaScript =
            "document.documentElement?.style?.setProperty(" + encodedName + ", " + encodedValue + ");";

        webView.EvaluateJavaScript(javaScript, (_, error) =>
        {
            if (error is not null && MacCatalystStartupDiagnostics.IsDisplayContextFailure(
                    "WKWebView.EvaluateJavaScript",
                    error.LocalizedDescription))
            {
                MacCatalystStartupDiagnostics.RecordWebContentDisplayContextFailure(
                    "WKWebView.EvaluateJavaScript",
                    error.LocalizedDescription);
            }
        });
    }

    /// <summary>
    /// First, when document state needs syncing, a document-start script is added so that future
    /// loads come up right. Then the native colors are set, and then the class script runs against
    /// the current document. When theme mode has never been active, both document steps are
    /// skipped, so plain-color setups never get these scripts.
    /// </summary>
    private static void ApplyThemeBackgroundTransparency(WKWebView webView, bool enabled, string? fallbackHexColor, bool directNativeLayer)
    {
        var syncDocumentState = ShouldSyncThemeBackgroundDocumentState(enabled);

        if (syncDocumentState)
        {
            EnsureThemeBackgroundDocumentScript(webView, enabled, directNativeLayer);
        }

        if (enabled)
        {
            webView.Opaque = false;
            webView.BackgroundColor = UIColor.Clear;
            if (webView.ScrollView is not null)
            {
                webView.ScrollView.BackgroundColor = UIColor.Clear;
            }
        }
        else
        {
            // Uses the passed fallback color or the dynamic default. The remembered color is not
            // consulted here, so callers that want it must pass it, as ApplyDialogResizeShield
            // does.
            var fallbackColor = string.IsNullOrWhiteSpace(fallbackHexColor)
                ? new UIColor(traits => traits.UserInterfaceStyle == UIUserInterfaceStyle.Dark
                    ? UIColor.FromRGB(41, 41, 41)
                    : UIColor.FromRGB(245, 245, 245))
                : ToUIColor(fallbackHexColor);

            webView.Opaque = false;
            webView.BackgroundColor = fallbackColor;
            if (webView.ScrollView is not null)
            {
                webView.ScrollView.BackgroundColor = fallbackColor;
            }
        }

        if (syncDocumentState)
        {
            ToggleNativeThemeBackgroundClass(webView, enabled, directNativeLayer);
        }
    }

    /// <summary>
    /// False only when theme mode is off now and no class or enabled script was ever pushed. Once
    /// theme mode has been on, disabling still goes through the page to strip the classes.
    /// </summary>
    private static bool ShouldSyncThemeBackgroundDocumentState(bool enabled)
    {
        return enabled ||
               _themeBackgroundClassApplied ||
               _themeBackgroundDocumentScriptEnabled.GetValueOrDefault();
    }

    /// <summary>
    /// Skips the add when this view already received a script with the same enabled and direct
    /// flags. Otherwise it records the new combination and appends a new script; earlier scripts
    /// are not removed from the controller.
    /// </summary>
    private static void EnsureThemeBackgroundDocumentScript(
        WKWebView webView,
        bool enabled,
        bool directNativeLayer)
    {
        if (_themeBackgroundDocumentScriptWebView == webView.Handle &&
            _themeBackgroundDocumentScriptEnabled == enabled &&
            _themeBackgroundDocumentScriptDirectNativeLayer == directNativeLayer)
        {
            return;
        }

        _themeBackgroundDocumentScriptWebView = webView.Handle;
        _themeBackgroundDocumentScriptEnabled = enabled;
        _themeBackgroundDocumentScriptDirectNativeLayer = directNativeLayer;

        var script = new WKUserScript(
            new NSString(BuildNativeThemeBackgroundClassScript(enabled, directNativeLayer)),
            WKUserScriptInjectionTime.AtDocumentStart,
            false);
        webView.Configuration.UserContentController.AddUserScript(script);
    }

    /// <summary>
    /// Runs once per web view. It registers the message handler, adds the script at document end
    /// for future loads, and evaluates it now for the already loaded page. The script's window flag
    /// stops a second install when both paths run in one document.
    /// </summary>
    private static void EnsureDialogResizeShieldBridge(WKWebView webView)
    {
        if (_dialogResizeShieldScriptWebView == webView.Handle)
        {
            return;
        }

        _dialogResizeShieldScriptWebView = webView.Handle;
        // One handler object is shared by every web view; it only flips the static shield state.
        _dialogResizeShieldMessageHandler ??= new DialogResizeShieldMessageHandler();

        try
        {
            webView.Configuration.UserContentController.AddScriptMessageHandler(
                _dialogResizeShieldMessageHandler,
                DialogResizeShieldMessageHandlerName);
        }
        catch
        {
            // WebKit throws if a handler name is registered more than once.
        }

        var script = new WKUserScript(
            new NSString(BuildDialogResizeShieldScript()),
            WKUserScriptInjectionTime.AtDocumentEnd,
            false);
        webView.Configuration.UserContentController.AddUserScript(script);
        webView.EvaluateJavaScript(BuildDialogResizeShieldScript(), (_, _) => { });
    }

    private static void EnsureNativeEditBridge(WKWebView webView)
    {
        if (_nativeEditScriptWebView == webView.Handle)
        {
            return;
        }

        _nativeEditScriptWebView = webView.Handle;
        _nativeEditMessageHandler ??= new NativeEditMessageHandler();

        try
        {
            webView.Configuration.UserContentController.AddScriptMessageHandler(
                _nativeEditMessageHandler,
                NativeEditMessageHandlerName);
        }
        catch
        {
            // WebKit throws if a handler name is registered more than once.
        }

        var script = new WKUserScript(
            new NSString(BuildNativeEditBridgeScript()),
            WKUserScriptInjectionTime.AtDocumentEnd,
            false);
        webView.Configuration.UserContentController.AddUserScript(script);
        webView.EvaluateJavaScript(BuildNativeEditBridgeScript(), (_, _) => { });
    }

    /// <summary>
    /// The page script watches class attribute changes anywhere in the document, plus window
    /// resizes, and coalesces them to the next animation frame. It posts 'open' or 'closed',
    /// meaning whether an open .sx-dialog-overlay exists, but only when that state differs from the
    /// last posted one.
    /// </summary>
    private static string BuildDialogResizeShieldScript()
    {
        return "(() => {" +
            "if (window.__sxDialogResizeShieldBridgeInstalled) return;" +
            "window.__sxDialogResizeShieldBridgeInstalled = true;" +
            "let sxDialogResizeShieldState = null;" +
            "const sxDialogResizeShieldPost = () => {" +
            "const state = document.querySelector('.sx-dialog-overlay.sx-is-open') ? 'open' : 'closed';" +
            "if (state === sxDialogResizeShieldState) return;" +
            "sxDialogResizeShieldState = state;" +
            "window.webkit?.messageHandlers?.sxDialogResizeShield?.postMessage?.(state);" +
            "};" +
            "const sxDialogResizeShieldSchedule = () => requestAnimationFrame(sxDialogResizeShieldPost);" +
            "new MutationObserver(sxDialogResizeShieldSchedule).observe(document.documentElement, { subtree: true, attributes: true, attributeFilter: ['class'] });" +
            "window.addEventListener('resize', sxDialogResizeShieldSchedule, { passive: true });" +
            "sxDialogResizeShieldPost();" +
            "})();";
    }

    /// <summary>
    /// Only advertises on window whether the sxNativeEdit handler exists; the commands themselves
    /// arrive through NativeEditMessageHandler.
    /// </summary>
    private static string BuildNativeEditBridgeScript()
    {
        return "(() => {" +
            "window.__sxNativeEditBridge = { name: 'sxNativeEdit', available: !!window.webkit?.messageHandlers?.sxNativeEdit };" +
            "})();";
    }

    /// <summary>
    /// Repeated messages with the same state do nothing. A change is applied on the main thread to
    /// the current view.
    /// </summary>
    private static void SetDialogResizeShieldActive(bool active)
    {
        if (_dialogResizeShieldActive == active)
        {
            return;
        }

        _dialogResizeShieldActive = active;
        InvokeForActiveWebView(webView => ApplyDialogResizeShield(webView, active));
    }

    /// <summary>
    /// Active paints black at 0.4 alpha over the view and its scroll view. Inactive restores the
    /// theme or fallback background from the remembered color and flags.
    /// </summary>
    private static void ApplyDialogResizeShield(WKWebView webView, bool active)
    {
        if (active)
        {
            var shieldColor = UIColor.FromRGBA(0f, 0f, 0f, 0.4f);
            webView.Opaque = false;
            webView.BackgroundColor = shieldColor;

            if (webView.ScrollView is not null)
            {
                webView.ScrollView.BackgroundColor = shieldColor;
            }

            return;
        }

        ApplyThemeBackgroundTransparency(
            webView,
            _themeBackgroundEnabled,
            _lastNativeBackgroundHexColor,
            _themeBackgroundUsesDirectNativeLayer);
    }

    /// <summary>
    /// Order: store the view, install the per-view bridges, then the process-wide observers, poll
    /// and watchdog (each skipped if already present). Then push the initial active state on the
    /// main thread, install the mouse monitor, and add a hover recognizer; a new recognizer is
    /// added on every call. Exceptions are recorded and rethrown.
    /// </summary>
    public static void Configure(WKWebView webView)
    {
        try
        {
            _webViewRef = new WeakReference<WKWebView>(webView);
            EnsureDialogResizeShieldBridge(webView);
            EnsureNativeEditBridge(webView);
            EnsureActivityObservers();
            EnsureActivityPolling();
            EnsureWebViewHealthWatchdog();

            webView.InvokeOnMainThread(() =>
            {
                try
                {
                    // Prefers the last state reported by the host or the poll, and falls back to
                    // UIApplication state before any report exists.
                    var isActive = _nativeWindowActiveState ?? UIApplication.SharedApplication.ApplicationState == UIApplicationState.Active;
                    if (isActive)
                    {
                        webView.BecomeFirstResponder();
                    }

                    UpdateWindowActive(isActive, "configure");
                }
                catch (Exception ex)
                {
                    MacCatalystStartupDiagnostics.RecordWebViewInitializationFailure(
                        "Configure.InvokeOnMainThread",
                        ex);
                    throw;
                }
            });

            AcceptsFirstMouseHelper.SwizzleAllOverrides();
            EnsureNativeOutsideMouseMonitor();

            // Hovering grabs first responder so native keyboard input works without requiring a click first.
            var hoverRecognizer = new UIHoverGestureRecognizer(gesture =>
            {
                // Began and Changed cover the pointer entering and moving over the view; ending
                // the hover leaves first responder as it is.
                if (gesture.State is UIGestureRecognizerState.Began or UIGestureRecognizerState.Changed)
                {
                    if (!webView.IsFirstResponder)
                    {
                        webView.BecomeFirstResponder();
                    }
                }
            });
            webView.AddGestureRecognizer(hoverRecognizer);
        }
        catch (Exception ex)
        {
            MacCatalystStartupDiagnostics.RecordWebViewInitializationFailure("Configure", ex);
            throw;
        }
    }

    /// <summary>
    /// Each observer is registered once. Every handler goes through InvokeForActiveWebView, so it
    /// acts on the current view on the main thread. Application notifications always apply. Window
    /// and scene notifications are filtered to the view's own window or scene. The activation paths
    /// also make the view first responder.
    /// </summary>
    private static void EnsureActivityObservers()
    {
        _appDidBecomeActiveObserver ??= NSNotificationCenter.DefaultCenter.AddObserver(
            UIApplication.DidBecomeActiveNotification,
            _ => InvokeForActiveWebView(wk =>
            {
                wk.BecomeFirstResponder();
                UpdateWindowActive(true, "uiapplication-did-become-active");
            }));

        _appWillResignActiveObserver ??= NSNotificationCenter.DefaultCenter.AddObserver(
            UIApplication.WillResignActiveNotification,
            _ => InvokeForActiveWebView(_ => UpdateWindowActive(false, "uiapplication-will-resign-active")));

        _windowDidBecomeKeyObserver ??= NSNotificationCenter.DefaultCenter.AddObserver(
            UIWindowDidBecomeKeyNotificationName,
            note => InvokeForActiveWebView(wk =>
            {
                if (!ShouldHandleWindowNotification(wk, note.Object))
                {
                    return;
                }

                wk.BecomeFirstResponder();
                UpdateWindowActive(true, "uiwindow-did-become-key");
            }));

        _windowDidResignKeyObserver ??= NSNotificationCenter.DefaultCenter.AddObserver(
            UIWindowDidResignKeyNotificationName,
            note => InvokeForActiveWebView(wk =>
            {
                if (!ShouldHandleWindowNotification(wk, note.Object))
                {
                    return;
                }

                UpdateWindowActive(false, "uiwindow-did-resign-key");
            }));

        _sceneDidActivateObserver ??= NSNotificationCenter.DefaultCenter.AddObserver(
            UISceneDidActivateNotificationName,
            note => InvokeForActiveWebView(wk =>
            {
                if (!ShouldHandleSceneNotification(wk, note.Object))
                {
                    return;
                }

                wk.BecomeFirstResponder();
                UpdateWindowActive(true, "uiscene-did-activate");
            }));

        _sceneWillDeactivateObserver ??= NSNotificationCenter.DefaultCenter.AddObserver(
            UISceneWillDeactivateNotificationName,
            note => InvokeForActiveWebView(wk =>
            {
                if (!ShouldHandleSceneNotification(wk, note.Object))
                {
                    return;
                }

                UpdateWindowActive(false, "uiscene-will-deactivate");
            }));
    }

    /// <summary>
    /// Parses through the MAUI Color type and scales each 0 to 1 channel by 255, truncating: 1.0
    /// becomes 255 and 0.5 becomes 127. Alpha is dropped, so the result is always opaque.
    /// </summary>
    private static UIColor ToUIColor(string hexColor)
    {
        var color = Color.FromArgb(hexColor);

        return UIColor.FromRGB(
            (byte)(color.Red * 255),
            (byte)(color.Green * 255),
            (byte)(color.Blue * 255));
    }

    /// <summary>
    /// Every 250 ms it reads the live active state and asks whether a theme class retry is due, and
    /// returns early when neither has changed. Otherwise it refocuses the view if active, retries
    /// the class, and pushes the state only when it differs. For example, after deactivation the
    /// first tick sees false against a stored true and sends it.
    /// </summary>
    private static void EnsureActivityPolling()
    {
        if (_activityPollTimer is not null)
        {
            return;
        }

        _activityPollTimer = NSTimer.CreateRepeatingScheduledTimer(TimeSpan.FromMilliseconds(250), _ =>
        {
            InvokeForActiveWebView(wk =>
            {
                var isActive = ResolveWindowActiveState(wk);
                // Must be called on every tick where its result matters: the call itself stamps
                // the attempt time, which rate-limits later retries.
                var shouldSyncThemeBackgroundClass = ShouldSyncThemeBackgroundClass();
                if ((_nativeWindowActiveState == isActive) && !shouldSyncThemeBackgroundClass)
                {
                    return;
                }

                if (isActive && !wk.IsFirstResponder)
                {
                    wk.BecomeFirstResponder();
                }

                if (shouldSyncThemeBackgroundClass)
                {
                    ToggleNativeThemeBackgroundClass(wk, true, _themeBackgroundUsesDirectNativeLayer);
                }

                if (_nativeWindowActiveState != isActive)
                {
                    UpdateWindowActive(isActive, "activity-polling");
                }
            });
        });
    }

    /// <summary>
    /// Every 10 s the current view is probed on the main thread; the timer runs for the process
    /// lifetime.
    /// </summary>
    private static void EnsureWebViewHealthWatchdog()
    {
        if (_webViewHealthTimer is not null)
        {
            return;
        }

        _webViewHealthTimer = NSTimer.CreateRepeatingScheduledTimer(WebViewHealthProbeInterval, _ =>
        {
            InvokeForActiveWebView(ProbeWebViewHealth);
        });
    }

    /// <summary>
    /// Runs at most one probe at a time. It takes a new id, records the handle and start time, and
    /// evaluates the probe script. A background 3 s delay then tries to time out the same id.
    /// Whichever finishes first, the callback or the timeout, clears the in-flight state, and the
    /// other is then ignored by IsCurrentWebViewHealthProbe. A synchronous throw counts as an
    /// immediate failure.
    /// </summary>
    private static void ProbeWebViewHealth(WKWebView wk)
    {
        if (!ShouldProbeWebViewHealth(wk))
        {
            return;
        }

        var probeId = ++_webViewHealthProbeSequence;
        _webViewHealthProbeInFlightId = probeId;
        _webViewHealthProbeInFlightWebView = wk.Handle;
        _webViewHealthProbeStartedAt = DateTimeOffset.UtcNow;

        try
        {
            wk.EvaluateJavaScript(BuildWebViewHealthProbeScript(wk), (result, error) =>
            {
                CompleteWebViewHealthProbe(
                    wk,
                    probeId,
                    result?.ToString(),
                    error?.LocalizedDescription);
            });
        }
        catch (Exception ex)
        {
            CompleteWebViewHealthProbe(wk, probeId, null, ex.Message);
        }

        // The delay runs off the main thread; InvokeForActiveWebView then brings the timeout check
        // back to the main thread, where the probe fields are written.
        _ = Task.Run(async () =>
        {
            await Task.Delay(WebViewHealthProbeTimeout).ConfigureAwait(false);
            InvokeForActiveWebView(activeWebView =>
                CompleteWebViewHealthProbeTimeout(
                    activeWebView,
                    probeId,
                    "evaluate-javascript-timeout"));
        });
    }

    /// <summary>
    /// While a probe is in flight, the tick is skipped, and a probe older than 3 s is failed here
    /// as a backstop to the delayed timeout. Windowless, hidden, transparent, zero-size or inactive
    /// views are not probed, so background windows never count as failures.
    /// </summary>
    private static bool ShouldProbeWebViewHealth(WKWebView wk)
    {
        if (_webViewHealthProbeInFlightId.HasValue)
        {
            var probeId = _webViewHealthProbeInFlightId.Value;
            if (DateTimeOffset.UtcNow - _webViewHealthProbeStartedAt >= WebViewHealthProbeTimeout)
            {
                CompleteWebViewHealthProbeTimeout(wk, probeId, "previous-probe-timeout");
            }

            return false;
        }

        if (wk.Window is null || wk.Hidden || wk.Alpha <= 0 ||
            wk.Bounds.Width <= 0 || wk.Bounds.Height <= 0)
        {
            return false;
        }

        return ResolveWindowActiveState(wk);
    }

    /// <summary>
    /// Checks in order: ignore a stale probe, clear the in-flight state, then fail on an evaluation
    /// error, an unreadable payload, ok false or a suspected blank screen. Any of these records a
    /// failure. Only a payload that passes all checks resets the failure count.
    /// </summary>
    private static void CompleteWebViewHealthProbe(
        WKWebView wk,
        int probeId,
        string? resultJson,
        string? errorMessage)
    {
        if (!IsCurrentWebViewHealthProbe(wk, probeId))
        {
            return;
        }

        _webViewHealthProbeInFlightId = null;
        _webViewHealthProbeInFlightWebView = nint.Zero;

        if (!string.IsNullOrWhiteSpace(errorMessage))
        {
            RecordWebViewHealthFailure(wk, "evaluate-javascript-error", errorMessage, resultJson);
            return;
        }

        if (!TryReadWebViewHealthResult(resultJson, out var ok, out var blankScreenSuspected, out var message))
        {
            RecordWebViewHealthFailure(
                wk,
                "invalid-health-result",
                "The WebView health probe returned an unreadable payload.",
                resultJson);
            return;
        }

        if (!ok)
        {
            RecordWebViewHealthFailure(
                wk,
                "health-script-error",
                message ?? "The WebView health probe script failed.",
                resultJson);
            return;
        }

        if (blankScreenSuspected)
        {
            RecordWebViewHealthFailure(
                wk,
                "blank-screen-suspected",
                "The WebView health probe reported a likely blank screen.",
                resultJson);
            return;
        }

        RecordWebViewHealthSuccess(resultJson);
    }

    /// <summary>
    /// Fails the probe with its measured age, for example "No EvaluateJavaScript callback after
    /// 3004 ms." Stale ids are ignored, so a probe that already completed is not failed again.
    /// </summary>
    private static void CompleteWebViewHealthProbeTimeout(WKWebView wk, int probeId, string reason)
    {
        if (!IsCurrentWebViewHealthProbe(wk, probeId))
        {
            return;
        }

        var elapsed = DateTimeOffset.UtcNow - _webViewHealthProbeStartedAt;
        _webViewHealthProbeInFlightId = null;
        _webViewHealthProbeInFlightWebView = nint.Zero;

        RecordWebViewHealthFailure(
            wk,
            reason,
            $"No EvaluateJavaScript callback after {elapsed.TotalMilliseconds:0} ms.");
    }

    /// <summary>
    /// The id must match the in-flight probe, and the probe's recorded view must be unset or the
    /// same view. So a probe started on one view is not completed by another view that later became
    /// current.
    /// </summary>
    private static bool IsCurrentWebViewHealthProbe(WKWebView wk, int probeId)
    {
        return _webViewHealthProbeInFlightId == probeId &&
               (_webViewHealthProbeInFlightWebView == nint.Zero ||
                _webViewHealthProbeInFlightWebView == wk.Handle);
    }

    /// <summary>
    /// Clears the streak and remembers the last good payload for later incident details. A recovery
    /// incident is logged only when the probe succeeds after at least one failure.
    /// </summary>
    private static void RecordWebViewHealthSuccess(string? resultJson)
    {
        var previousFailureCount = _webViewHealthFailureCount;
        _webViewHealthFailureCount = 0;
        _lastWebViewHealthSuccessAt = DateTimeOffset.UtcNow;
        _lastWebViewHealthSuccessJson = resultJson;

        if (previousFailureCount > 0)
        {
            MacCatalystStartupDiagnostics.RecordWebViewHealthIncident(
                "webview-health-watchdog",
                $"WebView health probe recovered after {previousFailureCount} consecutive failures.",
                JsonSerializer.Serialize(
                    new
                    {
                        timestamp = DateTimeOffset.UtcNow,
                        previousFailureCount,
                        result = ParseJsonOrString(resultJson)
                    },
                    ActivityDiagnosticJsonOptions));
        }
    }

    /// <summary>
    /// Increments the count before building the detail, so the detail shows the new count. The log
    /// condition passes for the first failure and for any count at or above the threshold of 2, so
    /// with that threshold every failure is logged. A recovery attempt always follows.
    /// </summary>
    private static void RecordWebViewHealthFailure(
        WKWebView wk,
        string reason,
        string message,
        string? resultJson = null)
    {
        _webViewHealthFailureCount++;
        var detail = BuildWebViewHealthIncidentDetail(wk, reason, message, resultJson);
        var now = DateTimeOffset.UtcNow;

        if (_webViewHealthFailureCount == 1 ||
            _webViewHealthFailureCount >= WebViewHealthFailureRecoveryThreshold ||
            now - _lastWebViewHealthIncidentAt >= WebViewHealthIncidentLogInterval)
        {
            _lastWebViewHealthIncidentAt = now;
            MacCatalystStartupDiagnostics.RecordWebViewHealthIncident(
                "webview-health-watchdog",
                $"{reason}: {message}",
                detail);
        }

        MaybeRecoverWebView(wk, reason, detail);
    }

    /// <summary>
    /// Needs at least two consecutive failures and two minutes since the last attempt. The count is
    /// not reset by a reload, only by a success. Example: failures at 0 s and 10 s trigger a reload
    /// at 10 s; failures at 20 s to 120 s are inside the cooldown; a failure at 130 s reloads
    /// again.
    /// </summary>
    private static void MaybeRecoverWebView(WKWebView wk, string reason, string detail)
    {
        if (_webViewHealthFailureCount < WebViewHealthFailureRecoveryThreshold)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        if (now - _lastWebViewRecoveryAttemptAt < WebViewHealthRecoveryCooldown)
        {
            return;
        }

        _lastWebViewRecoveryAttemptAt = now;

        try
        {
            MacCatalystStartupDiagnostics.RecordWebViewRecoveryAction(
                "webview-health-watchdog",
                $"Reloading WKWebView after {_webViewHealthFailureCount} consecutive health failures ({reason}).",
                detail);
            wk.Reload();
        }
        catch (Exception ex)
        {
            MacCatalystStartupDiagnostics.RecordWebViewRecoveryAction(
                "webview-health-watchdog",
                $"WKWebView reload failed after health failure ({reason}).",
                detail,
                ex);
        }
    }

    /// <summary>
    /// The native snapshot is taken inside a try so that an incident detail is still produced when
    /// reading native state throws.
    /// </summary>
    private static string BuildWebViewHealthIncidentDetail(
        WKWebView wk,
        string reason,
        string message,
        string? resultJson)
    {
        object? nativeSnapshot;
        try
        {
            nativeSnapshot = CaptureActivityDiagnosticSnapshot(
                wk,
                ResolveWindowActiveState(wk),
                "webview-health-incident");
        }
        catch (Exception ex)
        {
            nativeSnapshot = new { error = ex.Message };
        }

        return JsonSerializer.Serialize(
            new
            {
                timestamp = DateTimeOffset.UtcNow,
                reason,
                message,
                consecutiveFailures = _webViewHealthFailureCount,
                probeStartedAt = _webViewHealthProbeStartedAt,
                lastSuccessAt = _lastWebViewHealthSuccessAt,
                lastSuccessResult = ParseJsonOrString(_lastWebViewHealthSuccessJson),
                result = ParseJsonOrString(resultJson),
                nativeSnapshot
            },
            ActivityDiagnosticJsonOptions);
    }

    /// <summary>
    /// Returns false only for blank or non-JSON input. A JSON object that lacks "ok" still parses
    /// and reports ok as false. A string "error" takes precedence over "message" as the failure
    /// text.
    /// </summary>
    private static bool TryReadWebViewHealthResult(
        string? resultJson,
        out bool ok,
        out bool blankScreenSuspected,
        out string? message)
    {
        ok = false;
        blankScreenSuspected = false;
        message = null;

        if (string.IsNullOrWhiteSpace(resultJson))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(resultJson);
            var root = document.RootElement;
            ok = root.TryGetProperty("ok", out var okElement) &&
                 okElement.ValueKind == JsonValueKind.True;
            blankScreenSuspected = root.TryGetProperty("blankScreenSuspected", out var blankElement) &&
                                   blankElement.ValueKind == JsonValueKind.True;

            if (root.TryGetProperty("error", out var errorElement) &&
                errorElement.ValueKind == JsonValueKind.String)
            {
                message = errorElement.GetString();
            }
            else if (root.TryGetProperty("message", out var messageElement) &&
                     messageElement.ValueKind == JsonValueKind.String)
            {
                message = messageElement.GetString();
            }

            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Parsed JSON is returned as a cloned element, because the document is disposed on return, so
    /// it nests as real JSON in the outer detail. Anything unparseable is kept as the raw string.
    /// </summary>
    private static object? ParseJsonOrString(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return json;
        }
    }

    /// <summary>
    /// The native snapshot is inlined as a JavaScript literal; if serialization fails it stays null
    /// and the error is recorded. The script prefers the page's __sxHostErrors snapshot and
    /// blank-screen helpers. Its own fallback marks a page blank when there is no error UI and no
    /// body text, because it counts visible elements as 0. Exceptions in the script return ok false
    /// with the message and stack.
    /// </summary>
    private static string BuildWebViewHealthProbeScript(WKWebView wk)
    {
        var nativeSnapshot = "null";
        try
        {
            nativeSnapshot = JsonSerializer.Serialize(
                CaptureActivityDiagnosticSnapshot(wk, ResolveWindowActiveState(wk), "webview-health-probe"),
                ActivityDiagnosticJsonOptions);
        }
        catch (Exception ex)
        {
            MacCatalystStartupDiagnostics.RecordWebViewInitializationFailure(
                "BuildWebViewHealthProbeScript",
                ex);
        }

        return "(() => {" +
            "const nativeSnapshot = " + nativeSnapshot + ";" +
            "try {" +
            "const host = window.__sxHostErrors;" +
            "const capture = host && typeof host.capturePaintProbeSnapshot === 'function' ? host.capturePaintProbeSnapshot : null;" +
            "const appRoot = document.getElementById('app') || document.body;" +
            "const text = ((appRoot && appRoot.innerText) || (document.body && document.body.innerText) || '').trim().replace(/\\s+/g, ' ');" +
            "const snapshot = capture ? capture('native-health-probe', nativeSnapshot) : {" +
            "reason: 'native-health-probe'," +
            "href: (window.location && window.location.href) || ''," +
            "readyState: document.readyState," +
            "visibilityState: document.visibilityState || ''," +
            "documentHidden: !!document.hidden," +
            "bodyChildCount: (document.body && document.body.children && document.body.children.length) || 0," +
            "bodyTextLength: text.length," +
            "bodyTextSample: text.slice(0, 160)," +
            "appHtmlLength: (appRoot && appRoot.innerHTML && appRoot.innerHTML.length) || 0," +
            "visibleContentElementCount: 0," +
            "hasBrinoRexSurface: !!document.querySelector('.sx-app-root, .sx-app-shell, .sx-shell-main, main')," +
            "blazorErrorUiVisible: false," +
            "nativeSnapshot," +
            "timestamp: new Date().toISOString()" +
            "};" +
            "const blank = host && typeof host.isLikelyBlankScreen === 'function'" +
            "? host.isLikelyBlankScreen(snapshot)" +
            ": (!snapshot.blazorErrorUiVisible && snapshot.bodyTextLength <= 0 && (!snapshot.hasBrinoRexSurface || snapshot.visibleContentElementCount <= 2));" +
            "return JSON.stringify({ ok: true, blankScreenSuspected: !!blank, snapshot });" +
            "} catch (error) {" +
            "return JSON.stringify({ ok: false, error: String((error && error.message) || error), stack: String((error && error.stack) || ''), nativeSnapshot, timestamp: new Date().toISOString() });" +
            "}" +
            "})()";
    }

    /// <summary>
    /// True at most once per second, while theme mode is on, a retry is pending and the deadline
    /// has not passed; passing the deadline ends the retries. Example: enabled at T, ticks at
    /// T+0.25 s and T+1.25 s return true, while a tick at T+0.5 s returns false.
    /// </summary>
    private static bool ShouldSyncThemeBackgroundClass()
    {
        if (!_themeBackgroundEnabled || !_themeBackgroundClassSyncPending)
        {
            return false;
        }

        var now = DateTimeOffset.UtcNow;
        if (now > _themeBackgroundClassSyncDeadline)
        {
            _themeBackgroundClassSyncPending = false;
            return false;
        }

        if (now - _lastThemeBackgroundClassSyncAttempt < ThemeBackgroundClassSyncInterval)
        {
            return false;
        }

        _lastThemeBackgroundClassSyncAttempt = now;
        return true;
    }

    /// <summary>
    /// Does nothing without a live view. Otherwise it runs the action through InvokeOnMainThread,
    /// which waits for the action to finish when called from another thread.
    /// </summary>
    private static void InvokeForActiveWebView(Action<WKWebView> action)
    {
        if (_webViewRef is null || !_webViewRef.TryGetTarget(out var wk))
        {
            return;
        }

        wk.InvokeOnMainThread(() => action(wk));
    }

    /// <summary>
    /// Inactive when AppKit reports the app inactive or without a key window, or when the view's
    /// window is not key. A foreground-active scene, or a missing or unknown scene state, defers to
    /// UIApplication state. Every other scene state is inactive.
    /// </summary>
    private static bool ResolveWindowActiveState(WKWebView wk)
    {
        var appActive = UIApplication.SharedApplication.ApplicationState == UIApplicationState.Active;
        if (!IsMacApplicationActive() || !HasMacKeyWindow())
        {
            return false;
        }

        if (wk.Window is not null && !wk.Window.IsKeyWindow)
        {
            return false;
        }

        return wk.Window?.WindowScene?.ActivationState switch
        {
            UISceneActivationState.ForegroundActive => appActive,
            UISceneActivationState.ForegroundInactive => false,
            UISceneActivationState.Background => false,
            UISceneActivationState.Unattached => false,
            _ => appActive
        };
    }

    /// <summary>
    /// Only notifications about another window are ignored; a non-window object or a view without a
    /// window is handled.
    /// </summary>
    private static bool ShouldHandleWindowNotification(WKWebView wk, NSObject? notificationObject)
    {
        return notificationObject is not UIWindow window ||
               wk.Window is null ||
               ReferenceEquals(window, wk.Window);
    }

    /// <summary>
    /// The same rule for scenes: only a notification about a different scene than the view's is
    /// ignored.
    /// </summary>
    private static bool ShouldHandleSceneNotification(WKWebView wk, NSObject? notificationObject)
    {
        return notificationObject is not UIScene scene ||
               wk.Window?.WindowScene is null ||
               ReferenceEquals(scene, wk.Window.WindowScene);
    }

    /// <summary>
    /// When NSApplication cannot be reached, the app counts as active so that this check never
    /// blocks the other activity tests.
    /// </summary>
    private static bool IsMacApplicationActive()
    {
        var app = GetSharedMacApplication();
        if (app == nint.Zero)
        {
            return true;
        }

        return Bool_objc_msgSend(app, sel_registerName("isActive")) != (byte)0;
    }

    /// <summary>
    /// Like the activity check, it counts as true when NSApplication cannot be reached, and
    /// otherwise tests for a non-null keyWindow.
    /// </summary>
    private static bool HasMacKeyWindow()
    {
        var app = GetSharedMacApplication();
        if (app == nint.Zero)
        {
            return true;
        }

        return IntPtr_objc_msgSend(app, sel_registerName("keyWindow")) != nint.Zero;
    }

    /// <summary>
    /// Looks up the class by name and sends sharedApplication; returns zero when the class does not
    /// exist in the process.
    /// </summary>
    private static nint GetSharedMacApplication()
    {
        var nsApplicationClass = objc_getClass("NSApplication");
        if (nsApplicationClass == nint.Zero)
        {
            return nint.Zero;
        }

        return IntPtr_objc_msgSend(nsApplicationClass, sel_registerName("sharedApplication"));
    }

    /// <summary>
    /// Installs one AppKit local monitor for left mouse-down events, whose block calls
    /// HandleNativeMouseDown. A zero token means not installed, so if registration throws, the
    /// error is recorded and the next Configure tries again.
    /// </summary>
    private static void EnsureNativeOutsideMouseMonitor()
    {
        if (_nativeOutsideMonitorToken != nint.Zero)
        {
            return;
        }

        var nsEventClass = objc_getClass("NSEvent");
        if (nsEventClass == nint.Zero)
        {
            return;
        }

        try
        {
            _eventMonitorCallback = HandleNativeMouseDown;
            _eventMonitorBlock = default;
            _eventMonitorBlock.SetupBlock(EventMonitorTrampoline, _eventMonitorCallback);

            _nativeOutsideMonitorToken = IntPtr_UInt64_Block_objc_msgSend(
                nsEventClass,
                sel_registerName("addLocalMonitorForEventsMatchingMask:handler:"),
                NSEventMaskLeftMouseDown,
                ref _eventMonitorBlock);
        }
        catch (Exception ex)
        {
            MacCatalystStartupDiagnostics.RecordWebViewInitializationFailure(
                "EnsureNativeOutsideMouseMonitor",
                ex);
        }
    }

    /// <summary>
    /// The attribute lets native code call this static method. The managed target is recovered from
    /// the block, and the event is returned unchanged when none is found, so the click still
    /// proceeds.
    /// </summary>
    [MonoPInvokeCallback(typeof(EventMonitorCallbackProxy))]
    private static nint OnEventMonitor(nint block, nint nsEvent)
    {
        var callback = BlockLiteral.GetTarget<EventMonitorCallback>(block);
        return callback?.Invoke(nsEvent) ?? nsEvent;
    }

    /// <summary>
    /// Always returns the original event, so the monitor never swallows the click. Errors are
    /// recorded rather than thrown back into the native monitor.
    /// </summary>
    private static nint HandleNativeMouseDown(nint nsEvent)
    {
        try
        {
            if (ShouldDispatchNativeOutsideInteraction(nsEvent))
            {
                InvokeForActiveWebView(wk =>
                    DispatchNativeOutsideInteraction(wk, "maccatalyst-native-window-mouse-down"));
            }
        }
        catch (Exception ex)
        {
            MacCatalystStartupDiagnostics.RecordWebViewInitializationFailure(
                "HandleNativeMouseDown",
                ex);
        }

        return nsEvent;
    }

    /// <summary>
    /// True only for a click in the key window, or when there is no key window, that lands outside
    /// the window's contentLayoutRect. Coordinates have a bottom-left origin. Example: with a
    /// content rect of (0, 0, 800, 572), a click at y 590 is above 572 and is dispatched to the
    /// page.
    /// </summary>
    private static bool ShouldDispatchNativeOutsideInteraction(nint nsEvent)
    {
        if (nsEvent == nint.Zero)
        {
            return false;
        }

        var eventWindow = IntPtr_objc_msgSend(nsEvent, sel_registerName("window"));
        if (eventWindow == nint.Zero)
        {
            return false;
        }

        var app = GetSharedMacApplication();
        if (app != nint.Zero)
        {
            var keyWindow = IntPtr_objc_msgSend(app, sel_registerName("keyWindow"));
            if (keyWindow != nint.Zero && keyWindow != eventWindow)
            {
                return false;
            }
        }

        // x64 returns the rect through the stret entry point, and other architectures through
        // plain objc_msgSend; calling the wrong one misreads the struct.
        var contentRect = RuntimeInformation.ProcessArchitecture == Architecture.X64
            ? NSRect_objc_msgSend_stret(eventWindow, sel_registerName("contentLayoutRect"))
            : NSRect_objc_msgSend(eventWindow, sel_registerName("contentLayoutRect"));
        if (contentRect.Size.Width <= 0 || contentRect.Size.Height <= 0)
        {
            return false;
        }

        var point = NSPoint_objc_msgSend(nsEvent, sel_registerName("locationInWindow"));
        var right = contentRect.Origin.X + contentRect.Size.Width;
        var top = contentRect.Origin.Y + contentRect.Size.Height;

        return point.X < contentRect.Origin.X ||
               point.X > right ||
               point.Y < contentRect.Origin.Y ||
               point.Y > top;
    }

    /// <summary>
    /// Fire-and-forget: an empty script or a missing view does nothing, and results and exceptions
    /// are discarded.
    /// </summary>
    public static void Evaluate(string javaScript)
    {
        if (string.IsNullOrEmpty(javaScript) ||
            _webViewRef is null ||
            !_webViewRef.TryGetTarget(out var webView))
        {
            return;
        }

        try
        {
            webView.EvaluateJavaScript(javaScript, (_, _) => { });
        }
        catch
        {
            // Diagnostic only; swallow.
        }
    }

    public static Task<string> PerformTerminalEditCommandForDebugAsync(
        string command,
        string? text = null,
        CancellationToken cancellationToken = default)
    {
        return PerformTerminalEditCommandAsync(command, text, cancellationToken);
    }

    /// <summary>
    /// Always completes with a JSON string holding handled, command and pasteboardText, or fails as
    /// canceled through the token. It normalizes the command and reads the clipboard for a paste
    /// that has no text. It then builds and evaluates the page script on the main thread, parses
    /// the result, and mirrors copied or cut text to the clipboard.
    /// </summary>
    private static async Task<string> PerformTerminalEditCommandAsync(
        string command,
        string? text = null,
        CancellationToken cancellationToken = default)
    {
        var normalizedCommand = NormalizeNativeEditCommand(command);
        if (string.IsNullOrWhiteSpace(normalizedCommand) ||
            _webViewRef is null ||
            !_webViewRef.TryGetTarget(out var webView))
        {
            return JsonSerializer.Serialize(
                new
                {
                    handled = false,
                    command = normalizedCommand,
                    reason = "webview-not-available",
                    pasteboardText = (string?)null
                },
                ActivityDiagnosticJsonOptions);
        }

        // The clipboard is read before the hop to the main thread, so the gate call is awaited on
        // the caller's context.
        var pasteboardText = normalizedCommand == "paste" && text is null
            ? await ReadClipboardTextAsync(cancellationToken).ConfigureAwait(false)
            : null;

        // Continuations run asynchronously, so code awaiting the result never runs inline inside
        // the WebKit callback on the main thread.
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var cancellationRegistration = default(CancellationTokenRegistration);

        if (cancellationToken.CanBeCanceled)
        {
            cancellationRegistration = cancellationToken.Register(() =>
                tcs.TrySetCanceled(cancellationToken));
        }

        webView.BeginInvokeOnMainThread(() =>
        {
            try
            {
                // A paste with no text still reaches the page, as an empty string. Other commands
                // pass text unchanged, so null becomes JavaScript null.
                var textForCommand = normalizedCommand == "paste"
                    ? text ?? pasteboardText ?? string.Empty
                    : text;

                if (normalizedCommand == "paste" && textForCommand is not null)
                {
                    _ = WriteClipboardTextAsync(textForCommand);
                }

                var script = BuildTerminalEditCommandScript(normalizedCommand, textForCommand);
                webView.EvaluateJavaScript(script, (result, error) =>
                {
                    cancellationRegistration.Dispose();

                    if (error is not null)
                    {
                        tcs.TrySetResult(JsonSerializer.Serialize(
                            new
                            {
                                handled = false,
                                command = normalizedCommand,
                                error = error.LocalizedDescription,
                                pasteboardText = (string?)null
                            },
                            ActivityDiagnosticJsonOptions));
                        return;
                    }

                    var resultJson = result?.ToString();
                    var nativeResult = ParseNativeEditCommandResult(resultJson);
                    // Only a handled copy or cut with non-empty returned text writes the
                    // clipboard. The write is started and not awaited.
                    if (nativeResult?.Handled == true &&
                        normalizedCommand is "copy" or "cut" &&
                        !string.IsNullOrEmpty(nativeResult.Text))
                    {
                        _ = WriteClipboardTextAsync(nativeResult.Text);
                    }

                    // For paste this is the text sent; for copy and cut it is the page's returned
                    // text. Those three commands report an empty string instead of null, and all
                    // other commands report null.
                    var nativePasteboardText = normalizedCommand switch
                    {
                        "paste" => textForCommand,
                        "copy" or "cut" => nativeResult?.Text,
                        _ => null
                    };

                    tcs.TrySetResult(JsonSerializer.Serialize(
                        new
                        {
                            handled = nativeResult?.Handled == true,
                            command = normalizedCommand,
                            result = nativeResult,
                            raw = resultJson,
                            pasteboardText = ShouldReportPasteboardText(normalizedCommand) ? nativePasteboardText ?? string.Empty : null
                        },
                        ActivityDiagnosticJsonOptions));
                });
            }
            catch (Exception ex)
            {
                cancellationRegistration.Dispose();
                tcs.TrySetResult(JsonSerializer.Serialize(
                    new
                    {
                        handled = false,
                        command = normalizedCommand,
                        error = ex.Message,
                        pasteboardText = (string?)null
                    },
                    ActivityDiagnosticJsonOptions));
            }
        });

        return await tcs.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// Serves a page paste-request. It reads the clipboard, using an empty string when unavailable,
    /// and passes the text explicitly so the edit command skips its own read.
    /// </summary>
    private static async Task PerformTerminalPasteRequestAsync()
    {
        var pasteboardText = await ReadClipboardTextAsync().ConfigureAwait(false) ?? string.Empty;
        await PerformTerminalEditCommandAsync("paste", pasteboardText).ConfigureAwait(false);
    }

    /// <summary>
    /// Both arguments are JSON-encoded literals, so a null text arrives as null. A missing page
    /// API, or a null result from it, gives handled false with a reason.
    /// </summary>
    private static string BuildTerminalEditCommandScript(string command, string? text)
    {
        var encodedCommand = JsonSerializer.Serialize(command);
        var encodedText = JsonSerializer.Serialize(text);

        return "(() => {" +
               "const api = window.brinorexTerminalNativeEdit;" +
               "if (!api || typeof api.perform !== 'function') return JSON.stringify({ handled: false, reason: 'terminal-edit-api-not-found' });" +
               $"const result = api.perform({encodedCommand}, {encodedText});" +
               "return JSON.stringify(result ?? { handled: false, reason: 'empty-result' });" +
               "})()";
    }

    /// <summary>
    /// Trims, lowercases and maps "selectall" to "select-all"; other values pass through
    /// lowercased, and null becomes empty. Example: " SelectAll " becomes "select-all", and "Undo"
    /// becomes "undo".
    /// </summary>
    private static string NormalizeNativeEditCommand(string command)
    {
        return (command ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "selectall" or "select-all" => "select-all",
            "copy" => "copy",
            "cut" => "cut",
            "paste" => "paste",
            "paste-request" => "paste-request",
            { } value => value
        };
    }

    private static bool ShouldReportPasteboardText(string command)
    {
        return command is "copy" or "cut" or "paste";
    }

    /// <summary>
    /// Goes through the capability gate as clipboard.read with text; returns null when there is no
    /// gate or the invocation did not succeed.
    /// </summary>
    private static async Task<string?> ReadClipboardTextAsync(CancellationToken cancellationToken = default)
    {
        var capabilityGate = ResolveSystemCapabilityGate();
        if (capabilityGate is null)
        {
            return null;
        }

        var result = await capabilityGate
            .InvokeAsync(new SystemCapabilityInvocation("clipboard.read", "text"), cancellationToken)
            .ConfigureAwait(false);

        return result.Succeeded
            ? result.Value?.GetValue<string?>()
            : null;
    }

    /// <summary>
    /// With no gate, nothing is written. Callers start this without awaiting, so a failure never
    /// reaches them.
    /// </summary>
    private static async Task WriteClipboardTextAsync(string text, CancellationToken cancellationToken = default)
    {
        var capabilityGate = ResolveSystemCapabilityGate();
        if (capabilityGate is null)
        {
            return;
        }

        await capabilityGate
            .InvokeAsync(new SystemCapabilityInvocation(
                "clipboard.write",
                "set-text",
                new Dictionary<string, object?>
                {
                    ["text"] = text
                }), cancellationToken)
            .ConfigureAwait(false);
    }

    private static ISystemCapabilityGate? ResolveSystemCapabilityGate()
    {
        return _serviceProvider?.GetService<ISystemCapabilityGate>();
    }

    /// <summary>
    /// Returns null for blank or malformed JSON. The Web options let the page's camelCase fields
    /// bind to the PascalCase properties.
    /// </summary>
    private static NativeEditCommandResult? ParseNativeEditCommandResult(string? resultJson)
    {
        if (string.IsNullOrWhiteSpace(resultJson))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<NativeEditCommandResult>(resultJson, ActivityDiagnosticJsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Resolves to the raw result as text, to a JSON ok false with the error on failure, or to null
    /// when the script is blank or no view is alive. Cancellation ends the task as canceled.
    /// </summary>
    public static Task<string?> EvaluateJavaScriptForDebugAsync(string javaScript, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(javaScript) ||
            _webViewRef is null ||
            !_webViewRef.TryGetTarget(out var webView))
        {
            return Task.FromResult<string?>(null);
        }

        var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var cancellationRegistration = default(CancellationTokenRegistration);
        if (cancellationToken.CanBeCanceled)
        {
            cancellationRegistration = cancellationToken.Register(() =>
                tcs.TrySetCanceled(cancellationToken));
        }

        webView.BeginInvokeOnMainThread(() =>
        {
            try
            {
                webView.EvaluateJavaScript(javaScript, (result, error) =>
                {
                    cancellationRegistration.Dispose();
                    if (error is not null)
                    {
                        tcs.TrySetResult(JsonSerializer.Serialize(
                            new { ok = false, error = error.LocalizedDescription },
                            JsonSerializerOptions.Default));
                        return;
                    }

                    tcs.TrySetResult(result?.ToString());
                });
            }
            catch (Exception ex)
            {
                cancellationRegistration.Dispose();
                tcs.TrySetResult(JsonSerializer.Serialize(
                    new { ok = false, error = ex.Message },
                    JsonSerializerOptions.Default));
            }
        });

        return tcs.Task;
    }

    /// <summary>
    /// Calls done with whether a PNG was written. It tries WebKit's snapshot of the view bounds
    /// first, and renders the view hierarchy when the snapshot errors, returns no image, fails to
    /// save or throws.
    /// </summary>
    public static void CaptureActiveSnapshot(string filePath, Action<bool> done)
    {
        if (string.IsNullOrWhiteSpace(filePath) ||
            _webViewRef is null ||
            !_webViewRef.TryGetTarget(out var webView))
        {
            done(false);
            return;
        }

        webView.InvokeOnMainThread(() =>
        {
            try
            {
                var configuration = new WKSnapshotConfiguration
                {
                    Rect = webView.Bounds
                };

                webView.TakeSnapshot(configuration, (image, error) =>
                {
                    var saved = false;
                    try
                    {
                        if (image is not null && error is null)
                        {
                            saved = TryWritePng(image, filePath);
                        }
                    }
                    catch
                    {
                        saved = false;
                    }

                    if (!saved)
                    {
                        saved = TryCaptureUiView(webView, filePath);
                    }

                    done(saved);
                });
            }
            catch
            {
                done(TryCaptureUiView(webView, filePath));
            }
        });
    }

    /// <summary>
    /// Captures the view's window, or the resolved active window when the view has none. It falls
    /// back to rendering the view itself when the window cannot be captured or the capture throws.
    /// </summary>
    public static void CaptureActiveWindowSnapshot(string filePath, Action<bool> done)
    {
        if (string.IsNullOrWhiteSpace(filePath) ||
            _webViewRef is null ||
            !_webViewRef.TryGetTarget(out var webView))
        {
            done(false);
            return;
        }

        webView.InvokeOnMainThread(() =>
        {
            try
            {
                var activeWindow = webView.Window ?? ResolveActiveUiWindow();
                var saved = activeWindow is not null && TryCaptureUiWindow(activeWindow, filePath);

                if (!saved)
                {
                    saved = TryCaptureUiView(webView, filePath);
                }

                done(saved);
            }
            catch
            {
                done(TryCaptureUiView(webView, filePath));
            }
        });
    }

    /// <summary>
    /// Gathers windows from every connected window scene and prefers the key window, then the first
    /// visible window of non-zero size; returns null when neither exists.
    /// </summary>
    private static UIWindow? ResolveActiveUiWindow()
    {
        var windows = new List<UIWindow>();
        foreach (var scene in UIApplication.SharedApplication.ConnectedScenes)
        {
            if (scene is UIWindowScene windowScene)
            {
                windows.AddRange(windowScene.Windows);
            }
        }

        return windows.FirstOrDefault(window => window.IsKeyWindow) ??
               windows.FirstOrDefault(window => !window.Hidden && window.Bounds.Width > 0 && window.Bounds.Height > 0);
    }

    /// <summary>
    /// Zero-size windows fail at once. The image matches the window's size and its screen scale.
    /// DrawViewHierarchy waits for pending screen updates, and layer rendering is used when it
    /// reports failure.
    /// </summary>
    private static bool TryCaptureUiWindow(UIWindow window, string filePath)
    {
        if (window.Bounds.Width <= 0 || window.Bounds.Height <= 0)
        {
            return false;
        }

        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var format = new UIGraphicsImageRendererFormat
        {
            Opaque = window.Opaque,
            Scale = window.Screen?.Scale ?? UIScreen.MainScreen.Scale
        };

        using var renderer = new UIGraphicsImageRenderer(window.Bounds.Size, format);
        using var image = renderer.CreateImage(context =>
        {
            if (!window.DrawViewHierarchy(window.Bounds, true))
            {
                window.Layer.RenderInContext(context.CGContext);
            }
        });

        return TryWritePng(image, filePath);
    }

    /// <summary>
    /// The same render as the window capture, but for a single view; a detached view uses the main
    /// screen's scale.
    /// </summary>
    private static bool TryCaptureUiView(UIView view, string filePath)
    {
        if (view.Bounds.Width <= 0 || view.Bounds.Height <= 0)
        {
            return false;
        }

        var format = new UIGraphicsImageRendererFormat
        {
            Opaque = view.Opaque,
            Scale = view.Window?.Screen?.Scale ?? UIScreen.MainScreen.Scale
        };

        using var renderer = new UIGraphicsImageRenderer(view.Bounds.Size, format);
        using var image = renderer.CreateImage(context =>
        {
            if (!view.DrawViewHierarchy(view.Bounds, true))
            {
                view.Layer.RenderInContext(context.CGContext);
            }
        });

        return TryWritePng(image, filePath);
    }

    /// <summary>
    /// Creates the target directory, then writes atomically. Returns false when PNG encoding yields
    /// nothing or the save fails.
    /// </summary>
    private static bool TryWritePng(UIImage image, string filePath)
    {
        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        using var data = image.AsPNG();
        return data is not null && data.Save(filePath, NSDataWritingOptions.Atomic, out _);
    }

    /// <summary>
    /// Updates the native window active state and syncs it to the active WKWebView.
    /// </summary>
    /// <param name="isActive">Whether the native window is active.</param>
    /// <param name="source">Caller source for diagnostics.</param>
    public static void UpdateWindowActive(bool isActive, string source = "external")
    {
        // Stored before the view check, so the poll and Configure see the host's state even while
        // no view is alive.
        _nativeWindowActiveState = isActive;

        if (_webViewRef is null || !_webViewRef.TryGetTarget(out var webView))
        {
            return;
        }

        UpdateWindowActive(webView, isActive, source);
    }

    /// <summary>
    /// One script, in order: reapplies the theme class when theme mode is on, sets the window flag,
    /// and toggles sx-window-inactive. It then calls the BrinoRex activity setter, or else the
    /// navbar one, and records a diagnostic snapshot. When inactive, it also fires the
    /// outside-interaction event with source maccatalyst-window-inactive.
    /// </summary>
    public static void UpdateWindowActive(WKWebView webView, bool isActive, string source = "external")
    {
        _nativeWindowActiveState = isActive;

        if (webView is null)
        {
            return;
        }

        webView.EvaluateJavaScript(
            $"{(_themeBackgroundEnabled ? BuildNativeThemeBackgroundClassScript(true, _themeBackgroundUsesDirectNativeLayer) : "")}window.__sxNativeWindowActive = {(isActive ? "true" : "false")}; document.documentElement?.classList?.toggle('sx-window-inactive', {(isActive ? "false" : "true")}); if (window.BrinoRex?.Activity?.setNativeWindowActive) {{ window.BrinoRex.Activity.setNativeWindowActive({(isActive ? "true" : "false")}); }} else {{ window.sx_navbar?.setNativeWindowActive({(isActive ? "true" : "false")}); }}{BuildActivityDiagnosticScript(webView, isActive, source)}{(isActive ? "" : BuildNativeOutsideInteractionScript("maccatalyst-window-inactive"))}",
            (result, error) =>
            {
                if (error is not null && MacCatalystStartupDiagnostics.IsDisplayContextFailure(
                        "WKWebView.EvaluateJavaScript",
                        error.LocalizedDescription))
                {
                    MacCatalystStartupDiagnostics.RecordWebContentDisplayContextFailure(
                        "WKWebView.EvaluateJavaScript",
                        error.LocalizedDescription);
                }
            });
    }

    /// <summary>
    /// Marks the class as applied before the script runs, so a later disable still syncs the
    /// document. Only a true script result confirms the new state and ends the pending retry, which
    /// stops the poll from pushing it again.
    /// </summary>
    private static void ToggleNativeThemeBackgroundClass(WKWebView wk, bool enabled, bool directNativeLayer)
    {
        if (enabled)
        {
            _themeBackgroundClassApplied = true;
        }

        wk.EvaluateJavaScript(BuildNativeThemeBackgroundClassScript(enabled, directNativeLayer), (result, error) =>
        {
            if (error is not null && MacCatalystStartupDiagnostics.IsDisplayContextFailure(
                    "WKWebView.EvaluateJavaScript",
                    error.LocalizedDescription))
            {
                MacCatalystStartupDiagnostics.RecordWebContentDisplayContextFailure(
                    "WKWebView.EvaluateJavaScript",
                    error.LocalizedDescription);
            }

            if (error is null &&
                result is NSNumber nsNumber &&
                nsNumber.BoolValue)
            {
                _themeBackgroundClassApplied = enabled;
                if (_themeBackgroundClassSyncPending)
                {
                    _themeBackgroundClassSyncPending = false;
                }
            }
        });
    }

    /// <summary>
    /// Toggles the two theme classes on html and body. When enabled it makes html, body and #app
    /// transparent; when disabled it clears their inline backgrounds. Each write happens only when
    /// the value differs, to avoid needless mutations. It returns true once the document is past
    /// loading and has a body, and, when enabled, an #app element.
    /// </summary>
    private static string BuildNativeThemeBackgroundClassScript(bool enabled, bool directNativeLayer)
    {
        return "(() => {" +
               $"const sxNativeThemeBackgroundEnabled = {(enabled ? "true" : "false")};" +
               $"const sxNativeThemeBackgroundDirect = {((enabled && directNativeLayer) ? "true" : "false")};" +
               "const sxSetClass = (element, name, value) => {" +
               "if (!element) return;" +
               "if (element.classList.contains(name) !== value) element.classList.toggle(name, value);" +
               "};" +
               "const sxSetBackground = (element, value) => {" +
               "if (!element || element.style.background === value) return;" +
               "element.style.background = value;" +
               "};" +
               "const sxRoot = document.documentElement;" +
               "const sxBody = document.body;" +
               "const sxApp = document.getElementById('app');" +
               "window.__sxNativeThemeBackground = { enabled: sxNativeThemeBackgroundEnabled, direct: sxNativeThemeBackgroundDirect };" +
               "sxSetClass(sxRoot, 'sx-native-theme-background', sxNativeThemeBackgroundEnabled);" +
               "sxSetClass(sxRoot, 'sx-native-theme-background-direct', sxNativeThemeBackgroundEnabled && sxNativeThemeBackgroundDirect);" +
               "sxSetClass(sxBody, 'sx-native-theme-background', sxNativeThemeBackgroundEnabled);" +
               "sxSetClass(sxBody, 'sx-native-theme-background-direct', sxNativeThemeBackgroundEnabled && sxNativeThemeBackgroundDirect);" +
               "const sxBackground = sxNativeThemeBackgroundEnabled ? 'transparent' : '';" +
               "sxSetBackground(sxRoot, sxBackground);" +
               "sxSetBackground(sxBody, sxBackground);" +
               "sxSetBackground(sxApp, sxBackground);" +
               "return document.readyState !== 'loading' && !!sxBody && (!sxNativeThemeBackgroundEnabled || !!sxApp);" +
               "})();";
    }

    /// <summary>
    /// A snapshot is handed to the page's recorder when it exists. On failure the error is recorded
    /// and an empty string is returned, so the rest of the activity script still runs.
    /// </summary>
    private static string BuildActivityDiagnosticScript(WKWebView wk, bool isActive, string source)
    {
        try
        {
            var snapshot = CaptureActivityDiagnosticSnapshot(wk, isActive, source);
            var json = JsonSerializer.Serialize(snapshot, ActivityDiagnosticJsonOptions);
            return "window.__sxHostErrors?.recordNativeActivityProbe?.(" + json + ");";
        }
        catch (Exception ex)
        {
            MacCatalystStartupDiagnostics.RecordWebViewInitializationFailure(
                "BuildActivityDiagnosticScript",
                ex,
                $"source={source}; isActive={isActive}");
            return string.Empty;
        }
    }

    /// <summary>
    /// A plain anonymous object, shaped camelCase once callers serialize it with the Web options.
    /// Window fields are null when the view has no window.
    /// </summary>
    private static object CaptureActivityDiagnosticSnapshot(WKWebView wk, bool isActive, string source)
    {
        var macAppActive = IsMacApplicationActive();
        var hasKeyWindow = HasMacKeyWindow();

        var appRect = wk.Bounds;
        var framework = wk.Frame;
        var window = wk.Window;

        object? windowSnapshot;
        if (window is not null)
        {
            windowSnapshot = new
            {
                isKeyWindow = window.IsKeyWindow,
                hidden = window.Hidden,
                alpha = (double)window.Alpha,
                activationState = window.WindowScene?.ActivationState.ToString()
            };
        }
        else
        {
            windowSnapshot = null;
        }

        return new
        {
            source,
            isActive,
            timestamp = DateTimeOffset.UtcNow.ToString("O"),
            uiApplicationState = UIApplication.SharedApplication.ApplicationState.ToString(),
            macAppActive,
            hasKeyWindow,
            webView = new
            {
                isFirstResponder = wk.IsFirstResponder,
                hidden = wk.Hidden,
                alpha = (double)wk.Alpha,
                opaque = wk.Opaque,
                hasWindow = window is not null,
                bounds = new { x = (double)appRect.X, y = (double)appRect.Y, width = (double)appRect.Width, height = (double)appRect.Height },
                frame = new { x = (double)framework.X, y = (double)framework.Y, width = (double)framework.Width, height = (double)framework.Height }
            },
            window = windowSnapshot
        };
    }

    /// <summary>
    /// Fires the outside-interaction event; only display-context errors are recorded.
    /// </summary>
    private static void DispatchNativeOutsideInteraction(WKWebView wk, string source)
    {
        wk.EvaluateJavaScript(
            BuildNativeOutsideInteractionScript(source),
            (result, error) =>
            {
                if (error is not null && MacCatalystStartupDiagnostics.IsDisplayContextFailure(
                        "WKWebView.EvaluateJavaScript",
                        error.LocalizedDescription))
                {
                    MacCatalystStartupDiagnostics.RecordWebContentDisplayContextFailure(
                        "WKWebView.EvaluateJavaScript",
                        error.LocalizedDescription);
                }
            });
    }

    /// <summary>
    /// Backslashes and single quotes are escaped because the source is placed inside a
    /// single-quoted literal; for example a'b becomes a\'b.
    /// </summary>
    private static string BuildNativeOutsideInteractionScript(string source)
    {
        var encodedSource = source.Replace("\\", "\\\\").Replace("'", "\\'");
        return "window.dispatchEvent(new CustomEvent('sx-native-outside-interaction', {" +
               " detail: { source: '" + encodedSource + "' }" +
               " }));";
    }

    private sealed class DialogResizeShieldMessageHandler : NSObject, IWKScriptMessageHandler
    {
        /// <summary>
        /// Only a body equal to "open", ignoring case, activates the shield; any other body,
        /// including a missing one, deactivates it.
        /// </summary>
        public void DidReceiveScriptMessage(WKUserContentController userContentController, WKScriptMessage message)
        {
            SetDialogResizeShieldActive(
                string.Equals(message.Body?.ToString(), "open", StringComparison.OrdinalIgnoreCase));
        }
    }

    private sealed class NativeEditMessageHandler : NSObject, IWKScriptMessageHandler
    {
        /// <summary>
        /// Expects JSON carrying a command and optional text. Copy or cut with text writes the
        /// clipboard, and paste-request reads the clipboard and runs a paste. Blank, malformed or
        /// other commands are ignored.
        /// </summary>
        public void DidReceiveScriptMessage(WKUserContentController userContentController, WKScriptMessage message)
        {
            var body = message.Body?.ToString();
            if (string.IsNullOrWhiteSpace(body))
            {
                return;
            }

            NativeEditBridgeMessage? command;
            try
            {
                command = JsonSerializer.Deserialize<NativeEditBridgeMessage>(body, ActivityDiagnosticJsonOptions);
            }
            catch (JsonException)
            {
                return;
            }

            if (command is null || string.IsNullOrWhiteSpace(command.Command))
            {
                return;
            }

            var normalizedCommand = NormalizeNativeEditCommand(command.Command);
            if (normalizedCommand is "copy" or "cut")
            {
                if (!string.IsNullOrEmpty(command.Text))
                {
                    _ = WriteClipboardTextAsync(command.Text);
                }

                return;
            }

            if (normalizedCommand == "paste-request")
            {
                _ = PerformTerminalPasteRequestAsync();
            }
        }
    }

    private sealed class NativeEditBridgeMessage
    {
        public string Command { get; set; } = string.Empty;

        public string? Text { get; set; }
    }

    /// <summary>
    /// Shape of the page's perform result. This code reads only Handled and Text; the whole object
    /// is echoed back in the command result JSON.
    /// </summary>
    private sealed class NativeEditCommandResult
    {
        public bool Handled { get; set; }

        public string? Command { get; set; }

        public string? Text { get; set; }

        public string? Reason { get; set; }

        public int SelectionLength { get; set; }

        public int InsertedLength { get; set; }

        public string? Value { get; set; }

        public bool HasTerminal { get; set; }

        public bool Active { get; set; }

        public bool CanCopy { get; set; }

        public int SelectedTextLength { get; set; }

        public int DocumentSelectionLength { get; set; }

        public int InputSelectionLength { get; set; }
    }

    /// <summary>
    /// Field order and double-width fields match AppKit's 64-bit point, size and rect structs, so
    /// objc_msgSend results can be read into these types directly.
    /// </summary>
    private struct NSPoint
    {
        public double X;
        public double Y;
    }

    private struct NSRect
    {
        public NSPoint Origin;
        public NSSize Size;
    }

    private struct NSSize
    {
        public double Width;
        public double Height;
    }
}
