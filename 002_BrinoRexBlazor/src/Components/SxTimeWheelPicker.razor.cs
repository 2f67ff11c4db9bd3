/*
 * Picks a time of day from wheel columns: hours, minutes in five-minute steps and, in 12-hour
 * mode, AM/PM. OnParametersSet turns the Hour and Minute parameters into the displayed selection,
 * using a 1–12 label plus a period and rounding the minute down to a step. The selection changes
 * through item clicks, Enter or Space on an item, or HandleWheelScroll called from the JS module;
 * each path sets one selected field and then calls NotifySelection. NotifySelection converts back
 * to a 0–23 hour and raises OnTimeSelected. After the first render the JS module is imported,
 * initialized with the element id and a .NET reference, and scrolled to the selection;
 * DisposeAsync tears this down.
 */
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// SxTimeWheelPicker 半屏时间滚轮选择器，支持鼠标与触控滚轮拖动。
/// </summary>
public class SxTimeWheelPicker : ComponentBase, IAsyncDisposable
{
    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// The same id is passed to the JS module's initialize, scrollToValues and destroy calls, so it
    /// must stay fixed for the instance.
    /// </summary>
    private readonly string _wheelId = $"sx-tw-{Guid.NewGuid():N}";
    /// <summary>
    /// Null until the import on first render succeeds. DisposeAsync calls destroy only when it is
    /// set.
    /// </summary>
    private IJSObjectReference? _jsModule;
    /// <summary>
    /// Created on first render before the import, so it exists and is disposed even when the import
    /// fails.
    /// </summary>
    private DotNetObjectReference<SxTimeWheelPicker>? _objRef;

    /// <summary>
    /// Holds the displayed hour label: 1–12 in 12-hour mode, or Hour unchanged in 24-hour mode.
    /// </summary>
    private int _selectedHour;
    private int _selectedMinute;
    /// <summary>
    /// Only "AM" or "PM" is assigned. It matters only in 12-hour mode, where it decides the
    /// conversion in NotifySelection and the period index sent to JS.
    /// </summary>
    private string _selectedPeriod = "AM";

    /// <summary>当前小时。</summary>
    [Parameter] public int Hour { get; set; }

    /// <summary>当前分钟。</summary>
    [Parameter] public int Minute { get; set; }

    /// <summary>时间制式。</summary>
    [Parameter] public TimeFormat TimeFormat { get; set; }

    /// <summary>时间确认回调。</summary>
    [Parameter] public EventCallback<(int Hour, int Minute)> OnTimeSelected { get; set; }

