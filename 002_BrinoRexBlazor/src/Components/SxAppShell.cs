/*
 * Renders the assistant companion through render-tree builders, either docked in an SxSplitter
 * beside the shell workspace or as a drawer surface, together with its tab title and action menu.
 * The assistant's stored dock size is clamped by GetAssistantPaneSize and turned into CSS pixel
 * strings by CssPx; these feed the splitter's Panel2 limits, the drawer width and the shell's
 * custom properties. When the splitter is resized, the new size is written back into _assistant,
 * which closes the loop between layout and state. The rest computes the class and style strings
 * for the shell, sidebar, main area, routes and status bar, and exposes the sidebar toggle.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Localization;
using BrinoRex.Blazor.Services;
using BrinoRex.Blazor.Models;
using BrinoRex.Core;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Http;
using NavigationManager = Microsoft.AspNetCore.Components.NavigationManager;
using BrinoRex.Blazor.Presentation;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Complete application shell with sidebar, navigation, and content area
/// </summary>
public partial class SxAppShell : SxComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Side placements (Left, Right) give a horizontal splitter, and Top and Bottom a vertical one.
    /// Reverse is true for the leading placements, Left and Top. The workspace goes in Panel1 with
    /// no fixed size or max and a 0px min, so it takes whatever space is left. The assistant goes
    /// in Panel2, whose size and bounds all come from the clamped dock size and
    /// AssistantPaneMinSize/AssistantPaneMaxSize.
    /// </summary>
    private RenderFragment RenderAssistantDockedSplitter(SxAssistantDockPlacement placement)
    {
        return builder =>
        {
            var orientation = IsAssistantDockSidePlacement(placement)
                ? StackOrientation.Horizontal
                : StackOrientation.Vertical;

            // Sequence numbers are fixed literals so Blazor's diff can match each parameter across
            // renders; renumbering or reordering them changes how updates are matched.
            builder.OpenComponent<SxSplitter>(0);
            builder.AddComponentParameter(1, "Id", GetAssistantSplitterId());
            builder.AddComponentParameter(2, "Class", GetAssistantSplitterHostClass(placement));
            builder.AddComponentParameter(3, "Orientation", orientation);
            builder.AddComponentParameter(4, "Reverse", IsAssistantDockLeadingPlacement(placement));
            builder.AddComponentParameter(5, "Appearance", SplitterAppearance.Handle);
            builder.AddComponentParameter(6, "BarVisible", true);
            builder.AddComponentParameter(7, "ShowHandleWhenInactive", false);
            builder.AddComponentParameter(8, "BarGapSize", ControlSize.Small);
            builder.AddComponentParameter(9, "BarGapSides", SplitterGapSides.Both);
            builder.AddComponentParameter(10, "Panel1Size", GetAssistantSplitterPanel1Size(placement));
            builder.AddComponentParameter(11, "Panel2Size", GetAssistantSplitterPanel2Size(placement));
            builder.AddComponentParameter(12, "Panel1MinSize", GetAssistantSplitterPanel1MinSize(placement));
            builder.AddComponentParameter(13, "Panel1MaxSize", GetAssistantSplitterPanel1MaxSize(placement));
            builder.AddComponentParameter(14, "Panel2MinSize", GetAssistantSplitterPanel2MinSize(placement));
            builder.AddComponentParameter(15, "Panel2MaxSize", GetAssistantSplitterPanel2MaxSize(placement));
            builder.AddComponentParameter(16, "UpdatePositionWhileDragging", false);
            builder.AddComponentParameter(17, "AriaLabel", L["Assistant.ResizePane"]);
            // The lambda captures the placement this splitter was rendered for, so the handler
            // gets it alongside the new panel sizes.
            builder.AddComponentParameter(18, "PanelSizesChanged",
                EventCallback.Factory.Create<SxSplitterPanelSizesChangedEventArgs>(this, args => HandleAssistantSplitterPanelSizesChanged(placement, args)));
            builder.AddComponentParameter(19, "Panel1", (RenderFragment)(panel =>
            {
                panel.AddContent(0, RenderShellWorkspace());
            }));
            builder.AddComponentParameter(20, "Panel2", (RenderFragment)(panel =>
            {
                // The "pane" surface is anything other than "drawer", so this renders the docked
                // variant with no title in the tab header.
                panel.AddContent(0, RenderAssistantCompanion("pane", placement));
            }));
            builder.CloseComponent();
        };
    }

    /// <summary>
    /// Emits nothing at all when there is no assistant or it has no model. The surface string picks
    /// the drawer or docked classes and the data attribute. For example, "drawer" at Left gives the
    /// classes sx-shell-assistant-pane--drawer and sx-shell-assistant-pane--left, plus
    /// data-sx-agent-surface "assistant-drawer". The surface comparison ignores case.
    /// </summary>
    private RenderFragment RenderAssistantCompanion(string surface, SxAssistantDockPlacement placement)
    {
        return builder =>
        {
            // The property pattern null-checks _assistant and Model in one step and binds model,
            // which the nested action lambdas capture.
            if (_assistant?.Model is not { } model)
            {
                return;
            }

            var isDrawer = string.Equals(surface, "drawer", StringComparison.OrdinalIgnoreCase);
            var placementName = GetAssistantDockPlacementName(placement);
            builder.OpenElement(0, "aside");
            builder.AddAttribute(1, "class", CombineClass("sx-shell-companion-zone", $"sx-shell-companion-zone--{placementName}", "sx-shell-assistant-pane", isDrawer ? "sx-shell-assistant-pane--drawer" : "sx-shell-assistant-pane--docked", $"sx-shell-assistant-pane--{placementName}"));
            builder.AddAttribute(2, "role", "complementary");
            builder.AddAttribute(3, "aria-label", L["Assistant.Title"]);
            builder.AddAttribute(4, "data-sx-agent-surface", "assistant-" + surface);
            builder.AddAttribute(5, "data-assistant-dock-placement", placementName);
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "sx-shell-assistant-pane__body");
            builder.OpenComponent<SxAgentWorkspace>(8);
            builder.AddComponentParameter(9, "Model", model);
            builder.AddComponentParameter(10, "ShowHistory", true);
            // Only the drawer shows the robot-icon title; the docked pane passes null and leaves
            // the leading header slot empty.
            builder.AddComponentParameter(11, "TabHeaderLeading", isDrawer ? RenderAssistantCompanionTabTitle() : null);
            builder.AddComponentParameter(12, "TabHeaderActions", RenderAssistantCompanionTabActions(model, isDrawer, placement));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        };
    }

    private RenderFragment RenderAssistantCompanionTabTitle()
    {
        return builder =>
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "sx-shell-assistant-pane__tab-title");
            builder.OpenComponent<SxIcon>(2);
            builder.AddComponentParameter(3, "Name", "robot");
            builder.AddComponentParameter(4, "ColorKey", "assistant.shell-pane");
            builder.CloseComponent();
            builder.OpenComponent<SxTypography>(5);
            builder.AddComponentParameter(6, "Variant", TypographyVariant.BodyStrong);
            builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(content =>
            {
                content.AddContent(0, L["Assistant.Title"]);
            }));
            builder.CloseComponent();
            builder.CloseElement();
        };
    }

    /// <summary>
    /// In the drawer, a standalone close button comes before the overflow menu. The menu then holds
    /// close-current-run, one checkable item per dock placement, restore-to-window (docked only),
    /// expand, open-in-new-window (when supported) and close, in groups separated by dividers.
    /// </summary>
    private RenderFragment RenderAssistantCompanionTabActions(SxAgentWorkspaceModel model, bool isDrawer, SxAssistantDockPlacement placement)
    {
        return builder =>
        {
            if (isDrawer)
            {
                builder.OpenComponent<SxButton>(0);
                builder.AddComponentParameter(1, "Appearance", ButtonAppearance.Stealth);
                builder.AddComponentParameter(2, "Shape", ButtonShape.Circular);
                builder.AddComponentParameter(3, "Size", ControlSize.Small);
                builder.AddComponentParameter(4, "IconStart", "xmark");
                builder.AddComponentParameter(5, "IconOnly", true);
                builder.AddComponentParameter(6, "Class", "sx-shell-assistant-pane__tab-action");
                builder.AddComponentParameter(7, "AriaLabel", L["Assistant.Close"]);
                builder.AddComponentParameter(8, "data-sx-assistant-close", "true");
                builder.AddComponentParameter(9, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _assistant?.Close()));
                builder.CloseComponent();
            }

            builder.OpenComponent<SxMenuButton>(10);
            builder.AddComponentParameter(11, "TriggerAppearance", ButtonAppearance.Stealth);
            builder.AddComponentParameter(12, "TriggerShape", ButtonShape.Circular);
            builder.AddComponentParameter(13, "TriggerSize", ControlSize.Small);
            builder.AddComponentParameter(14, "TriggerIcon", "ellipsis-vertical");
            builder.AddComponentParameter(15, "TriggerIconOnly", true);
            builder.AddComponentParameter(16, "TriggerAriaLabel", L["Assistant.MoreOptions"]);
            builder.AddComponentParameter(17, "TriggerClass", "sx-shell-assistant-pane__menu-trigger sx-shell-assistant-pane__tab-action");
            builder.AddComponentParameter(18, "Placement", MenuPlacement.Bottom);
            builder.AddComponentParameter(19, "Alignment", MenuAlignment.End);
            builder.AddComponentParameter(20, "ChildContent", (RenderFragment)(menu =>
            {
                menu.OpenComponent<SxMenuItem>(0);
                menu.AddComponentParameter(1, "Text", L["SxAgentWorkspace.CloseCurrent"]);
                menu.AddComponentParameter(2, "Icon", "xmark");
                // Close-current is disabled while no run is selected, so CloseSelectedRun is only
                // offered when there is a run to close.
                menu.AddComponentParameter(3, "Disabled", model.SelectedRun is null);
                menu.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create(this, () => model.CloseSelectedRun()));
                menu.CloseComponent();

                menu.OpenComponent<SxDivider>(5);
                menu.CloseComponent();

                // Each iteration reuses sequence numbers 6–12. Blazor accepts repeated sequence
                // numbers inside a loop and matches the items by position, without keys.
                foreach (var dockPlacement in AssistantDockPlacements)
                {
                    menu.OpenComponent<SxMenuItem>(6);
                    menu.AddComponentParameter(7, "Text", GetAssistantDockPlacementText(dockPlacement));
                    menu.AddComponentParameter(8, "Icon", GetAssistantDockPlacementIcon(dockPlacement));
                    // An item is checked when it equals the placement this pane was rendered with,
                    // so the menu reflects the current dock side.
                    menu.AddComponentParameter(9, "Checked", (bool?)(placement == dockPlacement));
                    menu.AddComponentParameter(10, "CheckPlacement", SxMenuItemCheckPlacement.End);
                    menu.AddComponentParameter(11, "CloseOnClick", (bool?)true);
                    // A C# foreach gives each iteration its own dockPlacement variable, so each
                    // item's callback docks to its own placement and not to the last one in the
                    // loop.
                    menu.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create(this, () => SetAssistantDockPlacement(dockPlacement)));
                    menu.CloseComponent();
                }

                menu.OpenComponent<SxDivider>(13);
                menu.CloseComponent();

                // Restore-to-window is offered only for the docked pane, not the drawer.
                if (!isDrawer)
                {
                    menu.OpenComponent<SxMenuItem>(14);
                    menu.AddComponentParameter(15, "Text", L["Assistant.RestoreToWindow"]);
                    menu.AddComponentParameter(16, "Icon", "window-restore");
                    menu.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create(this, () => _assistant?.Float()));
                    menu.CloseComponent();
                }

                menu.OpenComponent<SxMenuItem>(18);
                menu.AddComponentParameter(19, "Text", L["Assistant.ExpandToPage"]);
                menu.AddComponentParameter(20, "Icon", "window-maximize");
                menu.AddComponentParameter(21, "OnClick", EventCallback.Factory.Create(this, () => _assistant?.Expand()));
                menu.CloseComponent();

                // The window service is resolved at render time; the item appears only when a
                // service is registered and reports IsSupported.
                var windowService = GetWindowService();
                if (windowService != null && windowService.IsSupported)
                {
                    menu.OpenComponent<SxMenuItem>(22);
                    menu.AddComponentParameter(23, "Text", L["Assistant.OpenInNewWindow"]);
                    menu.AddComponentParameter(24, "Icon", "up-right-from-square");
                    menu.AddComponentParameter(25, "OnClick", EventCallback.Factory.Create(this, OpenAssistantInNewWindowAsync));
                    menu.CloseComponent();
                }

                menu.OpenComponent<SxDivider>(26);
                menu.CloseComponent();

                menu.OpenComponent<SxMenuItem>(27);
                menu.AddComponentParameter(28, "Text", L["Assistant.Close"]);
                menu.AddComponentParameter(29, "Icon", "xmark");
                menu.AddComponentParameter(30, "OnClick", EventCallback.Factory.Create(this, () => _assistant?.Close()));
                menu.CloseComponent();
            }));
            builder.CloseComponent();
        };
    }

    /// <summary>
    /// Delegates to the assistant, which holds the placement; with no assistant this does nothing.
    /// </summary>
    private void SetAssistantDockPlacement(SxAssistantDockPlacement placement)
    {
        _assistant?.Dock(placement);
    }

    /// <summary>
    /// Caps the drawer at its container's width. For example, a dock size of 500 gives "min(100%,
    /// 500px)".
    /// </summary>
    private string GetAssistantDrawerWidth()
    {
        return $"min(100%, {CssPx(GetAssistantPaneSize())})";
    }

    /// <summary>
    /// Falls back to 420 when the null-conditional yields null, for instance when there is no
    /// assistant. The result is then clamped: a stored size below AssistantPaneMinSize comes back
    /// as that minimum. Every pixel value derived from the pane size goes through here, so clamping
    /// happens on read.
    /// </summary>
    private double GetAssistantPaneSize()
    {
        var size = _assistant?.DockSize ?? 420;
        return Math.Clamp(size, AssistantPaneMinSize, AssistantPaneMaxSize);
    }

    /// <summary>
    /// The splitter id is built from _shellId, so shells with different ids get distinct splitter
    /// ids.
    /// </summary>
    private string GetAssistantSplitterId() => $"{_shellId}-assistant-splitter";

    private string GetAssistantSplitterHostClass(SxAssistantDockPlacement placement)
    {
        return CombineClass(
            "sx-shell-assistant-splitter",
            $"sx-shell-assistant-splitter--{GetAssistantDockPlacementName(placement)}",
            IsAssistantDockSidePlacement(placement) ? "sx-shell-assistant-splitter--side" : "sx-shell-assistant-splitter--block");
    }

    /// <summary>
    /// Panel1 has no explicit size; leaving it null lets it fill the space the assistant panel
    /// doesn't use.
    /// </summary>
    private string? GetAssistantSplitterPanel1Size(SxAssistantDockPlacement placement)
    {
        return null;
    }

    private string GetAssistantSplitterPanel2Size(SxAssistantDockPlacement placement)
    {
        return CssPx(GetAssistantPaneSize());
    }

    private string GetAssistantSplitterPanel1MinSize(SxAssistantDockPlacement placement)
    {
        return "0px";
    }

    private string? GetAssistantSplitterPanel1MaxSize(SxAssistantDockPlacement placement)
    {
        return null;
    }

    private string GetAssistantSplitterPanel2MinSize(SxAssistantDockPlacement placement)
    {
        return CssPx(AssistantPaneMinSize);
    }

    private string GetAssistantSplitterPanel2MaxSize(SxAssistantDockPlacement placement)
    {
        return CssPx(AssistantPaneMaxSize);
    }

    /// <summary>
    /// Events that arrive after disposal are ignored. A NaN, infinite, zero or negative Panel2 size
    /// is dropped, so a bad measurement can't overwrite the stored dock size. A valid size is
    /// stored unclamped and clamped later by GetAssistantPaneSize. The navbar height sync flag is
    /// set because the pane resize can change the layout.
    /// </summary>
    private void HandleAssistantSplitterPanelSizesChanged(SxAssistantDockPlacement placement, SxSplitterPanelSizesChangedEventArgs args)
    {
        if (_isDisposed)
        {
            return;
        }

        var paneSize = args.Panel2Size;
        if (!double.IsNaN(paneSize) && !double.IsInfinity(paneSize) && paneSize > 0)
        {
            _assistant?.SetDockSize(paneSize);
            _navbarHeightSyncDirty = true;
        }
    }

    private static bool IsAssistantDockSidePlacement(SxAssistantDockPlacement placement)
    {
        // Left and Right are the side placements; they decide the splitter orientation and the
        // --side versus --block class.
        return placement is SxAssistantDockPlacement.Left or SxAssistantDockPlacement.Right;
    }

    private static bool IsAssistantDockLeadingPlacement(SxAssistantDockPlacement placement)
    {
        // Left and Top are the leading placements, passed as the splitter's Reverse parameter.
        return placement is SxAssistantDockPlacement.Left or SxAssistantDockPlacement.Top;
    }

    /// <summary>
    /// Any value other than Left, Top or Bottom falls back to Right, as the icon and name mappings
    /// below also do.
    /// </summary>
    private string GetAssistantDockPlacementText(SxAssistantDockPlacement placement)
    {
        return placement switch
        {
            SxAssistantDockPlacement.Left => L["Assistant.DockLeft"],
            SxAssistantDockPlacement.Top => L["Assistant.DockTop"],
            SxAssistantDockPlacement.Bottom => L["Assistant.DockBottom"],
            _ => L["Assistant.DockRight"],
        };
    }

    private static string GetAssistantDockPlacementIcon(SxAssistantDockPlacement placement)
    {
        return placement switch
        {
            SxAssistantDockPlacement.Left => "arrow-left",
            SxAssistantDockPlacement.Top => "arrow-up",
            SxAssistantDockPlacement.Bottom => "arrow-down",
            _ => "arrow-right",
        };
    }

    private static string GetAssistantDockPlacementName(SxAssistantDockPlacement placement)
    {
        return placement switch
        {
            SxAssistantDockPlacement.Left => "left",
            SxAssistantDockPlacement.Top => "top",
            SxAssistantDockPlacement.Bottom => "bottom",
            _ => "right",
        };
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator whatever the UI culture is, and "0.##"
    /// keeps at most two decimals. For example, 420.456 gives "420.46px" and 300 gives "300px".
    /// </summary>
    private static string CssPx(double value)
    {
        return value.ToString("0.##", CultureInfo.InvariantCulture) + "px";
    }

    /// <summary>
    /// Opening the drawer calls Dock() with no placement argument; closing it closes the assistant.
    /// No async work is done, so a completed task is returned.
    /// </summary>
    private Task HandleAssistantDrawerOpenChanged(bool isOpen)
    {
        if (isOpen)
        {
            _assistant?.Dock();
        }
        else
        {
            _assistant?.Close();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns quietly when there is no assistant or no supported window service. The in-shell
    /// assistant is closed only when OpenInNewWindowAsync reports success, so a failed pop-out
    /// leaves the current pane open.
    /// </summary>
    private async Task OpenAssistantInNewWindowAsync()
    {
        if (_assistant is null)
        {
            return;
        }

        if (GetWindowService() is not { IsSupported: true } windowService)
        {
            return;
        }

        // The new window gets the localized assistant title and opens at the assistant's
        // PopoutStartPath.
        var request = new SxNewWindowRequest(L["Assistant.Title"], _assistant.PopoutStartPath);
        if (await windowService.OpenInNewWindowAsync(request))
        {
            _assistant.Close();
        }
    }

    /// <summary>
    /// GetService returns null when nothing is registered, which is why callers check for null
    /// before using the result.
    /// </summary>
    private ISxWindowService? GetWindowService()
    {
        return ServiceProvider.GetService<ISxWindowService>();
    }

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the renderer's synchronization context, so the assistant
    /// can raise its change notification from any thread. The returned task is discarded.
    /// </summary>
    private void HandleAssistantChanged()
    {
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Uses ErrorBoundarySafeRoute when set. Otherwise it uses InitialRoute, or "/" when that is
    /// blank too. Whichever is chosen goes through NormalizeRoute.
    /// </summary>
    private string GetErrorBoundarySafeRoute()
    {
        if (!string.IsNullOrWhiteSpace(ErrorBoundarySafeRoute))
        {
            return NormalizeRoute(ErrorBoundarySafeRoute);
        }
        return NormalizeRoute(string.IsNullOrWhiteSpace(InitialRoute) ? "/" : InitialRoute!);
    }

    /// <summary>
    /// Combines modifier classes from the current layout state. The current breakpoint's name,
    /// lowercased, becomes an sx-layout- class. sx-rail-hidden is added only when the sidebar is
    /// collapsed and the rail is not shown. Exactly one of the two overlay classes is always
    /// present.
    /// </summary>
    private string GetShellClass()
    {
        return CombineClass(
            "sx-app-shell",
            $"sx-layout-{_currentBreakpoint.ToString().ToLower()}",
            IsEffectiveCollapsed ? "sx-is-collapsed" : null,
            IsEffectiveCollapsed && !ShouldShowRail ? "sx-rail-hidden" : null,
            IsDrawerActuallyOpen ? "sx-is-sidebar-open" : null,
            DrawerOverlayMode == SxAppShellDrawerOverlayMode.Hidden ? "sx-overlay-hidden" : "sx-overlay-transparent",
            IsDisabled ? "sx-is-disabled" : null,
            IsInsetStyle ? "sx-sidebar-inset" : null,
            WindowModeClass,
            _isTaskOverviewOpen ? "sx-task-overview-open" : null,
            IsAssistantCompanionDocked ? "sx-assistant-companion-open" : null,
            IsAssistantCompanionDrawer ? "sx-assistant-companion-drawer-open" : null,
            ShowWindowModeSidebarHeader ? "sx-winmode-has-sidebar-header" : null,
            HasNativeWindowModeHeader ? "sx-winmode-native-header" : null);
    }

    /// <summary>
    /// Container sizing fills the parent with 100%, otherwise the shell uses the viewport units. A
    /// blank CollapsedWidth falls back to the icon slot plus twice the rail padding; in window mode
    /// that fallback is wrapped in --sx-winmode-collapsed-width so window mode can override it.
    /// Both assistant variables come from the same clamped pane size.
    /// </summary>
    private string GetShellStyle()
    {
        var heightValue = SizingMode == SxAppShellSizingMode.Container ? "100%" : "100vh";
        var widthValue = SizingMode == SxAppShellSizingMode.Container ? "100%" : "100vw";
        var collapsedWidthValue = string.IsNullOrWhiteSpace(CollapsedWidth)
            ? (ApplyWindowMode
                ? "var(--sx-winmode-collapsed-width, calc(var(--sx-nav-menu-icon-slot) + var(--sx-shell-rail-pad-x) + var(--sx-shell-rail-pad-x)))"
                : "calc(var(--sx-nav-menu-icon-slot) + var(--sx-shell-rail-pad-x) + var(--sx-shell-rail-pad-x))")
            : CollapsedWidth;
        return CombineStyle(
            $"--sx-shell-sidebar-width: {_sidebarWidth}px",
            $"--sx-shell-collapsed-width: {collapsedWidthValue}",
            $"--sx-shell-assistant-width: {CssPx(GetAssistantPaneSize())}",
            $"--sx-shell-assistant-size: {CssPx(GetAssistantPaneSize())}",
            $"--sx-shell-height: {heightValue}",
            $"--sx-shell-width: {widthValue}");
    }

    /// <summary>
    /// The intent name is lowercased into a modifier; for example, Warning gives
    /// sx-shell-status-bar--warning.
    /// </summary>
    private string GetStatusBarClass(SxStatusBarSnapshot status)
    {
        return CombineClass(
            "sx-shell-status-bar",
            "sx-shell-status-bar--service",
            $"sx-shell-status-bar--{status.Intent.ToString().ToLowerInvariant()}");
    }

    /// <summary>
    /// An explicit icon wins. Next comes progress: a null Progress with HasProgress set shows
    /// "spinner", and a known value shows "arrows-rotate". Otherwise the icon follows the intent,
    /// with "circle-info" for any intent other than Success, Warning or Error.
    /// </summary>
    private static string GetStatusBarIcon(SxStatusBarSnapshot status)
    {
        if (!string.IsNullOrWhiteSpace(status.Icon))
        {
            return status.Icon!;
        }

        if (status.HasProgress)
        {
            return status.Progress is null ? "spinner" : "arrows-rotate";
        }

        return status.Intent switch
        {
            MessageIntent.Success => "circle-check",
            MessageIntent.Warning => "triangle-exclamation",
            MessageIntent.Error => "circle-xmark",
            _ => "circle-info",
        };
    }

    /// <summary>
    /// Each status color falls back to a palette variable when the semantic variable is undefined.
    /// Intents other than the three listed use the brand foreground.
    /// </summary>
    private static string GetStatusBarProgressColor(MessageIntent intent)
    {
        return intent switch
        {
            MessageIntent.Success => "var(--sx-color-status-success-foreground-1, var(--sx-colorPaletteGreenForeground1))",
            MessageIntent.Warning => "var(--sx-color-status-warning-foreground-1, var(--sx-colorPaletteYellowForeground1))",
            MessageIntent.Error => "var(--sx-color-status-danger-foreground-1, var(--sx-colorPaletteRedForeground1))",
            _ => "var(--sx-color-brand-foreground-1)",
        };
    }

    /// <summary>
    /// A collapsed sidebar uses the shared collapsed-width variable; an expanded one uses the pixel
    /// width from _sidebarWidth.
    /// </summary>
    private string GetSidebarStyle()
    {
        if (IsEffectiveCollapsed)
        {
            return GetCollapsedSidebarStyle();
        }

        return $"width: {_sidebarWidth}px;";
    }

    private string GetCollapsedSidebarStyle()
    {
        // Setting width, min-width and max-width to the same variable pins the collapsed rail to
        // exactly that width.
        return "width: var(--sx-shell-collapsed-width); min-width: var(--sx-shell-collapsed-width); max-width: var(--sx-shell-collapsed-width);";
    }

    /// <summary>
    /// The inset style turns the sidebar into a fully rounded safe surface; hidden adds the hidden
    /// modifier.
    /// </summary>
    private string GetSidebarClass(bool hidden = false)
    {
        return CombineClass(
            "sx-shell-sidebar",
            hidden ? "sx-shell-sidebar--hidden" : null,
            IsInsetStyle ? "sx-safe-surface" : null,
            IsInsetStyle ? "sx-safe-surface--all-rounded" : null);
    }

    private string GetMainClass()
    {
        return CombineClass(
            "sx-shell-main",
            IsInsetStyle ? "sx-safe-surface" : null,
            IsInsetStyle ? "sx-safe-surface--all-rounded" : null);
    }

    /// <summary>
    /// The active entry gets the active modifier and every other entry the hidden one. The inset
    /// style adds the safe-surface content classes, omitting the top.
    /// </summary>
    private string GetRouteClass(bool isActiveEntry)
    {
        return CombineClass(
            "sx-shell-route",
            IsInsetStyle ? "sx-safe-surface__content" : null,
            IsInsetStyle ? "sx-safe-surface__content--omit-top" : null,
            isActiveEntry ? "sx-shell-route--active" : "sx-shell-route--hidden");
    }

    /// <summary>
    /// A synchronous wrapper for callers that can't await; the task from ToggleSidebarAsync is
    /// discarded.
    /// </summary>
    public void ToggleSidebar()
    {
        _ = ToggleSidebarAsync();
    }

    /// <summary>
    /// Toggling the sidebar is delegated to ToggleCollapsedAsync with true as its argument.
    /// </summary>
    public Task ToggleSidebarAsync()
    {
        return ToggleCollapsedAsync(true);
    }
}
