/*
 * Renders a circular progress indicator: a div with the progressbar role wrapping a 32-unit SVG
 * that holds a fixed track circle and an indicator circle. When Value is set, the indicator's dash
 * offset comes from Value's position between Min and Max. When Value is null, a static half-drawn
 * indicator is emitted and the root gets an indeterminate class. Paused only adds a class to the
 * root.
 */
using System;
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

public class SxProgressRing : SxComponentBase
{
    [Parameter]
    public double? Value { get; set; }

    [Parameter]
    public string? AriaLabel { get; set; }

    [Parameter]
    public double Min { get; set; }

    [Parameter]
    public double Max { get; set; } = 100;

    [Parameter]
    public bool Paused { get; set; }

    private string GetClass() =>
        CombineClass(
            "sx-progress-ring",
            !Value.HasValue ? "sx-is-indeterminate" : null,
            Paused ? "sx-is-paused" : null);

    /// <summary>
    /// 88 is roughly the circumference of the r=14 circle (2π·14 ≈ 87.96), so one dash covers the
    /// whole ring.
    /// </summary>
    private string GetStrokeDashArray() => "88";

    private string GetStrokeDashOffset()
    {
        double range = Max - Min;
        // A zero or negative range returns the full offset, which leaves the indicator empty and
        // avoids dividing by zero.
        if (range <= 0)
        {
            return "88";
        }

        // Value is turned into a percent and clamped to 0–100; for example, Min 0, Max 200 and
        // Value 50 give 25, so the offset is 88 − 22 = 66.
        var clamped = Math.Clamp(((Value ?? 0) - Min) / range * 100, 0, 100);
        const double circumference = 88.0;
        var offset = circumference - (circumference * clamped / 100);
        // Invariant culture keeps the decimal separator a dot whatever the server culture is.
        return offset.ToString(CultureInfo.InvariantCulture);
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", Id);
        __builder.AddAttribute(2, "class", GetClass());
        __builder.AddAttribute(3, "style", CombineStyle());
        __builder.AddAttribute(4, "title", Title);
        __builder.AddAttribute(5, "role", "progressbar");
        __builder.AddAttribute(6, "aria-label", AriaLabel);
        __builder.AddAttribute(7, "aria-valuemin", Min);
        __builder.AddAttribute(8, "aria-valuemax", Max);
        // Blazor leaves out attributes whose value is null, so an indeterminate ring renders
        // without aria-valuenow.
        __builder.AddAttribute(9, "aria-valuenow", Value?.ToString(CultureInfo.InvariantCulture));
        // Added after the fixed attributes, so a caller's attribute with the same name takes
        // precedence.
        __builder.AddMultipleAttributes(10, AdditionalAttributes);
        __builder.AddAttribute(11, "brinorex-blazor");

        __builder.OpenElement(12, "svg");
        __builder.AddAttribute(13, "class", "sx-progress-ring-svg");
        __builder.AddAttribute(14, "viewBox", "0 0 32 32");
        __builder.AddAttribute(15, "brinorex-blazor");

        __builder.AddMarkupContent(
            16,
            "<circle class=\"sx-progress-ring-track\" cx=\"16\" cy=\"16\" r=\"14\" fill=\"none\" stroke-width=\"2\" brinorex-blazor></circle>");

        if (Value.HasValue)
        {
            __builder.OpenElement(17, "circle");
            __builder.AddAttribute(18, "class", "sx-progress-ring-indicator");
            __builder.AddAttribute(19, "cx", "16");
            __builder.AddAttribute(20, "cy", "16");
            __builder.AddAttribute(21, "r", "14");
            __builder.AddAttribute(22, "fill", "none");
            __builder.AddAttribute(23, "stroke-width", "2");
            __builder.AddAttribute(24, "stroke-dasharray", GetStrokeDashArray());
            __builder.AddAttribute(25, "stroke-dashoffset", GetStrokeDashOffset());
            __builder.AddAttribute(26, "brinorex-blazor");
            __builder.CloseElement();
        }
        else
        {
            // An offset of 44, half the dash length, draws half the ring for the indeterminate
            // state.
            __builder.AddMarkupContent(
                27,
                "<circle class=\"sx-progress-ring-indicator sx-is-indeterminate\" cx=\"16\" cy=\"16\" r=\"14\" fill=\"none\" stroke-width=\"2\" stroke-dasharray=\"88\" stroke-dashoffset=\"44\" brinorex-blazor></circle>");
        }

        __builder.CloseElement();
        __builder.CloseElement();
    }
}
