using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Liquidfill chart component.
/// </summary>
public class SxLiquidfillChart : SxChartBase
{
    /// <summary>
    /// Gets or sets the liquidfill value (0-1).
    /// Can be a double (0-1), int (0-100), or IEnumerable of values for multiple waves.
    /// Example: 0.6, 60, or new[] { 0.6, 0.5, 0.4 }
    /// </summary>
    [Parameter]
    public object? Value { get; set; }

    /// <summary>
    /// Gets or sets the shape of the liquidfill (circle, rect, roundRect, triangle, diamond, pin, arrow).
    /// </summary>
    [Parameter]
    public string Shape { get; set; } = "circle";

    /// <summary>
    /// Gets or sets the center position [x, y] (in pixels or percentage).
    /// Example: "50%" or ["50%", "50%"] or [100, 100]
    /// </summary>
    [Parameter]
    public object? Center { get; set; }

    /// <summary>
    /// Gets or sets the radius (in pixels or percentage).
    /// Example: "80%" or 100
    /// </summary>
    [Parameter]
    public object? Radius { get; set; }

    /// <summary>
    /// Gets or sets the wave amplitude (in pixels).
    /// </summary>
    [Parameter]
    public object? Amplitude { get; set; }

    /// <summary>
    /// Gets or sets the wave length (in pixels).
    /// </summary>
    [Parameter]
    public object? WaveLength { get; set; }

    /// <summary>
    /// Gets or sets the wave colors. If not set, uses default color palette.
    /// Example: new[] { "#3398DB", "#35c271", "#f8cf5e" }
    /// </summary>
    [Parameter]
    public IEnumerable<string>? WaveColors { get; set; }

    /// <summary>
    /// Gets or sets the background color (outside the water).
    /// </summary>
    [Parameter]
    public string? BackgroundColor { get; set; }

    /// <summary>
    /// Gets or sets the border color.
    /// </summary>
    [Parameter]
    public string? BorderColor { get; set; }

    /// <summary>
    /// Gets or sets the border width.
    /// </summary>
    [Parameter]
    public double BorderWidth { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to show the value label.
    /// </summary>
    [Parameter]
    public bool ShowLabel { get; set; } = true;

    /// <summary>
    /// Gets or sets the label font size.
    /// </summary>
    [Parameter]
    public int? LabelFontSize { get; set; }

    /// <summary>
    /// Gets or sets the label color.
    /// </summary>
    [Parameter]
    public string? LabelColor { get; set; }

    /// <summary>
    /// Gets or sets the label formatter (e.g., "{c}%").
    /// </summary>
    [Parameter]
    public string? LabelFormatter { get; set; }

    /// <summary>
    /// Gets or sets the fill direction (left, right, top, bottom).
    /// </summary>
    [Parameter]
    public string Direction { get; set; } = "right";

    /// <summary>
    /// Gets or sets the series name displayed in tooltips and legends.
    /// </summary>
    [Parameter]
    public string? SeriesName { get; set; }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Only an empty container is rendered; the liquid fill is drawn into the captured element
        // after render.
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
    protected override string GetChartCssClass() => "sx-liquidfill-chart";

    /// <inheritdoc />
    protected override string GetTooltipTrigger() => "item";

    /// <inheritdoc />
    protected override object BuildSeriesOptions()
    {
        // The values are always a non-empty array; a missing or unrecognized Value becomes 0.6.
        var dataValues = ExtractDataValues();

        var series = new Dictionary<string, object?>
        {
            ["type"] = "liquidFill",
            ["data"] = dataValues,
            ["shape"] = Shape,
            ["direction"] = Direction
        };

        // Optional geometry keys are written only when they are set, so omitted ones keep the
        // chart library's defaults.
        if (!string.IsNullOrEmpty(SeriesName))
        {
            series["name"] = SeriesName;
        }

        if (Center != null)
        {
            series["center"] = Center;
        }

        if (Radius != null)
        {
            series["radius"] = Radius;
        }

        if (Amplitude != null)
        {
            series["amplitude"] = Amplitude;
        }

        if (WaveLength != null)
        {
            series["waveLength"] = WaveLength;
        }

        // Set wave colors if provided
        if (WaveColors != null && WaveColors.Any())
        {
            // liquidFill uses color array for multiple waves
            series["color"] = WaveColors.ToArray();
        }

        // Build backgroundStyle if colors are set
        var backgroundStyle = new Dictionary<string, object?>();
        // backgroundStyle is built key by key and attached only when it has at least one entry, so
        // an unset background adds no empty object.
        if (!string.IsNullOrEmpty(BackgroundColor))
        {
            backgroundStyle["color"] = BackgroundColor;
        }
        // BorderColor is used only when BorderWidth is positive; a color alone, with width 0, has
        // no effect.
        if (BorderWidth > 0)
        {
            backgroundStyle["borderWidth"] = BorderWidth;
            if (!string.IsNullOrEmpty(BorderColor))
            {
                backgroundStyle["borderColor"] = BorderColor;
            }
        }

        if (backgroundStyle.Count > 0)
        {
            series["backgroundStyle"] = backgroundStyle;
        }

        // Set border with proper style
        if (BorderWidth > 0 && !string.IsNullOrEmpty(BorderColor))
        {
            // The outline needs both a positive width and a color; the distance of 4 between the
            // outline and the inner shape is fixed.
            series["outline"] = new
            {
                show = true,
                borderDistance = 4,
                itemStyle = new
                {
                    borderWidth = BorderWidth,
                    borderColor = BorderColor
                }
            };
        }

        // Label configuration
        var labelConfig = new Dictionary<string, object?>
        {
            ["show"] = ShowLabel
        };

        // "show" is always sent; font size, color and formatter are added only when the label is
        // visible.
        if (ShowLabel)
        {
            if (LabelFontSize.HasValue)
            {
                labelConfig["fontSize"] = LabelFontSize.Value;
            }
            if (!string.IsNullOrEmpty(LabelColor))
            {
                labelConfig["color"] = LabelColor;
            }
            if (!string.IsNullOrEmpty(LabelFormatter))
            {
                labelConfig["formatter"] = LabelFormatter;
            }
        }

        series["label"] = labelConfig;

        return new { series = new[] { series } };
    }

    /// <summary>
    /// Extracts liquidfill data values from the Value parameter.
    /// Supports: double (0-1), int (0-100), or IEnumerable of values.
    /// </summary>
    private object[] ExtractDataValues()
    {
        // A null Value shows the default fill of 0.6.
        if (Value == null)
        {
            return new object[] { 0.6 };
        }

        // If Value is a single number, wrap in array
        if (Value is double doubleValue)
        {
            return new object[] { doubleValue };
        }

        // An int is read as a percentage, so 60 becomes 0.6 and 150 becomes 1.5 with no clamping;
        // a double is passed through unchanged.
        if (Value is int intValue)
        {
            // Convert int percentage (0-100) to double (0-1)
            return new object[] { intValue / 100.0 };
        }

        // If Value is an array/enumerable, return it
        if (Value is IEnumerable<double> doubleArray)
        {
            // double[] and List<double> are not IEnumerable<object>, so they must be matched here,
            // before the object-sequence check, or they would fall back to 0.6.
            return doubleArray.Cast<object>().ToArray();
        }

        // Any other type, such as long, float or decimal, matches neither branch and silently
        // gives 0.6.
        if (Value is IEnumerable<object> objectArray)
        {
            return objectArray.ToArray();
        }

        // Default fallback
        return new object[] { 0.6 };
    }
}
