/*
 * Renders a candlestick host div and builds an option object with a date category axis, a scaled
 * value axis, one candlestick series and optional zoom controls. ExtractCandlestickData returns
 * the dates and the per-day value arrays as a pair. Projected values are ordered open, close, low,
 * high. Data shapes it cannot map, and a null Data, fall back to a fixed four-day sample.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;
public class SxCandlestickChart : SxChartBase
{
    [Parameter]
    public object? Data { get; set; }

    [Parameter]
    public string? DateField { get; set; }

    [Parameter]
    public string? OpenField { get; set; }

    [Parameter]
    public string? CloseField { get; set; }

    [Parameter]
    public string? HighField { get; set; }

    [Parameter]
    public string? LowField { get; set; }

    /// <summary>
    /// Hides the inherited Dates member; when it is non-empty it takes priority over DateField.
    /// </summary>
    [Parameter]
    public new string[]? Dates { get; set; }

    [Parameter]
    public string? SeriesName { get; set; }

    [Parameter]
    public string? UpColor { get; set; } = "#ec0000";

    [Parameter]
    public string? DownColor { get; set; } = "#00da3c";

    [Parameter]
    public bool ShowDataZoom { get; set; } = true;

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

    protected override string GetChartCssClass()
    {
        return "sx-candlestick-chart";
    }

    protected override string GetTooltipTrigger()
    {
        return "axis";
    }

    protected override object BuildSeriesOptions()
    {
        var (dates, values) = ExtractCandlestickData();

        // UpColor fills both color and borderColor, and DownColor fills both color0 and
        // borderColor0, so fill and outline share one color per direction.
        var series = new Dictionary<string, object?>
        {
            ["type"] = "candlestick",
            ["data"] = values,
            ["itemStyle"] = new
            {
                color = UpColor,
                color0 = DownColor,
                borderColor = UpColor,
                borderColor0 = DownColor
            }
        };

        if (!string.IsNullOrEmpty(SeriesName))
        {
            series["name"] = SeriesName;
        }

        // A dictionary rather than an anonymous object, so dataZoom can be left out entirely when
        // ShowDataZoom is false.
        var options = new Dictionary<string, object?>
        {
            ["xAxis"] = new { data = dates },
            ["yAxis"] = new { scale = true },
            ["series"] = new[] { series }
        };

        if (ShowDataZoom)
        {
            // The inside and slider zooms share the same start of 50 and end of 100, so both open
            // on the same window.
            options["dataZoom"] = new object[]
            {
                new { type = "inside", start = 50, end = 100 },
                new { show = true, type = "slider", bottom = "90%", start = 50, end = 100 }
            };
        }

        return options;
    }

    private (string[] dates, object?[] values) ExtractCandlestickData()
    {
        if (Data == null)
        {
            return (
                new[] { "2017-10-24", "2017-10-25", "2017-10-26", "2017-10-27" },
                new object?[]
                {
                    new[] { 20, 34, 10, 38 },
                    new[] { 40, 35, 30, 50 },
                    new[] { 31, 38, 33, 44 },
                    new[] { 38, 15, 5, 42 }
                }
            );
        }

        // Explicit Dates are used as given, with no check that their count matches the items. When
        // all four price fields are set each item is projected; otherwise the items pass through
        // unchanged.
        if (Dates != null && Dates.Length > 0)
        {
            if (Data is System.Collections.Generic.IEnumerable<object?> enumerable)
            {
                var items = enumerable.ToArray();
                if (!string.IsNullOrEmpty(OpenField) && !string.IsNullOrEmpty(CloseField) &&
                    !string.IsNullOrEmpty(LowField) && !string.IsNullOrEmpty(HighField))
                {
                    var values = items.Select(item => new object?[]
                    {
                        GetPropertyValue(item, OpenField),
                        GetPropertyValue(item, CloseField),
                        GetPropertyValue(item, LowField),
                        GetPropertyValue(item, HighField)
                    }).ToArray();
                    return (Dates, values);
                }
                return (Dates, items.Cast<object?>().ToArray());
            }
        }

        // Reached when Dates is empty or Data is not IEnumerable<object?>. Here DateField builds
        // the dates, with a null value becoming "", but all four price fields are still required.
        if (Data is System.Collections.Generic.IEnumerable<object?> rows && !string.IsNullOrEmpty(DateField))
        {
            var items = rows.ToArray();
            var dates = items.Select(item => GetPropertyValue(item, DateField!)?.ToString() ?? "").ToArray();
            if (!string.IsNullOrEmpty(OpenField) && !string.IsNullOrEmpty(CloseField) &&
                !string.IsNullOrEmpty(LowField) && !string.IsNullOrEmpty(HighField))
            {
                var values = items.Select(item => new object?[]
                {
                    GetPropertyValue(item, OpenField),
                    GetPropertyValue(item, CloseField),
                    GetPropertyValue(item, LowField),
                    GetPropertyValue(item, HighField)
                }).ToArray();
                return (dates, values);
            }
        }

        // Every unmapped case ends here with the sample. Examples are a double[] Data, or a
        // DateField set without OpenField.
        return (
            new[] { "2017-10-24", "2017-10-25", "2017-10-26", "2017-10-27" },
            new object?[]
            {
                new[] { 20, 34, 10, 38 },
                new[] { 40, 35, 30, 50 },
                new[] { 31, 38, 33, 44 },
                new[] { 38, 15, 5, 42 }
            }
        );
    }

    /// <summary>
    /// A public property is found by its exact name on the runtime type; a null item or an unknown
    /// name gives null.
    /// </summary>
    private static object? GetPropertyValue(object? obj, string propertyName)
    {
        if (obj == null)
        {
            return null;
        }

        var type = obj.GetType();
        var property = type.GetProperty(propertyName);
        return property?.GetValue(obj);
    }
}
