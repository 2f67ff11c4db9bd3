using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// ECharts treemap chart component for hierarchical data visualization.
/// </summary>
public class SxTreeMapChart : SxChartBase
{
    /// <summary>Gets or sets the data field name used for the name field.</summary>
    [Parameter] public string NameField { get; set; } = "name";

    /// <summary>Gets or sets the data field name used for the value field.</summary>
    [Parameter] public string ValueField { get; set; } = "value";

    /// <summary>Gets or sets the data field name used for the children field.</summary>
    [Parameter] public string ChildrenField { get; set; } = "children";

    /// <summary>Gets or sets whether roam is enabled.</summary>
    [Parameter] public bool Roam { get; set; } = true;

    /// <summary>Gets or sets whether breadcrumb is enabled.</summary>
    [Parameter] public bool ShowBreadcrumb { get; set; } = true;

    /// <summary>Gets or sets the visible min.</summary>
    [Parameter] public int VisibleMin { get; set; } = 2;

    /// <summary>Gets or sets whether label is enabled.</summary>
    [Parameter] public bool ShowLabel { get; set; } = true;

    /// <summary>Gets or sets the chart data.</summary>
    [Parameter] public object? Data { get; set; }

    /// <summary>Gets or sets the series name.</summary>
    [Parameter] public string? SeriesName { get; set; }

    /// <summary>
    /// The div has no child content. Its reference is captured into ChartContainer, and the chart
    /// is drawn into that container.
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
        builder.AddElementReferenceCapture(8, reference => ChartContainer = reference);
        builder.CloseElement();
    }

    /// <summary>Builds the chart CSS class.</summary>
    /// <returns>The computed class value.</returns>
    protected override string GetChartCssClass() => "sx-treemap-chart";

    /// <summary>Gets the tooltip trigger.</summary>
    /// <returns>The computed result.</returns>
    protected override string GetTooltipTrigger() => $"item";

    /// <summary>Builds the series options.</summary>
    /// <returns>The computed result.</returns>
    protected override object BuildSeriesOptions()
    {
        // When no Data is given, a fixed three-category sample is shown.
        var data = Data ?? GetDefaultTreemapData();
        if (Data != null && (NameField != "name" || ValueField != "value" || ChildrenField != "children"))
        {
            data = Charting.ChartOptions.MapNodes(data is IEnumerable<object> items ? items : new[] { data }, NameField, ValueField, ChildrenField);
        }

        // Reference-type arrays and lists match IEnumerable<object> and pass through as they are.
        // Any other single object, including a string or a value-type array, is wrapped as a
        // one-element root array.
        var series = new Dictionary<string, object?>
        {
            ["type"] = "treemap",
            ["roam"] = Roam,
            ["visibleMin"] = VisibleMin,
            ["data"] = data is IEnumerable<object> ? data : new[] { data },
            ["label"] = new { show = ShowLabel },
            ["breadcrumb"] = new { show = ShowBreadcrumb }
        };

        // A null or empty SeriesName leaves the "name" key out entirely.
        if (!string.IsNullOrEmpty(SeriesName))
        {
            series["name"] = SeriesName;
        }

        // The result is an option fragment holding a single-element series array.
        return new { series = new[] { series } };
    }

    /// <summary>
    /// In the sample, each parent value equals the sum of its children: A is 40+35+25=100 and B is
    /// 50+30=80. C is a leaf with no children.
    /// </summary>
    private object[] GetDefaultTreemapData()
    {
        return new object[]
        {
            new { name = "Category A", value = 100, children = new[] { new { name = "A1", value = 40 }, new { name = "A2", value = 35 }, new { name = "A3", value = 25 } } },
            new { name = "Category B", value = 80, children = new[] { new { name = "B1", value = 50 }, new { name = "B2", value = 30 } } },
            new { name = "Category C", value = 60 }
        };
    }
}
