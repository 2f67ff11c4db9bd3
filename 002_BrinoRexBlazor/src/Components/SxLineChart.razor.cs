/*
 * Line chart component that renders only an empty container div with role img and an aria-label,
 * and stores that div in ChartContainer. The chart's look comes from the overrides: a CSS class,
 * an "axis" tooltip trigger and BuildSeriesOptions. BuildSeriesOptions returns one line series
 * with a category x-axis and a value y-axis. Series values come from Data, which may be a numeric
 * array, a sequence of objects read through YField, any other sequence, or a single value. X-axis
 * labels come from Labels, then from XField, then from 1-based positions. When Data is null, seven
 * sample values are paired with seven weekday labels.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// SxLineChart 折线图组件
/// </summary>
public class SxLineChart : SxChartBase
{
    /// <summary>数据源</summary>
    [Parameter]
    public object? Data { get; set; }

    /// <summary>X轴数据字段</summary>
    [Parameter]
    public string? XField { get; set; }

    /// <summary>Y轴数据字段</summary>
    [Parameter]
    public string? YField { get; set; }

    /// <summary>是否平滑曲线</summary>
    [Parameter]
    public bool Smooth { get; set; }

    /// <summary>线宽</summary>
    [Parameter]
    public int LineWidth { get; set; } = 2;

    /// <summary>是否显示区域</summary>
    [Parameter]
    public bool AreaStyle { get; set; }

    /// <summary>堆叠类型</summary>
    [Parameter]
    public string? Stack { get; set; }

    /// <summary>显示标签</summary>
    [Parameter]
    public string[]? Labels { get; set; }

    /// <summary>系列名称</summary>
    [Parameter]
    public string? SeriesName { get; set; }

    /// <summary>显示符号</summary>
    [Parameter]
    public bool ShowSymbol { get; set; } = true;

    /// <summary>符号大小</summary>
    [Parameter]
    public int SymbolSize { get; set; } = 4;

    protected override string GetChartCssClass() => "sx-line-chart";

    protected override string GetTooltipTrigger() => "axis";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "role", "img");
        // When AriaLabel is null, the chart title is used as the accessible name.
        builder.AddAttribute(2, "aria-label", AriaLabel ?? ChartTitle);
        builder.AddAttribute(3, "id", Id);
        builder.AddAttribute(4, "class", CombineClass(
            "sx-chart",
            GetChartCssClass(),
            IsDisabled ? "sx-is-disabled" : null
        ));
        builder.AddAttribute(5, "style", CombineStyle());
        builder.AddAttribute(6, "title", Title);
        builder.AddMultipleAttributes(7, AdditionalAttributes);
        // The div has no children in this render tree; its reference is captured into
        // ChartContainer after it renders.
        builder.AddElementReferenceCapture(8, value => ChartContainer = value);
        builder.CloseElement();
    }

    protected override object BuildSeriesOptions()
    {
        // ExtractXAxisData may call ExtractSeriesData again to count positions, so Data can be
        // enumerated more than once.
        var seriesData = ExtractSeriesData();
        var xAxisData = ExtractXAxisData();

        // A dictionary is used instead of an anonymous type so that name, areaStyle and stack can
        // be added only when they apply.
        var series = new Dictionary<string, object>
        {
            ["type"] = "line",
            ["smooth"] = Smooth,
            ["showSymbol"] = ShowSymbol,
            ["symbolSize"] = SymbolSize,
            ["lineStyle"] = new { width = LineWidth },
            ["data"] = seriesData
        };

        if (!string.IsNullOrEmpty(SeriesName))
        {
            series["name"] = SeriesName;
        }

        if (AreaStyle)
        {
            // An empty object is emitted as areaStyle only when AreaStyle is true; otherwise the
            // key is absent.
            series["areaStyle"] = new { };
        }

        if (!string.IsNullOrEmpty(Stack))
        {
            series["stack"] = Stack;
        }

        // boundaryGap is the inverse of AreaStyle: AreaStyle true gives boundaryGap false, and the
        // default false gives true.
        return new
        {
            xAxis = new
            {
                type = "category",
                data = xAxisData,
                boundaryGap = !AreaStyle
            },
            yAxis = new
            {
                type = "value"
            },
            series = new[] { series }
        };
    }

    private object[] ExtractSeriesData()
    {
        // Seven sample numbers, matching the seven default weekday labels in ExtractXAxisData.
        if (Data == null)
        {
            // 示例数据
            return new object[] { 150, 230, 224, 218, 135, 147, 260 };
        }

        // 检查是否为数组或集合
        if (Data is double[] doubles)
        {
            // Numeric arrays are boxed one by one because int[] and double[] are not
            // IEnumerable<object>; other value-type sequences are boxed below.
            return doubles.Cast<object>().ToArray();
        }

        // Same boxing as for double[], e.g. new[] { 1, 2 } becomes two boxed ints.
        if (Data is int[] ints)
        {
            return ints.Cast<object>().ToArray();
        }

        // This matches only sequences of reference types, such as a List of strings or of row
        // objects, through covariance. A List<int> falls through to the non-generic case below.
        if (Data is IEnumerable<object> objects)
        {
            var objArray = objects.ToArray();
            // An empty object sequence yields an empty series, not the sample data.
            if (objArray.Length == 0)
            {
                return Array.Empty<object>();
            }

            // 如果指定了 YField，从对象中提取值
            if (!string.IsNullOrEmpty(YField))
            {
                // Each item's YField property is read by name. Items lacking that property, or
                // null items, give null entries.
                return objArray.Select(item => GetPropertyValue(item, YField)).ToArray()!;
            }

            // Without YField the items themselves become the series values.
            return objArray;
        }

        // Catches value-type sequences such as List<int> or long[]. A string is excluded because
        // it enumerates as chars, so it becomes a single value below.
        if (Data is System.Collections.IEnumerable values && Data is not string)
        {
            return values.Cast<object>().ToArray();
        }

        // 单个值
        return new[] { Data };
    }

    private string[] ExtractXAxisData()
    {
        // Non-empty Labels take priority over XField and over the computed positions.
        if (Labels != null && Labels.Length > 0)
        {
            return Labels;
        }

        // XField applies only when Data is a sequence of objects; a null or missing property gives
        // an empty label.
        if (Data != null && !string.IsNullOrEmpty(XField))
        {
            if (Data is IEnumerable<object> objects)
            {
                return objects.Select(item =>
                    GetPropertyValue(item, XField)?.ToString() ?? ""
                ).ToArray();
            }
        }

        if (Data != null)
        {
            // Labels are 1-based positions matching the series length, e.g. Data = new[] { 5, 8, 3
            // } gives "1", "2", "3".
            return Enumerable.Range(1, ExtractSeriesData().Length).Select(i => i.ToString()).ToArray();
        }

        // 默认示例
        return new[] { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" };
    }

    /// <summary>
    /// Uses Type.GetProperty with its default lookup, so only a public property with the exact name
    /// is found. Otherwise the result is null.
    /// </summary>
    private static object? GetPropertyValue(object obj, string propertyName)
    {
        if (obj == null) return null;

        var type = obj.GetType();
        var property = type.GetProperty(propertyName);
        return property?.GetValue(obj);
    }
}
