/*
 * Renders an empty labelled container div and captures its reference into ChartContainer.
 * BuildSeriesOptions builds one "scatter" series plus empty xAxis and yAxis objects.
 * ExtractScatterData turns Data into points: null gives eleven fixed [x, y] pairs. A sequence of
 * objects with XField and YField set is projected by reflection into [x, y] or [x, y, size]
 * arrays. Other sequences pass through unchanged, and anything else gives an empty array.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// A scatter chart component.
/// </summary>
public class SxScatterChart : SxChartBase
{
    [Parameter] public object? Data { get; set; }
    [Parameter] public string? XField { get; set; }
    [Parameter] public string? YField { get; set; }
    [Parameter] public string? SizeField { get; set; }
    [Parameter] public string? SeriesName { get; set; }
    [Parameter] public int SymbolSize { get; set; } = 10;
    [Parameter] public string Symbol { get; set; } = "circle";

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "role", "img");
        __builder.AddAttribute(2, "aria-label", AriaLabel ?? ChartTitle);
        __builder.AddAttribute(3, "id", Id);
        __builder.AddAttribute(4, "class", CombineClass("sx-chart", GetChartCssClass(), IsDisabled ? "sx-is-disabled" : null));
        __builder.AddAttribute(5, "style", CombineStyle());
        __builder.AddAttribute(6, "title", Title);
        __builder.AddMultipleAttributes(7, AdditionalAttributes);
        __builder.AddElementReferenceCapture(8, __value => ChartContainer = __value);
        __builder.CloseElement();
    }

    protected override string GetChartCssClass() => "sx-scatter-chart";

    protected override string GetTooltipTrigger() => "item";

    protected override object BuildSeriesOptions()
    {
        var data = ExtractScatterData();

        var series = new Dictionary<string, object>
        {
            ["type"] = "scatter",
            ["symbol"] = Symbol,
            ["data"] = data
        };

        if (!string.IsNullOrEmpty(SeriesName))
        {
            series["name"] = SeriesName;
        }

        // With SizeField set, no fixed symbolSize is sent; the size only appears as the third
        // element of each point.
        if (string.IsNullOrEmpty(SizeField))
        {
            series["symbolSize"] = SymbolSize;
        }

        // The empty axis objects are included alongside the series.
        return new
        {
            xAxis = new { },
            yAxis = new { },
            series = new[] { series }
        };
    }

    private object[] ExtractScatterData()
    {
        if (Data == null)
        {
            return new object[]
            {
                new double[] { 10.0, 8.04 },
                new double[] { 8.0, 6.95 },
                new double[] { 13.0, 7.58 },
                new double[] { 9.0, 8.81 },
                new double[] { 11.0, 8.33 },
                new double[] { 14.0, 9.96 },
                new double[] { 6.0, 7.24 },
                new double[] { 4.0, 4.26 },
                new double[] { 12.0, 10.84 },
                new double[] { 7.0, 4.82 },
                new double[] { 5.0, 5.68 }
            };
        }

        // This pattern uses covariance, so it matches sequences of reference types. A List<int> or
        // double[] does not match and falls to the empty result below.
        if (Data is IEnumerable<object> enumerable)
        {
            // The sequence is materialised once, so it is enumerated only a single time here.
            var list = enumerable.ToArray();
            // An empty sequence returns an empty array, not the demo points.
            if (list.Length == 0) return Array.Empty<object>();

            // If XField and YField are specified, extract values
            if (!string.IsNullOrEmpty(XField) && !string.IsNullOrEmpty(YField))
            {
                // For example, with XField "X", YField "Y" and SizeField "R", an item with X=3,
                // Y=4 and R=2 becomes [3, 4, 2]. A property that is not found leaves null in its
                // slot.
                var result = list.Select(item =>
                {
                    var x = GetPropertyValue(item, XField);
                    var y = GetPropertyValue(item, YField);

                    if (!string.IsNullOrEmpty(SizeField))
                    {
                        var size = GetPropertyValue(item, SizeField);
                        return new object?[] { x, y, size };
                    }

                    return new object?[] { x, y };
                }).ToArray();

                return result;
            }

            // If either field name is missing, items are returned as they are and SizeField is
            // ignored.
            return list;
        }

        return Array.Empty<object>();
    }

    /// <summary>
    /// Looks up a public property by exact name on the item's runtime type. A null item or an
    /// unmatched name gives null instead of throwing.
    /// </summary>
    private static object? GetPropertyValue(object? obj, string propertyName)
    {
        if (obj == null) return null;

        var prop = obj.GetType().GetProperty(propertyName);
        return prop?.GetValue(obj);
    }
}
