using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// BrinoRex ThemeRiver Chart component for displaying evolving theme trends over time.
/// </summary>
public class SxThemeRiverChart : SxChartBase
{
    /// <summary>
    /// Gets or sets the river data as a collection of objects.
    /// Each item should represent a date and value pair.
    /// </summary>
    [Parameter]
    public new object? Data { get; set; }

    /// <summary>
    /// Gets or sets whether to use time axis for x-axis.
    /// Default is true.
    /// </summary>
    [Parameter]
    public bool UseTimeAxis { get; set; } = true;

    /// <summary>
    /// Gets or sets the series name for legend.
    /// </summary>
    [Parameter]
    public string? SeriesName { get; set; }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The chart renders into this empty div through the captured reference; role "img" gives
        // assistive tools one label for it.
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
        return "sx-themeriver-chart";
    }

    /// <inheritdoc />
    protected override string GetTooltipTrigger()
    {
        return "axis";
    }

    /// <inheritdoc />
    protected override object BuildSeriesOptions()
    {
        // Null Data gives sample rows; otherwise the rows are passed through unvalidated.
        var riverData = ExtractRiverData();

        var series = new Dictionary<string, object?>
        {
            ["type"] = "themeRiver",
            ["data"] = riverData,
            ["emphasis"] = new { itemStyle = new { shadowBlur = 20, shadowColor = "rgba(0,0,0,0.8)" } }
        };

        if (!string.IsNullOrEmpty(SeriesName))
        {
            series["name"] = SeriesName;
        }

        // The full tooltip, including trigger "axis", is returned here, which suits a river chart
        // where every theme is read at the same date.
        return new
        {
            tooltip = new
            {
                trigger = "axis",
                axisPointer = new
                {
                    type = "line",
                    lineStyle = new
                    {
                        color = "rgba(0,0,0,0.2)",
                        width = 1,
                        type = "solid"
                    }
                }
            },
            singleAxis = new
            {
                type = UseTimeAxis ? "time" : "category",
                axisLine = new { },
                axisTick = new { },
                splitLine = new
                {
                    show = true,
                    lineStyle = new
                    {
                        type = "dashed",
                        opacity = 0.2
                    }
                }
            },
            series = new[] { series }
        };
    }

    /// <summary>
    /// Extracts river data from the Data parameter or uses default sample data.
    /// </summary>
    private object[] ExtractRiverData()
    {
        // Each sample row is [date, value, theme]; three themes across six dates give 18 rows.
        // Rows sharing a date are stacked, so 11/10 stacks 35 + 37 + 27 = 99.
        if (Data == null)
        {
            // Return default sample data in the correct format
            return new object[]
            {
                new object[] { "2015/11/08", 10, "DQ" },
                new object[] { "2015/11/09", 15, "DQ" },
                new object[] { "2015/11/10", 35, "DQ" },
                new object[] { "2015/11/11", 38, "DQ" },
                new object[] { "2015/11/12", 22, "DQ" },
                new object[] { "2015/11/13", 16, "DQ" },
                new object[] { "2015/11/08", 35, "TY" },
                new object[] { "2015/11/09", 36, "TY" },
                new object[] { "2015/11/10", 37, "TY" },
                new object[] { "2015/11/11", 22, "TY" },
                new object[] { "2015/11/12", 24, "TY" },
                new object[] { "2015/11/13", 26, "TY" },
                new object[] { "2015/11/08", 21, "SS" },
                new object[] { "2015/11/09", 25, "SS" },
                new object[] { "2015/11/10", 27, "SS" },
                new object[] { "2015/11/11", 23, "SS" },
                new object[] { "2015/11/12", 26, "SS" },
                new object[] { "2015/11/13", 21, "SS" }
            };
        }

        // Convert data to array of river items
        // Each item should be [date, value, series]
        if (Data is IEnumerable<object> items)
        {
            // Items are copied as they are; each must already be a [date, value, series] triple.
            return items.ToArray();
        }

        // A non-enumerable Data becomes a single row. A string is an IEnumerable of char, not of
        // object, so it also lands here.
        return new object[] { Data };
    }
}
