/*
 * Renders a bar chart host element and builds its chart option object from loosely typed Data.
 * BuildRenderTree emits one childless div and captures its reference into ChartContainer.
 * BuildSeriesOptions turns the parameters into one bar series plus two axes, taking values from
 * ExtractSeriesData and category names from ExtractCategoryData. Each extractor reads Data on its
 * own, and a null Data falls back to a seven-point sample with weekday names.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;
public class SxBarChart : SxChartBase
{
    [Parameter]
    public object? Data { get; set; }

    [Parameter]
    public string? XField { get; set; }

    [Parameter]
    public string? YField { get; set; }

    [Parameter]
    public bool Horizontal { get; set; } = false;

    [Parameter]
    public string? BarWidth { get; set; }

    [Parameter]
    public string? BarGap { get; set; } = "30%";

    [Parameter]
    public string? Stack { get; set; }

    [Parameter]
    public bool ShowLabel { get; set; } = false;

    [Parameter]
    public string? LabelPosition { get; set; } = "top";

    [Parameter]
    public int BorderRadius { get; set; } = 0;

    /// <summary>
    /// Declared with new, so it hides the inherited Labels member; ExtractCategoryData reads this
    /// one.
    /// </summary>
    [Parameter]
    public new string[]? Labels { get; set; }

    [Parameter]
    public string? SeriesName { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // AddMultipleAttributes comes after the fixed attributes, so a matching key in
        // AdditionalAttributes replaces id, class, style or title under Blazor's last-one-wins
        // rule. aria-label falls back to ChartTitle when AriaLabel is null.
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
        return "sx-bar-chart";
    }

    protected override string GetTooltipTrigger()
    {
        return "axis";
    }

    protected override object BuildSeriesOptions()
    {
        var seriesData = ExtractSeriesData();
        var categoryData = ExtractCategoryData();

        // barGap is always written, even when null; the optional keys below are added only when
        // their parameter is set.
        var series = new Dictionary<string, object?>
        {
            ["type"] = "bar",
            ["data"] = seriesData,
            ["barGap"] = BarGap
        };

        if (!string.IsNullOrEmpty(SeriesName))
        {
            series["name"] = SeriesName;
        }

        if (!string.IsNullOrEmpty(BarWidth))
        {
            series["barWidth"] = BarWidth;
        }

        if (!string.IsNullOrEmpty(Stack))
        {
            series["stack"] = Stack;
        }

        if (ShowLabel)
        {
            // With Horizontal, the default "top" is turned into "right"; any other LabelPosition
            // passes through unchanged, e.g. "inside" stays "inside".
            series["label"] = new
            {
                show = true,
                position = Horizontal ? (LabelPosition == "top" ? "right" : LabelPosition) : LabelPosition
            };
        }

        if (BorderRadius > 0)
        {
            series["itemStyle"] = new
            {
                borderRadius = BorderRadius
            };
        }

        // Horizontal swaps the axes: values go on xAxis and category names on yAxis.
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

    /// <summary>
    /// Resolves values by Data's shape. A sequence of class instances matches
    /// IEnumerable&lt;object?&gt; through covariance and can be projected with YField. Value-type
    /// collections such as List&lt;decimal&gt; do not match, fall into the non-generic branch and
    /// ignore YField. Any other single object becomes a one-element series.
    /// </summary>
    private object?[] ExtractSeriesData()
    {
        if (Data == null)
        {
            return new object?[] { 120, 200, 150, 80, 70, 110, 130 };
        }

        if (Data is double[] doubleArray)
        {
            return doubleArray.Cast<object?>().ToArray();
        }

        if (Data is int[] intArray)
        {
            return intArray.Cast<object?>().ToArray();
        }

        if (Data is System.Collections.Generic.IEnumerable<object?> enumerable)
        {
            var items = enumerable.ToArray();
            if (items.Length == 0)
            {
                return Array.Empty<object?>();
            }

            if (!string.IsNullOrEmpty(YField))
            {
                return items.Select(item => GetPropertyValue(item, YField)).ToArray();
            }

            return items;
        }

        // Strings are excluded so that a lone string becomes one value instead of a list of chars.
        if (Data is System.Collections.IEnumerable values && Data is not string)
        {
            return values.Cast<object?>().ToArray();
        }

        return new[] { Data };
    }

    /// <summary>
    /// Category labels come from Labels, then XField, then 1..N for given Data, then the weekday
    /// sample. Labels are not checked to be as many as the values.
    /// </summary>
    private string[] ExtractCategoryData()
    {
        if (Labels != null && Labels.Length > 0)
        {
            return Labels;
        }

        if (Data != null && !string.IsNullOrEmpty(XField))
        {
            if (Data is System.Collections.Generic.IEnumerable<object?> enumerable)
            {
                // A null or missing property becomes "", so the label array keeps one entry per
                // item.
                return enumerable.Select(item => GetPropertyValue(item, XField)?.ToString() ?? "").ToArray();
            }
        }

        if (Data != null)
        {
            // Categories are numbered from the value count, e.g. Data = new double[] { 4, 9, 2 }
            // gives "1","2","3". This branch also handles an XField set on a value array, because
            // the XField branch only accepts IEnumerable<object?>.
            return Enumerable.Range(1, ExtractSeriesData().Length).Select(i => i.ToString()).ToArray();
        }

        return new[] { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" };
    }

    /// <summary>
    /// Looks up a public property by its exact name on the runtime type, so anonymous objects work.
    /// A null item or an unknown name yields null.
    /// </summary>
    private static object? GetPropertyValue(object? obj, string propertyName)
    {
        if (obj == null)
        {
            return null;
        }

        var type = obj.GetType();
        var property = type.GetProperty(propertyName);
        return property?.GetValue(obj);
    }
}
