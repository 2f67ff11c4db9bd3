/*
 * Builds a graph series for the chart base and renders only an empty div whose reference goes to
 * ChartContainer. BuildSeriesOptions takes node and link arrays from GetGraphData and adds roam,
 * drag, label and adjacency-emphasis settings. It adds force settings only for the force layout.
 * When either Nodes or Links is null, a fixed four-node sample graph is used instead.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

public class SxGraphChart : SxChartBase
{
    [Parameter]
    public IEnumerable<GraphNode>? Nodes { get; set; }

    [Parameter]
    public IEnumerable<GraphLink>? Links { get; set; }

    [Parameter]
    public string? SeriesName { get; set; }

    [Parameter]
    public string Layout { get; set; } = "force";

    [Parameter]
    public bool Roam { get; set; } = true;

    [Parameter]
    public bool Draggable { get; set; } = true;

    [Parameter]
    public bool ShowLabel { get; set; } = true;

    [Parameter]
    public int SymbolSize { get; set; } = 50;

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

    protected override string GetChartCssClass() => "sx-graph-chart";
    protected override string GetTooltipTrigger() => "item";

    protected override object BuildSeriesOptions()
    {
        var (nodes, links) = GetGraphData();

        var series = new Dictionary<string, object>
        {
            ["type"] = "graph",
            ["layout"] = Layout,
            ["roam"] = Roam,
            ["draggable"] = Draggable,
            ["symbolSize"] = SymbolSize,
            ["data"] = nodes,
            ["links"] = links,
            ["label"] = new { show = ShowLabel },
            ["emphasis"] = new
            {
                focus = "adjacency",
                lineStyle = new { width = 10 }
            }
        };

        // Add force configuration only for force layout
        if (Layout == "force")
        {
            // These force values are fixed, not parameters. The comparison above is
            // case-sensitive, so a Layout of "Force" gets no force block.
            series["force"] = new
            {
                repulsion = 100,
                gravity = 0.1,
                edgeLength = 150
            };
        }

        if (!string.IsNullOrEmpty(SeriesName))
        {
            series["name"] = SeriesName;
        }

        return new { series = new Dictionary<string, object>[] { series } };
    }

    private (object[] nodes, object[] links) GetGraphData()
    {
        // Both collections are required; supplying only one of them still produces the sample
        // graph.
        if (Nodes != null && Links != null)
        {
            // A node whose Size is null takes the component-wide SymbolSize, which is 50 by
            // default.
            var nodes = Nodes.Select(n => new
            {
                name = n.Name,
                x = n.X,
                y = n.Y,
                symbolSize = (int?)n.Size ?? SymbolSize,
                category = n.Category
            }).Cast<object>().ToArray();

            // Source and target are passed as given. Nothing checks that they name nodes in the
            // node array.
            var links = Links.Select(l => new
            {
                source = l.Source,
                target = l.Target,
                value = l.Value
            }).Cast<object>().ToArray();

            return (nodes, links);
        }

        // The sample nodes have fixed positions, and the sample links refer to them by name.
        var nodesArray = new object[]
        {
            new { name = "Node 1", x = 300, y = 300 },
            new { name = "Node 2", x = 500, y = 300 },
            new { name = "Node 3", x = 400, y = 400 },
            new { name = "Node 4", x = 400, y = 200 }
        };

        var linksArray = new object[]
        {
            new { source = "Node 1", target = "Node 2" },
            new { source = "Node 2", target = "Node 3" },
            new { source = "Node 3", target = "Node 1" },
            new { source = "Node 1", target = "Node 4" }
        };

        return (nodesArray, linksArray);
    }
}
