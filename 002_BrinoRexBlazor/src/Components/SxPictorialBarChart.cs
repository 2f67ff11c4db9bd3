using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// 象形柱图表组件
/// 使用 SVG 图形替代传统柱状图中的矩形柱体
/// </summary>
public class SxPictorialBarChart : SxChartBase
{
    /// <summary>
    /// 图表数据 - 一维数值数组或对象集合
    /// </summary>
    [Parameter]
    public object? Data { get; set; }

    /// <summary>
    /// 分类名数据（仅当使用一维数组时需要）
    /// </summary>
    [Parameter]
    public IEnumerable<string>? Categories { get; set; }

    /// <summary>
    /// 数据字段映射：分类名字段
    /// </summary>
    [Parameter]
    public string? CategoryField { get; set; }

    /// <summary>
    /// 数据字段映射：数值字段
    /// </summary>
    [Parameter]
    public string? ValueField { get; set; }

    /// <summary>
    /// 符号图形 - 可选值：'rect' | 'circle' | 'roundRect' | 'triangle' | 'diamond' | 
    /// 'pin' | 'arrow' | 'none' 或任何 SVG PathData
    /// </summary>
    [Parameter]
    public string Symbol { get; set; } = "rect";

    /// <summary>
    /// 图形大小 - 可以是数字、数组 [宽, 高] 或回调函数
    /// </summary>
    [Parameter]
    public object? SymbolSize { get; set; }

    /// <summary>
    /// 图形是否重复显示 - boolean | number | (data, index) => boolean | number
    /// </summary>
    [Parameter]
    public object? SymbolRepeat { get; set; }

    /// <summary>
    /// 图形间距 - 像素
    /// </summary>
    [Parameter]
    public object? SymbolMargin { get; set; }

    /// <summary>
    /// 图形偏移 - 像素 [x, y]
    /// </summary>
    [Parameter]
    public object? SymbolOffset { get; set; }

    /// <summary>
    /// 图形旋转 - 度
    /// </summary>
    [Parameter]
    public double? SymbolRotate { get; set; }

    /// <summary>
    /// 是否剪裁超出范围的图形 - 默认 true。属于象形柱图特有功能。
    /// </summary>
    [Parameter]
    public bool SymbolClip { get; set; } = true;

    /// <summary>
    /// 是否使用水平布局 - 默认 false（垂直布局）
    /// 设为 true 时交换坐标轴，分类在 Y 轴，数值在 X 轴
    /// </summary>
    [Parameter]
    public bool Horizontal { get; set; }

    /// <summary>
    /// 柱宽度 - 仅在象形柱图中使用
    /// </summary>
    [Parameter]
    public object? BarWidth { get; set; }

    /// <summary>
    /// 系列名称
    /// </summary>
    [Parameter]
    public string? SeriesName { get; set; }

