/*
 * Renders the cached HTML inside a wrapper div. MarkupString inserts _htmlContent as raw markup
 * rather than escaped text, so whatever OnParametersSet produced reaches the DOM as is.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Markdig;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// A simple renderer for Markdown content.
/// </summary>
public partial class SxMarkdownViewer
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", CombineClass(
            "sx-markdown-viewer",
            Fill ? "sx-markdown-viewer--fill" : null));
        builder.AddAttribute(3, "style", CombineStyle());
        builder.AddAttribute(4, "title", Title);
        builder.AddMultipleAttributes(5, AdditionalAttributes);
        builder.AddAttribute(6, "brinorex-blazor");
        builder.AddContent(7, new MarkupString(_htmlContent));
        builder.CloseElement();
    }
}
