/*
 * Builds heatmap options with two category axes and a horizontal visual map, and renders only an
 * empty div whose reference goes to ChartContainer. BuildSeriesOptions takes cells from
 * ExtractHeatmapData. That method returns [x, y, value] arrays read by reflection when XField,
 * YField and ValueField are all set, and passes object items through unchanged otherwise. It falls
 * back to nine sample cells when Data is null. Axis categories and the visual map range fall back
 * to fixed defaults when they are not given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

public class SxHeatmapChart : SxChartBase
{
    [Parameter]
    public object? Data { get; set; }

    [Parameter]
    public string? XField { get; set; }

    [Parameter]
    public string? YField { get; set; }

    [Parameter]
    public string? ValueField { get; set; }

    [Parameter]
    public double? Min { get; set; }

    [Parameter]
    public double? Max { get; set; }

    [Parameter]
    public bool ShowLabel { get; set; }

    [Parameter]
    public string[]? XCategories { get; set; }

    [Parameter]
    public string[]? YCategories { get; set; }

    [Parameter]
    public string? SeriesName { get; set; }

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
        __builder.AddElementReferenceCapture(8, value => ChartContainer = value);
        __builder.CloseElement();
    }

    protected override string GetChartCssClass() => "sx-heatmap-chart";
    protected override string GetTooltipTrigger() => "item";

    protected override object BuildSeriesOptions()
    {
        var heatmapData = ExtractHeatmapData();

        var series = new Dictionary<string, object>
        {
            ["type"] = "heatmap",
            ["data"] = heatmapData,
            ["label"] = new { show = ShowLabel }
        };

        if (!string.IsNullOrEmpty(SeriesName))
        {
            series["name"] = SeriesName;
        }

        // These defaults do not depend on Data. If Data is set but the categories are not, the
        // sample axis labels still appear.
        var xCats = XCategories ?? new[] { "12a", "1a", "2a", "3a", "4a", "5a" };
        var yCats = YCategories ?? new[] { "Sat", "Fri", "Thu", "Wed", "Tue", "Mon", "Sun" };

        // Min and Max fall back separately. For example, Min = 2 with no Max gives a range of 2 to
        // 10.
        var visualMap = new Dictionary<string, object>
        {
            ["min"] = Min ?? 0,
            ["max"] = Max ?? 10,
            ["calculable"] = true,
            ["orient"] = "horizontal",
            ["left"] = "center",
            ["bottom"] = "15%"
        };

        // Unlike series-only options, these options also carry both axes and the visual map.
        return new
        {
            xAxis = new { type = "category", data = xCats, splitArea = new { show = true } },
            yAxis = new { type = "category", data = yCats, splitArea = new { show = true } },
            visualMap,
            series = new[] { series }
        };
    }

    private object[] ExtractHeatmapData()
    {
        if (Data == null)
        {
            // In each sample cell the first two entries are positions in the x and y category
            // lists and the third is the value. These cells therefore use only the first three
            // categories of each axis.
            return new object[] {
                new[] { 0, 0, 5 }, new[] { 0, 1, 1 }, new[] { 0, 2, 0 },
                new[] { 1, 0, 8 }, new[] { 1, 1, 3 }, new[] { 1, 2, 7 },
                new[] { 2, 0, 2 }, new[] { 2, 1, 6 }, new[] { 2, 2, 4 }
            };
        }

        // Sequences of value types, such as a flat double[], are not IEnumerable<object> and end
        // at the empty result below.
        if (Data is IEnumerable<object> enumerable)
        {
            var itemsArray = enumerable.ToArray();
            if (itemsArray.Length == 0)
                return Array.Empty<object>();

            // All three field names must be set. If any property is missing on an item, that cell
            // entry becomes null.
            if (!string.IsNullOrEmpty(XField) && !string.IsNullOrEmpty(YField) && !string.IsNullOrEmpty(ValueField))
            {
                var result = itemsArray.Select(item =>
                {
                    var x = GetPropertyValue(item, XField);
                    var y = GetPropertyValue(item, YField);
                    var value = GetPropertyValue(item, ValueField);
                    return new object?[] { x, y, value };
                }).ToArray();
                return result;
            }

            // Without field names, items are passed through unchanged. Each item must already be
            // in a form the chart reads, such as a three-element array.
            return itemsArray.Cast<object>().ToArray();
        }

        return Array.Empty<object>();
    }

    /// <summary>
    /// Unlike the funnel chart's lookup, this one matches only the exact property name and has no
    /// case-insensitive retry.
    /// </summary>
    private static object? GetPropertyValue(object obj, string propertyName)
    {
        if (obj == null)
            return null;

        var type = obj.GetType();
        var property = type.GetProperty(propertyName);
        return property?.GetValue(obj);
    }
}
