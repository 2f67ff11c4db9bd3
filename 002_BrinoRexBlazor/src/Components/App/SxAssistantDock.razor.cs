/*
 * Renders the assistant as a floating or page-sized overlay whose state comes from an injected
 * assistant controller, and drives a JavaScript module through named calls such as teleportToBody,
 * attach, clampIntoView, playOpen and playClose. Controller change events set closing flags so a
 * panel that has just closed stays rendered until its close animation ends. Each
 * OnAfterRenderAsync compares those flags with the controller's current state to decide which
 * script calls to make. The script calls back through a DotNetObjectReference to report geometry,
 * end the close animation, or open, close, toggle or pop out the assistant. Disposal undoes the
 * script-side setup in reverse order and releases the module and the reference.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using BrinoRex.Blazor.Presentation;
using BrinoRex.Blazor.Services;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components.App;

public class SxAssistantDock : SxComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Added with no value to every element this component writes itself, though not to the child
    /// components it opens.
    /// </summary>
    private const string ScopeAttribute = "brinorex-blazor";

    /// <summary>
    /// Gives one resize handle per side and per corner. Each direction is written into both a
    /// modifier class and the data-assistant-resize attribute.
    /// </summary>
    private static readonly string[] ResizeDirections = ["n", "e", "s", "w", "ne", "nw", "se", "sw"];
    /// <summary>
    /// The order of this array is the order of the dock items in the tab menu.
    /// </summary>
    private static readonly SxAssistantDockPlacement[] AssistantDockPlacements =
        [SxAssistantDockPlacement.Right, SxAssistantDockPlacement.Left, SxAssistantDockPlacement.Top, SxAssistantDockPlacement.Bottom];

    private ElementReference _rootRef;
    private IJSObjectReference? _module;
    private DotNetObjectReference<SxAssistantDock>? _selfRef;
    /// <summary>
    /// Set when the module import fails. InvokeModuleAsync then calls the global SxAssistantDock
    /// functions instead of module exports.
    /// </summary>
    private bool _useGlobal;
    private bool _teleported;
    private bool _attached;
    private bool _bridgeRegistered;
    /// <summary>
    /// Reset whenever the overlay is hidden, so clampIntoView runs once per opening.
    /// </summary>
    private bool _clampedThisOpen;
    /// <summary>
    /// True once playOpen has run for the current opening. It is cleared only by
    /// OnCloseAnimationDone, and HandleControllerChanged uses it to tell a real close from a change
    /// made while already closed.
    /// </summary>
    private bool _wasOpen;
    /// <summary>
    /// While true, the root stays visible and keeps its content even though the controller already
    /// reports it as closed.
    /// </summary>
    private bool _closing;
    private bool _closingWasFloating;
    private bool _lastOverlayWasFloating;
    private bool _closeAnimStarted;
    /// <summary>
    /// Read from the URL at initialization. It hides the header actions and disables the
    /// open-in-new-window menu item.
    /// </summary>
    private bool _isPopout;
    /// <summary>
    /// Guards script callbacks and the close fallback timer that can arrive after disposal has
    /// started.
    /// </summary>
    private bool _disposed;

    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private ISxWindowService WindowService { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private IBrinoRexLocalizer L { get; set; } = default!;
    [Inject] private ISxAssistantController Controller { get; set; } = default!;

    private bool IsFloating => Controller.Mode == SxAssistantPresentation.Floating;
    /// <summary>
    /// Keeps the floating layout and resize handles during the slide-out. For example, choosing
    /// Dock from a floating panel switches Mode to Docked, but _closingWasFloating is still true,
    /// so the panel animates out as floating.
    /// </summary>
    private bool IsFloatingForRender => IsFloating || (_closing && _closingWasFloating);

    private bool IsOverlayPresentation => Controller.Mode is SxAssistantPresentation.Floating or SxAssistantPresentation.Page;

    /// <summary>
    /// Docked mode, like a closed controller, leaves this overlay hidden.
    /// </summary>
    private bool ShouldShowOverlay => Controller.IsOpen && IsOverlayPresentation;

    private string DockTitle => L["Assistant.Title"];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With no available controller nothing is rendered, and OnAfterRenderAsync also returns
        // early, so no script is loaded.
        if (!Controller.IsAvailable)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", RootClass());
        builder.AddAttribute(2, "style", RootStyle());
        builder.AddAttribute(3, "role", "dialog");
        builder.AddAttribute(4, "aria-modal", "false");
        builder.AddAttribute(5, "aria-label", DockTitle);
        builder.AddAttribute(6, "data-sx-agent-surface", "assistant-dock");
        // The hidden attribute stays off while closing so the slide-out animation can be seen.
        builder.AddAttribute(7, "hidden", !ShouldShowOverlay && !_closing);
        builder.AddAttribute(8, ScopeAttribute);
        // The captured reference is the element passed to every script call.
        builder.AddElementReferenceCapture(9, element => _rootRef = element);

        // With no model, only the empty root div is emitted.
        if ((ShouldShowOverlay || _closing) && Controller.Model is { } model)
        {
            builder.OpenElement(10, "header");
            builder.AddAttribute(11, "class", "sx-assistant-dock__chrome");
            // A null value makes Blazor omit the attribute, so only floating panels get a drag
            // handle.
            builder.AddAttribute(12, "data-assistant-drag-handle", IsFloatingForRender ? "true" : null);
            builder.AddAttribute(13, ScopeAttribute);

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "sx-assistant-dock__chrome-title");
            builder.AddAttribute(16, ScopeAttribute);
            builder.OpenComponent<SxIcon>(17);
            builder.AddComponentParameter(18, "Name", "robot");
            builder.AddComponentParameter(19, "ColorKey", "assistant.dock");
            builder.CloseComponent();
            builder.OpenComponent<SxTypography>(20);
            builder.AddComponentParameter(21, "Variant", TypographyVariant.BodyStrong);
            builder.AddAttribute(22, "ChildContent", (RenderFragment)(title => title.AddContent(0, DockTitle)));
            builder.CloseComponent();
            builder.CloseElement();

            // In a popout window the header has no actions, so closing or re-docking is left to
            // the tab menu.
            if (!_isPopout)
            {
                builder.OpenElement(23, "div");
                builder.AddAttribute(24, "class", "sx-assistant-dock__chrome-actions");
                builder.AddAttribute(25, ScopeAttribute);

                AddChromeButton(builder, 26, "table-columns", L["Assistant.DockToSide"],
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => Controller.Dock()), false);

                if (WindowService.IsSupported)
                {
                    AddChromeButton(builder, 27, "up-right-from-square", L["Assistant.OpenInNewWindow"],
                        EventCallback.Factory.Create<MouseEventArgs>(this, OpenInNewWindowAsync), false);
                }

                AddChromeButton(builder, 28, "xmark", L["Assistant.Close"],
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => Controller.Close()), true);

                builder.CloseElement();
            }

            builder.CloseElement();

            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "sx-assistant-dock__body");
            builder.AddAttribute(31, ScopeAttribute);
            builder.OpenComponent<SxAgentWorkspace>(32);
            builder.AddComponentParameter(33, "Model", model);
            builder.AddComponentParameter(34, "ShowHistory", true);
            builder.AddComponentParameter(35, "TabHeaderActions", RenderAssistantDockTabActions(model));
            builder.CloseComponent();
            builder.CloseElement();

            // All eight handles reuse sequence numbers 36 to 40 on each pass of the loop.
            if (IsFloatingForRender)
            {
                foreach (var direction in ResizeDirections)
                {
                    builder.OpenElement(36, "div");
                    builder.AddAttribute(37, "class", "sx-assistant-dock__resize sx-assistant-dock__resize--" + direction);
                    builder.AddAttribute(38, "data-assistant-resize", direction);
                    builder.AddAttribute(39, "aria-hidden", "true");
                    builder.AddAttribute(40, ScopeAttribute);
                    builder.CloseElement();
                }
            }
        }

        builder.CloseElement();
    }

    private static void AddChromeButton(RenderTreeBuilder builder, int sequence, string icon, string ariaLabel, EventCallback<MouseEventArgs> onClick, bool isCloseButton)
    {
        // The region gives each button its own sequence space, so every call can reuse numbers 0
        // to 8 without clashing.
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxButton>(0);
        builder.AddComponentParameter(1, "Appearance", ButtonAppearance.Stealth);
        builder.AddComponentParameter(2, "Shape", ButtonShape.Circular);
        builder.AddComponentParameter(3, "Size", ControlSize.Small);
        builder.AddComponentParameter(4, "IconStart", icon);
        builder.AddComponentParameter(5, "IconOnly", true);
        builder.AddComponentParameter(6, "AriaLabel", ariaLabel);
        // Only the close button carries the data-sx-assistant-close marker.
        if (isCloseButton)
        {
            builder.AddComponentParameter(7, "data-sx-assistant-close", "true");
        }

        builder.AddComponentParameter(8, "OnClick", onClick);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    protected override void OnInitialized()
    {
        Controller.Changed += HandleControllerChanged;
        // A window opened with "assistant=open" in its query is treated as a popout for the whole
        // life of the component.
        _isPopout = ShouldAutoOpenFromUrl();
        if (Controller.IsAvailable && _isPopout)
        {
            // A popout window must never auto-float; it always opens as a page expansion.
            Controller.Expand();
        }
    }

    private bool ShouldAutoOpenFromUrl()
    {
        try
        {
            // The match ignores case, so "?tab=2&Assistant=OPEN" also counts.
            return new Uri(Navigation.Uri).Query.Contains("assistant=open", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // A URI that cannot be parsed is treated as not a popout.
            return false;
        }
    }

    private async Task OpenInNewWindowAsync()
    {
        // The in-page assistant closes only when the window service reports that the new window
        // opened.
        if (await WindowService.OpenInNewWindowAsync(new SxNewWindowRequest(DockTitle, Controller.PopoutStartPath)))
        {
            Controller.Close();
        }
    }

    /// <summary>
    /// Passed to the workspace as TabHeaderActions, so the overflow menu appears in its tab header.
    /// </summary>
    private RenderFragment RenderAssistantDockTabActions(SxAgentWorkspaceModel model)
    {
        return builder =>
        {
            builder.OpenComponent<SxMenuButton>(0);
            builder.AddComponentParameter(1, "TriggerAppearance", ButtonAppearance.Stealth);
            builder.AddComponentParameter(2, "TriggerShape", ButtonShape.Circular);
            builder.AddComponentParameter(3, "TriggerSize", ControlSize.Small);
            builder.AddComponentParameter(4, "TriggerIcon", "ellipsis-vertical");
            builder.AddComponentParameter(5, "TriggerIconOnly", true);
            builder.AddComponentParameter(6, "TriggerAriaLabel", L["Assistant.MoreOptions"]);
            builder.AddComponentParameter(7, "TriggerClass", "sx-assistant-dock__tab-menu-trigger");
            builder.AddComponentParameter(8, "Placement", MenuPlacement.Bottom);
            builder.AddComponentParameter(9, "Alignment", MenuAlignment.End);
            builder.AddAttribute(10, "ChildContent", (RenderFragment)(menu => RenderAssistantDockMenuItems(menu, model)));
            builder.CloseComponent();
        };
    }

    private void RenderAssistantDockMenuItems(RenderTreeBuilder builder, SxAgentWorkspaceModel model)
    {
        builder.OpenComponent<SxMenuItem>(0);
        builder.AddComponentParameter(1, "Text", L["SxAgentWorkspace.CloseCurrent"]);
        builder.AddComponentParameter(2, "Icon", "xmark");
        // With no selected run there is nothing to close, so the item is disabled.
        builder.AddComponentParameter(3, "Disabled", model.SelectedRun is null);
        builder.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create(this, () => model.CloseSelectedRun()));
        builder.CloseComponent();

        builder.OpenComponent<SxDivider>(5);
        builder.CloseComponent();

        // foreach gives each iteration its own dockPlacement, so each item's lambda docks at its
        // own placement.
        foreach (var dockPlacement in AssistantDockPlacements)
        {
            builder.OpenComponent<SxMenuItem>(6);
            builder.AddComponentParameter(7, "Text", GetAssistantDockPlacementText(dockPlacement));
            builder.AddComponentParameter(8, "Icon", GetAssistantDockPlacementIcon(dockPlacement));
            // Checked is false rather than null when the panel is not docked at this placement.
            // For example, a floating panel shows no item checked.
            builder.AddComponentParameter(9, "Checked", (bool?)(Controller.Mode == SxAssistantPresentation.Docked && Controller.DockPlacement == dockPlacement));
            builder.AddComponentParameter(10, "CheckPlacement", SxMenuItemCheckPlacement.End);
            builder.AddComponentParameter(11, "CloseOnClick", (bool?)true);
            builder.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create(this, () => Controller.Dock(dockPlacement)));
            builder.CloseComponent();
        }

        builder.OpenComponent<SxDivider>(13);
        builder.CloseComponent();

        builder.OpenComponent<SxMenuItem>(14);
        builder.AddComponentParameter(15, "Text", L["Assistant.RestoreToWindow"]);
        builder.AddComponentParameter(16, "Icon", "window-restore");
        builder.AddComponentParameter(17, "Disabled", Controller.Mode == SxAssistantPresentation.Floating);
        builder.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create(this, () => Controller.Float()));
        builder.CloseComponent();

        builder.OpenComponent<SxMenuItem>(19);
        builder.AddComponentParameter(20, "Text", L["Assistant.ExpandToPage"]);
        builder.AddComponentParameter(21, "Icon", "window-maximize");
        builder.AddComponentParameter(22, "Disabled", Controller.Mode == SxAssistantPresentation.Page);
        builder.AddComponentParameter(23, "OnClick", EventCallback.Factory.Create(this, () => Controller.Expand()));
        builder.CloseComponent();

        builder.OpenComponent<SxMenuItem>(24);
        builder.AddComponentParameter(25, "Text", L["Assistant.OpenInNewWindow"]);
        builder.AddComponentParameter(26, "Icon", "up-right-from-square");
        // Disabled inside a popout, so the window cannot spawn another popout, and disabled when
        // the window service has no support.
        builder.AddComponentParameter(27, "Disabled", _isPopout || !WindowService.IsSupported);
        builder.AddComponentParameter(28, "OnClick", EventCallback.Factory.Create(this, OpenInNewWindowAsync));
        builder.CloseComponent();

        builder.OpenComponent<SxDivider>(29);
        builder.CloseComponent();

        builder.OpenComponent<SxMenuItem>(30);
        builder.AddComponentParameter(31, "Text", L["Assistant.Close"]);
        builder.AddComponentParameter(32, "Icon", "xmark");
        builder.AddComponentParameter(33, "OnClick", EventCallback.Factory.Create(this, () => Controller.Close()));
        builder.CloseComponent();
    }

    /// <summary>
    /// Any placement other than Left, Top or Bottom falls back to the Right label. The icon switch
    /// below does the same.
    /// </summary>
    private string GetAssistantDockPlacementText(SxAssistantDockPlacement placement) => placement switch
    {
        SxAssistantDockPlacement.Left => L["Assistant.DockLeft"],
        SxAssistantDockPlacement.Top => L["Assistant.DockTop"],
        SxAssistantDockPlacement.Bottom => L["Assistant.DockBottom"],
        _ => L["Assistant.DockRight"]
    };

    private static string GetAssistantDockPlacementIcon(SxAssistantDockPlacement placement) => placement switch
    {
        SxAssistantDockPlacement.Left => "sidebar",
        SxAssistantDockPlacement.Top => "window-maximize",
        SxAssistantDockPlacement.Bottom => "window-minimize",
        _ => "table-columns"
    };

    private void HandleControllerChanged()
    {
        // When the dock closes, run the slide-out animation before the DOM is removed;
        // the JS callback finalizes teardown.
        if (_wasOpen && !ShouldShowOverlay && !_closing)
        {
            // Traced: opening as floating sets _lastOverlayWasFloating to true. After playOpen
            // sets _wasOpen, a close finds ShouldShowOverlay false, so it copies true into
            // _closingWasFloating and starts closing. If the close comes before _wasOpen is set,
            // no close animation runs.
            _closingWasFloating = _lastOverlayWasFloating;
            _closing = true;
        }

        // Recorded on every change while shown, so the last visible mode is known when the close
        // begins.
        if (ShouldShowOverlay)
        {
            _lastOverlayWasFloating = IsFloating;
        }

        // Goes through InvokeAsync because Changed may be raised outside the renderer's
        // synchronization context.
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// sx-is-interactive is dropped while closing, so the panel keeps its open look without
    /// counting as interactive.
    /// </summary>
    private string RootClass() => CombineClass(
        "sx-assistant-dock",
        IsFloatingForRender ? "sx-assistant-dock--floating" : "sx-assistant-dock--page",
        IsFloatingForRender && !Controller.Geometry.Positioned ? "sx-assistant-dock--anchored" : null,
        ShouldShowOverlay || _closing ? "sx-is-open" : "sx-is-closed",
        ShouldShowOverlay && !_closing ? "sx-is-interactive" : null);

    private string? RootStyle()
    {
        if (!IsFloatingForRender)
        {
            return null;
        }

        var geometry = Controller.Geometry;
        // A floating panel without stored geometry gets no inline style and relies on the anchored
        // class for placement.
        if (!geometry.Positioned)
        {
            return null;
        }

        return $"width: {Px(geometry.Width)}; height: {Px(geometry.Height)}; left: {Px(geometry.X)}; top: {Px(geometry.Y)}; right: auto; bottom: auto;";
    }

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator. For example, 10.126 becomes
    /// "10.13px" and 300 becomes "300px".
    /// </summary>
    private static string Px(double value) => value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "px";

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_disposed || !Controller.IsAvailable)
        {
            return;
        }

        // Order matters. Every call goes through InvokeModuleAsync, which does nothing until
        // EnsureModuleAsync has set either the module or the global fallback. _selfRef is created
        // in EnsureTeleportedAsync, so registering the bridge must come after it.
        await EnsureModuleAsync();
        await EnsureTeleportedAsync();

        // The bridge is registered at most once per component lifetime and is unregistered in
        // DisposeAsync.
        if (!_bridgeRegistered && _selfRef is not null)
        {
            _bridgeRegistered = true;
            await InvokeModuleAsync("registerExternalBridge", _selfRef);
        }

        // Drag and resize handlers are attached only while a floating panel is shown. During a
        // close animation they are already detached.
        var wantsInteractions = ShouldShowOverlay && IsFloating;
        if (wantsInteractions && !_attached)
        {
            await InvokeModuleAsync("attach", _rootRef, _selfRef);
            _attached = true;
        }
        else if (!wantsInteractions && _attached)
        {
            await InvokeModuleAsync("detach", _rootRef);
            _attached = false;
        }

        // This runs when the overlay is shown and _wasOpen is false, which happens on the first
        // opening or after OnCloseAnimationDone has cleared the close state.
        if (ShouldShowOverlay && !_wasOpen)
        {
            // Reopening dismisses an in-flight close animation.
            await InvokeModuleAsync("cancelAnimations", _rootRef);
        }

        if (wantsInteractions && !_clampedThisOpen)
        {
            _clampedThisOpen = true;
            // Reports the clamped geometry back via OnGeometryChanged when it moves the panel.
            await InvokeModuleAsync("clampIntoView", _rootRef, _selfRef);
        }
        else if (!ShouldShowOverlay)
        {
            // Clearing this while hidden lets the next opening clamp the panel again.
            _clampedThisOpen = false;
        }

        // playOpen and playClose each run once per cycle: _wasOpen guards the first and
        // _closeAnimStarted the second.
        if (ShouldShowOverlay && !_wasOpen)
        {
            _wasOpen = true;
            await InvokeModuleAsync("playOpen", _rootRef);
        }
        else if (_closing && !_closeAnimStarted)
        {
            _closeAnimStarted = true;
            await InvokeModuleAsync("playClose", _rootRef, _selfRef);
            // The fallback is not awaited, so the render pass finishes while the timer runs.
            _ = CloseFallbackAsync();
        }
    }

    private async Task CloseFallbackAsync()
    {
        // Safety net in case the JS completion callback never fires.
        await Task.Delay(280);
        // If the script callback already ended the close, _closing is false and this does nothing,
        // so ending the close twice is avoided.
        if (!_disposed && _closing)
        {
            OnCloseAnimationDone();
        }
    }

    [JSInvokable]
    public void OnCloseAnimationDone()
    {
        if (_disposed)
        {
            return;
        }

        _closing = false;
        _closingWasFloating = false;
        _lastOverlayWasFloating = false;
        _closeAnimStarted = false;
        _wasOpen = false;
        InvokeAsync(StateHasChanged);
    }

    private async Task EnsureModuleAsync()
    {
        if (_module is not null || _useGlobal)
        {
            return;
        }

        try
        {
            // The path follows the _content convention for static assets shipped in a Razor class
            // library.
            _module = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/BrinoRex.Blazor/js/sx-assistant-dock.js");
        }
        catch (Exception exception) when (exception is JSException or InvalidOperationException or JSDisconnectedException)
        {
            // Import failure is not retried. From here on every call uses the global functions.
            _useGlobal = true;
        }
    }

    private async Task EnsureTeleportedAsync()
    {
        if (_teleported)
        {
            return;
        }

        // The reference is created once and reused for the bridge, attach, clamp and close calls.
        _selfRef ??= DotNetObjectReference.Create(this);

        try
        {
            // If this call throws, _teleported stays false and the next render tries again.
            await InvokeModuleAsync("teleportToBody", _rootRef);
            _teleported = true;
        }
        catch (Exception exception) when (exception is JSException or InvalidOperationException or JSDisconnectedException)
        {
            // Keep rendering in place when the dock script cannot run.
        }
    }

    /// <summary>
    /// When neither the module nor the global fallback is set, the call silently does nothing.
    /// </summary>
    private async Task InvokeModuleAsync(string identifier, params object?[] args)
    {
        if (_useGlobal)
        {
            await JS.InvokeVoidAsync($"SxAssistantDock.{identifier}", args);
        }
        else if (_module is not null)
        {
            await _module.InvokeVoidAsync(identifier, args);
        }
    }

    [JSInvokable]
    public void OnGeometryChanged(double x, double y, double width, double height)
    {
        if (_disposed)
        {
            return;
        }

        Controller.SetSize(width, height);
        Controller.SetPosition(x, y);
    }

    [JSInvokable]
    public void ToggleFromExternal()
    {
        if (!_disposed)
        {
            Controller.Toggle();
        }
    }

    [JSInvokable]
    public void OpenFromExternal()
    {
        if (!_disposed)
        {
            Controller.Open();
        }
    }

    [JSInvokable]
    public void CloseFromExternal()
    {
        if (!_disposed)
        {
            Controller.Close();
        }
    }

    [JSInvokable]
    public Task PopOutFromExternal()
    {
        // After disposal this returns an already completed task, so the script's await still ends.
        return _disposed ? Task.CompletedTask : OpenInNewWindowAsync();
    }

    public async ValueTask DisposeAsync()
    {
        // Set first, so callbacks and the fallback timer that arrive during the awaits below are
        // ignored.
        _disposed = true;
        Controller.Changed -= HandleControllerChanged;
        try
        {
            // Teardown runs in reverse order of setup: unregister the bridge, detach the handlers,
            // restore the element, then release the module.
            if (_bridgeRegistered)
            {
                await InvokeModuleAsync("unregisterExternalBridge");
            }

            if (_attached)
            {
                await InvokeModuleAsync("detach", _rootRef);
            }

            if (_teleported)
            {
                await InvokeModuleAsync("restoreFromBody", _rootRef);
            }

            if (_module is not null)
            {
                await _module.DisposeAsync();
            }
        }
        catch (Exception exception) when (exception is JSException or InvalidOperationException or JSDisconnectedException)
        {
            // Circuit is gone; JS-side cleanup is best effort.
        }
        finally
        {
            // In finally, so the .NET reference is released even when a script call throws.
            _selfRef?.Dispose();
        }
    }
}
