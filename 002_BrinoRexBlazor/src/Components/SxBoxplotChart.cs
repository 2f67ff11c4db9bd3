/*
 * Renders a boxplot host div and builds a single boxplot series with its axes. ExtractBoxplotData
 * returns the category names and the per-box data together. BuildSeriesOptions places them on the
 * axes and swaps the value and category axes when Horizontal is set. A null Data yields a
 * three-box sample with five numbers per box.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;
public class SxBoxplotChart : SxChartBase
{
    [Parameter]
    public object? Data { get; set; }

    /// <summary>
    /// Hides the inherited Categories member; ExtractBoxplotData reads this one.
    /// </summary>
    [Parameter]
    public new string[]? Categories { get; set; }

    [Parameter]
    public bool Horizontal { get; set; } = false;

    [Parameter]
    public string? BoxWidth { get; set; }

    [Parameter]
    public string? SeriesName { get; set; }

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
        return "sx-boxplot-chart";
    }

    protected override string GetTooltipTrigger()
    {
        return "item";
    }

    protected override object BuildSeriesOptions()
    {
        var (categoryData, seriesData) = ExtractBoxplotData();

        var series = new Dictionary<string, object?>
        {
            ["type"] = "boxplot",
            ["data"] = seriesData
        };

        if (!string.IsNullOrEmpty(SeriesName))
        {
            series["name"] = SeriesName;
        }

        if (!string.IsNullOrEmpty(BoxWidth))
        {
            // Both entries of the pair get the same value, e.g. "40%" becomes ["40%", "40%"].
            series["boxWidth"] = new[] { BoxWidth, BoxWidth };
        }

        if (Horizontal)
        {
            return new
            {
                xAxis = new { type = "value" },
                yAxis = new { type = "category", data = categoryData },
                series = new[] { series }
            };
        }
        else
        {
            return new
            {
                xAxis = new { type = "category", data = categoryData },
                yAxis = new { type = "value" },
                series = new[] { series }
            };
        }
    }

    private (string[] categories, object?[] data) ExtractBoxplotData()
    {
        if (Data == null)
        {
            return (
                new[] { "Category A", "Category B", "Category C" },
                new object?[]
                {
                    new[] { 850, 740, 900, 1070, 930 },
                    new[] { 960, 940, 960, 940, 880 },
                    new[] { 880, 880, 880, 860, 720 }
                }
            );
        }

        // When Data is given without Categories, the three sample names are still used, and their
        // count is not matched to the items.
        var categories = Categories ?? new[] { "Category A", "Category B", "Category C" };

        // Items pass through unchanged, one per box. A jagged int[][] matches here through array
        // covariance, while a flat double[] does not and is wrapped whole as a single item below.
        if (Data is System.Collections.Generic.IEnumerable<object?> enumerable)
        {
            var items = enumerable.ToArray();
            return (categories, items);
        }

        return (categories, new object?[] { Data });
    }
}