    /// <summary>
    /// Empty until OnParametersSet fills it for the current TimeFormat, so a render before
    /// parameters are set shows no hour items.
    /// </summary>
    private int[] _hours = Array.Empty<int>();
    /// <summary>
    /// Twelve steps. A Minute parameter is shown as the step at or below it, so minutes between
    /// steps cannot be selected here.
    /// </summary>
    private static readonly int[] MinuteSteps = [0, 5, 10, 15, 20, 25, 30, 35, 40, 45, 50, 55];
    private int[] _minutes => MinuteSteps;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", _wheelId);
        __builder.AddAttribute(2, "class", "sx-time-wheel-picker");
        __builder.AddAttribute(3, "brinorex-blazor");

        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "sx-wheel-column");
        __builder.AddAttribute(6, "role", "listbox");
        __builder.AddAttribute(7, "aria-label", "小时");
        // Stops clicks inside the column from reaching handlers on ancestor elements, such as an
        // enclosing popup.
        __builder.AddEventStopPropagationAttribute(8, "onclick", true);
        __builder.AddAttribute(9, "brinorex-blazor");
        foreach (var h in _hours)
        {
            __builder.OpenElement(10, "div");
            __builder.AddAttribute(11, "class", "sx-wheel-item " + (h == _selectedHour ? "sx-is-selected" : ""));
            __builder.AddAttribute(12, "role", "option");
            __builder.AddAttribute(13, "tabindex", "0");
            __builder.AddAttribute(14, "aria-label", $"{h} 时");
            __builder.AddAttribute(15, "aria-selected", h == _selectedHour ? "true" : "false");
            // Each foreach iteration captures its own h, so every item selects its own hour.
            __builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectHour(h)));
            __builder.AddAttribute(17, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => OnHourKey(e, h)));
            __builder.AddAttribute(18, "brinorex-blazor");
            __builder.AddContent(19, h.ToString("D2"));
            __builder.CloseElement();
        }

        __builder.CloseElement();
        __builder.AddMarkupContent(20, "\n\n    ");
        __builder.AddMarkupContent(21, "<div class=\"sx-wheel-separator\" aria-hidden=\"true\" brinorex-blazor>:</div>\n\n    ");

        __builder.OpenElement(22, "div");
        __builder.AddAttribute(23, "class", "sx-wheel-column");
        __builder.AddAttribute(24, "role", "listbox");
        __builder.AddAttribute(25, "aria-label", "分钟");
        __builder.AddEventStopPropagationAttribute(26, "onclick", true);
        __builder.AddAttribute(27, "brinorex-blazor");
        foreach (var m in _minutes)
        {
            __builder.OpenElement(28, "div");
            __builder.AddAttribute(29, "class", "sx-wheel-item " + (m == _selectedMinute ? "sx-is-selected" : ""));
            __builder.AddAttribute(30, "role", "option");
            __builder.AddAttribute(31, "tabindex", "0");
            __builder.AddAttribute(32, "aria-label", $"{m} 分");
            __builder.AddAttribute(33, "aria-selected", m == _selectedMinute ? "true" : "false");
            __builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectMinute(m)));
            __builder.AddAttribute(35, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => OnMinuteKey(e, m)));
            __builder.AddAttribute(36, "brinorex-blazor");
            __builder.AddContent(37, m.ToString("D2"));
            __builder.CloseElement();
        }

        __builder.CloseElement();

        // The period column is rendered only in 12-hour mode; HandleWheelScroll treats it as
        // column index 2.
        if (TimeFormat == TimeFormat.TwelveHour)
        {
            __builder.OpenElement(38, "div");
            __builder.AddAttribute(39, "class", "sx-wheel-column sx-wheel-period");
            __builder.AddAttribute(40, "role", "listbox");
            __builder.AddAttribute(41, "aria-label", "上午/下午");
            __builder.AddEventStopPropagationAttribute(42, "onclick", true);
            __builder.AddAttribute(43, "brinorex-blazor");

            __builder.OpenElement(44, "div");
            __builder.AddAttribute(45, "class", "sx-wheel-item " + (_selectedPeriod == "AM" ? "sx-is-selected" : ""));
            __builder.AddAttribute(46, "role", "option");
            __builder.AddAttribute(47, "tabindex", "0");
            __builder.AddAttribute(48, "aria-label", "上午");
            __builder.AddAttribute(49, "aria-selected", _selectedPeriod == "AM" ? "true" : "false");
            __builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectPeriod("AM")));
            __builder.AddAttribute(51, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => OnPeriodKey(e, "AM")));
            __builder.AddAttribute(52, "brinorex-blazor");
            __builder.AddContent(53, "AM");
            __builder.CloseElement();
            __builder.AddMarkupContent(54, "\n            ");

            __builder.OpenElement(55, "div");
            __builder.AddAttribute(56, "class", "sx-wheel-item " + (_selectedPeriod == "PM" ? "sx-is-selected" : ""));
            __builder.AddAttribute(57, "role", "option");
            __builder.AddAttribute(58, "tabindex", "0");
            __builder.AddAttribute(59, "aria-label", "下午");
            __builder.AddAttribute(60, "aria-selected", _selectedPeriod == "PM" ? "true" : "false");
            __builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectPeriod("PM")));
            __builder.AddAttribute(62, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => OnPeriodKey(e, "PM")));
            __builder.AddAttribute(63, "brinorex-blazor");
            __builder.AddContent(64, "PM");
            __builder.CloseElement();

            __builder.CloseElement();
        }

        __builder.AddMarkupContent(65, "<div class=\"sx-wheel-highlight\" aria-hidden=\"true\" brinorex-blazor></div>");
        __builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        if (TimeFormat == TimeFormat.TwelveHour)
        {
            // The 12-hour mapping: Hour 0 becomes 12 AM, 12 becomes 12 PM, 15 becomes 3 PM and 9
            // becomes 9 AM.
            _hours = Enumerable.Range(1, 12).ToArray();
            if (Hour == 0)
            {
                _selectedHour = 12;
                _selectedPeriod = "AM";
            }
            else if (Hour == 12)
            {
                _selectedHour = 12;
                _selectedPeriod = "PM";
            }
            else if (Hour > 12)
            {
                _selectedHour = Hour - 12;
                _selectedPeriod = "PM";
            }
            else
            {
                _selectedHour = Hour;
                _selectedPeriod = "AM";
            }
        }
        else
        {
            _hours = Enumerable.Range(0, 24).ToArray();
            _selectedHour = Hour;
        }

        // Integer division rounds down to the step, so 37 becomes 35 and 59 becomes 55.
        _selectedMinute = Minute / 5 * 5;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The JS setup and the scroll run only once. Later parameter changes update the
        // highlighted items but do not rescroll the columns.
        if (firstRender)
        {
            // Initialize JS interop for this wheel
            _objRef = DotNetObjectReference.Create(this);
            // Any failure in the import, initialize or scroll is swallowed. Clicking and key
            // selection still work because they are handled in .NET.
            try
            {
                _jsModule = await JS.InvokeAsync<IJSObjectReference>(
                    "import", "./_content/BrinoRex.Blazor/js/sx-time-wheel.js"
                );

                await _jsModule.InvokeVoidAsync("initialize", _wheelId, _objRef);

                // Scroll to selected values after rendering
                var hourIdx = Array.IndexOf(_hours, _selectedHour);
                var minuteIdx = Array.IndexOf(_minutes, _selectedMinute);
                var periodIdx = _selectedPeriod == "AM" ? 0 : 1;

                // In 12-hour mode the period index is sent as a third column; in 24-hour mode only
                // two are sent.
                if (TimeFormat == TimeFormat.TwelveHour)
                {
                    await _jsModule.InvokeVoidAsync("scrollToValues", _wheelId, hourIdx, minuteIdx, periodIdx);
                }
                else
                {
                    await _jsModule.InvokeVoidAsync("scrollToValues", _wheelId, hourIdx, minuteIdx);
                }
            }
            catch
            {
                // Fallback: if JS interop fails, still allow tap selection
            }
        }
    }

    /// <summary>
    /// JS interop callback when wheel scroll snaps to a value.
    /// </summary>
    [JSInvokable]
    public async Task HandleWheelScroll(int columnIdx, int selectedIdx)
    {
        // Column 0 is hours, 1 is minutes and 2 is AM/PM. An out-of-range hour or minute index
        // changes nothing but still raises OnTimeSelected with the current selection. In the
        // period column, 0 means AM and any other index means PM.
        if (columnIdx == 0 && selectedIdx >= 0 && selectedIdx < _hours.Length)
        {
            _selectedHour = _hours[selectedIdx];
        }
        else if (columnIdx == 1 && selectedIdx >= 0 && selectedIdx < _minutes.Length)
        {
            _selectedMinute = _minutes[selectedIdx];
        }
        else if (columnIdx == 2) // AM/PM
        {
            _selectedPeriod = selectedIdx == 0 ? "AM" : "PM";
        }

        await NotifySelection();
        // This call comes from JS outside a Blazor event, so the re-render is requested explicitly
        // through the renderer's dispatcher to move the selected classes.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Clicks and keys arrive through EventCallbacks bound to this component, and those re-render
    /// it afterwards, so no explicit StateHasChanged is needed here.
    /// </summary>
    private async Task SelectHour(int h)
    {
        _selectedHour = h;
        await NotifySelection();
    }

    private async Task SelectMinute(int m)
    {
        _selectedMinute = m;
        await NotifySelection();
    }

    private async Task SelectPeriod(string period)
    {
        _selectedPeriod = period;
        await NotifySelection();
    }

    private async Task OnHourKey(KeyboardEventArgs e, int h)
    {
        // Enter or Space selects the item, with "Spacebar" accepted as a second key name for
        // Space. Other keys do nothing.
        if (e.Key is "Enter" or " " or "Spacebar")
        {
            await SelectHour(h);
        }
    }

    private async Task OnMinuteKey(KeyboardEventArgs e, int m)
    {
        if (e.Key is "Enter" or " " or "Spacebar")
        {
            await SelectMinute(m);
        }
    }

    private async Task OnPeriodKey(KeyboardEventArgs e, string period)
    {
        if (e.Key is "Enter" or " " or "Spacebar")
        {
            await SelectPeriod(period);
        }
    }

    /// <summary>
    /// Converts the 12-hour selection back to 0–23: 12 AM gives 0, 12 PM gives 12, 3 PM gives 15
    /// and 9 AM gives 9. The minute is sent as the stepped value.
    /// </summary>
    private async Task NotifySelection()
    {
        int finalHour;
        if (TimeFormat == TimeFormat.TwelveHour)
        {
            finalHour = _selectedHour;
            if (_selectedPeriod == "AM")
            {
                if (finalHour == 12) finalHour = 0;
            }
            else
            {
                if (finalHour != 12) finalHour += 12;
            }
        }
        else
        {
            finalHour = _selectedHour;
        }

        await OnTimeSelected.InvokeAsync((finalHour, _selectedMinute));
    }

    /// <summary>
    /// Asks JS to destroy the wheel first and ignores any failure, then releases the module. The
    /// .NET reference is disposed last, after JS has been told to stop using it.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_jsModule is not null)
        {
            try
            {
                await _jsModule.InvokeVoidAsync("destroy", _wheelId);
            }
            catch
            {
                // ignore
            }

            await _jsModule.DisposeAsync();
        }

        _objRef?.Dispose();
    }
}
