/*
 * Turns the component parameters into one gauge series description and supplies it, together with
 * a CSS class and an "item" tooltip trigger, through overrides of the chart base. The series is a
 * dictionary so that optional keys such as the progress band can be added after the fixed ones,
 * and nested parts are anonymous objects. Values are passed on as given, with no clamping of Value
 * between Min and Max.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.Blazor.Components.Charting;
using System.Collections.Generic;

namespace BrinoRex.Blazor.Components;


/// <summary>
/// 仪表盘图表
/// </summary>
public partial class SxGaugeChart : SxChartBase
{
    /// <summary>
    /// 数值
    /// </summary>
    [Parameter] public double Value { get; set; } = 50;

    /// <summary>
    /// 最大值
    /// </summary>
    [Parameter] public double Max { get; set; } = 100;

    /// <summary>
    /// 最小值
    /// </summary>
    [Parameter] public double Min { get; set; } = 0;

    /// <summary>
    /// 起始角度
    /// </summary>
    [Parameter] public int StartAngle { get; set; } = 225;

    /// <summary>
    /// 结束角度
    /// </summary>
    [Parameter] public int EndAngle { get; set; } = -45;

    /// <summary>
    /// 分段数量
    /// </summary>
    [Parameter] public int SplitNumber { get; set; } = 10;

    /// <summary>
    /// 显示进度条
    /// </summary>
    [Parameter] public bool ShowProgress { get; set; } = false;

    /// <summary>
    /// 轴线宽度
    /// </summary>
    [Parameter] public int AxisLineWidth { get; set; } = 30;

    /// <summary>
    /// 数值格式
    /// </summary>
    [Parameter] public string ValueFormat { get; set; } = "{value}";

    /// <summary>
    /// 数据名称
    /// </summary>
    [Parameter] public string DataName { get; set; }

    /// <summary>
    /// 半径
    /// </summary>
    [Parameter] public string Radius { get; set; } = "75%";

    protected override string GetChartCssClass() => "sx-gauge-chart";

    protected override string GetTooltipTrigger() => "item";

    protected override object BuildSeriesOptions()
    {
        // ValueFormat is handed over as the formatter string verbatim, so its default "{value}"
        // placeholder reaches the chart unchanged.
        var gaugeSeries = new Dictionary<string, object>
        {
            ["type"] = "gauge",
            ["min"] = Min,
            ["max"] = Max,
            ["startAngle"] = StartAngle,
            ["endAngle"] = EndAngle,
            ["splitNumber"] = SplitNumber,
            ["radius"] = Radius,
            ["detail"] = new
            {
                formatter = ValueFormat
            },
            ["data"] = new[]
            {
                new
                {
                    // A null DataName falls back to the name "Score".
                    value = Value,
                    name = DataName ?? "Score"
                }
            }
        };

        // 轴线
        gaugeSeries["axisLine"] = new
        {
            lineStyle = new
            {
                width = AxisLineWidth
            }
        };

        // 进度条
        if (ShowProgress)
        {
            // The progress band reuses AxisLineWidth, so it is always as thick as the axis line it
            // lies on.
            gaugeSeries["progress"] = new
            {
                show = true,
                width = AxisLineWidth
            };
        }

        // The single series is wrapped in a one-element array under "series".
        return new { series = new[] { gaugeSeries } };
    }
}
