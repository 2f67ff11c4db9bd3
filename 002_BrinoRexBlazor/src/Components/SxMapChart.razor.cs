using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Map chart component.
/// </summary>
public class SxMapChart : SxChartBase
{
    /// <summary>
    /// Gets or sets the map name (e.g., "world", "china", "usa").
    /// </summary>
    [Parameter]
    public string MapName { get; set; } = "world";

    /// <summary>
    /// Gets or sets a value indicating whether to enable roaming (default: true).
    /// </summary>
    [Parameter]
    public bool Roam { get; set; } = true;

    /// <summary>
    /// Gets or sets a value indicating whether to show visual map (default: true).
    /// </summary>
    [Parameter]
    public bool ShowVisualMap { get; set; } = true;

    /// <summary>
    /// Gets or sets the visual map maximum value (default: 100).
    /// </summary>
    [Parameter]
    public double VisualMapMax { get; set; } = 100;

    /// <summary>
    /// Gets or sets the data for the map. Can be an array of { name, value } objects.
    /// </summary>
    [Parameter]
    public object? Data { get; set; }

    /// <summary>
    /// Gets or sets the GeoJSON data for the map.
    /// </summary>
    [Parameter]
    public object? GeoJson { get; set; }

    /// <summary>
    /// Gets or sets the visual map minimum value (default: 0).
    /// </summary>
    [Parameter]
    public double VisualMapMin { get; set; }

    /// <summary>
    /// Gets or sets the series name displayed in tooltips and legends.
    /// </summary>
    [Parameter]
    public string? SeriesName { get; set; }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Only an empty container is rendered; the map is drawn into the captured element after
        // render.
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "role", "img");
        __builder.AddAttribute(2, "aria-label", AriaLabel ?? ChartTitle);
        __builder.AddAttribute(3, "id", Id);
        __builder.AddAttribute(4, "class", CombineClass(new[] { "sx-chart", GetChartCssClass(), IsDisabled ? "sx-is-disabled" : null }));
        __builder.AddAttribute(5, "style", CombineStyle(Array.Empty<string>()));
        __builder.AddAttribute(6, "title", Title);
        __builder.AddMultipleAttributes(7, AdditionalAttributes);
        __builder.AddElementReferenceCapture(8, element => ChartContainer = element);
        __builder.CloseElement();
    }

    /// <inheritdoc />
    protected override string GetChartCssClass() => "sx-map-chart";

    /// <inheritdoc />
    protected override string GetTooltipTrigger() => "item";

    /// <inheritdoc />
    protected override object BuildSeriesOptions()
    {
        // The map name has to be registered with the chart library before names in the data can
        // match regions: a given GeoJson is sent as geoJson, which the chart script registers under MapName.
        var mapData = ExtractMapData();

        var series = new Dictionary<string, object?>
        {
            ["type"] = "map",
            ["map"] = MapName,
            ["roam"] = Roam,
            ["data"] = mapData,
            ["emphasis"] = new
            {
                label = new
                {
                    show = true
                }
            }
        };

        if (!string.IsNullOrEmpty(SeriesName))
        {
            series["name"] = SeriesName;
        }

        // Map charts require tooltip configuration
        var options = new Dictionary<string, object?>
        {
            ["tooltip"] = new
            {
                trigger = "item",
                formatter = "{b}: {c}"
            },
            ["series"] = new[] { series }
        };

        if (GeoJson != null)
        {
            options["geoJson"] = GeoJson;
        }

        // visualMap is a top-level option, which is why options is returned as a dictionary rather
        // than only a series.
        if (ShowVisualMap)
        {
            options["visualMap"] = new
            {
                min = VisualMapMin,
                max = VisualMapMax,
                left = "left",
                top = "bottom",
                text = new[] { "High", "Low" },
                realtime = true
            };
        }

        return options;
    }

    /// <summary>
    /// Same rules as the lines chart: null gives sample rows, an object sequence is copied, and any
    /// other value is wrapped as a single row.
    /// </summary>
    private object[] ExtractMapData()
    {
        if (Data == null)
        {
            // Default example: some countries with values
            return new object[]
            {
                new { name = "China", value = 80 },
                new { name = "United States", value = 60 },
                new { name = "Brazil", value = 45 }
            };
        }

        // If Data is an array of { name, value } objects, return as-is
        if (Data is IEnumerable<object> enumerable)
        {
            return enumerable.ToArray();
        }

        // Otherwise wrap in array
        return new object[] { Data };
    }
}
