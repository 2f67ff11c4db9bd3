/*
 * Renders a text input driven by a JavaScript mask module, plus a popup that holds
 * SxTimeWheelPicker, and keeps both in step with the bound Value. Edits come in two ways: through
 * JS-invokable callbacks from the mask, or through the wheel's OnTimeSelected. Each edit stores a
 * time of day on year 1, January 1, raises ValueChanged, and echoes the hour and minute back to
 * the mask. OnAfterRenderAsync imports both JS modules on the first render and resyncs the mask
 * after every render. It also runs the popup lifecycle: it hides the popup off-screen, registers
 * dismiss handlers, may move the popup to a portal, and measures it, with a fixed fallback
 * placement. DisposeAsync undoes each JS registration its flag records, then releases the modules
 * and the .NET reference.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// A time-picker built on top of <see cref="SxTimeWheelPicker"/> with a masked text input.
/// Supports 12-hour (hh:mm AM/PM) and 24-hour (hh:mm) formats.
/// </summary>
public class SxTimePicker : SxComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Used only to import the two modules; every later interop call goes through the module
    /// references.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// Decides whether the popup is rendered; input-group clicks toggle it, and the outside-click,
    /// Escape and out-of-view callbacks clear it.
    /// </summary>
    private bool _isOpen;
    /// <summary>
    /// While true, DisplayText is null, so the input shows the placeholder instead of the formatted
    /// time.
    /// </summary>
    private bool _isFocused;
    /// <summary>
    /// Set only after initializeMask succeeds; it gates the per-render sync and the destroyMask
    /// call on dispose.
    /// </summary>
    private bool _maskInitialized;
    /// <summary>
    /// Checked by interop paths and the delayed positioning tasks so they stop once DisposeAsync
    /// has begun.
    /// </summary>
    private bool _isDisposed;

    /// <summary>
    /// Null if its import failed; later uses check for null or run only behind a flag set after a
    /// successful call.
    /// </summary>
    private IJSObjectReference? _jsMaskModule;
    private IJSObjectReference? _jsPositionModule;
    /// <summary>
    /// Handed to JS so the mask and positioning modules can call the JSInvokable handlers by name;
    /// disposed last in DisposeAsync.
    /// </summary>
    private DotNetObjectReference<SxTimePicker>? _objRef;

    /// <summary>
    /// GUID-based ids keep several pickers on one page, such as the pair in SxTimeRangePicker,
    /// addressing distinct DOM elements.
    /// </summary>
    private readonly string _maskInputId = $"sx-tp-mask-{Guid.NewGuid():N}";
    private readonly string _anchorId = $"sx-tp-anchor-{Guid.NewGuid():N}";
    private readonly string _popupId = $"sx-tp-popup-{Guid.NewGuid():N}";

    /// <summary>
    /// Starting and reset style: fixed, far off-screen, invisible and not clickable, so the popup
    /// can be measured before it is shown.
    /// </summary>
    private string _popupStyle = "position: fixed; top: 0; left: -9999px; visibility: hidden; opacity: 0; pointer-events: none;";

    [Parameter] public DateTime? Value { get; set; }
    [Parameter] public EventCallback<DateTime?> ValueChanged { get; set; }
    [Parameter] public string? Label { get; set; }
    [Parameter] public TimeFormat TimeFormat { get; set; } = TimeFormat.TwelveHour;

    private string GetPickerIconColorKey(string iconName) =>
        SxIconColorKey.From(Label, Title, Id, TimeFormat, iconName);

    /// <summary>
    /// Falls back to a fixed default string when Label is null, empty or whitespace.
    /// </summary>
    private string GetPopupAriaLabel()
    {
        if (string.IsNullOrWhiteSpace(Label))
        {
            return "选择时间";
        }

        return Label;
    }

    private string MaskPlaceholder => TimeFormat == TimeFormat.TwelveHour ? "hh:mm AM" : "hh:mm";

    /// <summary>
    /// Reset on each open and set once a measured or fallback position is applied, which stops the
    /// delayed tasks from overwriting the style.
    /// </summary>
    private bool _isPositionCalculated = false;
    /// <summary>
    /// Open state seen on the previous render, used to detect the open and close transitions.
    /// </summary>
    private bool _wasOpen;
    /// <summary>
    /// True after moveToPortal succeeded, so removeFromPortal runs on close and dispose.
    /// </summary>
    private bool _movedToPortal;
    /// <summary>
    /// Set when calculateMenuPosition returns; that call receives HandleAnchorOutOfView as its
    /// close method, and the flag triggers unwatchAnchorScroll on close.
    /// </summary>
    private bool _scrollWatcherRegistered;
    /// <summary>
    /// True after registerPopupDismiss succeeded, so the popup is unregistered on close and
    /// dispose.
    /// </summary>
    private bool _dismissRegistered;

    /// <summary>
    /// When focused, clear the display so the mask shows placeholder and user can type.
    /// When not focused, show the formatted time.
    /// </summary>
    private string? DisplayText => _isFocused ? null : (Value.HasValue ? FormatDisplayTime(Value.Value) : null);

    /// <summary>
    /// Invariant culture keeps the text independent of the user's locale; for example, 14:05 gives
    /// "02:05 PM" in 12-hour mode and "14:05" in 24-hour mode.
    /// </summary>
    private string FormatDisplayTime(DateTime time)
    {
        if (TimeFormat == TimeFormat.TwelveHour)
        {
            return time.ToString("hh:mm tt", System.Globalization.CultureInfo.InvariantCulture);
        }
        else
        {
            return time.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Clicks on the text input stop propagating, so only clicks on the icons or elsewhere in the
    /// group reach this toggle.
    /// </summary>
    private void HandleInputGroupClick()
    {
        if (IsDisabled) return;
        _isOpen = !_isOpen;
    }

    /// <summary>
    /// Focus comes from Blazor's onfocus, while blur comes back from JS through HandleMaskBlur.
    /// </summary>
    private void HandleMaskFocus()
    {
        if (IsDisabled) return;
        _isFocused = true;
    }

    /// <summary>
    /// Called from JS; the rerender goes through InvokeAsync so it runs on the renderer's context
    /// and restores the formatted DisplayText.
    /// </summary>
    [JSInvokable]
    public async Task HandleMaskBlur()
    {
        _isFocused = false;
        await InvokeAsync(StateHasChanged);
    }

    [JSInvokable]
    public async Task HandleMaskValueChanged(int hour, int minute)
    {
        if (IsDisabled) return;

        // Clamps values reported by JS, for example hour 27 becomes 23 and minute -1 becomes 0, so
        // the DateTime constructor below gets valid arguments.
        hour = Math.Clamp(hour, 0, 23);
        minute = Math.Clamp(minute, 0, 59);

        // Only the time of day is meaningful; the date is fixed at year 1, January 1 and seconds
        // are zero.
        Value = new DateTime(1, 1, 1, hour, minute, 0);
        await ValueChanged.InvokeAsync(Value);

        // Update JS mask display
        if (_jsMaskModule != null && !_isDisposed)
        {
            // Echoes the clamped value so the mask shows what was stored; interop failures are
            // ignored.
            try { await _jsMaskModule.InvokeVoidAsync("setMaskValue", _maskInputId, hour, minute); } catch { }
        }
    }

    /// <summary>
    /// Called from JS when the mask reports a cleared segment; the bound value becomes null.
    /// </summary>
    [JSInvokable]
    public async Task HandleMaskSegmentCleared()
    {
        if (IsDisabled) return;

        Value = null;
        await ValueChanged.InvokeAsync(Value);
    }

    /// <summary>
    /// Handles wheel selections the same way as HandleMaskValueChanged: store, notify, then echo to
    /// the mask; the popup stays open.
    /// </summary>
    private async Task HandleWheelTimeSelected((int Hour, int Minute) time)
    {
        Value = new DateTime(1, 1, 1, time.Hour, time.Minute, 0);
        await ValueChanged.InvokeAsync(Value);

        // Update JS mask display
        if (_jsMaskModule != null && !_isDisposed)
        {
            try { await _jsMaskModule.InvokeVoidAsync("setMaskValue", _maskInputId, time.Hour, time.Minute); } catch { }
        }
    }

    /// <summary>
    /// Named in registerPopupDismiss; it only rerenders when the popup was open, and that render
    /// runs the close branch of OnAfterRenderAsync.
    /// </summary>
    [JSInvokable]
    public void HandleClickOutside()
    {
        if (_isOpen)
        {
            _isOpen = false;
            _ = InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Named as the Escape handler in registerPopupDismiss; it closes the popup the same way as
    /// HandleClickOutside.
    /// </summary>
    [JSInvokable]
    public void HandleEscapeKey()
    {
        if (_isOpen)
        {
            _isOpen = false;
            _ = InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Passed as closeMethod to calculateMenuPosition; it closes the popup the same way.
    /// </summary>
    [JSInvokable]
    public void HandleAnchorOutOfView()
    {
        if (_isOpen)
        {
            _isOpen = false;
            _ = InvokeAsync(StateHasChanged);
        }
    }



    /// <summary>
    /// The anonymous object is serialized to JSON as an is12h flag for initializeMask.
    /// </summary>
    private object BuildMaskConfig()
    {
        var config = new
        {
            is12h = TimeFormat == TimeFormat.TwelveHour
        };
        return config;
    }



    /// <summary>
    /// Runs after every render: the first render sets up interop, every render syncs the mask, and
    /// the _isOpen/_wasOpen pair selects open setup and positioning or close teardown.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Created before the imports so initializeMask can receive it.
            _objRef = DotNetObjectReference.Create(this);

            try
            {
                // A failed import is only logged; with the module null, the open branch skips
                // dismissal registration and positioning.
                _jsPositionModule = await JS.InvokeAsync<IJSObjectReference>(
                    "import", BrinoRexJsModulePaths.MenuPositionForHost
                );
            }
            catch (Exception ex)
            {
                Console.WriteLine($"SxTimePicker: Failed to load position JS module: {ex.Message}");
            }

            try
            {
                _jsMaskModule = await JS.InvokeAsync<IJSObjectReference>(
                    "import", "./_content/BrinoRex.Blazor/js/sx-timepicker.js"
                );

                // The mask counts as initialized only after this call succeeds; if it throws, the
                // later sync and destroyMask are skipped.
                await _jsMaskModule.InvokeVoidAsync("initializeMask", _maskInputId, BuildMaskConfig(), _objRef);
                _maskInitialized = true;

                // Set initial value if exists
                if (Value.HasValue)
                {
                    await _jsMaskModule.InvokeVoidAsync("setMaskValue", _maskInputId, Value.Value.Hour, Value.Value.Minute);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"SxTimePicker: Failed to load mask JS module: {ex.Message}");
            }
        }

        // Sync display with Value
        if (_maskInitialized && _jsMaskModule != null && !_isDisposed)
        {
            // Runs after each render, so a Value changed by the parent reaches the mask; a null
            // Value clears it.
            try
            {
                if (Value.HasValue)
                {
                    await _jsMaskModule.InvokeVoidAsync("setMaskValue", _maskInputId, Value.Value.Hour, Value.Value.Minute);
                }
                else
                {
                    await _jsMaskModule.InvokeVoidAsync("clearMask", _maskInputId);
                }
            }
            catch { }
        }
        
        if (_isOpen)
        {
            // Open transition: reset to the hidden style so the new popup is measured before it
            // becomes visible, then register outside-click and Escape dismissal once.
            if (!_wasOpen)
            {
                _isPositionCalculated = false;
                _popupStyle = "position: fixed; top: 0; left: -9999px; visibility: hidden; opacity: 0; pointer-events: none;";

                if (_objRef == null)
                {
                    _objRef = DotNetObjectReference.Create(this);
                }

                if (!_dismissRegistered && _jsPositionModule != null)
                {
                    try
                    {
                        await _jsPositionModule.InvokeVoidAsync("registerPopupDismiss", _popupId, _anchorId, _objRef, "HandleClickOutside", "HandleEscapeKey");
                        _dismissRegistered = true;
                    }
                    catch { }
                }
            }
            
            _wasOpen = true;
            
            // Positioning runs off the render path. After 10 ms, back on the renderer's context,
            // it rechecks disposal and open state. It moves the popup to a portal if JS reports a
            // transformed container, then measures it.
            if (!_isPositionCalculated && _jsPositionModule != null)
            {
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(10);
                        if (_isDisposed) return;

                        await InvokeAsync(async () =>
                        {
                            if (_isDisposed) return;
                            if (!_isOpen) return;

                            if (!_movedToPortal)
                            {
                                try
                                {
                                    var inTransformed = await _jsPositionModule.InvokeAsync<bool>(
                                        "isInTransformedContainer", _popupId
                                    );
                                    if (inTransformed)
                                    {
                                        await _jsPositionModule.InvokeVoidAsync("moveToPortal", _popupId);
                                        _movedToPortal = true;
                                    }
                                }
                                catch { }
                            }

                            if (_isOpen && !_isPositionCalculated)
                            {
                                await UpdatePopupPosition();
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        // On failure, applies a fixed placement at 100px/100px unless the popup
                        // closed or a position was already applied.
                        if (_isDisposed) return;
                        Console.WriteLine($"SxTimePicker position error: {ex.Message}");
                        await InvokeAsync(() =>
                        {
                            if (_isDisposed) return;
                            if (!_isOpen || _isPositionCalculated) return;

                            _popupStyle = "position: fixed; top: 100px; left: 100px; visibility: visible; opacity: 1; pointer-events: auto;";
                            _isPositionCalculated = true;
                            StateHasChanged();
                        });
                    }
                });

                // If no position has been applied 500 ms after opening, the same fixed fallback
                // makes the popup visible.
                _ = Task.Delay(500).ContinueWith(async _ =>
                {
                    if (_isDisposed) return;
                    await InvokeAsync(() =>
                    {
                        if (_isDisposed || !_isOpen || _isPositionCalculated) return;
                        _popupStyle = "position: fixed; top: 100px; left: 100px; visibility: visible; opacity: 1; pointer-events: auto;";
                        _isPositionCalculated = true;
                        StateHasChanged();
                    });
                }, TaskContinuationOptions.OnlyOnRanToCompletion);
            }
        }
        else if (_wasOpen)
        {
            // Close transition: undo each registration its flag records; every flag is cleared
            // even if the JS call throws, so teardown is not retried.
            _wasOpen = false;
            _isPositionCalculated = false;
            
            if (_dismissRegistered)
            {
                try
                {
                    await _jsPositionModule!.InvokeVoidAsync("unregisterPopupDismiss", _popupId);
                }
                catch { }
                _dismissRegistered = false;
            }
            
            if (_movedToPortal && _jsPositionModule != null)
            {
                try
                {
                    await _jsPositionModule.InvokeVoidAsync("removeFromPortal", _popupId);
                }
                catch { }
                _movedToPortal = false;
            }
            
            if (_scrollWatcherRegistered && _jsPositionModule != null)
            {
                try
                {
                    await _jsPositionModule.InvokeVoidAsync("unwatchAnchorScroll", _popupId);
                }
                catch { }
                _scrollWatcherRegistered = false;
            }
        }
    }

    /// <summary>
    /// Measures with bottom/start placement, a 4px offset and 8px viewport padding, then applies
    /// the returned top/left as a fixed, visible style. A failure applies the fixed fallback
    /// instead; either way _isPositionCalculated becomes true so the delayed tasks leave the style
    /// alone.
    /// </summary>
    private async Task UpdatePopupPosition()
    {
        // Rechecked because the popup may have closed or been positioned between scheduling and
        // this call.
        if (_jsPositionModule == null || !_isOpen || _isPositionCalculated) return;

        try
        {
            if (_objRef is null)
            {
                _objRef = DotNetObjectReference.Create(this);
            }

            var position = await _jsPositionModule.InvokeAsync<PopupPosition>(
                "calculateMenuPosition",
                _anchorId,
                _popupId,
                new Dictionary<string, object?>
                {
                    ["preferredPlacement"] = "bottom",
                    ["preferredAlignment"] = "start",
                    ["offset"] = 4,
                    ["viewportPadding"] = 8,
                    ["dotNetRef"] = _objRef,
                    ["closeMethod"] = "HandleAnchorOutOfView"
                }
            );

            // Invariant formatting keeps a dot as the decimal separator in comma cultures, so 12.5
            // stays "12.5px".
            _popupStyle = FormattableString.Invariant($"top: {position.Top}px; left: {position.Left}px; position: fixed; visibility: visible; opacity: 1; pointer-events: auto;");
            _isPositionCalculated = true;
            _scrollWatcherRegistered = true;
            StateHasChanged();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"SxTimePicker positioning error: {ex.Message}");
            _popupStyle = "position: fixed; top: 100px; left: 100px; visibility: visible; opacity: 1; pointer-events: auto;";
            _isPositionCalculated = true;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Deserialized from calculateMenuPosition's result; only Top and Left are read.
    /// </summary>
    private class PopupPosition
    {
        public double Top { get; set; }
        public double Left { get; set; }
        public string Placement { get; set; } = "";
        public string Alignment { get; set; } = "";
    }

    public async ValueTask DisposeAsync()
    {
        // Set first so pending positioning callbacks bail out before any JS teardown.
        _isDisposed = true;

        if (_maskInitialized && _jsMaskModule != null)
        {
            try
            {
                await _jsMaskModule.InvokeVoidAsync("destroyMask", _maskInputId);
            }
            catch
            {
            }
        }

        if (_dismissRegistered && _jsPositionModule != null)
        {
            try
            {
                await _jsPositionModule.InvokeVoidAsync("unregisterPopupDismiss", _popupId);
            }
            catch
            {
            }
        }

        if (_movedToPortal && _jsPositionModule != null)
        {
            try
            {
                await _jsPositionModule.InvokeVoidAsync("removeFromPortal", _popupId);
            }
            catch
            {
            }
        }

        if (_scrollWatcherRegistered && _jsPositionModule != null)
        {
            try
            {
                await _jsPositionModule.InvokeVoidAsync("unwatchAnchorScroll", _popupId);
            }
            catch
            {
            }
        }

        if (_jsMaskModule != null)
        {
            await _jsMaskModule.DisposeAsync();
        }

        if (_jsPositionModule != null)
        {
            await _jsPositionModule.DisposeAsync();
        }

        _objRef?.Dispose();
    }

    /// <summary>
    /// Builds a root div holding the optional label, then an anchor div that is measured by the
    /// positioning module. The anchor holds the clickable input group and a popup that exists only
    /// while _isOpen.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Root visual panel container
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", Id);
        __builder.AddAttribute(2, "class", CombineClass(
            "sx-timepicker",
            IsDisabled ? "sx-is-disabled" : null,
            TimeFormat == TimeFormat.TwelveHour ? "sx-is-12h" : null
        ));
        __builder.AddAttribute(3, "style", CombineStyle());
        __builder.AddAttribute(4, "title", Title);
        __builder.AddMultipleAttributes(5, AdditionalAttributes);
        __builder.AddAttribute(6, "brinorex-blazor");

        // Label
        if (!string.IsNullOrEmpty(Label))
        {
            __builder.OpenElement(7, "label");
            __builder.AddAttribute(8, "class", "sx-picker-label");
            __builder.AddAttribute(9, "for", _maskInputId);
            __builder.AddAttribute(10, "brinorex-blazor");
            __builder.AddContent(11, Label);
            __builder.CloseElement();
        }

        __builder.OpenElement(12, "div");
        __builder.AddAttribute(13, "class", "sx-timepicker-group");
        __builder.AddAttribute(14, "id", _anchorId);
        __builder.AddAttribute(15, "brinorex-blazor");

        // Input group: icon + input + chevron
        __builder.OpenElement(16, "div");
        __builder.AddAttribute(17, "class", "sx-picker-input-group");
        __builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleInputGroupClick));
        __builder.AddAttribute(19, "brinorex-blazor");

        // Left: Clock icon
        __builder.OpenComponent<SxIcon>(20);
        __builder.AddComponentParameter(21, "Name", "clock");
        __builder.AddComponentParameter(22, "IconStyle", IconStyle.Regular);
        __builder.AddComponentParameter(23, "Class", "sx-picker-icon");
        __builder.AddComponentParameter(24, "ColorKey", GetPickerIconColorKey("clock"));
        __builder.CloseComponent();

        __builder.AddMarkupContent(25, "\n            ");

        // Center: Input (mask)
        __builder.OpenElement(26, "input");
        __builder.AddAttribute(27, "type", "text");
        __builder.AddAttribute(28, "id", _maskInputId);
        __builder.AddAttribute(29, "class", "sx-picker-input");
        // Null while focused or when Value is null, so the placeholder shows.
        __builder.AddAttribute(30, "value", DisplayText);
        __builder.AddAttribute(31, "placeholder", MaskPlaceholder);
        // Asks browsers not to show a virtual keyboard.
        __builder.AddAttribute(32, "inputmode", "none");
        __builder.AddAttribute(33, "autocomplete", "off");
        __builder.AddAttribute(34, "disabled", IsDisabled);
        __builder.AddAttribute(35, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, HandleMaskFocus));
        // Stops the click from reaching the input group, so focusing the text does not toggle the
        // popup.
        __builder.AddEventStopPropagationAttribute(36, "onclick", true);
        __builder.AddAttribute(37, "brinorex-blazor");
        __builder.CloseElement();

        __builder.AddMarkupContent(38, "\n            ");

        // Right: Chevron-down icon
        __builder.OpenComponent<SxIcon>(39);
        __builder.AddComponentParameter(40, "Name", "chevron-down");
        __builder.AddComponentParameter(41, "IconStyle", IconStyle.Regular);
        __builder.AddComponentParameter(42, "Class", "sx-picker-chevron " + (_isOpen ? "sx-is-open" : ""));
        __builder.AddComponentParameter(43, "ColorKey", GetPickerIconColorKey("dropdown"));
        __builder.CloseComponent();

        __builder.CloseElement(); // end input-group

        // Floating popup
        if (_isOpen)
        {
            __builder.OpenElement(44, "div");
            __builder.AddAttribute(45, "class", "sx-timepicker-popup");
            __builder.AddAttribute(46, "id", _popupId);
            __builder.AddAttribute(47, "style", _popupStyle);
            __builder.AddAttribute(48, "role", "dialog");
            __builder.AddAttribute(49, "aria-modal", "true");
            __builder.AddAttribute(50, "aria-label", GetPopupAriaLabel());
            // Clicks inside the popup do not propagate to the anchor or root elements.
            __builder.AddEventStopPropagationAttribute(51, "onclick", true);
            __builder.AddAttribute(52, "brinorex-blazor");

            __builder.OpenComponent<SxTimeWheelPicker>(53);
            // With no Value the wheel starts at 00:00.
            __builder.AddComponentParameter(54, "Hour", Value?.Hour ?? 0);
            __builder.AddComponentParameter(55, "Minute", Value?.Minute ?? 0);
            __builder.AddComponentParameter(56, "TimeFormat", TimeFormat);
            __builder.AddComponentParameter(57, "OnTimeSelected", EventCallback.Factory.Create<ValueTuple<int, int>>(this, HandleWheelTimeSelected));
            __builder.CloseComponent();

            __builder.CloseElement();
        }

        // Closes the anchor group div, then the root div.
        __builder.CloseElement(); 
        __builder.CloseElement(); 
    }
}
