/*
 * Renders a span whose class carries the lower-cased Appearance and, when Circular is set, a
 * circular modifier. It shows Content when that is not null, or else ChildContent. When Show is
 * false it renders nothing at all.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// A small label: shows <see cref="Content"/> when set, else its child content. Hidden when <see cref="Show"/> is false.
/// </summary>
public class SxBadge : SxComponentBase
{
    [Parameter] public BadgeAppearance Appearance { get; set; } = BadgeAppearance.Neutral;
    [Parameter] public string? Content { get; set; }
    [Parameter] public bool Show { get; set; } = true;
    [Parameter] public bool Circular { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // This returns before the span is opened, so no id or attributes are emitted either.
        if (!Show) return;
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", CombineClass("sx-badge", $"sx-badge--{Appearance.ToString().ToLowerInvariant()}",
            Circular ? "sx-badge--circular" : null));
        builder.AddAttribute(3, "style", CombineStyle());
        builder.AddAttribute(4, "title", Title);
        builder.AddMultipleAttributes(5, GetAdditionalAttributesWithoutNativeTitle());
        // An empty Content still wins over ChildContent, since only null falls through to the
        // child content.
        if (Content is not null) builder.AddContent(6, Content);
        else builder.AddContent(7, ChildContent);
        builder.CloseElement();
    }
}
