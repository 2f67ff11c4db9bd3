/*
 * Renders the editor as a wrapper div around one textarea. The textarea's value, placeholder,
 * readonly and disabled state come from parameters, and the fill and disabled states appear as
 * classes on the wrapper.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using BrinoRex.Blazor;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// A markdown editor built around a plain HTML textarea.
/// </summary>
public partial class SxMarkdownEditor
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", CombineClass(
            "sx-markdown-editor",
            Fill ? "sx-markdown-editor--fill" : null,
            IsDisabled ? "sx-is-disabled" : null));
        builder.AddAttribute(3, "style", CombineStyle());
        builder.AddAttribute(4, "title", Title);
        builder.AddMultipleAttributes(5, AdditionalAttributes);
        builder.AddAttribute(6, "brinorex-blazor");

        builder.OpenElement(7, "textarea");
        builder.AddAttribute(8, "class", "sx-markdown-textarea");
        builder.AddAttribute(9, "placeholder", Placeholder);
        // As boolean attributes, readonly and disabled are left out entirely when false.
        builder.AddAttribute(10, "readonly", ReadOnly);
        builder.AddAttribute(11, "disabled", IsDisabled);
        builder.AddAttribute(12, "value", Value);
        // Uses oninput rather than onchange, so Value updates on each keystroke instead of on
        // blur.
        builder.AddAttribute(13, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleInput));
        builder.AddAttribute(14, "brinorex-blazor");
        // Stores the textarea reference in _textareaRef after each render that produces the
        // element.
        builder.AddElementReferenceCapture(15, reference => _textareaRef = reference);
        builder.CloseElement();

        builder.CloseElement();
    }
}
