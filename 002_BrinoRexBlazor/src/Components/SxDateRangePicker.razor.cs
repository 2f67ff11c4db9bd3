/*
 * Backs a date range picker that holds a nullable start and end date. Each has its own handler,
 * which stores the new value and raises the matching changed callback; both handlers do nothing
 * while the picker is disabled. Element ids come from one shared base id.
 */
using Microsoft.AspNetCore.Components;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// 日期范围选择器：左右两个年月日选择
/// </summary>
public partial class SxDateRangePicker : SxComponentBase
{
    /// <summary>
    /// 起始日期。
    /// </summary>
    [Parameter]
    public DateTime? StartValue { get; set; }

    /// <summary>
    /// 起始日期变更回调。
    /// </summary>
    [Parameter]
    public EventCallback<DateTime?> StartValueChanged { get; set; }

    /// <summary>
    /// 结束日期。
    /// </summary>
    [Parameter]
    public DateTime? EndValue { get; set; }

    /// <summary>
    /// 结束日期变更回调。
    /// </summary>
    [Parameter]
    public EventCallback<DateTime?> EndValueChanged { get; set; }

    /// <summary>
    /// 标签文本。
    /// </summary>
    [Parameter]
    public string? Label { get; set; }

    /// <summary>
    /// A new GUID per instance keeps ids unique when no Id parameter is given.
    /// </summary>
    private readonly string _generatedId = $"sx-range-picker-{Guid.NewGuid():N}";

    /// <summary>
    /// A whitespace-only Id counts as missing, so Id "range" gives "range-start" and
    /// "range-start-input".
    /// </summary>
    private string BaseId => !string.IsNullOrWhiteSpace(Id) ? Id : _generatedId;
    private string StartPickerId => BaseId + "-start";
    private string EndPickerId => BaseId + "-end";
    private string StartInputId => StartPickerId + "-input";

    private async Task HandleStartChange(DateTime? val)
    {
        // While disabled, the change is dropped and the parent is not notified.
        if (IsDisabled) return;
        StartValue = val;
        await StartValueChanged.InvokeAsync(StartValue);
    }

    private async Task HandleEndChange(DateTime? val)
    {
        // Same rule as the start handler, so neither end changes while disabled.
        if (IsDisabled) return;
        EndValue = val;
        await EndValueChanged.InvokeAsync(EndValue);
    }
}
