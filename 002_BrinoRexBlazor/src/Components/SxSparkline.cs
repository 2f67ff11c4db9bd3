/*
 * Renders a series of values as an inline SVG sparkline: a line, an optional filled area beneath
 * it and an optional marker on the last value. BuildRenderTree first calls GetSvgPoints, which
 * scales the values into a 100 by 32 viewBox and keeps the scaled coordinates in a list that the
 * last-point marker reads afterwards. The fill polygon reuses the same point string, with the two
 * bottom corners added.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Minimal inline sparkline rendered as SVG.
/// </summary>
public class SxSparkline : SxComponentBase
{
    /// <summary>
    /// Cleared and refilled by GetSvgPoints on each render, so it only holds current data after
    /// that call.
    /// </summary>
    private readonly List<SvgPoint> _normalizedPoints = new();

    [Parameter] public IReadOnlyList<SxSparklinePoint>? Points { get; set; }
    [Parameter] public string? AriaLabel { get; set; }
    [Parameter] public bool Fill { get; set; } = true;
    [Parameter] public bool ShowLastPoint { get; set; } = true;

    private IReadOnlyList<SxSparklinePoint> EffectivePoints => Points ?? Array.Empty<SxSparklinePoint>();
    private string EffectiveAriaLabel => AriaLabel ?? "Sparkline";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Must run before the circle branch below, because it repopulates _normalizedPoints, which
        // that branch reads.
        var points = GetSvgPoints();

        builder.OpenElement(0, "svg");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", GetRootClass());
        builder.AddAttribute(3, "style", CombineStyle());
        builder.AddAttribute(4, "title", Title);
        builder.AddAttribute(5, "role", "img");
        builder.AddAttribute(6, "aria-label", EffectiveAriaLabel);
        // Scaled points span x 0 to 100 and y 2 to 30, leaving a 2-unit margin; "none" stretches
        // this box to the element's size.
        builder.AddAttribute(7, "viewBox", "0 0 100 32");
        builder.AddAttribute(8, "preserveAspectRatio", "none");
        builder.AddMultipleAttributes(9, AdditionalAttributes);
        builder.AddAttribute(10, "brinorex-blazor");

        if (Fill)
        {
            builder.OpenElement(11, "polygon");
            builder.AddAttribute(12, "class", "sx-sparkline__fill");
            builder.AddAttribute(13, "points", GetFillPoints(points));
            builder.AddAttribute(14, "brinorex-blazor");
            builder.CloseElement();
        }

        builder.OpenElement(15, "polyline");
        builder.AddAttribute(16, "class", "sx-sparkline__line");
        builder.AddAttribute(17, "points", points);
        builder.AddAttribute(18, "brinorex-blazor");
        builder.CloseElement();

        if (ShowLastPoint && _normalizedPoints.Count > 0)
        {
            var last = _normalizedPoints[_normalizedPoints.Count - 1];
            builder.OpenElement(19, "circle");
            builder.AddAttribute(20, "class", "sx-sparkline__point");
            builder.AddAttribute(21, "cx", last.X.ToString("0.###", CultureInfo.InvariantCulture));
            builder.AddAttribute(22, "cy", last.Y.ToString("0.###", CultureInfo.InvariantCulture));
            builder.AddAttribute(23, "r", "1.8");
            builder.AddAttribute(24, "brinorex-blazor");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private string GetRootClass()
        => CombineClass("sx-sparkline", IsDisabled ? "sx-is-disabled" : null);

    private string GetSvgPoints()
    {
        _normalizedPoints.Clear();

        if (EffectivePoints.Count == 0)
            return string.Empty;

        var min = EffectivePoints.Min(point => point.Value);
        var max = EffectivePoints.Max(point => point.Value);
        // A flat series uses range 1 to avoid dividing by zero; every value then equals min, so
        // each y is 30.
        var range = Math.Abs(max - min) < double.Epsilon ? 1 : max - min;
        // With one point, stepX is 1, so that point sits at x 0.
        var stepX = Math.Max(1, EffectivePoints.Count - 1);

        for (var i = 0; i < EffectivePoints.Count; i++)
        {
            var x = (double)i / stepX * 100;
            // SVG y grows downward, so larger values get smaller y. Example: values 10, 20, 15
            // give min 10 and range 10, so y is 30, 2, 16 and x is 0, 50, 100.
            var y = 30 - ((EffectivePoints[i].Value - min) / range * 28);
            _normalizedPoints.Add(new SvgPoint(x, y));
        }

        // Invariant culture keeps "." as the decimal separator, which the SVG points syntax needs.
        return string.Join(" ", _normalizedPoints.Select(point => point.X.ToString("0.###", CultureInfo.InvariantCulture) + "," + point.Y.ToString("0.###", CultureInfo.InvariantCulture)));
    }

    private static string GetFillPoints(string points)
    {
        if (string.IsNullOrWhiteSpace(points))
            return string.Empty;

        // Adds the bottom-left and bottom-right corners at y 32, so the polygon closes along the
        // bottom edge.
        return "0,32 " + points + " 100,32";
    }

    private readonly record struct SvgPoint(double X, double Y);
}
