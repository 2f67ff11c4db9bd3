/*
 * Renders a tooltip that either wraps its child content as the trigger or attaches to an element
 * found by AnchorId, and loads a JavaScript module on demand to position it and to bind that
 * external element. Hover, focus, click and Escape events set interaction flags and start
 * cancellable show or hide delays; when a delay completes, ShowTooltipAsync or HideTooltipAsync
 * flips _isVisible, raises the matching callback and requests a render. Each OnAfterRenderAsync
 * then imports the module if needed, reconciles the external-anchor binding, and either positions
 * and watches the bubble or stops the watch. One semaphore serializes the module import and
 * another serializes every binding and position-watch call, while a generation counter marks
 * in-flight binds as stale. Disposal invalidates the generation, waits for both gates, unbinds and
 * releases the module, and disposes the .NET callback reference last.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using BrinoRex.Blazor.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// A component for displaying a tooltip.
/// </summary>
public class SxTooltip : SxComponentBase, IAsyncDisposable
{
    /// <summary>
    /// The default delay in milliseconds before the tooltip appears.
    /// </summary>
    public const int DefaultShowDelay = 300;

    /// <summary>
    /// The default delay in milliseconds before the tooltip disappears.
    /// </summary>
    public const int DefaultHideDelay = 150;

    /// <summary>
    /// Used only for the module import; every later JS call goes through _module.
    /// </summary>
    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Unique per instance and free of hyphens because of the "N" format. It serves as the bubble's
    /// DOM id, as the aria-describedby target, and as the key passed to every module call such as
    /// bind, unbind and watch.
    /// </summary>
    private readonly string _tooltipId = "sx-tooltip-" + Guid.NewGuid().ToString("N");
    internal static readonly string ModulePath = BrinoRexJsModulePaths.ForHost("./_content/BrinoRex.Blazor/js/sx-tooltip.js?v=2026_07_12_1");
    /// <summary>
    /// Serializes the module import so overlapping render passes cannot import twice. Disposal
    /// waits on this gate so that an import already in flight finishes first.
    /// </summary>
    private readonly SemaphoreSlim _moduleInitializationGate = new(1, 1);
    /// <summary>
    /// Serializes every JS call that binds, unbinds, positions or watches. _boundAnchorId and
    /// _positionWatchActive are therefore only read and changed by one operation at a time.
    /// </summary>
    private readonly SemaphoreSlim _externalBindingGate = new(1, 1);

    /// <summary>
    /// The content of the tooltip.
    /// </summary>
    [Parameter]
    public string Content { get; set; } = "";

    /// <summary>
    /// The component whose bounds the tooltip is attached to.
    /// </summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// The ID of an element to use as the tooltip anchor.
    /// </summary>
    [Parameter]
    public string? AnchorId { get; set; }

    /// <summary>
    /// The position of the tooltip relative to the trigger element.
    /// </summary>
    [Parameter]
    public TooltipPosition Position { get; set; }

    /// <summary>
    /// The delay in milliseconds before the tooltip appears.
    /// </summary>
    [Parameter]
    public int Delay { get; set; } = DefaultShowDelay;

    /// <summary>
    /// The delay in milliseconds before the tooltip disappears after the pointer or
    /// focus leaves the trigger.
    /// </summary>
    [Parameter]
    public int HideDelay { get; set; } = DefaultHideDelay;

    /// <summary>
    /// Whether to show an arrow pointing to the trigger element.
    /// </summary>
    [Parameter]
    public bool WithArrow { get; set; } = true;

    /// <summary>
    /// The maximum width of the tooltip before content wraps.
    /// </summary>
    [Parameter]
    public string? MaxWidth { get; set; }

    /// <summary>
    /// The visual appearance of the tooltip bubble.
    /// </summary>
    [Parameter]
    public TooltipAppearance Appearance { get; set; }

    /// <summary>
    /// The safe-surface mode applied to the tooltip bubble.
    /// </summary>
    [Parameter]
    public SxSafeSurfaceMode SafeSurfaceMode { get; set; }

    /// <summary>
    /// Event raised when tooltip is opened.
    /// </summary>
    [Parameter]
    public EventCallback OnTooltipOpened { get; set; }

    /// <summary>
    /// Event raised when tooltip is closed.
    /// </summary>
    [Parameter]
    public EventCallback OnTooltipClosed { get; set; }

    /// <summary>
    /// The flags below drive the show and hide logic. _isDismissedByClick blocks BeginShowAsync
    /// until a leave or blur handler clears it.
    /// </summary>
    private bool _isVisible;
    private bool _isDismissedByClick;
    /// <summary>
    /// BeginHideAsync does nothing while any of these three hover and focus flags is set, so moving
    /// from the trigger onto the bubble keeps it open.
    /// </summary>
    private bool _isTriggerHovered;
    private bool _isTriggerFocused;
    private bool _isTooltipHovered;
    /// <summary>
    /// Set when the bubble opens or when a parameter that changes its size or placement changes
    /// while it is open. OnAfterRenderAsync consumes it.
    /// </summary>
    private bool _needsPosition;
    private bool _disposed;
    /// <summary>
    /// Each delay has its own source; CancelDelay cancels and disposes the previous one before a
    /// new delay starts.
    /// </summary>
    private CancellationTokenSource? _showDelayTokenSource;
    private CancellationTokenSource? _hideDelayTokenSource;
    private ElementReference _triggerRef;
    private ElementReference _tooltipRef;
    private IJSObjectReference? _module;
    private DotNetObjectReference<SxTooltip>? _dotNetRef;
    /// <summary>
    /// Incremented through Interlocked whenever the anchor or its eligibility changes, on binding
    /// invalidation, and on disposal. A bind that began under an older value is undone.
    /// </summary>
    private long _externalBindingGeneration;
    /// <summary>
    /// The anchor id the JS module is confirmed bound to, or null when no binding is in place.
    /// </summary>
    private string? _boundAnchorId;
    private bool _positionWatchActive;
    /// <summary>
    /// These snapshots come from the previous OnParametersSetAsync and are compared against new
    /// values to detect changes.
    /// </summary>
    private TooltipPosition _lastPosition;
    private bool _lastWithArrow;
    private string? _lastEffectiveContent;
    private string? _lastAnchorId;
    private string? _lastMaxWidth;
    private bool _lastExternalBindingEligible;

    /// <summary>
    /// A whitespace-only AnchorId counts as no anchor, so the wrapper mode renders instead.
    /// </summary>
    private bool UsesExternalAnchor => !string.IsNullOrWhiteSpace(AnchorId);
    private string? NormalizedAnchorId => AnchorId?.Trim();

    /// <summary>
    /// Creates an SxTooltip render fragment.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // External-anchor mode renders only the bubble. The anchor element itself is handled by
        // the JS module, which calls back into the JSInvokable handlers at the end of the class.
        if (UsesExternalAnchor)
        {
            if (_isVisible && CanShow)
            {
                __builder.OpenElement(0, "div");
                __builder.AddAttribute(1, "id", _tooltipId);
                __builder.AddAttribute(2, "role", "tooltip");
                __builder.AddAttribute(3, "class", GetTooltipClass());
                __builder.AddAttribute(4, "data-sx-tooltip-placement", GetInitialPlacement());
                __builder.AddAttribute(5, "style", GetTooltipStyle());
                __builder.AddAttribute(6, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, HandleTooltipMouseEnter));
                __builder.AddAttribute(7, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, HandleTooltipMouseLeave));
                __builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleTooltipClick));
                // Clicks and pointer presses on the bubble stop propagating to ancestors.
                // Preventing the mousedown default keeps focus on the trigger, which would
                // otherwise blur.
                __builder.AddEventStopPropagationAttribute(9, "onclick", true);
                __builder.AddEventPreventDefaultAttribute(10, "onmousedown", true);
                __builder.AddEventStopPropagationAttribute(11, "onmousedown", true);
                __builder.AddEventStopPropagationAttribute(12, "onpointerdown", true);
                __builder.AddEventStopPropagationAttribute(13, "onpointerup", true);
                __builder.AddAttribute(14, "brinorex-blazor");
                __builder.AddElementReferenceCapture(15, __value => { _tooltipRef = __value; });
                __builder.AddContent(16, EffectiveContent);
                __builder.CloseElement();
            }

            // Nothing else renders in this mode, so sequence numbers 17 onward belong to the
            // wrapper branch.
            return;
        }

        __builder.OpenElement(17, "div");
        __builder.AddAttribute(18, "id", Id);
        __builder.AddAttribute(19, "class", CombineClass("sx-tooltip-wrapper", IsDisabled ? "sx-is-disabled" : null));
        __builder.AddAttribute(20, "style", CombineStyle());
        // Any title attribute is removed so the browser's native tooltip does not appear alongside
        // this one; Title is still used as fallback content.
        __builder.AddMultipleAttributes(21, AdditionalAttributesWithoutNativeTitle);
        __builder.AddAttribute(22, "brinorex-blazor");

        __builder.OpenElement(23, "div");
        __builder.AddAttribute(24, "class", "sx-tooltip-trigger");
        // The attribute is present only while the bubble is rendered; a null value leaves it out.
        __builder.AddAttribute(25, "aria-describedby", _isVisible && CanShow ? _tooltipId : null);

        __builder.AddAttribute(26, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, HandleTriggerMouseEnter));
        __builder.AddAttribute(27, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, HandleTriggerMouseLeave));
        __builder.AddAttribute(28, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, HandleTriggerFocus));
        __builder.AddAttribute(29, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, HandleTriggerBlur));
        __builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleTriggerClick));
        __builder.AddAttribute(31, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleTriggerKeyDown));
        __builder.AddAttribute(32, "brinorex-blazor");
        __builder.AddElementReferenceCapture(33, __value => { _triggerRef = __value; });
        __builder.AddContent(34, ChildContent);
        __builder.CloseElement();

        // The bubble is rendered as a sibling of the trigger inside the wrapper.
        if (_isVisible && CanShow)
        {
            __builder.OpenElement(35, "div");
            __builder.AddAttribute(36, "id", _tooltipId);
            __builder.AddAttribute(37, "role", "tooltip");
            __builder.AddAttribute(38, "class", GetTooltipClass());
            __builder.AddAttribute(39, "data-sx-tooltip-placement", GetInitialPlacement());
            __builder.AddAttribute(40, "style", GetTooltipStyle());
            __builder.AddAttribute(41, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, HandleTooltipMouseEnter));
            __builder.AddAttribute(42, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, HandleTooltipMouseLeave));
            __builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleTooltipClick));
            __builder.AddEventStopPropagationAttribute(44, "onclick", true);
            __builder.AddEventPreventDefaultAttribute(45, "onmousedown", true);
            __builder.AddEventStopPropagationAttribute(46, "onmousedown", true);
            __builder.AddEventStopPropagationAttribute(47, "onpointerdown", true);
            __builder.AddEventStopPropagationAttribute(48, "onpointerup", true);
            __builder.AddAttribute(49, "brinorex-blazor");
            __builder.AddElementReferenceCapture(50, __value => { _tooltipRef = __value; });
            __builder.AddContent(51, EffectiveContent);
            __builder.CloseElement();
        }

        __builder.CloseElement();
    }

    /// <summary>
    /// Content is preferred, then Title, then null, and either one is trimmed. For example, Content
    /// "  " and Title " Save " give "Save".
    /// </summary>
    private string? EffectiveContent
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Content))
            {
                return string.IsNullOrWhiteSpace(Title) ? null : Title.Trim();
            }

            return Content.Trim();
        }
    }

    private bool HasContent => !string.IsNullOrWhiteSpace(EffectiveContent);
    private bool CanShow => !_disposed && !IsDisabled && HasContent;

    /// <summary>
    /// The comparison ignores case, so "Title" and "TITLE" are dropped too.
    /// </summary>
    private IEnumerable<KeyValuePair<string, object>>? AdditionalAttributesWithoutNativeTitle
        => AdditionalAttributes?.Where(attribute => !string.Equals(attribute.Key, "title", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Compares the new parameters against the snapshots to decide whether to invalidate the
    /// binding, reposition, or close.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        var effectiveContent = EffectiveContent;
        var normalizedAnchorId = NormalizedAnchorId;
        var anchorChanged = !string.Equals(_lastAnchorId, normalizedAnchorId, StringComparison.Ordinal);
        var externalBindingEligible = UsesExternalAnchor && !IsDisabled && HasContent;

        // Bumping the generation makes ReconcileExternalAnchorBindingAsync discard any bind that
        // started for the previous anchor or eligibility.
        if (anchorChanged || externalBindingEligible != _lastExternalBindingEligible)
        {
            Interlocked.Increment(ref _externalBindingGeneration);
        }

        // Repositioning matters only while the bubble is open. Changes to content, width, arrow or
        // position alter the bubble's size or placement, so it is measured again after the next
        // render.
        if (_isVisible && (_lastPosition != Position || _lastWithArrow != WithArrow ||
            !string.Equals(_lastEffectiveContent, effectiveContent, StringComparison.Ordinal) ||
            anchorChanged ||
            !string.Equals(_lastMaxWidth, MaxWidth, StringComparison.Ordinal)))
        {
            _needsPosition = true;
        }

        // notifyClosed is captured before _isVisible is cleared, so OnTooltipClosed fires only
        // when the bubble was actually open.
        var shouldClose = anchorChanged || !HasContent || IsDisabled;
        var notifyClosed = shouldClose && _isVisible;
        if (anchorChanged)
        {
            // Hover, focus and dismissal state described the old anchor, so it is cleared.
            ResetAnchorInteractionState();
        }

        if (shouldClose)
        {
            CancelPendingDelays();
            _isVisible = false;
            _isTooltipHovered = false;
            _needsPosition = false;
        }

        // The snapshots are stored before the callback is awaited.
        _lastPosition = Position;
        _lastWithArrow = WithArrow;
        _lastEffectiveContent = effectiveContent;
        _lastAnchorId = normalizedAnchorId;
        _lastMaxWidth = MaxWidth;
        _lastExternalBindingEligible = externalBindingEligible;

        if (notifyClosed)
        {
            await OnTooltipClosed.InvokeAsync();
        }
    }

    private void ResetAnchorInteractionState()
    {
        _isTriggerHovered = false;
        _isTriggerFocused = false;
        _isTooltipHovered = false;
        _isDismissedByClick = false;
    }

    /// <summary>
    /// Gets the CSS class string for the tooltip.
    /// </summary>
    private string GetTooltipClass()
    {
        // Null entries are filtered out below. For example, Position Auto with WithArrow true and
        // a non-inverted appearance yields "sx-tooltip sx-tooltip--auto sx-tooltip--with-arrow"
        // followed by the surface classes.
        var classes = new[]
        {
            "sx-tooltip",
            "sx-tooltip--" + Position.ToString().ToLowerInvariant(),
            Appearance == TooltipAppearance.Inverted ? "sx-tooltip--inverted" : null,
            WithArrow ? "sx-tooltip--with-arrow" : null,
            "sx-safe-surface",
            "sx-safe-surface--all-rounded",
            "sx-safe-surface__content",
            GetSafeSurfaceModeClass(SafeSurfaceMode)
        };

        return string.Join(" ", classes.Where(cssClass => cssClass != null));
    }

    /// <summary>
    /// Gets the initial position class/attribute to render on the tooltip element.
    /// JS may update this attribute after measuring if the requested placement overflows.
    /// </summary>
    private string GetInitialPlacement()
    {
        // Auto yields "auto", and every other value yields its lowercased enum name.
        if (Position != TooltipPosition.Auto)
        {
            return Position.ToString().ToLowerInvariant();
        }

        return "auto";
    }

    /// <summary>
    /// Gets the inline style for the tooltip.
    /// </summary>
    private string? GetTooltipStyle()
    {
        // A null MaxWidth omits the style attribute. Otherwise the value is inserted verbatim, so
        // "240px" becomes "max-width: 240px; white-space: normal;".
        if (MaxWidth is null)
        {
            return null;
        }

        return "max-width: " + MaxWidth + "; white-space: normal;";
    }

    /// <summary>
    /// Runs after every render in a fixed order: import the module, reconcile the anchor binding,
    /// then position the bubble or stop the watch.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_disposed)
        {
            return;
        }

        // The import is retried on each render until it succeeds; during static prerendering it
        // stays null.
        if (_module is null)
        {
            await InitializeTooltipModuleAsync();
        }

        if (_module is null || _disposed)
        {
            return;
        }

        await ReconcileExternalAnchorBindingAsync();

        // In external mode the bubble is not positioned until the binding is confirmed.
        if (!_isVisible || !CanShow || (UsesExternalAnchor && _boundAnchorId is null))
        {
            await StopPositionWatchAsync();
            return;
        }

        // Positions when flagged, or when no watch is running, so a failed watch start is retried
        // on the next render.
        if (_needsPosition || !_positionWatchActive)
        {
            _needsPosition = false;
            // The anchor is passed as its id string in external mode and as the trigger
            // ElementReference in wrapper mode.
            await PositionAndWatchAsync(UsesExternalAnchor ? NormalizedAnchorId! : _triggerRef);
        }
    }

    private async Task InitializeTooltipModuleAsync()
    {
        await _moduleInitializationGate.WaitAsync();
        try
        {
            // Checked again after waiting, since another caller may have imported the module or
            // disposal may have begun.
            if (_module is not null || _disposed)
            {
                return;
            }

            var module = await JS.InvokeAsync<IJSObjectReference>("import", ModulePath);
            if (module is null)
            {
                return;
            }

            // If disposal began during the import, the new module is released instead of being
            // stored.
            if (_disposed)
            {
                await module.DisposeAsync();
                return;
            }

            _module = module;
        }
        catch (JSDisconnectedException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        catch (InvalidOperationException)
        {
            // Static prerendering cannot import browser ES modules. The component
            // remains functional without its optional JavaScript positioning layer.
        }
        finally
        {
            _moduleInitializationGate.Release();
        }
    }

    /// <summary>
    /// Works out which anchor should be bound, checks an existing binding with JS, unbinds a stale
    /// or unwanted one, binds the desired one, and re-checks that the result is still wanted after
    /// each await.
    /// </summary>
    private async Task ReconcileExternalAnchorBindingAsync()
    {
        var notifyClosed = false;

        await _externalBindingGate.WaitAsync();
        try
        {
            if (_disposed || _module is null)
            {
                return;
            }

            // Null when there is no anchor or the tooltip cannot show, which causes any existing
            // binding to be removed below.
            var desiredAnchorId = UsesExternalAnchor && CanShow
                ? NormalizedAnchorId
                : null;
            var generation = Interlocked.Read(ref _externalBindingGeneration);
            var currentBindingMatches = false;

            // When the same anchor is still wanted, JS is asked whether the binding still holds.
            // If it does not, the binding is invalidated: the generation is bumped, the anchor is
            // unbound, the bubble closes, and the desired id is recomputed.
            if (_boundAnchorId is not null && string.Equals(_boundAnchorId, desiredAnchorId, StringComparison.Ordinal))
            {
                currentBindingMatches = await IsExternalAnchorBindingCurrentAsync(desiredAnchorId!);
                if (!currentBindingMatches)
                {
                    Interlocked.Increment(ref _externalBindingGeneration);
                    generation = Interlocked.Read(ref _externalBindingGeneration);
                    await InvokeModuleVoidAsync("unbindExternalAnchor", _tooltipId);
                    _boundAnchorId = null;
                    _positionWatchActive = false;
                    notifyClosed |= CloseForExternalAnchorInvalidationLocked();
                    desiredAnchorId = UsesExternalAnchor && CanShow
                        ? NormalizedAnchorId
                        : null;
                }
            }

            // Handles a binding to a different anchor, or one that is no longer wanted.
            if (_boundAnchorId is not null && !currentBindingMatches)
            {
                await InvokeModuleVoidAsync("unbindExternalAnchor", _tooltipId);
                _boundAnchorId = null;
                _positionWatchActive = false;
            }

            if (desiredAnchorId is not null && _boundAnchorId is null)
            {
                // Created once and reused for every bind; it is disposed at the end of
                // DisposeAsync.
                _dotNetRef ??= DotNetObjectReference.Create(this);
                var bound = await InvokeModuleBoolAsync("bindExternalAnchor", desiredAnchorId, _tooltipId, _dotNetRef);
                // Currency is checked only when JS reported that the bind succeeded.
                var currentAfterBind = bound && await IsExternalAnchorBindingCurrentAsync(desiredAnchorId);
                // Disposal, a generation bump from a parameter change, a changed AnchorId, or a
                // change in CanShow during the awaits above all make this bind stale.
                var stillCurrent = !_disposed &&
                    generation == Interlocked.Read(ref _externalBindingGeneration) &&
                    string.Equals(desiredAnchorId, NormalizedAnchorId, StringComparison.Ordinal) &&
                    CanShow;

                if (currentAfterBind && stillCurrent)
                {
                    _boundAnchorId = desiredAnchorId;
                }
                else
                {
                    // Undoes a bind that succeeded in JS but is no longer wanted.
                    if (bound)
                    {
                        await InvokeModuleVoidAsync("unbindExternalAnchor", _tooltipId);
                    }

                    _boundAnchorId = null;
                    _positionWatchActive = false;
                    if (_isVisible)
                    {
                        notifyClosed |= CloseForExternalAnchorInvalidationLocked();
                    }
                }
            }

            if (_boundAnchorId is not null)
            {
                // Keeps aria-describedby on the external anchor in step with visibility on every
                // reconcile.
                await InvokeModuleVoidAsync(
                    "setExternalAnchorDescribedBy",
                    _tooltipId,
                    _isVisible && CanShow ? _tooltipId : null);
            }
        }
        finally
        {
            _externalBindingGate.Release();
        }

        // The closed notification and the render it requests run after the gate is released.
        if (notifyClosed)
        {
            await NotifyClosedAfterExternalAnchorInvalidationAsync();
        }
    }

    private async Task<bool> IsExternalAnchorBindingCurrentAsync(string anchorId)
        => await InvokeModuleBoolAsync("isExternalAnchorBindingCurrent", _tooltipId, anchorId);

    /// <summary>
    /// Runs while the binding gate is held. Its result tells the caller whether to notify after
    /// releasing the gate.
    /// </summary>
    private bool CloseForExternalAnchorInvalidationLocked()
    {
        var wasVisible = _isVisible;
        CancelPendingDelays();
        ResetAnchorInteractionState();
        _isVisible = false;
        _needsPosition = false;
        return wasVisible;
    }

    private async Task NotifyClosedAfterExternalAnchorInvalidationAsync()
    {
        if (_disposed)
        {
            return;
        }

        await OnTooltipClosed.InvokeAsync();

        if (!_disposed)
        {
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Returns without taking the gate when no watch is running.
    /// </summary>
    private async Task StopPositionWatchAsync()
    {
        if (!_positionWatchActive)
        {
            return;
        }

        await _externalBindingGate.WaitAsync();
        try
        {
            if (_module is not null)
            {
                await InvokeModuleVoidAsync("unwatchTooltipPosition", _tooltipId);
            }

            _positionWatchActive = false;
        }
        finally
        {
            _externalBindingGate.Release();
        }
    }

    private async Task PositionAndWatchAsync(object trigger)
    {
        await _externalBindingGate.WaitAsync();
        try
        {
            // Everything is validated again under the gate, because state may have changed between
            // the check in OnAfterRenderAsync and acquiring the gate.
            if (_disposed || _module is null || !_isVisible || !CanShow)
            {
                return;
            }

            if (UsesExternalAnchor &&
                (!string.Equals(_boundAnchorId, NormalizedAnchorId, StringComparison.Ordinal) ||
                 !await IsExternalAnchorBindingCurrentAsync(NormalizedAnchorId!)))
            {
                return;
            }

            // The bubble is positioned once right away, then a watch starts. A false result leaves
            // the watch inactive, so the next render retries it.
            await InvokeModuleVoidAsync("positionTooltip", trigger, _tooltipRef,
                Position.ToString().ToLowerInvariant(), WithArrow);
            _positionWatchActive = await InvokeModuleBoolAsync("watchTooltipPosition",
                _tooltipId, trigger, _tooltipRef, Position.ToString().ToLowerInvariant(), WithArrow);
        }
        finally
        {
            _externalBindingGate.Release();
        }
    }

    /// <summary>
    /// Does nothing without a module, and ignores disconnection and disposal failures. The bool
    /// variant below returns false in the same cases.
    /// </summary>
    private async Task InvokeModuleVoidAsync(string identifier, params object?[] args)
    {
        if (_module is null)
        {
            return;
        }

        try
        {
            await _module.InvokeVoidAsync(identifier, args);
        }
        catch (JSDisconnectedException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private async Task<bool> InvokeModuleBoolAsync(string identifier, params object?[] args)
    {
        if (_module is null)
        {
            return false;
        }

        try
        {
            return await _module.InvokeAsync<bool>(identifier, args);
        }
        catch (JSDisconnectedException)
        {
            return false;
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Cancels any pending hide and any earlier show before starting a new delay. A negative Delay
    /// is treated as 0; for example, -50 shows the bubble without waiting.
    /// </summary>
    private async Task BeginShowAsync()
    {
        if (!CanShow || _isDismissedByClick)
        {
            return;
        }

        CancelDelay(ref _hideDelayTokenSource);
        CancelDelay(ref _showDelayTokenSource);
        _showDelayTokenSource = new CancellationTokenSource();
        var token = _showDelayTokenSource.Token;
        var delay = Math.Max(0, Delay);

        try
        {
            if (delay > 0)
            {
                await Task.Delay(delay, token);
            }

            // The token and dismissal are checked again after the wait, since a leave, blur or
            // click may have happened during it.
            if (!token.IsCancellationRequested && !_isDismissedByClick)
            {
                await ShowTooltipAsync();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// The hover and focus flags are checked again after the delay, so re-entering the trigger or
    /// bubble within HideDelay (150 ms by default) keeps the bubble open.
    /// </summary>
    private async Task BeginHideAsync()
    {
        if (_isTriggerHovered || _isTriggerFocused || _isTooltipHovered)
        {
            return;
        }

        CancelDelay(ref _showDelayTokenSource);
        CancelDelay(ref _hideDelayTokenSource);
        _hideDelayTokenSource = new CancellationTokenSource();
        var token = _hideDelayTokenSource.Token;
        var hideDelay = Math.Max(0, HideDelay);

        try
        {
            if (hideDelay > 0)
            {
                await Task.Delay(hideDelay, token);
            }

            if (!token.IsCancellationRequested && !_isTriggerHovered && !_isTriggerFocused && !_isTooltipHovered)
            {
                await HideTooltipAsync();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task ShowTooltipAsync()
    {
        // An already open bubble is left alone, so OnTooltipOpened is not raised twice.
        if (!CanShow || _isVisible)
        {
            return;
        }

        _isVisible = true;
        _needsPosition = true;
        await OnTooltipOpened.InvokeAsync();

        if (!_disposed)
        {
            // The render is requested through InvokeAsync so it runs on the component's
            // dispatcher.
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task HideTooltipAsync()
    {
        // Delays are cancelled even when the bubble is already hidden, so a pending show cannot
        // reopen it.
        CancelPendingDelays();

        if (!_isVisible)
        {
            return;
        }

        _isVisible = false;
        _isTooltipHovered = false;
        _needsPosition = false;
        await OnTooltipClosed.InvokeAsync();

        if (!_disposed)
        {
            await InvokeAsync(StateHasChanged);
        }
    }

    private Task HandleTriggerMouseEnter()
    {
        _isTriggerHovered = true;
        return BeginShowAsync();
    }

    /// <summary>
    /// Leaving the trigger clears a click dismissal so the next enter can show the bubble again.
    /// </summary>
    private Task HandleTriggerMouseLeave()
    {
        _isTriggerHovered = false;
        _isDismissedByClick = false;
        return BeginHideAsync();
    }

    private Task HandleTriggerFocus()
    {
        _isTriggerFocused = true;
        return BeginShowAsync();
    }

    private Task HandleTriggerBlur()
    {
        _isTriggerFocused = false;
        _isDismissedByClick = false;
        return BeginHideAsync();
    }

    /// <summary>
    /// Entering the bubble cancels a pending hide, so the pointer can travel from the trigger onto
    /// the bubble.
    /// </summary>
    private Task HandleTooltipMouseEnter()
    {
        _isTooltipHovered = true;
        CancelDelay(ref _hideDelayTokenSource);
        return Task.CompletedTask;
    }

    private Task HandleTooltipMouseLeave()
    {
        _isTooltipHovered = false;
        return BeginHideAsync();
    }

    /// <summary>
    /// A click toggles the bubble. Opening happens immediately and bypasses Delay; hiding marks the
    /// bubble dismissed so hover cannot reopen it until leave or blur.
    /// </summary>
    private async Task HandleTriggerClick()
    {
        if (!CanShow)
        {
            return;
        }

        CancelPendingDelays();
        if (_isVisible)
        {
            _isDismissedByClick = true;
            await HideTooltipAsync();
        }
        else
        {
            _isDismissedByClick = false;
            await ShowTooltipAsync();
        }
    }

    private async Task HandleTriggerKeyDown(KeyboardEventArgs args)
    {
        // Only the exact key value "Escape" hides the bubble; other keys are ignored.
        if (!string.Equals(args.Key, "Escape", StringComparison.Ordinal))
        {
            return;
        }

        CancelPendingDelays();
        _isDismissedByClick = true;
        await HideTooltipAsync();
    }

    /// <summary>
    /// Handles a click on the tooltip bubble itself.
    /// Hides the tooltip and suppresses it until the pointer leaves the anchor,
    /// so it cannot reappear while the bubble still covers the anchor.
    /// </summary>
    private async Task HandleTooltipClick()
    {
        _isDismissedByClick = true;
        await HideTooltipAsync();
    }

    /// <summary>
    /// The JS module calls these handlers for the external anchor; each one runs its work through
    /// InvokeAsync on the component's dispatcher.
    /// </summary>
    [JSInvokable("SxTooltipAnchorEnter")]
    public Task HandleExternalAnchorEnterAsync()
        => InvokeAsync(async () =>
        {
            _isTriggerHovered = true;
            await BeginShowAsync();
        });

    [JSInvokable("SxTooltipAnchorLeave")]
    public Task HandleExternalAnchorLeaveAsync()
        => InvokeAsync(async () =>
        {
            _isTriggerHovered = false;
            _isDismissedByClick = false;
            await BeginHideAsync();
        });

    [JSInvokable("SxTooltipAnchorFocus")]
    public Task HandleExternalAnchorFocusAsync()
        => InvokeAsync(async () =>
        {
            _isTriggerFocused = true;
            await BeginShowAsync();
        });

    [JSInvokable("SxTooltipAnchorBlur")]
    public Task HandleExternalAnchorBlurAsync()
        => InvokeAsync(async () =>
        {
            _isTriggerFocused = false;
            _isDismissedByClick = false;
            await BeginHideAsync();
        });

    /// <summary>
    /// Unlike a click on the wrapper trigger, a click on the external anchor only dismisses the
    /// bubble and never opens it.
    /// </summary>
    [JSInvokable("SxTooltipAnchorClick")]
    public Task HandleExternalAnchorClickAsync()
        => InvokeAsync(async () =>
        {
            CancelPendingDelays();
            _isDismissedByClick = true;
            if (_isVisible)
            {
                await HideTooltipAsync();
            }
        });

    [JSInvokable("SxTooltipAnchorEscape")]
    public Task HandleExternalAnchorEscapeAsync()
        => InvokeAsync(async () =>
        {
            CancelPendingDelays();
            _isDismissedByClick = true;
            await HideTooltipAsync();
        });

    /// <summary>
    /// The field is cleared before the old source is cancelled and disposed, so it never points at
    /// a disposed source.
    /// </summary>
    private static void CancelDelay(ref CancellationTokenSource? tokenSource)
    {
        var delayTokenSource = tokenSource;
        tokenSource = null;
        if (delayTokenSource is null)
        {
            return;
        }

        try
        {
            delayTokenSource.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The token source can be concurrently disposed during component disposal.
        }
        finally
        {
            delayTokenSource.Dispose();
        }
    }

    private void CancelPendingDelays()
    {
        CancelDelay(ref _showDelayTokenSource);
        CancelDelay(ref _hideDelayTokenSource);
    }

    /// <summary>
    /// Sets the flag and bumps the generation to invalidate in-flight binds, then cancels delays,
    /// waits out any import, unwatches and unbinds under the gate, and disposes the .NET reference
    /// only after JS has released it.
    /// </summary>
    async ValueTask IAsyncDisposable.DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        Interlocked.Increment(ref _externalBindingGeneration);
        CancelPendingDelays();
        // Acquiring and immediately releasing the gate only waits for an in-flight import, which
        // then sees _disposed and releases its module.
        await _moduleInitializationGate.WaitAsync();
        _moduleInitializationGate.Release();

        await _externalBindingGate.WaitAsync();
        try
        {
            if (_module is not null)
            {
                await InvokeModuleVoidAsync("unwatchTooltipPosition", _tooltipId);
                await InvokeModuleVoidAsync("unbindExternalAnchor", _tooltipId);
                try
                {
                    await _module.DisposeAsync();
                }
                catch (JSDisconnectedException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }

            _boundAnchorId = null;
            _positionWatchActive = false;
        }
        finally
        {
            _externalBindingGate.Release();
        }

        // Disposed last because the JS binding held this reference until the unbind above.
        _dotNetRef?.Dispose();
    }
}
