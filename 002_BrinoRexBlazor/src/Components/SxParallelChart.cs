/*
 * Supplies parallel-coordinates options for SxChartBase. BuildSeriesOptions joins the axis list
 * from GetAxisConfig with one parallel series, whose rows come from ExtractParallelData and whose
 * line style uses LineWidth and LineOpacity. When Axes or Data are missing, four fixed axes and
 * four sample rows take their place, and the two defaults line up column by column.
 * BuildRenderTree only renders an empty div and stores its reference in ChartContainer.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// 平行坐标图表组件
/// 用于多变量数据对比，每个变量占据一个平行轴
/// </summary>
public class SxParallelChart : SxChartBase
{
    /// <summary>
    /// 图表数据 - 数据数组，每个元素是对应每个轴的值
    /// 可以是 double[]、int[]、List&lt;double&gt;、List&lt;int&gt;
    /// </summary>
    [Parameter]
    public object? Data { get; set; }

    /// <summary>
    /// 平行轴配置列表
    /// </summary>
    [Parameter]
    public IEnumerable<ParallelAxis>? Axes { get; set; }

    /// <summary>
    /// 线条宽度
    /// </summary>
    [Parameter]
    public int LineWidth { get; set; } = 1;

    /// <summary>
    /// 线条透明度 (0-1)
    /// </summary>
    [Parameter]
    public double LineOpacity { get; set; } = 0.7;

    /// <summary>
    /// 系列名称
    /// </summary>
    [Parameter]
    public string? SeriesName { get; set; }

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
        // The reference is assigned after this div renders, so ChartContainer is unset until the
        // first render completes.
        builder.AddElementReferenceCapture(8, element => ChartContainer = element);
        builder.CloseElement();
    }

    protected override string GetChartCssClass() => "sx-parallel-chart";

    protected override string GetTooltipTrigger() => "item";

    protected override object BuildSeriesOptions()
    {
        var data = ExtractParallelData();
        var axis = GetAxisConfig();

        var series = new Dictionary<string, object?>
        {
            ["type"] = "parallel",

            ["lineStyle"] = new { width = LineWidth, opacity = LineOpacity },

            ["data"] = data
        };

        // The name key is set only for a non-empty SeriesName, so an empty string leaves the key
        // out entirely.
        if (!string.IsNullOrEmpty(SeriesName))
        {
            series["name"] = SeriesName;
        }

        return new
        {
            parallelAxis = axis,
            series = new[] { series }
        };
    }

    private object[] GetAxisConfig()
    {
        if (Axes != null && Axes.Any())
        {
            // A null Dim falls back to the axis position; Dims of null, 5 and null give dim 0, 5
            // and 2.
            return Axes.Select((a, i) => new
            {
                dim = a.Dim ?? i,
                name = a.Name,
                min = a.Min,
                max = a.Max
            }).Cast<object>().ToArray();
        }

        return new object[]
        {
            new { dim = 0, name = "Price" },
            new { dim = 1, name = "Net Weight" },
            new { dim = 2, name = "Amount" },
            new { dim = 3, name = "Score" }
        };
    }

    private object[] ExtractParallelData()
    {
        if (Data == null)
        {
            return new object[]
            {
                new double[] { 12.99, 100, 82, 430 },
                new double[] { 9.99, 80, 77, 400 },
                new double[] { 19.99, 130, 85, 520 },
                new double[] { 15.99, 110, 90, 480 }
            };
        }

        // An array or list of row arrays matches here and gives one line per row. A flat double[]
        // or List<double> does not match, since value-type sequences are not IEnumerable<object>.
        if (Data is IEnumerable<object> enumerable)
        {
            return enumerable.ToArray();
        }

        // Any other value becomes one row, so new double[] { 1, 2, 3, 4 } yields a single line
        // across four axes.
        return new[] { Data };
    }
}
