/*
 * Wraps a native color input with an optional label and a text readout of the current value. The
 * input's change event runs HandleChange, which, unless the component is disabled or read-only,
 * stores the new string in Value and raises ValueChanged. The input id is derived from Id when one
 * is given, so the label's "for" attribute always points at the rendered input.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BrinoRex.Blazor.Components;

public class SxColorPicker : SxComponentBase
{
    [Parameter] public string Value { get; set; } = "#0078d4";
    [Parameter] public EventCallback<string> ValueChanged { get; set; }
    [Parameter] public string? Label { get; set; }
    [Parameter] public bool ReadOnly { get; set; }
    [Parameter] public bool Autofocus { get; set; }
    [Parameter] public string? AriaLabel { get; set; }

    /// <summary>
    /// Generated once per instance, so an input without an Id keeps the same id and label
    /// association across renders.
    /// </summary>
    private readonly string _generatedInputId = $"sx-color-picker-{Guid.NewGuid():N}";

    /// <summary>
    /// A non-blank Id gets an "-input" suffix so the wrapper div and the input do not share an id.
    /// For example, Id = "brand" gives "brand-input".
    /// </summary>
    private string InputId => !string.IsNullOrWhiteSpace(Id)
        ? $"{Id}-input"
        : _generatedInputId;

    private async Task HandleChange(ChangeEventArgs e)
    {
        if (IsDisabled || ReadOnly) return;

        // A missing event value falls back to black instead of leaving Value null.
        Value = e.Value?.ToString() ?? "#000000";
        await ValueChanged.InvokeAsync(Value);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", CombineClass("sx-color-picker-wrapper", IsDisabled ? "sx-is-disabled" : null, Class));
        builder.AddAttribute(3, "style", Style);
        builder.AddAttribute(4, "title", Title);
        builder.AddMultipleAttributes(5, AdditionalAttributes);
        builder.AddAttribute(6, "brinorex-blazor");

        if (!string.IsNullOrEmpty(Label))
        {
            builder.OpenElement(7, "label");
            builder.AddAttribute(8, "class", "sx-color-picker-label");
            builder.AddAttribute(9, "for", InputId);
            builder.AddAttribute(10, "brinorex-blazor");
            builder.AddContent(11, Label);
            builder.CloseElement();
        }

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "sx-color-picker-group");
        builder.AddAttribute(14, "brinorex-blazor");

        builder.OpenElement(15, "input");
        builder.AddAttribute(16, "type", "color");
        builder.AddAttribute(17, "id", InputId);
        builder.AddAttribute(18, "class", "sx-color-picker-input");
        builder.AddAttribute(19, "value", Value);
        builder.AddAttribute(20, "disabled", IsDisabled);
        builder.AddAttribute(21, "readonly", ReadOnly);
        builder.AddAttribute(22, "autofocus", Autofocus);
        builder.AddAttribute(23, "accesskey", AccessKey);
        builder.AddAttribute(24, "tabindex", (object?)TabIndex);
        builder.AddAttribute(25, "aria-label", AriaLabel);
        // The component listens to change rather than input, so Value and ValueChanged update when
        // a color is committed, not on every intermediate pick.
        builder.AddAttribute(26, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleChange));
        builder.AddAttribute(27, "brinorex-blazor");
        builder.CloseElement();

        builder.AddMarkupContent(28, "\n        ");

        builder.OpenElement(29, "span");
        builder.AddAttribute(30, "class", "sx-color-picker-value");
        builder.AddAttribute(31, "brinorex-blazor");
        // The readout shows the stored string exactly as held in Value, which is the default
        // "#0078d4" until a change arrives.
        builder.AddContent(32, Value);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }
}
