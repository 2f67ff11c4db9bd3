/*
 * Renders a popover: a wrapper div with an optional focusable trigger and, while open and enabled,
 * a content panel placed by a JavaScript positioning module. Open state moves through Open and
 * OpenChanged, and clicks, key presses and JS callbacks (outside click, Escape, anchor out of
 * view) all go through the same open and close methods. After each render, OnAfterRenderAsync
 * compares Open with _wasOpen to find the opening and closing transitions. On opening it registers
 * dismissal with JS and requests a position. On closing or an anchor change it undoes those
 * registrations. The panel renders hidden off-screen until a position or a fixed fallback is set,
 * and DisposeAsync undoes any JS registrations its flags still record.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using BrinoRex.Blazor.Models;
using System.Globalization;

namespace BrinoRex.Blazor.Components;

public class SxPopover : SxComponentBase, IAsyncDisposable
{
    private readonly string _wrapperId;
    private readonly string _triggerId;
    private readonly string _popoverId;
    /// <summary>
    /// Per-instance suffix that keeps the three element ids distinct when several popovers share a
    /// page; the "N" format gives 32 hex digits without hyphens.
    /// </summary>
    private readonly string _instanceId = Guid.NewGuid().ToString("N");
    private string _popoverPlacement = "bottom";

    [Inject]
    private IJSRuntime JSRuntime { get; set; }

    /// <summary>
    /// Stays null if the import after first render fails; every JS call checks it, and without it
    /// the popover uses a fixed fallback position and registers no dismissal.
    /// </summary>
    private IJSObjectReference _jsPositionModule;
    private DotNetObjectReference<SxPopover> _objRef;
    /// <summary>
    /// True when the previous after-render pass saw the popover open; comparing it with Open
    /// detects the opening and closing transitions.
    /// </summary>
    private bool _wasOpen;

    private bool _isPositionCalculated;
    private bool _dismissRegistered;
    /// <summary>
    /// The panel starts hidden and off-screen so JS can measure it before it appears; it is
    /// replaced once a position is set and reset to InitialPopoverStyle at each opening.
    /// </summary>
    private string _popoverStyle =
        "position: fixed; top: 0; left: -9999px; visibility: hidden; opacity: 0; pointer-events: none;";
    private const string InitialPopoverStyle =
        "position: fixed; top: 0; left: -9999px; visibility: hidden; opacity: 0; pointer-events: none;";

    private bool _movedToPortal;
    private bool _scrollWatcherRegistered;
    private bool _isDisposed;
    /// <summary>
    /// Anchor id captured at opening; if the effective anchor changes while open, the state is
    /// reset and dismissal is registered again against the new anchor.
    /// </summary>
    private string? _activeAnchorId;

    public SxPopover()
    {
        _wrapperId = $"sx-popover-wrapper-{_instanceId}";
        _triggerId = $"sx-popover-trigger-{_instanceId}";
        _popoverId = $"sx-popover-{_instanceId}";
    }

    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public RenderFragment? TriggerContent { get; set; }
    [Parameter] public string? AnchorId { get; set; }
    [Parameter] public bool Open { get; set; } = false;
    [Parameter] public EventCallback<bool> OpenChanged { get; set; }

    [Parameter] public bool WithArrow { get; set; } = false;

    [Parameter] public bool AutoSize { get; set; } = false;

    [Parameter] public bool NoPadding { get; set; } = false;

    [Parameter] public string? PopoverClass { get; set; }

    [Parameter] public IReadOnlyList<string>? DismissInsideSelectors { get; set; }

    [Parameter] public SxSafeSurfaceMode SafeSurfaceMode { get; set; }

    [Parameter] public TooltipPosition Position { get; set; } = TooltipPosition.Bottom;

    [Parameter] public bool CloseOnWindowBlur { get; set; } = true;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // The caller's Id wins when set, so the wrapper can also serve as the anchor under that
        // id.
        builder.AddAttribute(1, "id", GetWrapperId());
        builder.AddAttribute(2, "class", CombineClass(new[] { "sx-popover-wrapper", IsDisabled ? "sx-is-disabled" : null }));
        builder.AddAttribute(3, "style", CombineStyle());
        builder.AddAttribute(4, "title", Title);
        builder.AddMultipleAttributes(5, AdditionalAttributes);
        builder.AddAttribute(6, "brinorex-blazor");

        if (TriggerContent != null)
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "id", _triggerId);
            builder.AddAttribute(9, "class", "sx-popover-trigger");
            builder.AddAttribute(10, "role", "button");
            // A null value omits the attribute, so a disabled trigger cannot take keyboard focus.
            builder.AddAttribute(11, "tabindex", IsDisabled ? null : "0");
            builder.AddAttribute(12, "aria-haspopup", "dialog");
            builder.AddAttribute(13, "aria-expanded", Open ? "true" : "false");
            builder.AddAttribute(14, "aria-controls", Open ? _popoverId : null);
            builder.AddAttribute(15, "aria-disabled", IsDisabled ? "true" : null);
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePopover));
            builder.AddAttribute(17, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleTriggerKeyDown));
            builder.AddAttribute(18, "brinorex-blazor");
            builder.AddContent(19, TriggerContent);
            builder.CloseElement();
        }

        // The panel exists in the DOM only while open and enabled, so the after-render JS calls
        // find _popoverId only in that state.
        if (Open && !IsDisabled)
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "id", _popoverId);
            builder.AddAttribute(22, "class", GetPopoverClass());
            builder.AddAttribute(23, "style", GetPopoverStyle());
            builder.AddAttribute(24, "data-sx-placement", _popoverPlacement);
            // Stops clicks inside the panel from bubbling up to outer click handlers.
            builder.AddEventStopPropagationAttribute(25, "onclick", true);
            builder.AddAttribute(26, "brinorex-blazor");
            builder.AddContent(27, ChildContent);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private string GetWrapperId() =>
        !string.IsNullOrWhiteSpace(Id) ? Id : _wrapperId;

    private string GetPopoverClass()
    {
        var classes = new[]
            {
            "sx-popover",
            "sx-safe-surface",
            "sx-safe-surface--all-rounded",
            "sx-safe-surface__content",
            GetTextSelectionContentClass(),
            GetSafeSurfaceModeClass(SafeSurfaceMode),
            $"sx-popover--{Position.ToString().ToLower()}",
            WithArrow ? "sx-popover--with-arrow" : null,
            AutoSize ? "sx-popover--auto-size" : null,
            NoPadding ? "sx-popover--no-padding" : null,
            PopoverClass
        };

        // Switched-off options are null and get dropped, e.g. Position Bottom with only WithArrow
        // set ends in "sx-popover--bottom sx-popover--with-arrow".
        return string.Join(" ", classes.Where(c => c != null));
    }

    private string GetPopoverStyle() => _popoverStyle;

    /// <summary>
    /// Anchor precedence: explicit AnchorId, then the trigger element when TriggerContent exists,
    /// else the wrapper.
    /// </summary>
    private string GetEffectiveAnchorId() =>
        !string.IsNullOrWhiteSpace(AnchorId) ? AnchorId :
        TriggerContent != null ? _triggerId : GetWrapperId();

    private Dictionary<string, object?> GetDismissOptions()
    {
        var options = new Dictionary<string, object?>
        {
            ["closeOnWindowBlur"] = CloseOnWindowBlur
        };

        // Blank selectors are dropped and the rest trimmed, and the key is added only if at least
        // one remains, e.g. {" .menu ", ""} gives [".menu"].
        if (DismissInsideSelectors is { Count: > 0 })
        {
            var insideSelectors = DismissInsideSelectors
                .Where(selector => !string.IsNullOrWhiteSpace(selector))
                .Select(selector => selector.Trim())
                .ToArray();

            if (insideSelectors.Length > 0)
            {
                options["insideSelectors"] = insideSelectors;
            }
        }

        return options;
    }

    private string GetPreferredPlacement() => Position.ToString().ToLowerInvariant();

    public async Task TogglePopover()
    {
        if (IsDisabled)
        {
            return;
        }

        // Flips the local parameter and then notifies the parent, and the re-render lets
        // OnAfterRenderAsync handle the transition.
        Open = !Open;
        await OpenChanged.InvokeAsync(Open);
        StateHasChanged();
    }

    private async Task HandleTriggerKeyDown(KeyboardEventArgs e)
    {
        if (IsDisabled)
        {
            return;
        }

        // Both " " and "Spacebar" are accepted because browsers report the space key under either
        // value.
        if (e.Key == "Enter" || e.Key == " " || e.Key == "Spacebar")
        {
            await TogglePopover();
        }
    }

    public async Task OpenPopover()
    {
        // Unlike TogglePopover, this returns without raising OpenChanged when the popover is
        // already open; ClosePopover likewise does nothing when it is already closed.
        if (IsDisabled || Open)
        {
            return;
        }

        Open = true;
        await OpenChanged.InvokeAsync(Open);
        StateHasChanged();
    }

    public async Task ClosePopover()
    {
        if (!Open)
        {
            return;
        }

        Open = false;
        await OpenChanged.InvokeAsync(Open);
        StateHasChanged();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Created once and passed to JS so the module can call the JSInvokable handlers below.
            _objRef = DotNetObjectReference.Create(this);

            try
            {
                _jsPositionModule = await JSRuntime.InvokeAsync<IJSObjectReference>(
                    "import", BrinoRexJsModulePaths.MenuPositionForHost);
            }
            catch (Exception ex)
            {
                // A failed import is only logged, and the later steps take the branches for a
                // missing module.
                Console.WriteLine($"SxPopover: Failed to load position JS module: {ex.Message}");
            }
        }

        var effectiveAnchorId = GetEffectiveAnchorId();
        // The anchor changed while the popover stays open, so a reset runs first and the block
        // below sees !_wasOpen and registers dismissal against the new anchor.
        if (Open && !IsDisabled && _wasOpen && !string.Equals(_activeAnchorId, effectiveAnchorId, StringComparison.Ordinal))
        {
            await ResetOpenStateAsync();
        }

        if (Open && !IsDisabled)
        {
            // Opening transition: capture the anchor, discard any earlier position and restart
            // from the hidden style before positioning.
            if (!_wasOpen)
            {
                _activeAnchorId = effectiveAnchorId;
                _isPositionCalculated = false;
                _popoverPlacement = GetPreferredPlacement();
                _popoverStyle = InitialPopoverStyle;

                _objRef ??= DotNetObjectReference.Create(this);

                if (!_dismissRegistered && _jsPositionModule != null)
                {
                    try
                    {
                        // JS calls back HandleClickOutside or HandleEscapeKey by name; if this
                        // call fails, _dismissRegistered stays false and the next opening tries
                        // again.
                        await _jsPositionModule.InvokeVoidAsync("registerPopupDismiss",
                            _popoverId, GetEffectiveAnchorId(), _objRef,
                            "HandleClickOutside", "HandleEscapeKey", GetDismissOptions());
                        _dismissRegistered = true;
                    }
                    catch { }
                }
            }

            _wasOpen = true;

            if (!_isPositionCalculated && _jsPositionModule != null)
            {
                await UpdatePopoverPosition();
            }
            else if (!_isPositionCalculated && _jsPositionModule == null)
            {
                // Without the module the panel is shown at a fixed 100px, 100px spot so it stays
                // visible.
                _popoverStyle = "position: fixed; top: 100px; left: 100px; visibility: visible; opacity: 1; pointer-events: auto;";
                _isPositionCalculated = true;
            }
        }
        else if (_wasOpen)
        {
            await ResetOpenStateAsync();
        }
    }

    private async Task UpdatePopoverPosition()
    {
        // Returns at once after disposal, while closed or disabled, or when this opening already
        // has a position.
        if (_isDisposed || _jsPositionModule == null || !Open || IsDisabled || _isPositionCalculated)
        {
            return;
        }

        try
        {
            var anchorId = GetEffectiveAnchorId();

            if (!_movedToPortal)
            {
                try
                {
                    // The panel moves to a portal only when it sits inside a transformed ancestor,
                    // because a CSS transform changes what position: fixed is relative to; a
                    // failure here is ignored and positioning goes on in place.
                    var isInTransform = await _jsPositionModule.InvokeAsync<bool>(
                        "isInTransformedContainer", _popoverId);
                    if (isInTransform)
                    {
                        await _jsPositionModule.InvokeVoidAsync("moveToPortal",
                            _popoverId, new Dictionary<string, object?> {
                            ["anchorId"]         = anchorId,
                            ["matchAnchorWidth"] = AutoSize
                            });
                        _movedToPortal = true;
                    }
                }
                catch { }
            }

            _objRef ??= DotNetObjectReference.Create(this);

            // The offset is 8px with an arrow and 4px otherwise; JS gets the .NET reference and
            // HandleAnchorOutOfView's name so it can close the popover when the anchor leaves
            // view.
            var position = await _jsPositionModule.InvokeAsync<PopupPosition>(
                "calculateMenuPosition",
                anchorId,
                _popoverId,
                new Dictionary<string, object?>
                {
                    ["preferredPlacement"] = GetPreferredPlacement(),
                    ["preferredAlignment"] = "center",
                    ["offset"] = WithArrow ? 8 : 4,
                    ["viewportPadding"] = 8,
                    ["dotNetRef"] = _objRef,
                    ["closeMethod"] = nameof(HandleAnchorOutOfView),
                    ["matchAnchorWidth"] = AutoSize
                });

            // Set only when AutoSize is on and JS reports a positive width; InvariantCulture keeps
            // a "." decimal point, e.g. 120.5 gives "min-width: 120.5px; " in any culture.
            var minWidth = AutoSize && position.AnchorWidth > 0
                ? $"min-width: {position.AnchorWidth.ToString(CultureInfo.InvariantCulture)}px; "
                : "";

            // The placement JS returns is written to data-sx-placement; an empty value falls back
            // to the requested Position.
            _popoverPlacement = string.IsNullOrEmpty(position.Placement)
                ? GetPreferredPlacement()
                : position.Placement;
            _popoverStyle =
                $"top: {position.Top.ToString(CultureInfo.InvariantCulture)}px; " +
                $"left: {position.Left.ToString(CultureInfo.InvariantCulture)}px; " +
                $"{minWidth}position: fixed; visibility: visible; opacity: 1; pointer-events: auto;";

            _isPositionCalculated = true;
            // Set after a successful calculation so that reset and disposal call
            // unwatchAnchorScroll for this popover.
            _scrollWatcherRegistered = true;
            // Re-renders with the new style; the next OnAfterRenderAsync sees
            // _isPositionCalculated and does not calculate again.
            StateHasChanged();
        }
        catch (Exception ex)
        {
            // On any positioning failure the panel is still shown, at the same fixed fallback used
            // when the module is missing.
            Console.WriteLine($"SxPopover positioning error: {ex.Message}");
            _popoverPlacement = GetPreferredPlacement();
            _popoverStyle = "position: fixed; top: 100px; left: 100px; visibility: visible; opacity: 1; pointer-events: auto;";
            _isPositionCalculated = true;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Clears the open-state fields and undoes each JS registration its flag records; a failing JS
    /// call is ignored, but the flag is still cleared so the call is not repeated.
    /// </summary>
    private async Task ResetOpenStateAsync()
    {
        _wasOpen = false;
        _activeAnchorId = null;
        _isPositionCalculated = false;

        if (_dismissRegistered && _jsPositionModule != null)
        {
            try
            {
                await _jsPositionModule.InvokeVoidAsync("unregisterPopupDismiss", _popoverId);
            }
            catch
            {
            }

            _dismissRegistered = false;
        }

        if (_movedToPortal && _jsPositionModule != null)
        {
            try
            {
                await _jsPositionModule.InvokeVoidAsync("removeFromPortal", _popoverId);
            }
            catch
            {
            }

            _movedToPortal = false;
        }

        if (_scrollWatcherRegistered && _jsPositionModule != null)
        {
            try
            {
                await _jsPositionModule.InvokeVoidAsync("unwatchAnchorScroll", _popoverId);
            }
            catch
            {
            }

            _scrollWatcherRegistered = false;
        }
    }

    /// <summary>
    /// The three JSInvokable handlers are the names the JS module calls back; each closes only
    /// while still open, so late or repeated callbacks do nothing.
    /// </summary>
    [JSInvokable]
    public async Task HandleClickOutside()
    {
        if (Open)
        {
            await ClosePopover();
        }
    }

    [JSInvokable]
    public async Task HandleEscapeKey()
    {
        if (Open)
        {
            await ClosePopover();
        }
    }

    [JSInvokable]
    public async Task HandleAnchorOutOfView()
    {
        if (Open)
        {
            await ClosePopover();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Set first so any later UpdatePopoverPosition call returns at once.
        _isDisposed = true;

        if (_dismissRegistered && _jsPositionModule != null)
        {
            try
            {
                await _jsPositionModule.InvokeVoidAsync("unregisterPopupDismiss", _popoverId);
            }
            catch { }
        }

        if (_movedToPortal && _jsPositionModule != null)
        {
            try
            {
                await _jsPositionModule.InvokeVoidAsync("removeFromPortal", _popoverId);
            }
            catch { }
        }

        if (_scrollWatcherRegistered && _jsPositionModule != null)
        {
            try
            {
                await _jsPositionModule.InvokeVoidAsync("unwatchAnchorScroll", _popoverId);
            }
            catch { }
        }

        if (_jsPositionModule != null)
        {
            try
            {
                // Only a disconnected JS runtime is ignored here; any other exception from
                // disposing the module propagates.
                await _jsPositionModule.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
            }
        }

        // Disposed last, after the JS registrations that hold this reference have been removed.
        _objRef?.Dispose();
    }

    /// <summary>
    /// Result of calculateMenuPosition: top and left in pixels for fixed positioning, the anchor
    /// width and the placement chosen.
    /// </summary>
    private class PopupPosition
    {
        public double Top         { get; set; }
        public double Left        { get; set; }
        public double AnchorWidth { get; set; }
        public string Placement   { get; set; } = "";
        public string Alignment   { get; set; } = "";
    }
}