    /// <summary>
    /// Renders only an empty container div and captures its reference in ChartContainer. The
    /// options built below describe the chart.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "role", "img");
        builder.AddAttribute(2, "aria-label", AriaLabel ?? ChartTitle);
        builder.AddAttribute(3, "id", Id);
        builder.AddAttribute(4, "class", CombineClass(new[] { "sx-chart", GetChartCssClass(), IsDisabled ? "sx-is-disabled" : null }));
        builder.AddAttribute(5, "style", CombineStyle(Array.Empty<string>()));
        builder.AddAttribute(6, "title", Title);
        builder.AddMultipleAttributes(7, AdditionalAttributes);
        builder.AddElementReferenceCapture(8, element => ChartContainer = element);
        builder.CloseElement();
    }

    protected override string GetChartCssClass() => "sx-pictorial-bar-chart";

    protected override string GetTooltipTrigger() => "axis";

    /// <summary>
    /// symbol and symbolClip are always sent. The other symbol settings and barWidth are added only
    /// when set, so unset ones are absent from the options.
    /// </summary>
    protected override object BuildSeriesOptions()
    {
        var data = ExtractChartData();
        var categories = ExtractCategories();

        var series = new Dictionary<string, object?>
        {
            ["type"] = "pictorialBar",
            ["data"] = data,
            ["symbol"] = Symbol,
            ["symbolClip"] = SymbolClip
        };

        if (!string.IsNullOrEmpty(SeriesName))
        {
            series["name"] = SeriesName;
        }

        if (SymbolSize != null)
        {
            series["symbolSize"] = SymbolSize;
        }

        if (SymbolRepeat != null)
        {
            series["symbolRepeat"] = SymbolRepeat;
        }

        if (SymbolMargin != null)
        {
            series["symbolMargin"] = SymbolMargin;
        }

        if (SymbolOffset != null)
        {
            series["symbolOffset"] = SymbolOffset;
        }

        if (SymbolRotate.HasValue)
        {
            series["symbolRotate"] = SymbolRotate.Value;
        }

        if (BarWidth != null)
        {
            series["barWidth"] = BarWidth;
        }

        // Build axis configuration based on Horizontal flag
        object xAxis;
        object yAxis;

        // Horizontal only swaps which axis carries the categories. The series data is the same in
        // both layouts.
        if (Horizontal)
        {
            // Horizontal: category on Y axis, value on X axis
            xAxis = new { type = "value" };
            yAxis = new
            {
                type = "category",
                data = categories,
                axisTick = new { show = false },
                axisLabel = new { margin = 10 }
            };
        }
        else
        {
            // Vertical (default): category on X axis, value on Y axis
            xAxis = new
            {
                type = "category",
                data = categories,
                axisTick = new { show = false },
                axisLabel = new { margin = 10 }
            };
            yAxis = new { type = "value" };
        }

        return new
        {
            xAxis,
            yAxis,
            series = new[] { series }
        };
    }

    /// <summary>
    /// Null Data gives seven sample values, one per default category label. An
    /// IEnumerable&lt;object&gt; or a sequence of numbers, such as a double[] or int[], is read. Any
    /// other value yields an empty series.
    /// </summary>
    private object[] ExtractChartData()
    {
        if (Data == null)
        {
            return new object[] { 120, 200, 150, 80, 70, 110, 130 };
        }

        if (Data is IEnumerable<object> enumerable)
        {
            var array = enumerable.ToArray();
            if (array.Length == 0)
            {
                return Array.Empty<object>();
            }

            // With ValueField set, each item's property is read by reflection. A null item or a
            // missing property becomes 0, so the bar count still matches the item count.
            if (!string.IsNullOrEmpty(ValueField))
            {
                return array.Select(item => GetPropertyValue(item, ValueField) ?? 0).ToArray();
            }

            return array.Cast<object>().ToArray();
        }

        if (Data is System.Collections.IEnumerable values && Data is not string)
        {
            return values.Cast<object>().ToArray();
        }

        return Array.Empty<object>();
    }

    /// <summary>
    /// Categories win, then CategoryField read from each item, then 1..N for user Data, then
    /// seven sample weekday labels.
    /// </summary>
    private string[] ExtractCategories()
    {
        if (Categories != null)
        {
            return Categories.ToArray();
        }

        if (Data is IEnumerable<object> enumerable && !string.IsNullOrEmpty(CategoryField))
        {
            // A null item or a missing property gives an empty label, so labels stay aligned with
            // the values.
            return enumerable.Select(item => GetPropertyValue(item, CategoryField)?.ToString() ?? "").ToArray();
        }

        if (Data != null)
        {
            return Enumerable.Range(1, ExtractChartData().Length).Select(i => i.ToString()).ToArray();
        }

        return new[] { "周一", "周二", "周三", "周四", "周五", "周六", "周日" };
    }

    /// <summary>
    /// Looks up public properties by exact name only. Returns null for a null object or an unknown
    /// name.
    /// </summary>
    private static object? GetPropertyValue(object? obj, string propertyName)
    {
        if (obj == null)
        {
            return null;
        }

        var property = obj.GetType().GetProperty(propertyName);
        return property != null ? property.GetValue(obj) : null;
    }
}
