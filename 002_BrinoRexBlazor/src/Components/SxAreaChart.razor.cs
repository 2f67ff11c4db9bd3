using Microsoft.AspNetCore.Components;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Area chart component - shaded area under line
/// </summary>
public partial class SxAreaChart : SxChartBase
{
    /// <summary>
    /// Data for the area chart series
    /// </summary>
    [Parameter]
    public object? Data { get; set; }

    /// <summary>
    /// Field name for X-axis values
    /// </summary>
    [Parameter]
    public string? XField { get; set; }

    /// <summary>
    /// Field name for Y-axis values
    /// </summary>
    [Parameter]
    public string? YField { get; set; }

    /// <summary>
    /// Whether to smooth the line
    /// </summary>
    [Parameter]
    public bool Smooth { get; set; } = true;

    /// <summary>
    /// Whether to show data point symbols
    /// </summary>
    [Parameter]
    public bool ShowSymbol { get; set; } = false;

    /// <summary>
    /// Size of the data point symbols
    /// </summary>
    [Parameter]
    public int SymbolSize { get; set; } = 4;

    /// <summary>
    /// Stack grouping for multiple area series
    /// </summary>
    [Parameter]
    public string? Stack { get; set; }

    /// <summary>
    /// Labels for each data point (alternative to XField)
    /// </summary>
    [Parameter]
    public string[]? Labels { get; set; }

    /// <summary>
    /// Width of the line
    /// </summary>
    [Parameter]
    public int LineWidth { get; set; } = 2;

    /// <summary>
    /// Opacity of the area fill
    /// </summary>
    [Parameter]
    public double AreaOpacity { get; set; } = 0.7;

    /// <summary>
    /// Name of the data series (shown in tooltips and legends)
    /// </summary>
    [Parameter]
    public string? SeriesName { get; set; }

    protected override string GetChartCssClass() => "sx-area-chart";

    protected override string GetTooltipTrigger() => "axis";

    protected override object BuildSeriesOptions()
    {
        // Series data and axis labels are extracted separately, so their lengths can differ.
        var seriesData = ExtractSeriesData();
        var xAxisData = ExtractXAxisData();

        var series = new Dictionary<string, object?>
        {
            ["type"] = "line",
            ["smooth"] = Smooth,
            ["showSymbol"] = ShowSymbol,
            ["symbolSize"] = SymbolSize,
            ["lineStyle"] = new { width = LineWidth },
            ["areaStyle"] = new { opacity = AreaOpacity },
            ["data"] = seriesData
        };

        if (!string.IsNullOrEmpty(SeriesName))
        {
            series["name"] = SeriesName;
        }

        if (!string.IsNullOrEmpty(Stack))
        {
            series["stack"] = Stack;
        }

        // boundaryGap false starts the area at the first category instead of centering it.
        return new
        {
            xAxis = new { type = "category", data = xAxisData, boundaryGap = false },
            yAxis = new { type = "value" },
            series = new[] { series }
        };
    }

    private object[] ExtractSeriesData()
    {
        // Null Data yields seven sample values matching the seven default weekday labels.
        if (Data == null)
            return new object[] { 820, 932, 901, 934, 1290, 1330, 1320 };

        // Value-type sequences are not IEnumerable<object>, so double[] and int[] are boxed
        // explicitly; other value-type sequences are boxed below.
        if (Data is double[] doubleData)
            return doubleData.Cast<object>().ToArray();
        if (Data is int[] intData)
            return intData.Cast<object>().ToArray();

        // With YField set, each item is projected to that property; items lacking it become null
        // points.
        if (Data is IEnumerable<object> enumerable)
        {
            var list = enumerable.ToArray();
            if (list.Length == 0)
                return Array.Empty<object>();

            if (!string.IsNullOrEmpty(YField))
            {
                return list.Select(item => GetPropertyValue(item, YField)).ToArray();
            }

            return list;
        }

        if (Data is System.Collections.IEnumerable values && Data is not string)
            return values.Cast<object>().ToArray();

        // Any other non-enumerable value is plotted as a single point.
        return new object[] { Data };
    }

    private string[] ExtractXAxisData()
    {
        // Labels take priority over XField.
        if (Labels != null && Labels.Length > 0)
            return Labels;

        if (Data != null && !string.IsNullOrEmpty(XField))
        {
            if (Data is IEnumerable<object> enumerable)
            {
                // Missing or null X values become empty strings so labels keep their position.
                return enumerable.Select(item => GetPropertyValue(item, XField)?.ToString() ?? "").ToArray();
            }
        }

        // Other Data is labelled 1..N; the weekday labels go with the sample values.
        if (Data != null)
            return Enumerable.Range(1, ExtractSeriesData().Length).Select(i => i.ToString()).ToArray();

        return new[] { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" };
    }

    private static object? GetPropertyValue(object? obj, string propertyName)
    {
        if (obj == null)
            return null;

        // Lookup is by the runtime type's public instance property and is case-sensitive; an
        // unknown name yields null.
        var property = obj.GetType().GetProperty(propertyName);
        return property?.GetValue(obj);
    }
}
