/*
 * Renders each element of Items through ItemTemplate inside its own item div, within an items
 * container. An optional "more" section follows, built from OverflowTemplate.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

public class SxOverflow<TItem> : SxComponentBase
{
    /// <summary>
    /// Items to display.
    /// </summary>
    [Parameter]
    public IEnumerable<TItem>? Items { get; set; }

    /// <summary>
    /// Item templates.
    /// </summary>
    [Parameter]
    public RenderFragment<TItem>? ItemTemplate { get; set; }

    /// <summary>
    /// Overflow template (for "+N" indicator).
    /// </summary>
    [Parameter]
    public RenderFragment<IEnumerable<TItem>>? OverflowTemplate { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", CombineClass("sx-overflow-container"));
        builder.AddAttribute(3, "style", CombineStyle());
        builder.AddMultipleAttributes(4, AdditionalAttributes);
        builder.AddAttribute(5, "brinorex-blazor");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "sx-overflow-items");
        builder.AddAttribute(8, "brinorex-blazor");
        // When Items is null, only the empty items container is rendered.
        if (Items != null)
        {
            foreach (var item in Items)
            {
                // Item elements reuse the same sequence numbers on each pass and carry no key, so
                // the diff matches them by position.
                builder.OpenElement(9, "div");
                builder.AddAttribute(10, "class", "sx-overflow-item");
                builder.AddAttribute(11, "brinorex-blazor");
                // When ItemTemplate is null, the item div is still emitted, but it renders empty.
                builder.AddContent(12, ItemTemplate?.Invoke(item));
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        // The "more" section exists only when OverflowTemplate is set.
        if (OverflowTemplate != null)
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "sx-overflow-more");
            builder.AddAttribute(15, "brinorex-blazor");
            builder.AddContent(16, OverflowTemplate(Enumerable.Empty<TItem>()));
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
