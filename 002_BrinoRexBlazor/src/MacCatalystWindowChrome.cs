/*
 * Restyles the Mac Catalyst window by sending Objective-C messages to its underlying AppKit
 * NSWindow through objc_msgSend bindings. Apply hides the title, toolbar and separator, sets a
 * full-size content view with a transparent titlebar, and pushes content under the titlebar. It
 * then moves the close, minimize and zoom buttons and reports a traffic-light reserve width and a
 * titlebar height to MacCatalystWebViewHelper. If the buttons can't be positioned, it falls back
 * to a fixed reserve and the system titlebar height. SetStandardWindowButtonsHidden separately
 * shows or hides those buttons on every visible window.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using CoreGraphics;
using Foundation;
using UIKit;
using WebKit;

namespace BrinoRex.Blazor;

public static class MacCatalystWindowChrome
{
    /// <summary>
    /// ORed into the window's current style mask by Apply, so existing style bits are kept.
    /// </summary>
    private const ulong NSWindowStyleMaskFullSizeContentView = 1UL << 15;
    /// <summary>
    /// Subtracted from the buttons' trailing edge when the reserve width is derived.
    /// </summary>
    private const double WindowModeSidebarCardLeft = 8;
    private const double WindowModeSidebarBorder = 1;
    private const double WindowModeNavContentPaddingX = 2;
    private const double WindowModeNavRowGutter = 5;
    private const double WindowModeNavIconSlot = 36;
    private const double WindowModeTitlebarControlRowHeight = 48;
    /// <summary>
    /// Extra space added after the buttons' trailing edge in the reserve width.
    /// </summary>
    private const double WindowModeTrafficReserveGap = 5;
    /// <summary>
    /// Reserve width reported when the buttons can't be positioned.
    /// </summary>
    private const double WindowModeFallbackTrafficReserve = 76;
    /// <summary>
    /// Carries the two values that Apply forwards to MacCatalystWebViewHelper.
    /// </summary>
    private readonly struct WindowModeMetrics
    {
        public WindowModeMetrics(double titlebarHeight, double trafficReserve)
        {
            TitlebarHeight = titlebarHeight;
            TrafficReserve = trafficReserve;
        }

        public double TitlebarHeight { get; }

        public double TrafficReserve { get; }
    }

    [System.Runtime.InteropServices.DllImport(
        "/usr/lib/libobjc.dylib", EntryPoint = "objc_getClass")]
    private static extern nint objc_getClass(string name);

    [System.Runtime.InteropServices.DllImport(
        "/usr/lib/libobjc.dylib", EntryPoint = "sel_registerName")]
    private static extern nint sel_registerName(string name);

    /// <summary>
    /// objc_msgSend is bound several times. Each name encodes the return and argument types of that
    /// call, and the binding used must match the Objective-C method's real signature.
    /// </summary>
    [System.Runtime.InteropServices.DllImport(
        "/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint IntPtr_msg(nint r, nint s);

    [System.Runtime.InteropServices.DllImport(
        "/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint IntPtr_msg_u64(nint r, nint s, ulong a);

    [System.Runtime.InteropServices.DllImport(
        "/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern ulong U64_msg(nint r, nint s);

    [System.Runtime.InteropServices.DllImport(
        "/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern byte Bool_msg(nint r, nint s);

    [System.Runtime.InteropServices.DllImport(
        "/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern CGRect CGRect_msg(nint r, nint s);

    [System.Runtime.InteropServices.DllImport(
        "/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern void Void_msg_u64(nint r, nint s, ulong a);

    [System.Runtime.InteropServices.DllImport(
        "/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern void Void_msg_bool(nint r, nint s, byte a);

    [System.Runtime.InteropServices.DllImport(
        "/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern void Void_msg_point(nint r, nint s, CGPoint a);

    /// <summary>
    /// sel_registerName returns the same selector for the same name, so repeated lookups are
    /// consistent.
    /// </summary>
    private static nint Sel(string s) => sel_registerName(s);

    public static void Apply(UIWindow uiWindow)
    {
        var nsWindow = ResolveNSWindow(uiWindow);
        var titlebar = uiWindow.WindowScene?.Titlebar;

        // Returning before any change means nothing is restyled when no NSWindow is found.
        if (nsWindow == IntPtr.Zero) return;

        if (titlebar is not null)
        {
            titlebar.TitleVisibility = UITitlebarTitleVisibility.Hidden;
            titlebar.Toolbar = null;

            // SeparatorStyle is only set on macOS 12 or later.
            if (OperatingSystem.IsMacOSVersionAtLeast(12))
                titlebar.SeparatorStyle = UITitlebarSeparatorStyle.None;
        }

        // Read-modify-write of the style mask so only the full-size-content bit is added.
        var style = U64_msg(nsWindow, Sel("styleMask")) | NSWindowStyleMaskFullSizeContentView;
        Void_msg_u64(nsWindow, Sel("setStyleMask:"), style);
        Void_msg_bool(nsWindow, Sel("setTitlebarAppearsTransparent:"), 1);

        // A top inset of -1000 cancels the top safe area, letting content extend under the
        // transparent titlebar.
        SetTopSafeAreaCancel(uiWindow, true);

        // Takes the first WKWebView found depth-first. When none is found, the helper's overloads
        // without a web view are used instead.
        var webView = FindWebView(uiWindow.RootViewController?.View);

        if (TryPositionTrafficLightsSafely(nsWindow, out var metrics))
        {
            if (webView is not null)
            {
                MacCatalystWebViewHelper.SetWindowModeTrafficReserve(webView, metrics.TrafficReserve);
                MacCatalystWebViewHelper.SetWindowModeTitlebarHeight(webView, metrics.TitlebarHeight);
            }
            else
            {
                MacCatalystWebViewHelper.SetWindowModeTrafficReserve(metrics.TrafficReserve);
                MacCatalystWebViewHelper.SetWindowModeTitlebarHeight(metrics.TitlebarHeight);
            }
            return;
        }

        // Fallback: use native system titlebar height
        var frame = CGRect_msg(nsWindow, Sel("frame"));
        var contentLayoutRect = CGRect_msg(nsWindow, Sel("contentLayoutRect"));
        // Titlebar height is the frame height minus the content layout height, for example 800 −
        // 772 = 28. It is only reported when positive, while the 76 reserve is always reported.
        var systemTitlebarHeight = frame.Size.Height - contentLayoutRect.Size.Height;

        if (webView is not null)
        {
            MacCatalystWebViewHelper.SetWindowModeTrafficReserve(webView, WindowModeFallbackTrafficReserve);
            if (systemTitlebarHeight > 0)
                MacCatalystWebViewHelper.SetWindowModeTitlebarHeight(webView, (double)systemTitlebarHeight);
        }
        else
        {
            MacCatalystWebViewHelper.SetWindowModeTrafficReserve(WindowModeFallbackTrafficReserve);
            if (systemTitlebarHeight > 0)
                MacCatalystWebViewHelper.SetWindowModeTitlebarHeight((double)systemTitlebarHeight);
        }
    }

    /// <summary>
    /// Exceptions are swallowed, so this never throws to the caller.
    /// </summary>
    public static void SetStandardWindowButtonsHidden(bool hidden)
    {
        try
        {
            var application = objc_getClass("NSApplication");
            if (application == IntPtr.Zero) return;

            var sharedApplication = IntPtr_msg(application, Sel("sharedApplication"));
            if (sharedApplication == IntPtr.Zero) return;

            // Despite its name, this becomes true as soon as any visible window had at least one
            // button changed.
            bool didApplyToEveryVisibleWindow = false;
            var windows = IntPtr_msg(sharedApplication, Sel("windows"));
            if (windows != IntPtr.Zero)
            {
                var count = U64_msg(windows, Sel("count"));
                for (ulong index = 0; index < count; index++)
                {
                    var nsWindow = IntPtr_msg_u64(windows, Sel("objectAtIndex:"), index);
                    if (nsWindow == IntPtr.Zero || Bool_msg(nsWindow, Sel("isVisible")) == 0)
                        continue;

                    didApplyToEveryVisibleWindow |=
                        TrySetStandardWindowButtonsHidden(nsWindow, hidden);
                }
            }

            // The key window is only tried when no visible window was changed.
            if (!didApplyToEveryVisibleWindow)
            {
                var keyWindow = IntPtr_msg(sharedApplication, Sel("keyWindow"));
                TrySetStandardWindowButtonsHidden(keyWindow, hidden);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Pre-order depth-first search that returns the first WKWebView, or null for a null root.
    /// </summary>
    private static WKWebView FindWebView(UIView root)
    {
        if (root is null)
            return null;

        if (root is WKWebView webView)
            return webView;

        foreach (var subview in root.Subviews)
        {
            var child = FindWebView(subview);
            if (child is not null)
                return child;
        }

        return null;
    }

    /// <summary>
    /// Returns true if at least one of the three buttons existed and was changed.
    /// </summary>
    private static bool TrySetStandardWindowButtonsHidden(
        nint nsWindow,
        bool hidden)
    {
        if (nsWindow == IntPtr.Zero)
            return false;

        // NSWindowButtonType: close, miniaturize, zoom.
        var didApplyToButton = false;
        var hiddenFlag = hidden ? (byte)1 : (byte)0;
        // Button types 0, 1 and 2 are the close, miniaturize and zoom buttons.
        for (ulong buttonType = 0; buttonType < 3; buttonType++)
        {
            var button = IntPtr_msg_u64(nsWindow, Sel("standardWindowButton:"), buttonType);
            if (button == IntPtr.Zero)
                continue;

            Void_msg_bool(button, Sel("setHidden:"), hiddenFlag);
            didApplyToButton = true;
        }

        return didApplyToButton;
    }

    /// <summary>
    /// Only the top inset changes; the other additional insets are preserved. Passing false resets
    /// it to 0.
    /// </summary>
    private static void SetTopSafeAreaCancel(UIWindow uiWindow, bool cancel)
    {
        var controller = uiWindow.RootViewController;
        if (controller is not null)
        {
            var insets = controller.AdditionalSafeAreaInsets;
            insets.Top = cancel ? -1000 : 0;
            controller.AdditionalSafeAreaInsets = insets;
        }
    }

    /// <summary>
    /// Positions the native macOS traffic lights and derives a window-mode titlebar height from the
    /// resulting close-button frame.
    /// </summary>
    private static bool TryPositionTrafficLights(nint nsWindow, out WindowModeMetrics metrics)
    {
        // Example with buttons 14 wide and 14 high at x = 20, 40, 60 in a 28-high superview.
        // Center spacing is 20, so safeCloseLeft = 34 − 10 − 7 = 17, and minimize and zoom land at
        // 37 and 57. The trailing edge is 71, giving a reserve of ceil(71 − 8 + 5) = 68.
        // centerFromTop is 24, giving a titlebar height of 48.
        metrics = default;

        var closeButton = IntPtr_msg_u64(nsWindow, Sel("standardWindowButton:"), 0);
        var minimizeButton = IntPtr_msg_u64(nsWindow, Sel("standardWindowButton:"), 1);
        var zoomButton = IntPtr_msg_u64(nsWindow, Sel("standardWindowButton:"), 2);

        // All three buttons are needed because their relative offsets drive the layout.
        if (closeButton == IntPtr.Zero || minimizeButton == IntPtr.Zero || zoomButton == IntPtr.Zero)
            return false;

        var closeFrame = CGRect_msg(closeButton, Sel("frame"));
        var minimizeFrame = CGRect_msg(minimizeButton, Sel("frame"));
        var zoomFrame = CGRect_msg(zoomButton, Sel("frame"));

        if (!HasUsableSize(closeFrame) || !HasUsableSize(minimizeFrame) || !HasUsableSize(zoomFrame))
            return false;

        var superview = IntPtr_msg(closeButton, Sel("superview"));
        if (superview == IntPtr.Zero)
            return false;

        var superBounds = CGRect_msg(superview, Sel("bounds"));
        if (!IsFinitePositive(superBounds.Size.Height))
            return false;

        var isFlipped = Bool_msg(superview, Sel("isFlipped")) != 0;
        var closeCenterX = closeFrame.Location.X + closeFrame.Size.Width / 2;
        var minimizeCenterX = minimizeFrame.Location.X + minimizeFrame.Size.Width / 2;
        // Places the close button's center at 34 minus half the spacing between button centers.
        var safeCloseLeft = 34 - (minimizeCenterX - closeCenterX) / 2 - closeFrame.Size.Width / 2;
        var centerFromTop = ResolveTrafficCenterFromTop(superBounds, closeFrame);
        var safeCloseTop = ResolveOriginY(superBounds, closeFrame, centerFromTop, isFlipped);
        // Minimize and zoom are shifted by this same vertical amount, and keep their horizontal
        // offsets from close, so the row moves as a unit.
        var deltaY = safeCloseTop - closeFrame.Location.Y;
        var safeMinimizeLeft = safeCloseLeft + (minimizeFrame.Location.X - closeFrame.Location.X);
        var safeZoomLeft = safeCloseLeft + (zoomFrame.Location.X - closeFrame.Location.X);
        var safeMinimizeTop = minimizeFrame.Location.Y + deltaY;
        var safeZoomTop = zoomFrame.Location.Y + deltaY;

        Void_msg_point(closeButton, Sel("setFrameOrigin:"), new CGPoint(safeCloseLeft, safeCloseTop));
        Void_msg_point(minimizeButton, Sel("setFrameOrigin:"), new CGPoint(safeMinimizeLeft, safeMinimizeTop));
        Void_msg_point(zoomButton, Sel("setFrameOrigin:"), new CGPoint(safeZoomLeft, safeZoomTop));

        var trafficTrailingEdge = Math.Max(
            safeCloseLeft + closeFrame.Size.Width,
            Math.Max(
                safeMinimizeLeft + minimizeFrame.Size.Width,
                safeZoomLeft + zoomFrame.Size.Width));
        var trafficCenterFromTop = safeCloseTop + closeFrame.Size.Height / 2;
        // In both orientations this works out to centerFromTop, so the reported titlebar height is
        // twice that distance.
        var trafficCenterFromBottom = isFlipped
            ? trafficCenterFromTop
            : superBounds.Size.Height - trafficCenterFromTop;

        var trafficReserve =
            Math.Ceiling(trafficTrailingEdge - WindowModeSidebarCardLeft + WindowModeTrafficReserveGap);

        // Reserve is clamped at 0, and the height is rounded to two decimals.
        metrics = new WindowModeMetrics(
            Math.Round(trafficCenterFromBottom * 2, 2),
            Math.Max(0, trafficReserve));
        return true;
    }

    /// <summary>
    /// Any exception during positioning yields false, so Apply takes its fallback path.
    /// </summary>
    private static bool TryPositionTrafficLightsSafely(nint nsWindow, out WindowModeMetrics metrics)
    {
        try
        {
            return TryPositionTrafficLights(nsWindow, out metrics);
        }
        catch
        {
            metrics = default;
            return false;
        }
    }

    private static bool HasUsableSize(CGRect frame)
        => IsFinitePositive(frame.Size.Width) && IsFinitePositive(frame.Size.Height);

    /// <summary>
    /// Example: bounds 52 high with a 14-high close button gives max(8, 26, 24) = 26. Bounds 28
    /// high gives 24.
    /// </summary>
    private static double ResolveTrafficCenterFromTop(CGRect bounds, CGRect closeFrame)
    {
        // Target about 24px from the top edge, never above the middle of the titlebar,
        // and keep the close button fully inside it.
        var inTitlebarCenter = bounds.Size.Height / 2;
        var desktopTargetCenter = 24.0;

        return Math.Ceiling(Math.Max(
            closeFrame.Size.Height / 2 + 1,
            Math.Max(inTitlebarCenter, desktopTargetCenter)));
    }

    private static double ResolveOriginY(
        CGRect bounds,
        CGRect frame,
        double centerFromTop,
        bool isFlipped)
    {
        // Example: bounds 28, center 24, half height 7. Flipped gives 24 − 7 = 17, and unflipped
        // gives 28 − 24 − 7 = −3.
        var halfHeight = frame.Size.Height / 2;
        // Flipped views have Y increasing downward; otherwise Y grows upward from the bottom edge.
        return isFlipped
            ? centerFromTop - halfHeight
            : bounds.Size.Height - centerFromTop - halfHeight;
    }

    /// <summary>
    /// Rejects NaN, infinities, zero and negatives.
    /// </summary>
    private static bool IsFinitePositive(NFloat value)
    {
        var number = (double)value;
        return !double.IsNaN(number) &&
               !double.IsInfinity(number) &&
               number > 0;
    }

    /// <summary>
    /// Finds NSApplication through the runtime. If no listed window matches, it returns keyWindow,
    /// which may itself be zero.
    /// </summary>
    private static nint ResolveNSWindow(UIWindow uiWindow)
    {
        var application = objc_getClass("NSApplication");
        if (application == IntPtr.Zero)
            return IntPtr.Zero;

        var sharedApplication = IntPtr_msg(application, Sel("sharedApplication"));
        if (sharedApplication == IntPtr.Zero)
            return IntPtr.Zero;

        var windows = IntPtr_msg(sharedApplication, Sel("windows"));
        if (windows != IntPtr.Zero)
        {
            var nsWindow = ResolveNSWindowFromList(windows, uiWindow);
            if (nsWindow != IntPtr.Zero)
                return nsWindow;
        }

        return IntPtr_msg(sharedApplication, Sel("keyWindow"));
    }

    /// <summary>
    /// Skips invisible, miniaturized and zero- or non-finite-area windows. With usable UIWindow
    /// bounds, the lowest score wins and ties keep the earlier window. Without them, the largest
    /// area wins.
    /// </summary>
    private static nint ResolveNSWindowFromList(nint windows, UIWindow uiWindow)
    {
        var count = U64_msg(windows, Sel("count"));
        if (count == 0)
            return IntPtr.Zero;

        var uiWindowBounds = uiWindow.Bounds;
        var hasUsableUiWindowBounds = IsFinitePositive(uiWindowBounds.Size.Width) &&
                                      IsFinitePositive(uiWindowBounds.Size.Height);
        var targetWidth = (double)uiWindowBounds.Size.Width;
        var targetHeight = (double)uiWindowBounds.Size.Height;
        nint bestWindow = IntPtr.Zero;
        var bestScore = double.MaxValue;
        var bestArea = 0.0;

        for (ulong index = 0; index < count; index++)
        {
            var nsWindow = IntPtr_msg_u64(windows, Sel("objectAtIndex:"), index);
            if (nsWindow == IntPtr.Zero ||
                Bool_msg(nsWindow, Sel("isVisible")) == 0 ||
                Bool_msg(nsWindow, Sel("isMiniaturized")) != 0)
                continue;

            var frame = CGRect_msg(nsWindow, Sel("frame"));
            var area = (double)frame.Size.Width * (double)frame.Size.Height;
            if (double.IsNaN(area) || double.IsInfinity(area) || area <= 0)
                continue;

            if (hasUsableUiWindowBounds)
            {
                var contentLayoutRect = CGRect_msg(nsWindow, Sel("contentLayoutRect"));
                // Uses the width difference plus the smaller height difference, so a match works
                // whether the UIWindow spans the content area or the whole frame. For a 1000×700
                // UIWindow, content 1000×672 with frame height 700 scores 0 + min(28, 0) = 0.
                var score =
                    Math.Abs((double)contentLayoutRect.Size.Width - targetWidth) +
                    Math.Min(
                        Math.Abs((double)contentLayoutRect.Size.Height - targetHeight),
                        Math.Abs((double)frame.Size.Height - targetHeight));
                if (score < bestScore)
                {
                    bestScore = score;
                    bestWindow = nsWindow;
                    bestArea = area;
                }

                continue;
            }

            if (area > bestArea)
            {
                bestWindow = nsWindow;
                bestArea = area;
            }
        }

        return bestWindow;
    }
}
