using Microsoft.AspNetCore.Components;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// 原生 datetime-local 日期时间选择器
/// </summary>
public partial class SxDateTimePicker : SxComponentBase
{
    /// <summary>
    /// 绑定的日期时间值。
    /// </summary>
    [Parameter]
    public DateTime? Value { get; set; }

    /// <summary>
    /// 日期时间值变更回调。
    /// </summary>
    [Parameter]
    public EventCallback<DateTime?> ValueChanged { get; set; }

    /// <summary>
    /// 标签文本。
    /// </summary>
    [Parameter]
    public string? Label { get; set; }

    /// <summary>
    /// 是否只读。
    /// </summary>
    [Parameter]
    public bool ReadOnly { get; set; }

    /// <summary>
    /// 是否自动获取焦点。
    /// </summary>
    [Parameter]
    public bool Autofocus { get; set; }

    /// <summary>
    /// aria-label 无障碍文本。
    /// </summary>
    [Parameter]
    public string? AriaLabel { get; set; }

    /// <summary>
    /// This fallback has no "-input" suffix, unlike an id built from a given Id.
    /// </summary>
    private readonly string _generatedInputId = $"sx-datetime-picker-{Guid.NewGuid():N}";
    private string InputId => !string.IsNullOrWhiteSpace(Id) ? $"{Id}-input" : _generatedInputId;

    private async Task HandleChange(ChangeEventArgs e)
    {
        // Read-only or disabled inputs drop change events and leave Value untouched.
        if (IsDisabled || ReadOnly) return;
        // An empty or unparsable value clears to null, and the page is notified either way.
        // datetime-local reports ISO text ("2026-05-01T14:30"), read with the invariant culture.
        if (DateTime.TryParse(e.Value?.ToString(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var result))
        {
            Value = result;
        }
        else
        {
            Value = null;
        }
        // The callback receives the parsed value, with seconds dropped by the rendered minute-only
        // format.
        await ValueChanged.InvokeAsync(Value);
    }
}
