/*
 * Renders an empty labelled container div and captures its reference into ChartContainer. Chart
 * options are built separately by BuildSeriesOptions as one "sankey" series assembled from the
 * component's parameters. The node and link arrays come from GetSankeyData, which maps the
 * supplied Nodes and Links or falls back to a fixed demo flow of five nodes and four links.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// A Sankey diagram component for visualizing flow data.
/// </summary>
public class SxSankeyChart : SxChartBase
{
    [Parameter] public IEnumerable<SankeyNode>? Nodes { get; set; }
    [Parameter] public IEnumerable<SankeyLink>? Links { get; set; }
    [Parameter] public string Orient { get; set; } = "horizontal";
    [Parameter] public int NodeWidth { get; set; } = 20;
    [Parameter] public int NodeGap { get; set; } = 8;
    [Parameter] public bool ShowLabel { get; set; } = true;
    [Parameter] public bool Draggable { get; set; } = true;
    [Parameter] public string? SeriesName { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "role", "img");
        // When AriaLabel is null, the chart title is used as the accessible name.
        __builder.AddAttribute(2, "aria-label", AriaLabel ?? ChartTitle);
        __builder.AddAttribute(3, "id", Id);
        __builder.AddAttribute(4, "class", CombineClass("sx-chart", GetChartCssClass(), IsDisabled ? "sx-is-disabled" : null));
        __builder.AddAttribute(5, "style", CombineStyle());
        __builder.AddAttribute(6, "title", Title);
        __builder.AddMultipleAttributes(7, AdditionalAttributes);
        // After render, the inherited ChartContainer property holds this div.
        __builder.AddElementReferenceCapture(8, __value => ChartContainer = __value);
        __builder.CloseElement();
    }

    protected override string GetChartCssClass() => "sx-sankey-chart";

    protected override string GetTooltipTrigger() => "item";

    protected override object BuildSeriesOptions()
    {
        var (nodes, links) = GetSankeyData();

        // A dictionary is used instead of an anonymous object so the optional "name" key can be
        // added afterwards.
        var series = new Dictionary<string, object>
        {
            ["type"] = "sankey",
            ["orient"] = Orient,
            ["nodeWidth"] = NodeWidth,
            ["nodeGap"] = NodeGap,
            ["draggable"] = Draggable,
            ["data"] = nodes,
            ["links"] = links,
            ["label"] = new { show = ShowLabel },
            ["emphasis"] = new
            {
                focus = "adjacency"
            },
            ["lineStyle"] = new
            {
                color = "source",
                curveness = 0.5
            }
        };

        // A null or empty SeriesName leaves the "name" key out entirely instead of sending an
        // empty value.
        if (!string.IsNullOrEmpty(SeriesName))
        {
            series["name"] = SeriesName;
        }

        // The single series is wrapped in a one-element array under "series".
        return new { series = new[] { series } };
    }

    private (object[] nodes, object[] links) GetSankeyData()
    {
        // Both sequences must be supplied; if either is null, the demo data is returned even when
        // the other one was given.
        if (Nodes != null && Links != null)
        {
            // Each node keeps its Name and Depth, and each link keeps its Source, Target and Value
            // as given. Cast<object> lets the results fit the object[] tuple type.
            var nodes = Nodes.Select(n => new { name = n.Name, depth = n.Depth }).Cast<object>().ToArray();
            var links = Links.Select(l => new { source = l.Source, target = l.Target, value = l.Value }).Cast<object>().ToArray();
            return (nodes, links);
        }

        // Demo nodes have no depth, and demo links refer to nodes by their name strings. For
        // example, Source B sends 8 to Target X and 4 to Target Z.
        var demoNodes = new object[]
        {
            new { name = "Source A" },
            new { name = "Source B" },
            new { name = "Target X" },
            new { name = "Target Y" },
            new { name = "Target Z" }
        };

        var demoLinks = new object[]
        {
            new { source = "Source A", target = "Target X", value = 5 },
            new { source = "Source A", target = "Target Y", value = 3 },
            new { source = "Source B", target = "Target X", value = 8 },
            new { source = "Source B", target = "Target Z", value = 4 }
        };

        return (demoNodes, demoLinks);
    }
}
