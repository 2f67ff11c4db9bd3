/*
 * Renders a progressbar-role div whose track holds one bar, determinate when Value is set and
 * indeterminate otherwise. The filled share is Value's position between Min and Max, clamped to
 * 0–100 and handed to CSS as --sx-progress-percent, and OnProgressChanged fires during the
 * parameter cycle whenever Value differs from the last value seen.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Token-backed progress bar with control sizing, pause feedback, and progress callbacks.
/// </summary>
public class SxProgress : SxComponentBase
{
    [Parameter] public double? Value { get; set; }
    [Parameter] public string? AriaLabel { get; set; }
    [Parameter] public double Min { get; set; }
    [Parameter] public double Max { get; set; } = 100;
    [Parameter] public ControlSize Size { get; set; } = ControlSize.Medium;
    [Parameter] public string Color { get; set; } = "var(--sx-color-brand-foreground-1)";
    [Parameter] public bool Paused { get; set; }
    [Parameter] public bool ShowValue { get; set; }
    [Parameter] public EventCallback<double?> OnProgressChanged { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", Id);
        __builder.AddAttribute(2, "class", GetClass());
        // The percent variable is emitted only for a determinate bar; Color is passed through
        // unchanged as a CSS value.
        __builder.AddAttribute(3, "style", CombineStyle(
            "--sx-progress-color: " + Color,
            Value.HasValue ? "--sx-progress-percent: " + GetProgressPercent() : null));
        __builder.AddAttribute(4, "title", Title);
        __builder.AddAttribute(5, "role", "progressbar");
        __builder.AddAttribute(6, "aria-label", AriaLabel);
        __builder.AddAttribute(7, "aria-valuemin", Min);
        __builder.AddAttribute(8, "aria-valuemax", Max);
        // Invariant culture keeps a dot decimal separator, so 42.5 stays "42.5"; a null Value
        // omits aria-valuenow.
        __builder.AddAttribute(9, "aria-valuenow", Value?.ToString(CultureInfo.InvariantCulture));
        __builder.AddMultipleAttributes(10, AdditionalAttributes);
        __builder.AddAttribute(11, "brinorex-blazor");

        __builder.OpenElement(12, "div");
        __builder.AddAttribute(13, "class", "sx-progress-track");
        __builder.AddAttribute(14, "brinorex-blazor");
        if (Value.HasValue)
            __builder.AddMarkupContent(15, "<div class=\"sx-progress-bar\" brinorex-blazor></div>");
        else
            __builder.AddMarkupContent(16, "<div class=\"sx-progress-bar sx-is-indeterminate\" brinorex-blazor></div>");
        __builder.CloseElement();

        if (ShowValue && Value.HasValue)
        {
            __builder.OpenElement(17, "span");
            __builder.AddAttribute(18, "class", "sx-progress-value");
            __builder.AddAttribute(19, "brinorex-blazor");
            // The label shows the clamped percent truncated toward zero, so with Min 0 and
            // Max 200 a Value of 150.7 reads "75%" while the bar fills 75.35%.
            __builder.AddContent(20, (int)GetPercent());
            __builder.AddContent(21, "%");
            __builder.CloseElement();
        }

        __builder.CloseElement();
    }

    /// <summary>
    /// The lowercased Size name becomes a modifier, e.g. ControlSize.Medium gives
    /// "sx-progress--medium".
    /// </summary>
    private string GetClass() => CombineClass(
        "sx-progress-wrapper",
        $"sx-progress--{Size.ToString().ToLower()}",
        Value == null ? "sx-is-indeterminate" : null,
        Paused ? "sx-is-paused" : null);

    private string GetProgressPercent() => $"{GetPercent().ToString(CultureInfo.InvariantCulture)}%";

    /// <summary>
    /// With Min 20, Max 70 and Value 45 this gives 25 / 50 × 100 = 50; Value 90 gives 140, clamped
    /// to 100. A zero or negative span returns 0 instead of dividing by it.
    /// </summary>
    private double GetPercent()
    {
        var span = Max - Min;

        if (span <= 0)
            return 0;

        return Math.Clamp((Value.GetValueOrDefault() - Min) / span * 100, 0, 100);
    }

    // Track last value to avoid unnecessary events
    private double? _lastValue;

    /// <summary>
    /// Nullable.Equals treats two nulls as equal, so a first render without a Value raises nothing,
    /// while a first render with Value 10 raises OnProgressChanged(10) because _lastValue starts
    /// null.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (!Nullable.Equals(Value, _lastValue))
        {
            _lastValue = Value;
            await OnProgressChanged.InvokeAsync(Value);
        }
    }
}
