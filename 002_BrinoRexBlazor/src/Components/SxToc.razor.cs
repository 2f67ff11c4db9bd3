/*
 * Renders a table of contents as a nav element with an optional heading and nested ordered lists
 * built recursively from SxTocItem trees. Each link's href comes either from the item's Href or
 * from its Id on the current page path. Items whose Id or Href equals ActiveId get an active class
 * and aria-current.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// 原子 Table of Contents 目录组件。
/// </summary>
public class SxToc : SxComponentBase
{
    [Inject]
    private IBrinoRexLocalizer L { get; set; } = default!;

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    /// <summary>目录项。</summary>
    [Parameter]
    public IReadOnlyList<SxTocItem>? Items { get; set; }

    /// <summary>当前激活项的 ID 或 Href。</summary>
    [Parameter]
    public string? ActiveId { get; set; }

    /// <summary>目录标题；为空时不显示。</summary>
    [Parameter]
    public string? Heading { get; set; }

    /// <summary>可访问性标签；为空时使用标题或本地化文案。</summary>
    [Parameter]
    public string? AriaLabel { get; set; }

    /// <summary>
    /// A null Items renders an empty list instead of failing.
    /// </summary>
    private IReadOnlyList<SxTocItem> EffectiveItems => Items ?? Array.Empty<SxTocItem>();

    /// <summary>
    /// Only null falls through here, so an empty Heading still becomes the label even though the
    /// heading element is hidden.
    /// </summary>
    private string EffectiveAriaLabel => AriaLabel ?? Heading ?? L["Toc.Label"];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "nav");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", GetRootClass());
        builder.AddAttribute(3, "style", CombineStyle());
        builder.AddAttribute(4, "title", Title);
        builder.AddAttribute(5, "aria-label", EffectiveAriaLabel);
        builder.AddMultipleAttributes(6, AdditionalAttributes);
        builder.AddAttribute(7, "brinorex-blazor");

        if (!string.IsNullOrWhiteSpace(Heading))
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "sx-toc__heading");
            builder.AddAttribute(10, "brinorex-blazor");
            builder.AddContent(11, Heading);
            builder.CloseElement();
        }

        builder.OpenElement(12, "ol");
        builder.AddAttribute(13, "class", "sx-toc__list");
        builder.AddAttribute(14, "brinorex-blazor");
        foreach (var item in EffectiveItems)
        {
            // Top-level items start at nesting level 0.
            builder.AddContent(15, RenderItem(item, 0));
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    private string GetRootClass()
        => CombineClass("sx-toc", IsDisabled ? "sx-is-disabled" : null);

    /// <summary>
    /// Recursion raises the level by one per nesting depth and exposes it as --sx-toc-level; a
    /// grandchild of a root item gets 2.
    /// </summary>
    private RenderFragment RenderItem(SxTocItem item, int level)
    {
        return builder =>
        {
            builder.OpenElement(0, "li");
            builder.AddAttribute(1, "class", GetItemClass(item));
            builder.AddAttribute(2, "style", $"--sx-toc-level:{level};");
            builder.AddAttribute(3, "brinorex-blazor");
            builder.OpenElement(4, "a");
            builder.AddAttribute(5, "class", "sx-toc__link");
            builder.AddAttribute(6, "href", GetHref(item));
            // A null value makes Blazor omit aria-current on inactive links.
            builder.AddAttribute(7, "aria-current", IsActive(item) ? "location" : null);
            builder.AddAttribute(8, "brinorex-blazor");
            builder.AddContent(9, item.Text);
            builder.CloseElement();

            // Children must be non-null; an empty collection renders no nested list.
            if (item.Children.Count > 0)
            {
                builder.OpenElement(10, "ol");
                builder.AddAttribute(11, "class", "sx-toc__list");
                builder.AddAttribute(12, "brinorex-blazor");
                foreach (var child in item.Children)
                {
                    builder.AddContent(13, RenderItem(child, level + 1));
                }
                builder.CloseElement();
            }

            builder.CloseElement();
        };
    }

    /// <summary>
    /// An item without Href links to its id on the current page's path, since a bare "#id" would
    /// resolve against the document's base href.
    /// </summary>
    private string GetHref(SxTocItem item)
        => string.IsNullOrWhiteSpace(item.Href) ? new Uri(Navigation.Uri).PathAndQuery + "#" + item.Id : item.Href!;

    private bool IsActive(SxTocItem item)
    {
        // Matching is ordinal and case-sensitive, against either Id or Href, so more than one item
        // can be active.
        return ActiveId is not null
            && (string.Equals(item.Id, ActiveId, StringComparison.Ordinal)
            || string.Equals(item.Href, ActiveId, StringComparison.Ordinal));
    }

    private string GetItemClass(SxTocItem item)
        => string.Join(" ", new[] { "sx-toc__item", IsActive(item) ? "sx-is-active" : null }.Where(value => !string.IsNullOrWhiteSpace(value)));
}
