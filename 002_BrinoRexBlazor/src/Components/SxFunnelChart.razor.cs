/*
 * Builds funnel series options for the chart base, and renders only an empty div whose element
 * reference is stored in ChartContainer. BuildSeriesOptions calls ExtractFunnelData, which turns
 * the Data parameter into objects with a name and a value. Null Data gives five fixed sample
 * stages, and double[] and int[] are paired with Labels. Sequences of objects are read through
 * NameField/ValueField or through Name/Value properties by reflection. Any other non-string
 * sequence is named by position. Shapes that match none of these yield an empty array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

public class SxFunnelChart : SxChartBase
{
    [Parameter]
    public object? Data { get; set; }

    [Parameter]
    public string? NameField { get; set; }

    [Parameter]
    public string? ValueField { get; set; }

    [Parameter]
    public string[]? Labels { get; set; }

    [Parameter]
    public string? SeriesName { get; set; }

    [Parameter]
    public string Sort { get; set; } = "descending";

    [Parameter]
    public string Orient { get; set; } = "vertical";

    [Parameter]
    public int Gap { get; set; } = 2;

    [Parameter]
    public bool ShowLabel { get; set; } = true;

    [Parameter]
    public string LabelPosition { get; set; } = "inside";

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
        // The div gets no child content; only its element reference is captured.
        __builder.AddElementReferenceCapture(8, value => ChartContainer = value);
        __builder.CloseElement();
    }

    protected override string GetChartCssClass() => "sx-funnel-chart";
    protected override string GetTooltipTrigger() => "item";

    protected override object BuildSeriesOptions()
    {
        var funnelData = ExtractFunnelData();

        // A dictionary is used so that "name" can be added only when SeriesName is set, leaving
        // the key absent rather than null.
        var series = new Dictionary<string, object>
        {
            ["type"] = "funnel",
            ["sort"] = Sort,
            ["orient"] = Orient,
            ["gap"] = Gap,
            ["data"] = funnelData,
            ["label"] = new { show = ShowLabel, position = LabelPosition }
        };

        if (!string.IsNullOrEmpty(SeriesName))
        {
            series["name"] = SeriesName;
        }

        // The single series is wrapped in a one-element array under the series key.
        return new { series = new Dictionary<string, object>[] { series } };
    }

    /// <summary>
    /// Extract and normalize funnel data.
    /// Supports:
    /// - double[] or int[] - simple values with labels from Labels parameter
    /// - IEnumerable with NameField/ValueField specified
    /// - IEnumerable with Name/Value properties
    /// </summary>
    private object[] ExtractFunnelData()
    {
        if (Data == null)
        {
            return new object[]
            {
                new { name = "Visit", value = 100 },
                new { name = "Inquiry", value = 80 },
                new { name = "Order", value = 60 },
                new { name = "Click", value = 40 },
                new { name = "Purchase", value = 20 }
            };
        }

        if (Data is double[] dblArray)
        {
            // With Data = {30, 20, 10} and Labels = {"A"}, the stages are named A, Stage 2 and
            // Stage 3. When Labels is null, Labels?.Length > i is false, so every stage gets a
            // generated name.
            return dblArray.Select((v, i) => new { value = v, name = Labels?.Length > i ? Labels[i] : $"Stage {i + 1}" })
                          .Cast<object>().ToArray();
        }

        if (Data is int[] intArray)
        {
            return intArray.Select((v, i) => new { value = v, name = Labels?.Length > i ? Labels[i] : $"Stage {i + 1}" })
                          .Cast<object>().ToArray();
        }

        // Arrays of value types are not IEnumerable<object>, so double[] and int[] are caught
        // above; other value-type sequences are read below.
        if (Data is IEnumerable<object> enumerable)
        {
            var itemsArray = enumerable.ToArray();
            if (itemsArray.Length == 0)
                return Array.Empty<object>();

            // Both field names must be set for this branch. A property missing on an item gives an
            // empty name or a null value rather than an error.
            if (!string.IsNullOrEmpty(NameField) && !string.IsNullOrEmpty(ValueField))
            {
                return itemsArray.Select(item => new
                {
                    name = GetPropertyValue(item, NameField)?.ToString() ?? "",
                    value = GetPropertyValue(item, ValueField)
                }).Cast<object>().ToArray();
            }

            // Only the first item's type decides this branch. Later items of other types still go
            // through GetPropertyValue and may produce empty names or null values.
            var firstItem = itemsArray.FirstOrDefault();
            if (firstItem != null)
            {
                var itemType = firstItem.GetType();
                var hasName = itemType.GetProperty("Name") != null || itemType.GetProperty("name") != null;
                var hasValue = itemType.GetProperty("Value") != null || itemType.GetProperty("value") != null;

                if (hasName && hasValue)
                {
                    return itemsArray.Select(item =>
                    {
                        // If the Name property exists but holds null, the lowercase lookup is
                        // tried next.
                        var name = GetPropertyValue(item, "Name") ?? GetPropertyValue(item, "name");
                        var value = GetPropertyValue(item, "Value") ?? GetPropertyValue(item, "value");
                        return new { name = name?.ToString() ?? "", value };
                    }).Cast<object>().ToArray();
                }
            }

            // Items that have neither configured fields nor Name/Value properties become the
            // values themselves, named from Labels or by position.
            return itemsArray.Select((v, i) => new { value = v, name = Labels?.Length > i ? Labels[i] : $"Stage {i + 1}" })
                            .Cast<object>().ToArray();
        }

        // Strings are excluded because a string is a sequence of chars. This branch catches other
        // value-type sequences, such as a List<double> or a long[].
        if (Data is System.Collections.IEnumerable values && Data is not string)
        {
            return values.Cast<object>().Select((v, i) => new { value = v, name = Labels?.Length > i ? Labels[i] : $"Stage {i + 1}" })
                          .Cast<object>().ToArray();
        }

        return Array.Empty<object>();
    }

    /// <summary>
    /// Looks for a public property with the exact name first, then retries case-insensitively among
    /// public instance properties. Returns null for a null object or when neither lookup finds a
    /// property.
    /// </summary>
    private static object? GetPropertyValue(object obj, string propertyName)
    {
        if (obj == null)
            return null;

        var type = obj.GetType();
        var property = type.GetProperty(propertyName);
        if (property != null)
        {
            return property.GetValue(obj);
        }

        property = type.GetProperty(propertyName, System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
        return property?.GetValue(obj);
    }
}
