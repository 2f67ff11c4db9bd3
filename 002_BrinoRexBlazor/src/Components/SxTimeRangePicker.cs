/*
 * Combines two SxTimePicker instances into a start/end range, giving each its own value and
 * passing both the same disabled state and time format. Each child's ValueChanged goes to a
 * handler that stores the new value and raises StartTimeChanged or EndTimeChanged, so both ends
 * support two-way binding. The range Label renders as plain text above the pair, with no for
 * attribute tying it to either input.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System;
using System.Threading.Tasks;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// A professional time range picker reusing the base SxTimePicker.
/// </summary>
public class SxTimeRangePicker : SxComponentBase
{
    [Parameter] public DateTime? StartTime { get; set; }
    [Parameter] public EventCallback<DateTime?> StartTimeChanged { get; set; }

    [Parameter] public DateTime? EndTime { get; set; }
    [Parameter] public EventCallback<DateTime?> EndTimeChanged { get; set; }

    [Parameter] public string? Label { get; set; }
    [Parameter] public TimeFormat TimeFormat { get; set; } = TimeFormat.TwelveHour;

    /// <summary>
    /// Ignores changes while disabled; the same disabled state is also passed to both children as
    /// Disabled.
    /// </summary>
    private async Task HandleStartChange(DateTime? val)
    {
        if (IsDisabled) return;
        StartTime = val;
        await StartTimeChanged.InvokeAsync(StartTime);
    }

    /// <summary>
    /// Same as HandleStartChange, for the end value.
    /// </summary>
    private async Task HandleEndChange(DateTime? val)
    {
        if (IsDisabled) return;
        EndTime = val;
        await EndTimeChanged.InvokeAsync(EndTime);
    }

    /// <summary>
    /// Label is not passed to the children, so each SxTimePicker renders without its own label
    /// element.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", Id);
        __builder.AddAttribute(2, "class", CombineClass(
            "sx-range-picker-wrapper",
            IsDisabled ? "sx-is-disabled" : null
        ));
        __builder.AddAttribute(3, "style", CombineStyle());
        __builder.AddAttribute(4, "title", Title);
        __builder.AddMultipleAttributes(5, AdditionalAttributes);
        __builder.AddAttribute(6, "brinorex-blazor");

        // Label
        if (!string.IsNullOrEmpty(Label))
        {
            __builder.OpenElement(7, "label");
            __builder.AddAttribute(8, "class", "sx-range-picker-label");
            __builder.AddAttribute(9, "brinorex-blazor");
            __builder.AddContent(10, Label);
            __builder.CloseElement();
        }

        __builder.OpenElement(11, "div");
        __builder.AddAttribute(12, "class", "sx-range-picker-group");
        __builder.AddAttribute(13, "brinorex-blazor");

        // Start time
        __builder.OpenComponent<SxTimePicker>(14);
        __builder.AddComponentParameter(15, "Value", StartTime);
        __builder.AddComponentParameter(16, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, HandleStartChange));
        __builder.AddComponentParameter(17, "Disabled", IsDisabled);
        __builder.AddComponentParameter(18, "TimeFormat", TimeFormat);
        // Distinct classes let styles tell the start picker from the end picker.
        __builder.AddComponentParameter(19, "Class", "sx-range-start");
        __builder.CloseComponent();

        __builder.AddMarkupContent(20, "\n        ");
        // Static separator markup placed between the two pickers.
        __builder.AddMarkupContent(21, "<span class=\"sx-range-separator\" brinorex-blazor>至</span>\n        ");

        // End time
        __builder.OpenComponent<SxTimePicker>(22);
        __builder.AddComponentParameter(23, "Value", EndTime);
        __builder.AddComponentParameter(24, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, HandleEndChange));
        __builder.AddComponentParameter(25, "Disabled", IsDisabled);
        __builder.AddComponentParameter(26, "TimeFormat", TimeFormat);
        __builder.AddComponentParameter(27, "Class", "sx-range-end");
        __builder.CloseComponent();

        __builder.CloseElement();
        __builder.CloseElement();
    }
}
