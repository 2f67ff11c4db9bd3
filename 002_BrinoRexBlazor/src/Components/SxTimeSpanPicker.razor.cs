/*
 * Edits a duration as separate whole-number inputs inside an SxFormField. Days and seconds are
 * optional; hours and minutes are always shown. OnParametersSet splits the bound Value into the
 * four part fields, treating null as zero. Each input's change event parses the text, raises
 * negatives to zero and hands the number to UpdatePart, which rebuilds a TimeSpan from that part
 * and the stored others, assigns Value and raises ValueChanged. The part fields are the state that
 * rendering and editing share, and they are only renormalized when parameters are set again.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// SxTimeSpanPicker 时间跨度选择器
/// </summary>
public class SxTimeSpanPicker : SxComponentBase
{
    /// <summary>
    /// Fixed for the lifetime of the instance and passed to SxFormField as ControlId, so the input
    /// group keeps a stable id across renders.
    /// </summary>
    private readonly string _controlId = $"sx-timespan-{Guid.NewGuid():N}";

    /// <summary>
    /// After OnParametersSet these hold the TimeSpan components: hours 0–23 and minutes and seconds
    /// 0–59. After an edit they can hold larger, uncapped values until the next parameter set.
    /// </summary>
    private int _days;
    private int _hours;
    private int _minutes;
    private int _seconds;

    [Inject]
    private IBrinoRexLocalizer L { get; set; } = default!;

    /// <summary>时间跨度值。</summary>
    [Parameter]
    public TimeSpan? Value { get; set; }

    /// <summary>值变更回调。</summary>
    [Parameter]
    public EventCallback<TimeSpan?> ValueChanged { get; set; }

    /// <summary>控件 ID。</summary>
    [Parameter]
    public string? FieldId { get; set; }

    /// <summary>字段标签。</summary>
    [Parameter]
    public string? Label { get; set; }

    /// <summary>辅助文本。</summary>
    [Parameter]
    public string? Description { get; set; }

    /// <summary>错误文本。</summary>
    [Parameter]
    public string? ErrorText { get; set; }

    /// <summary>是否无效状态。</summary>
    [Parameter]
    public bool Invalid { get; set; }

    /// <summary>是否显示必选标记。</summary>
    [Parameter]
    public bool Required { get; set; }

    /// <summary>是否显示天数输入。</summary>
    [Parameter]
    public bool ShowDays { get; set; } = true;

    /// <summary>是否显示秒数输入。</summary>
    [Parameter]
    public bool ShowSeconds { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<SxFormField>(0);
        __builder.AddComponentParameter(1, "Id", FieldId);
        __builder.AddComponentParameter(2, "Label", Label);
        __builder.AddComponentParameter(3, "Description", Description);
        __builder.AddComponentParameter(4, "ErrorText", ErrorText);
        __builder.AddComponentParameter(5, "Required", Required);
        __builder.AddComponentParameter(6, "Invalid", Invalid);
        __builder.AddComponentParameter(7, "Disabled", Disabled);
        __builder.AddComponentParameter(8, "Loading", Loading);
        __builder.AddComponentParameter(9, "ControlId", _controlId);
        __builder.AddComponentParameter(10, "Class", GetFieldClass());
        __builder.AddComponentParameter(11, "Style", Style);
        __builder.AddComponentParameter(12, "Title", Title);
        __builder.AddComponentParameter(13, "AdditionalAttributes", AdditionalAttributes);
        // SxFormField supplies the context with ControlId, LabelId and DescribedBy, which link the
        // input group to the label and helper text through the aria attributes.
        __builder.AddAttribute(14, "ChildContent", (RenderFragment<SxFormFieldContext>)(formField => fieldBuilder =>
        {
            fieldBuilder.OpenElement(15, "div");
            fieldBuilder.AddAttribute(16, "id", formField.ControlId);
            fieldBuilder.AddAttribute(17, "class", "sx-timespan-picker__inputs");
            fieldBuilder.AddAttribute(18, "role", "group");
            fieldBuilder.AddAttribute(19, "aria-labelledby", formField.LabelId);
            fieldBuilder.AddAttribute(20, "aria-describedby", formField.DescribedBy);
            fieldBuilder.AddAttribute(21, "brinorex-blazor");
            // Hiding the days input does not drop days. _days still holds Value.Days and
            // UpdatePart carries it forward, so editing the hours of 1.02:00 to 5 gives 1.05:00.
            if (ShowDays)
            {
                fieldBuilder.AddContent(22, RenderNumber(L["TimeSpanPicker.Days"], _days, value => UpdatePart(days: value)));
            }

            fieldBuilder.AddContent(23, RenderNumber(L["TimeSpanPicker.Hours"], _hours, value => UpdatePart(hours: value)));
            fieldBuilder.AddMarkupContent(24, "\n        ");
            fieldBuilder.AddContent(25, RenderNumber(L["TimeSpanPicker.Minutes"], _minutes, value => UpdatePart(minutes: value)));
            if (ShowSeconds)
            {
                fieldBuilder.AddContent(26, RenderNumber(L["TimeSpanPicker.Seconds"], _seconds, value => UpdatePart(seconds: value)));
            }

            fieldBuilder.CloseElement();
        }));
        __builder.CloseComponent();
    }

    protected override void OnParametersSet()
    {
        // A null Value shows as all zeros, and the first edit then raises a non-null value.
        var value = Value ?? TimeSpan.Zero;
        _days = value.Days;
        _hours = value.Hours;
        _minutes = value.Minutes;
        _seconds = value.Seconds;
    }

    private string GetFieldClass() => CombineClass("sx-timespan-picker", IsDisabled ? "sx-is-disabled" : null);

    /// <summary>
    /// Shows the stored part in invariant culture. The min attribute is only a browser hint;
    /// negatives are actually clamped in ParseAndUpdate.
    /// </summary>
    private RenderFragment RenderNumber(string label, int value, Func<int, Task> update) => __builder =>
    {
        __builder.OpenElement(27, "label");
        __builder.AddAttribute(28, "class", "sx-timespan-picker__field");
        __builder.AddAttribute(29, "brinorex-blazor");
        __builder.OpenElement(30, "span");
        __builder.AddAttribute(31, "brinorex-blazor");
        __builder.AddContent(32, label);
        __builder.CloseElement();
        __builder.AddMarkupContent(33, "\n        ");
        __builder.OpenElement(34, "input");
        __builder.AddAttribute(35, "type", "number");
        __builder.AddAttribute(36, "value", value.ToString(CultureInfo.InvariantCulture));
        __builder.AddAttribute(37, "min", "0");
        __builder.AddAttribute(38, "class", "sx-timespan-picker__input");
        __builder.AddAttribute(39, "disabled", IsDisabled);
        __builder.AddAttribute(40, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args => ParseAndUpdate(args.Value?.ToString(), update)));
        __builder.AddAttribute(41, "brinorex-blazor");
        __builder.CloseElement();
        __builder.CloseElement();
    };

    private async Task ParseAndUpdate(string? value, Func<int, Task> update)
    {
        // Empty, non-integer or out-of-int-range text is ignored: no update and no ValueChanged.
        // For example, "-5" becomes 0, while "1.5" does nothing.
        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
        {
            await update(Math.Max(0, parsed));
        }
    }

    /// <summary>
    /// Only the part passed in changes. Parts are not capped, so minutes 90 becomes 1:30:00, and
    /// the next parameter set shows it as hours 1, minutes 30. A part so large that the sum exceeds
    /// the TimeSpan range is dropped: the parts go back to Value and no change is raised.
    /// </summary>
    private Task UpdatePart(int? days = null, int? hours = null, int? minutes = null, int? seconds = null)
    {
        TimeSpan next;
        try
        {
            // The constructor folds all four parts into one tick count and throws when that count
            // leaves the TimeSpan range.
            next = new TimeSpan(days ?? _days, hours ?? _hours, minutes ?? _minutes, seconds ?? _seconds);
        }
        catch (ArgumentOutOfRangeException)
        {
            return Task.CompletedTask;
        }

        // The fields are written only after the constructor succeeds, so a rejected part leaves
        // every stored part as it was.
        _days = days ?? _days;
        _hours = hours ?? _hours;
        _minutes = minutes ?? _minutes;
        _seconds = seconds ?? _seconds;
        // Value is assigned locally so the component reflects the new value even before the parent
        // passes it back.
        Value = next;
        return ValueChanged.InvokeAsync(Value);
    }
}
