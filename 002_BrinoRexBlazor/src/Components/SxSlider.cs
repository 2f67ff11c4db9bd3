using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;
/// <summary>
/// An advanced, highly customizable Range Slider component.
/// </summary>
/// <typeparam name="TValue">The type of the value, which must be a number.</typeparam>
public class SxSlider<TValue> : SxComponentBase
{
    /// <summary>
    /// Gets or sets the value of the slider.
    /// </summary>
    [Parameter]
    public TValue Value { get; set; } = default!;

    /// <summary>
    /// Gets or sets the callback that fires when the value changes.
    /// </summary>
    [Parameter]
    public EventCallback<TValue> ValueChanged { get; set; }

    /// <summary>
    /// Gets or sets the minimum allowed value for the Slider.
    /// </summary>
    [Parameter]
    public TValue Min { get; set; } = default!;

    /// <summary>
    /// Gets or sets the maximum allowed value for the Slider.
    /// </summary>
    [Parameter]
    public TValue Max { get; set; } = default!;

    /// <summary>
    /// Gets or sets the granularity amount value. Only meaningful for numeric types.
    /// </summary>
    [Parameter]
    public TValue Step { get; set; } = default!;

    /// <summary>
    /// Gets or sets the orientation of the Slider (Horizontal or Vertical).
    /// </summary>
    [Parameter]
    public Orientation Orientation { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the Slider is read-only.
    /// </summary>
    [Parameter]
    public bool ReadOnly { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the Slider requires input.
    /// </summary>
    [Parameter]
    public bool Required { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the Slider should automatically be focused when the app loads.
    /// </summary>
    [Parameter]
    public bool Autofocus { get; set; }

    /// <summary>
    /// Gets or sets the aria-label of the Slider Thumb for accessibility.
    /// </summary>
    [Parameter]
    public string? AriaLabel { get; set; }

    /// <summary>
    /// Gets or sets the custom thumb shape.
    /// </summary>
    [Parameter]
    public SxSliderThumbShape ThumbShape { get; set; }

    /// <summary>
    /// Gets or sets additional CSS classes applied to the slider thumb.
    /// Use this to customize the thumb appearance via CSS class selectors.
    /// Example: ThumbClass="my-custom-thumb" — then style with .sx-slider-thumb-wrapper.my-custom-thumb { ... }
    /// </summary>
    [Parameter]
    public string? ThumbClass { get; set; }

    /// <summary>
    /// Gets or sets inline CSS overrides for the slider thumb element.
    /// Use this for one-off thumb customizations without creating a CSS class.
    /// Example: ThumbStyle="width: 28px; height: 28px; background: var(--brinorex-primary);"
    /// </summary>
    [Parameter]
    public string? ThumbStyle { get; set; }

    /// <summary>
    /// Builds the slider markup.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", GetWrapperClass());
        // No styles are passed, so only the base class's default style is produced.
        builder.AddAttribute(3, "style", CombineStyle());
        builder.AddAttribute(4, "title", Title);
        builder.AddMultipleAttributes(5, AdditionalAttributes);
        builder.AddAttribute(6, "brinorex-blazor");
        builder.OpenElement(7, "input");
        builder.AddAttribute(8, "type", "range");
        builder.AddAttribute(9, "class", GetSliderClass());
        // ThumbStyle is set on the input itself, which is the element that draws the thumb.
        builder.AddAttribute(10, "style", ThumbStyle);
        builder.AddAttribute(11, "min", (object?)Min);
        builder.AddAttribute(12, "max", (object?)Max);
        builder.AddAttribute(13, "step", (object?)Step);
        builder.AddAttribute(14, "value", (object?)Value);
        builder.AddAttribute(15, "disabled", IsDisabled);
        builder.AddAttribute(16, "readonly", ReadOnly);
        builder.AddAttribute(17, "required", Required);
        builder.AddAttribute(18, "autofocus", Autofocus);
        builder.AddAttribute(19, "accesskey", AccessKey);
        builder.AddAttribute(20, "tabindex", (object?)TabIndex);
        builder.AddAttribute(21, "aria-label", AriaLabel);
        // The lowercased enum name gives the ARIA values "horizontal" and "vertical".
        builder.AddAttribute(22, "aria-orientation", Orientation.ToString().ToLower());
        // Both live input and the final change go through the same conversion, so ValueChanged
        // fires while dragging as well as on release.
        builder.AddAttribute(23, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleInput));
        builder.AddAttribute(24, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleChange));
        builder.AddAttribute(25, "brinorex-blazor");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Gets the wrapper class.
    /// </summary>
    private string GetWrapperClass()
    {
        return CombineClass(
            "sx-slider-wrapper",
            IsDisabled ? "sx-is-disabled" : null,
            Orientation == Orientation.Vertical ? "sx-is-vertical" : "sx-is-horizontal",
            GetThumbShapeClass()
        );
    }

    /// <summary>
    /// Gets the slider class.
    /// </summary>
    private string GetSliderClass()
    {
        return CombineClass(
            "sx-slider",
            GetThumbShapeClass(),
            ThumbClass
        );
    }

    /// <summary>
    /// Both the wrapper and the input get the shape class; any unlisted shape falls back to the
    /// circle.
    /// </summary>
    private string GetThumbShapeClass()
    {
        return ThumbShape switch
        {
            SxSliderThumbShape.Square => "sx-slider--thumb-square",
            SxSliderThumbShape.Line => "sx-slider--thumb-line",
            SxSliderThumbShape.Hidden => "sx-slider--thumb-hidden",
            SxSliderThumbShape.TriangleUp => "sx-slider--thumb-triangle-up",
            SxSliderThumbShape.TriangleDown => "sx-slider--thumb-triangle-down",
            SxSliderThumbShape.Custom => "sx-slider--thumb-custom",
            _ => "sx-slider--thumb-circle"
        };
    }

    private async Task HandleInput(ChangeEventArgs e)
    {
        await ProcessChange(e.Value?.ToString());
    }

    private async Task HandleChange(ChangeEventArgs e)
    {
        await ProcessChange(e.Value?.ToString());
    }

    private async Task ProcessChange(string? text)
    {
        // Events from a read-only or disabled input are dropped, and the value is left as it was.
        if (IsDisabled || ReadOnly) return;

        try
        {
            if (string.IsNullOrEmpty(text))
            {
                // An empty input resets the value to the type's default, such as 0 for int, and
                // still raises ValueChanged.
                Value = default!;
            }
            else
            {
                // A range input always reports a '.' decimal, so the text is read with the
                // invariant culture. Types that do not implement IConvertible throw.
                Value = (TValue)Convert.ChangeType(text, typeof(TValue), System.Globalization.CultureInfo.InvariantCulture);
            }

            // If conversion fails, the catch below swallows the error, so ValueChanged does not
            // fire and the value stays as it was.
            await ValueChanged.InvokeAsync(Value);
        }
        catch
        {
            // Ignore Conversion Errors
        }
    }
}
