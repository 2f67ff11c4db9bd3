using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// BrinoRex Tree Chart component for hierarchical data visualization.
/// </summary>
public class SxTreeChart : SxChartBase
{
    /// <summary>
    /// Gets or sets the hierarchical data in tree format.
    /// </summary>
    [Parameter]
    public new object? Data { get; set; }

    /// <summary>
    /// Gets or sets the field name for node name.
    /// </summary>
    [Parameter]
    public string NameField { get; set; } = "name";

    /// <summary>
    /// Gets or sets the field name for children array.
    /// </summary>
    [Parameter]
    public string ChildrenField { get; set; } = "children";

    /// <summary>
    /// Gets or sets the layout type.
    /// </summary>
    [Parameter]
    public string Layout { get; set; } = "orthogonal";

    /// <summary>
    /// Gets or sets the layout orientation.
    /// </summary>
    [Parameter]
    public string Orient { get; set; } = "LR";

    /// <summary>
    /// Gets or sets the series name for legend.
    /// </summary>
    [Parameter]
    public string? SeriesName { get; set; }

    /// <summary>
    /// Gets or sets whether to expand and collapse nodes.
    /// </summary>
    [Parameter]
    public bool ExpandAndCollapse { get; set; } = true;

    /// <summary>
    /// Gets or sets the initial tree depth.
    /// </summary>
    [Parameter]
    public int InitialTreeDepth { get; set; } = 2;

    /// <summary>
    /// Gets or sets whether to enable roam (zoom and pan).
    /// </summary>
    [Parameter]
    public bool Roam { get; set; } = true;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // This is an empty container that the chart draws into through ChartContainer; role "img"
        // exposes one accessible label.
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
        return "sx-tree-chart";
    }

    /// <inheritdoc />
    protected override string GetTooltipTrigger()
    {
        return "item";
    }

    /// <inheritdoc />
    protected override object BuildSeriesOptions()
    {
        // With no Data, a two-branch sample tree is used so the chart is never empty.
        var data = Data ?? GetDefaultTreeData();
        if (Data != null && (NameField != "name" || ChildrenField != "children"))
        {
            data = Charting.ChartOptions.MapNodes(new[] { data }, NameField, "value", ChildrenField)[0]!;
        }

        // The tree series takes a single root, so Data is always wrapped as one element, even when
        // it is itself a collection.
        var series = new Dictionary<string, object?>
        {
            ["type"] = "tree",
            ["layout"] = Layout,
            ["orient"] = Orient,
            ["expandAndCollapse"] = ExpandAndCollapse,
            ["initialTreeDepth"] = InitialTreeDepth,
            ["roam"] = Roam,
            ["data"] = new[] { data },
            ["label"] = new
            {
                position = Orient == "LR" || Orient == "RL" ? "left" : "top",
                verticalAlign = "middle",
                align = Orient == "LR" ? "right" : "left",
                fontSize = 12
            },
            ["leaves"] = new
            {
                label = new
                {
                    position = Orient == "LR" || Orient == "RL" ? "right" : "bottom",
                    verticalAlign = "middle",
                    align = Orient == "LR" ? "left" : "right"
                }
            },
            ["animationDuration"] = 550,
            ["animationDurationUpdate"] = 750
        };

        // Add optional properties
        if (!string.IsNullOrEmpty(SeriesName))
        {
            // An empty SeriesName leaves the series unnamed.
            series["name"] = SeriesName;
        }

        return new { series = new[] { series } };
    }

    /// <summary>
    /// Gets default sample tree data.
    /// </summary>
    private object GetDefaultTreeData()
    {
        // Leaves carry empty children arrays instead of omitting the field. With InitialTreeDepth
        // 2, the root, branches and leaves all start expanded.
        return new
        {
            name = "Root",
            children = new[]
            {
                new
                {
                    name = "Branch A",
                    children = new[]
                    {
                        new { name = "Leaf A1", children = Array.Empty<object>() },
                        new { name = "Leaf A2", children = Array.Empty<object>() }
                    }
                },
                new
                {
                    name = "Branch B",
                    children = new[]
                    {
                        new { name = "Leaf B1", children = Array.Empty<object>() },
                        new { name = "Leaf B2", children = Array.Empty<object>() },
                        new { name = "Leaf B3", children = Array.Empty<object>() }
                    }
                }
            }
        };
    }
}
