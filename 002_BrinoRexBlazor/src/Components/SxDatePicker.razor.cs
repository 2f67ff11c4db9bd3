using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Globalization;
using System.Text.RegularExpressions;

namespace BrinoRex.Blazor.Components;

public class SxDatePicker : SxComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = default!;

    // State
    private bool _isOpen;

    // Focus state - user is focused on the input (excludes calendar interactions)
    // Initialized to false (disabled state until user focuses)
    private bool _isFocused = false;

    // Segmented input mask (Flatpickr-style)
    private bool _maskInitialized;

    // Internal guard so OnAfterRenderAsync does not redundantly sync the mask
    // when there's been no external change to Value (initial sync is handled
    // right after initializeMask by the setMaskValue call).
    private DateTime? _lastSyncedValue;
    private bool _hasSyncedValue;
    private readonly string _generatedMaskInputId = $"sx-dp-mask-{Guid.NewGuid():N}";
    // A given Id names the input "{Id}-input", as the other pickers do, so a caller's label (the
    // date range picker's) can point at it.
    private string _maskInputId => !string.IsNullOrWhiteSpace(Id) ? $"{Id}-input" : _generatedMaskInputId;

    // Position tracking
    private readonly string _anchorId = $"sx-dp-anchor-{Guid.NewGuid():N}";
    private readonly string _popupId = $"sx-dp-popup-{Guid.NewGuid():N}";
    private IJSObjectReference? _jsPositionModule;
    private IJSObjectReference? _jsMaskModule;
    private DotNetObjectReference<SxDatePicker>? _objRef;

    // Crucial: Start with hidden state and visibility: hidden to prevent flash on first open
    private string _popupStyle = "position: fixed; top: 0; left: -9999px; visibility: hidden; opacity: 0; pointer-events: none;";
    private bool _isPositionCalculated = false;
    private bool _wasOpen = false;
    private bool _movedToPortal = false;
    private bool _scrollWatcherRegistered = false;
    private bool _dismissRegistered = false;
    private bool _isDisposed = false;

    // Parameters
    [Parameter] public DateTime? Value { get; set; }
    [Parameter] public EventCallback<DateTime?> ValueChanged { get; set; }
    [Parameter] public string? Label { get; set; }
    [Parameter] public string? Placeholder { get; set; }
    [Parameter] public DateTime? Min { get; set; }
    [Parameter] public DateTime? Max { get; set; }
    [Parameter] public bool ReadOnly { get; set; }
    [Parameter] public bool Autofocus { get; set; }
    [Parameter] public string? AriaLabel { get; set; }
    [Parameter] public string? DateFormat { get; set; }
    [Parameter] public CultureInfo? Culture { get; set; }

    [Obsolete("Mask input is always enabled. This property is no longer used.")]
    [Parameter] public bool AllowTextInput { get; set; } = false;

    [Parameter] public DayOfWeek? FirstDayOfWeek { get; set; }

    private CultureInfo EffectiveCulture => Culture ?? CultureInfo.CurrentCulture;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", CombineClass(new[] { "sx-datepicker", IsDisabled ? "sx-is-disabled" : null }));
        builder.AddAttribute(3, "style", Style);
        builder.AddAttribute(4, "title", Title);
        builder.AddMultipleAttributes(5, AdditionalAttributes);
        builder.AddAttribute(6, "brinorex-blazor");

        if (!string.IsNullOrEmpty(Label))
        {
            builder.OpenElement(7, "label");
            builder.AddAttribute(8, "class", "sx-picker-label");
            builder.AddAttribute(9, "for", _maskInputId);
            builder.AddAttribute(10, "brinorex-blazor");
            builder.AddContent(11, Label);
            builder.CloseElement();
        }

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "sx-datepicker-group");
        builder.AddAttribute(14, "id", _anchorId);
        builder.AddAttribute(15, "brinorex-blazor");

        // Input group (calendar icon, mask input, chevron)
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "sx-picker-input-group " + (ReadOnly ? "sx-is-readonly" : ""));
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleInputClick));
        builder.AddEventStopPropagationAttribute(19, "onclick", true);
        builder.AddAttribute(20, "brinorex-blazor");

        builder.OpenComponent<SxIcon>(21);
        builder.AddComponentParameter(22, "Name", "calendar");
        builder.AddComponentParameter(23, "IconStyle", IconStyle.Regular);
        builder.AddComponentParameter(24, "Class", "sx-picker-icon");
        builder.AddComponentParameter(25, "ColorKey", GetPickerIconColorKey("calendar"));
        builder.CloseComponent();

        builder.AddMarkupContent(26, "\n            ");

        builder.OpenElement(27, "input");
        builder.AddAttribute(28, "type", "text");
        builder.AddAttribute(29, "id", _maskInputId);
        builder.AddAttribute(30, "class", "sx-picker-input");
        builder.AddAttribute(31, "value", DisplayText);
        builder.AddAttribute(32, "placeholder", Placeholder ?? MaskPlaceholder);
        // inputmode "none" suppresses the on-screen keyboard. Typing goes through the JS mask
        // controller.
        builder.AddAttribute(33, "inputmode", "none");
        builder.AddAttribute(34, "autocomplete", "off");
        builder.AddAttribute(35, "autofocus", Autofocus);
        builder.AddAttribute(36, "accesskey", AccessKey);
        builder.AddAttribute(37, "tabindex", TabIndex);
        builder.AddAttribute(38, "aria-label", AriaLabel);
        builder.AddAttribute(39, "readonly", ReadOnly);
        builder.AddAttribute(40, "disabled", IsDisabled);
        builder.AddAttribute(41, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, HandleMaskFocus));
        builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleMaskInputClick));
        builder.AddEventStopPropagationAttribute(43, "onclick", true);
        builder.AddAttribute(44, "brinorex-blazor");
        builder.CloseElement();

        builder.AddMarkupContent(45, "\n            ");

        builder.OpenComponent<SxIcon>(46);
        builder.AddComponentParameter(47, "Name", "chevron-down");
        builder.AddComponentParameter(48, "IconStyle", IconStyle.Regular);
        builder.AddComponentParameter(49, "Class", "sx-picker-chevron " + (_isOpen ? "sx-is-open" : ""));
        builder.AddComponentParameter(50, "ColorKey", GetPickerIconColorKey("dropdown"));
        builder.CloseComponent();

        builder.CloseElement();

        // Calendar popup
        if (_isOpen)
        {
            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "sx-datepicker-popup");
            builder.AddAttribute(53, "id", _popupId);
            builder.AddAttribute(54, "style", _popupStyle);
            builder.AddAttribute(55, "role", "dialog");
            builder.AddAttribute(56, "aria-modal", "true");
            builder.AddAttribute(57, "aria-label", GetPopupAriaLabel());
            builder.AddEventStopPropagationAttribute(58, "onclick", true);
            builder.AddAttribute(59, "brinorex-blazor");

            builder.OpenComponent<SxCalendar>(60);
            builder.AddComponentParameter(61, "Value", Value);
            builder.AddComponentParameter(62, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, HandleDateSelected));
            builder.AddComponentParameter(63, "Min", Min);
            builder.AddComponentParameter(64, "Max", Max);
            builder.AddComponentParameter(65, "Culture", EffectiveCulture);
            builder.AddComponentParameter(66, "FirstDayOfWeek", FirstDayOfWeek);
            builder.CloseComponent();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private string GetPickerIconColorKey(string iconName)
    {
        return SxIconColorKey.From(Label, Placeholder, Title, AriaLabel, Id, iconName);
    }

    private string GetPopupAriaLabel()
    {
        if (!string.IsNullOrWhiteSpace(AriaLabel)) return AriaLabel;
        if (!string.IsNullOrWhiteSpace(Label)) return Label;
        return "选择日期";
    }

    // For display in input (when not focused, show formatted date; when focused, hide it)
    private string? DisplayText
    {
        get
        {
            if (_isFocused) return null;

            if (Value == null) return null;

            // The default "D" is the culture's long date pattern, so the unfocused text may differ
            // from the short-date mask.
            var format = DateFormat ?? "D";
            return Value.Value.ToString(format, EffectiveCulture);
        }
    }

    // Generate placeholder from culture pattern (e.g., "yyyy/mm/dd" for zh-CN)
    public string MaskPlaceholder
    {
        get
        {
            // .NET "d" placeholder (lowercase, matches flatpickr's DD/MM/YYYY convention).
            // Collapse repeated segment letters to a single token: that keeps the segment count at 3.
            var pattern = EffectiveCulture.DateTimeFormat.ShortDatePattern.ToLowerInvariant();
            // Example: "M/d/yyyy" is lowered to "m/d/yyyy" and becomes "mm/dd/yyyy". Collapsing
            // runs to a single token keeps every segment at a fixed width.
            pattern = Regex.Replace(pattern, "y+", "yyyy");
            pattern = Regex.Replace(pattern, "m+", "mm");
            pattern = Regex.Replace(pattern, "d+", "dd");
            return pattern;
        }
    }

    // Parses a .NET short-date pattern (e.g. "yyyy/MM/dd", "M/d/yyyy") into the segment order
    // flatpickr's mask expects: ["year" | "month" | "day"]. Falls back to the en-US order on
    // malformed patterns. Shared by SxDatePicker and SxDateTimePicker so both pickers stay in sync.
    public static string[] ParseSegmentOrder(string pattern)
    {
        var order = new List<string>();
        foreach (var c in pattern)
        {
            string? klass = c switch
            {
                'y' or 'Y' => "year",
                'M' => "month",
                'd' or 'D' => "day",
                _ => null
            };
            if (klass != null && !order.Contains(klass)) order.Add(klass);
        }
        return order.Count == 3 ? order.ToArray() : new[] { "month", "day", "year" };
    }

    // Extract the first non-letter character (date separator such as "/", "-", ".", or " ") from the pattern.
    // Falls back to "/" when the pattern has no non-letter characters.
    public static string ExtractSeparator(string pattern)
    {
        foreach (var c in pattern)
        {
            if (!char.IsLetter(c)) return c.ToString();
        }
        return "/";
    }

    /// <summary>
    /// The order and separator come from the culture's short date pattern, not DateFormat.
    /// DateFormat only affects the text shown while the input is unfocused.
    /// </summary>
    private object BuildMaskConfig()
    {
        var culturePattern = EffectiveCulture.DateTimeFormat.ShortDatePattern;
        var order = ParseSegmentOrder(culturePattern);
        var separator = ExtractSeparator(culturePattern);
        return new
        {
            order = order,
            separator = separator,
            placeholder = MaskPlaceholder
        };
    }

    /// <summary>
    /// The wrapper toggles the popup. Its stopPropagation keeps the click from reaching the
    /// outside-click handler, which would otherwise close the popup again.
    /// </summary>
    private void HandleInputClick()
    {
        if (IsDisabled || ReadOnly) return;

        // Toggle dropdown when clicking the input
        _isOpen = !_isOpen;
    }

    private void HandleMaskInputClick()
    {
        // The mask input owns keyboard focus when focused; clicking it should not toggle the
        // calendar popup. The mask controller moves the caret into the clicked segment.
        // Don't toggle popup - mask handles segment focus
    }

    private void HandleMaskFocus()
    {
        if (IsDisabled || ReadOnly) return;

        // Focus mask input directly (no dropdown)
        _isFocused = true;
        // Don't open dropdown automatically
    }

    [JSInvokable]
    public async Task HandleMaskBlur()
    {
        // Called when the mask input loses focus
        _isFocused = false;
        // Invoked from JS. Re-rendering restores DisplayText, and lets OnAfterRenderAsync apply
        // any Value change that was skipped during focus.
        await InvokeAsync(StateHasChanged);
    }

    [JSInvokable]
    public async Task HandleMaskValueChanged(int year, int month, int day)
    {
        if (IsDisabled || ReadOnly) return;

        try
        {
            // Throws for an impossible date such as month 2, day 30, or year 0. The catch below
            // then drops the input, and Value and the mask stay as they were.
            var date = new DateTime(year, month, day);

            // Apply min/max constraints
            if (Min.HasValue && date < Min.Value)
                date = Min.Value;
            if (Max.HasValue && date > Max.Value)
                date = Max.Value;

            // Value is set locally before ValueChanged, so the mask and display follow the new
            // date even when the parent does not bind the callback.
            Value = date;
            await ValueChanged.InvokeAsync(Value);

            // Update mask display without triggering re-initialization
            // Only update syncedValue if _jsMaskModule still exists (not disposed)
            if (_jsMaskModule != null && !_isDisposed)
            {
                // The sync marker is recorded before setMaskValue. After the clamp, the next
                // render sees _lastSyncedValue equal to Value and does not write the mask a second
                // time.
                _lastSyncedValue = date;
                _hasSyncedValue = true;
                await _jsMaskModule.InvokeVoidAsync("setMaskValue", _maskInputId, date.Year, date.Month, date.Day);
            }
        }
        catch
        {
            // Invalid date, ignore
        }
    }

    /// <summary>
    /// Called from JS when the user clears a segment. The component reports null as the new Value.
    /// </summary>
    [JSInvokable]
    public async Task HandleMaskSegmentCleared()
    {
        if (IsDisabled || ReadOnly) return;
        Value = null;
        await ValueChanged.InvokeAsync(Value);
        // We don't pre-record _lastSyncedValue here: OnAfterRenderAsync will re-serialize
        // Value reactively; if Value is null it calls clearMask, and if the parent kept
        // a value it calls setMaskValue to reconcile.
    }

    /// <summary>
    /// Runs once per render. The first render creates the object reference and loads both modules
    /// before the sync and popup steps below use them. A failed import leaves that module null, and
    /// every later step checks for null before calling it.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Initialize JS module on first render
        if (firstRender)
        {
            _objRef = DotNetObjectReference.Create(this);

            try
            {
                _jsPositionModule = await JS.InvokeAsync<IJSObjectReference>(
                    "import", BrinoRexJsModulePaths.MenuPositionForHost);
            }
            catch (Exception ex)
            {
                Console.WriteLine("SxDatePicker: Failed to load position JS module: " + ex.Message);
            }

            // Initialize mask input
            try
            {
                _jsMaskModule = await JS.InvokeAsync<IJSObjectReference>(
                    "import",
                    "./_content/BrinoRex.Blazor/js/sx-datepicker.js");

                await _jsMaskModule.InvokeVoidAsync("initializeMask", _maskInputId, BuildMaskConfig(), _objRef);
                _maskInitialized = true;

                if (Value != null)
                {
                    await _jsMaskModule.InvokeVoidAsync("setMaskValue", _maskInputId, Value.Value.Year, Value.Value.Month, Value.Value.Day);
                }

                _lastSyncedValue = Value;
                _hasSyncedValue = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("SxDatePicker: Failed to load mask JS module: " + ex.Message);
            }
        }

        // Sync masked input with Value parameter
        // This handles the case where Value is set before JS is ready
        // Skip when the mask currently owns keyboard focus so a programmatic setMaskValue
        // does not interfere with the user's typing.
        if (_maskInitialized && _jsMaskModule != null && !_isDisposed && !_isFocused)
        {
            // Only write programmatically when Value actually changed since the last sync.
            // The first-render block already calls setMaskValue with the initial Value,
            // so this guard avoids a redundant re-sync right after initialization.
            if (!_hasSyncedValue || _lastSyncedValue != Value)
            {
                // The sync marker is recorded before the JS call. If setMaskValue or clearMask
                // throws, the same Value is not retried on later renders; only a new Value
                // triggers another write.
                _lastSyncedValue = Value;
                _hasSyncedValue = true;
                try
                {
                    if (Value != null)
                    {
                        await _jsMaskModule.InvokeVoidAsync("setMaskValue", _maskInputId, Value.Value.Year, Value.Value.Month, Value.Value.Day);
                    }
                    else
                    {
                        await _jsMaskModule.InvokeVoidAsync("clearMask", _maskInputId);
                    }
                }
                catch { }
            }
        }

        // Handle popup position when open
        if (_isOpen)
        {
            // Dropdown just opened - reset position state and initialize
            if (!_wasOpen)
            {
                _isPositionCalculated = false;

                // Reset position style to hidden state
                _popupStyle = "position: fixed; top: 0; left: -9999px; visibility: hidden; opacity: 0; pointer-events: none;";
                _objRef ??= DotNetObjectReference.Create(this);

                // Register outside-click/Escape dismissal so only the popup closes (not the native <dialog>).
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
            // _wasOpen is set only after the just-opened branch, so dismissal registration and the
            // style reset happen once per open.
            _wasOpen = true;

            // Position calculation logic
            if (!_isPositionCalculated && _jsPositionModule != null)
            {
                // Start positioning in the background and render once after the final safe
                // position is known.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(10);

                        if (_isDisposed) return;

                        await InvokeAsync(async () =>
                        {
                            if (_isDisposed || !_isOpen) return;

                            // First, check if we're inside a transformed container and move to portal
                            if (!_movedToPortal)
                            {
                                try
                                {
                                    var isInTransformed = await _jsPositionModule.InvokeAsync<bool>(
                                        "isInTransformedContainer",
                                        _popupId);

                                    if (isInTransformed)
                                    {
                                        await _jsPositionModule.InvokeVoidAsync("moveToPortal", _popupId);
                                        _movedToPortal = true;
                                    }
                                }
                                catch { }
                            }

                            // Checked again after the portal await. The popup may have closed, or
                            // the 500 ms fallback may have positioned it already.
                            if (!_isOpen || _isPositionCalculated) return;
                            await UpdatePopupPosition();
                        });
                    }
                    catch (Exception ex)
                    {
                        if (_isDisposed) return;
                        Console.WriteLine("SxDatePicker position error: " + ex.Message);

                        // Ensure visibility even on error
                        await InvokeAsync(() =>
                        {
                            if (_isDisposed || !_isOpen) return;
                            if (_isPositionCalculated) return;

                            _popupStyle = "position: fixed; top: 100px; left: 100px; visibility: visible; opacity: 1; pointer-events: auto;";
                            _isPositionCalculated = true;
                            StateHasChanged();
                        });
                    }
                });

                // Safety timeout
                _ = Task.Delay(500).ContinueWith(async t =>
                {
                    if (_isDisposed) return;

                    await InvokeAsync(() =>
                    {
                        if (_isDisposed || !_isOpen) return;
                        if (_isPositionCalculated) return;

                        _popupStyle = "position: fixed; top: 100px; left: 100px; visibility: visible; opacity: 1; pointer-events: auto;";
                        _isPositionCalculated = true;
                        StateHasChanged();
                    });
                }, TaskContinuationOptions.OnlyOnRanToCompletion);
            }
        }
        else
        {
            // Handle close
            if (_wasOpen)
            {
                // Teardown order matters. Dismissal is removed first, so no outside-click callback
                // fires for a popup that is going away. The portal is then removed before the
                // scroll watcher.
                _wasOpen = false;
                _isPositionCalculated = false;

                // Unregister outside-click/Escape dismissal.
                if (_dismissRegistered)
                {
                    // _dismissRegistered is only set after a successful call on _jsPositionModule,
                    // so that module is non-null here.
                    try { await _jsPositionModule!.InvokeVoidAsync("unregisterPopupDismiss", _popupId); } catch { }
                    _dismissRegistered = false;
                }

                // Remove from portal
                if (_movedToPortal && _jsPositionModule != null)
                {
                    try
                    {
                        await _jsPositionModule.InvokeVoidAsync("removeFromPortal", _popupId);
                    }
                    catch { }
                    _movedToPortal = false;
                }

                // Unregister scroll watcher
                if (_scrollWatcherRegistered && _jsPositionModule != null)
                {
                    try { await _jsPositionModule.InvokeVoidAsync("unwatchAnchorScroll", _popupId); } catch { }
                    _scrollWatcherRegistered = false;
                }

                // Don't reset _popupStyle here.
                // Keeping it as is matters little because !_isOpen means we won't render.
                // But next time (!_wasOpen), we reset it.
            }
        }
    }

    private async Task UpdatePopupPosition()
    {
        if (_jsPositionModule == null || !_isOpen) return;

        if (_isPositionCalculated) return; // Already positioned

        try
        {
            _objRef ??= DotNetObjectReference.Create(this);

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
                });

            _popupStyle = FormattableString.Invariant($"top: {position.Top}px; left: {position.Left}px; position: fixed; visibility: visible; opacity: 1; pointer-events: auto;");

            _isPositionCalculated = true;
            // Recorded so that close and dispose call unwatchAnchorScroll. calculateMenuPosition
            // receives HandleAnchorOutOfView as its close method.
            _scrollWatcherRegistered = true; // Scroll watching is enabled by the helper.
            StateHasChanged();
        }
        catch (Exception ex)
        {
            Console.WriteLine("SxDatePicker positioning error: " + ex.Message);
            // Fallback: fixed visible position
            _popupStyle = "position: fixed; top: 100px; left: 100px; visibility: visible; opacity: 1; pointer-events: auto;";
            _isPositionCalculated = true;
            StateHasChanged();
        }
    }

    [JSInvokable]
    public void HandleAnchorOutOfView()
    {
        if (_isOpen)
        {
            _isOpen = false;
            _ = InvokeAsync(StateHasChanged);
        }
    }

    [JSInvokable]
    public void HandleClickOutside()
    {
        if (_isOpen)
        {
            _isOpen = false;
            _ = InvokeAsync(StateHasChanged);
        }
    }

    [JSInvokable]
    public void HandleEscapeKey()
    {
        if (_isOpen)
        {
            _isOpen = false;
            _ = InvokeAsync(StateHasChanged);
        }
    }

    private async Task HandleDateSelected(DateTime? date)
    {
        // Defensive: the calendar should already be disabled, but don't let a stray
        // selection write to Value/ValueChanged if the component was switched to
        // disabled or read-only while the popup was still open.
        if (IsDisabled || ReadOnly)
        {
            return;
        }
        // The popup is closed only after the parent has been notified. The following render then
        // runs the close branch in OnAfterRenderAsync, which tears down JS listeners.
        Value = date;
        await ValueChanged.InvokeAsync(Value);
        _isOpen = false;
    }

    public async ValueTask DisposeAsync()
    {
        // Set first so pending positioning tasks and the safety timeout stop touching state or JS
        // once disposal begins.
        _isDisposed = true;

        // Dispose mask input controller
        if (_maskInitialized && _jsMaskModule != null)
        {
            try
            {
                await _jsMaskModule.InvokeVoidAsync("destroyMask", _maskInputId);
            }
            catch { }
        }

        // Cleanup outside-click/Escape dismissal
        if (_dismissRegistered && _jsPositionModule != null)
        {
            try { await _jsPositionModule.InvokeVoidAsync("unregisterPopupDismiss", _popupId); } catch { }
        }

        // Cleanup portal
        if (_movedToPortal && _jsPositionModule != null)
        {
            try { await _jsPositionModule.InvokeVoidAsync("removeFromPortal", _popupId); } catch { }
        }

        // Cleanup scroll watcher
        if (_scrollWatcherRegistered && _jsPositionModule != null)
        {
            try { await _jsPositionModule.InvokeVoidAsync("unwatchAnchorScroll", _popupId); } catch { }
        }

        // The modules are disposed after the cleanup calls above, because those calls still go
        // through the module references.
        if (_jsMaskModule != null) await _jsMaskModule.DisposeAsync();
        if (_jsPositionModule != null) await _jsPositionModule.DisposeAsync();
        // Disposed last, after JS has been told to drop its listeners that hold this reference.
        _objRef?.Dispose();
    }

    /// <summary>
    /// Shape of the object returned by calculateMenuPosition. Only Top and Left are used, as pixel
    /// offsets for fixed positioning.
    /// </summary>
    private class PopupPosition
    {
        public double Top { get; set; }
        public double Left { get; set; }
        public string Placement { get; set; } = "";
        public string Alignment { get; set; } = "";
    }
}
