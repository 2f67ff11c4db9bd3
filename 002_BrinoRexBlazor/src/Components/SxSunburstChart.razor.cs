using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// BrinoRex Sunburst Chart component for hierarchical data visualization.
/// </summary>
public class SxSunburstChart : SxChartBase
{
    /// <summary>
    /// Gets or sets the hierarchical data in tree format.
    /// </summary>
    [Parameter]
    public new object? Data { get; set; }

    /// <summary>
    /// Gets or sets the field name for node label.
    /// </summary>
    [Parameter]
    public string NameField { get; set; } = "name";

    /// <summary>
    /// Gets or sets the field name for node value.
    /// </summary>
    [Parameter]
    public string ValueField { get; set; } = "value";

    /// <summary>
    /// Gets or sets the field name for children array.
    /// </summary>
    [Parameter]
    public string ChildrenField { get; set; } = "children";

    /// <summary>
    /// Gets or sets the series name for legend.
    /// </summary>
    [Parameter]
    public string? SeriesName { get; set; }

    /// <summary>
    /// Gets or sets the inner radius percentage (0-100). Default is 15%.
    /// </summary>
    [Parameter]
    public string InnerRadius { get; set; } = "15%";

    /// <summary>
    /// Gets or sets the outer radius percentage (0-100). Default is 80%.
    /// </summary>
    [Parameter]
    public string Radius { get; set; } = "80%";

    /// <summary>
    /// Gets or sets the label rotation mode.
    /// </summary>
    [Parameter]
    public string LabelRotate { get; set; } = "radial";

    /// <summary>
    /// Gets or sets whether to show labels.
    /// </summary>
    [Parameter]
    public bool ShowLabel { get; set; } = true;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The container is an empty div; the chart is drawn into it through the captured
        // ChartContainer reference, and role "img" with an aria-label gives screen readers a
        // single description in place of the drawn content.
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "role", "img");
        __builder.AddAttribute(2, "aria-label", AriaLabel ?? ChartTitle);
        __builder.AddAttribute(3, "id", Id);
        __builder.AddAttribute(4, "class", CombineClass("sx-chart", GetChartCssClass(), IsDisabled ? "sx-is-disabled" : null));
        __builder.AddAttribute(5, "style", CombineStyle());
        __builder.AddAttribute(6, "title", Title);
        __builder.AddMultipleAttributes(7, AdditionalAttributes);
        __builder.AddElementReferenceCapture(8, element => ChartContainer = element);
        __builder.CloseElement();
    }

    /// <inheritdoc />
    protected override string GetChartCssClass()
    {
        return "sx-sunburst-chart";
    }

    /// <inheritdoc />
    protected override string GetTooltipTrigger()
    {
        return "item";
    }

    /// <inheritdoc />
    protected override object BuildSeriesOptions()
    {
        // With no Data the chart shows built-in sample categories, so an unbound chart still
        // renders.
        var data = Data ?? GetDefaultSunburstData();
        if (Data != null && (NameField != "name" || ValueField != "value" || ChildrenField != "children"))
        {
            data = Charting.ChartOptions.MapNodes(data is IEnumerable<object> items ? items : new[] { data }, NameField, ValueField, ChildrenField);
        }

        // Radius is a pair of inner and outer percentages; an InnerRadius of "15%" leaves a hole
        // in the centre, and a radius equal to Radius leaves no ring at all.
        var series = new Dictionary<string, object?>
        {
            ["type"] = "sunburst",
            ["radius"] = new[] { InnerRadius, Radius },
            ["data"] = data is IEnumerable<object> ? data : new object[] { data },
            ["label"] = new { show = ShowLabel, rotate = LabelRotate }
        };

        // Add optional properties
        if (!string.IsNullOrEmpty(SeriesName))
        {
            // The name is set only when non-empty, so a blank SeriesName leaves the series
            // unnamed.
            series["name"] = SeriesName;
        }

        return new { series = new[] { series } };
    }

    /// <summary>
    /// Gets default sample sunburst data.
    /// </summary>
    private object[] GetDefaultSunburstData()
    {
        // The sample leaves sum by category to A 25, B 53 and C 30, giving a total of 108, and
        // each ring segment is sized from those sums.
        return new object[]
        {
            new
            {
                name = "Category A",
                children = new[]
                {
                    new { name = "A1", value = 15 },
                    new { name = "A2", value = 10 }
                }
            },
            new
            {
                name = "Category B",
                children = new[]
                {
                    new { name = "B1", value = 20 },
                    new { name = "B2", value = 25 },
                    new { name = "B3", value = 8 }
                }
            },
            new
            {
                name = "Category C",
                children = new[]
                {
                    new { name = "C1", value = 12 },
                    new { name = "C2", value = 18 }
                }
            }
        };
    }
}
