/*
 * Renders an ordered breadcrumb list inside a nav labelled "Breadcrumb", with one list entry per
 * element of Items. An entry becomes a link only when it can be navigated to. Otherwise it is a
 * plain text span. Every entry except the last is followed by a separator, taken from Separator
 * or, when that is unset, a chevron icon. Links and spans both pass clicks to OnItemClick along
 * with the clicked item.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Models;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Displays breadcrumb navigation for current page hierarchy.
/// </summary>
public class SxBreadcrumb : SxComponentBase
{
    /// <summary>
    /// Added as a value-less attribute to every element this component emits, so all of them carry
    /// the same scope marker.
    /// </summary>
    private const string ScopeAttribute = "brinorex-blazor";

    /// <summary>
    /// Gets or sets breadcrumb item collection.
    /// </summary>
    [Parameter] public IEnumerable<BreadcrumbItem>? Items { get; set; }

    /// <summary>
    /// Gets or sets separator content rendered between items.
    /// </summary>
    [Parameter] public RenderFragment? Separator { get; set; }

    /// <summary>
    /// Gets or sets callback executed when breadcrumb item clicked.
    /// </summary>
    [Parameter] public EventCallback<BreadcrumbItem> OnItemClick { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "nav");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", CombineClass(new[] { "sx-breadcrumb", Class }));
        builder.AddAttribute(3, "style", Style);
        builder.AddAttribute(4, "title", Title);
        builder.AddAttribute(5, "aria-label", "Breadcrumb");
        // These are splatted after id, class, style, title and aria-label, so a same-named entry
        // in AdditionalAttributes overrides those earlier values.
        builder.AddMultipleAttributes(6, AdditionalAttributes);
        builder.AddAttribute(7, ScopeAttribute);

        builder.OpenElement(8, "ol");
        builder.AddAttribute(9, "class", "sx-breadcrumb-list");
        builder.AddAttribute(10, ScopeAttribute);

        // A null Items still renders the nav with an empty ol.
        if (Items != null)
        {
            // The items are materialized once, so Count and indexing don't re-enumerate the
            // source, and the last item is found by its index.
            var list = Items.ToList();
            for (var index = 0; index < list.Count; index++)
            {
                var item = list[index];
                var isLast = index == list.Count - 1;

                builder.OpenElement(11, "li");
                builder.AddAttribute(12, "class", CombineClass(new[]
                {
                    "sx-breadcrumb-item",
                    item.IsDisabled ? "sx-is-disabled" : null,
                    isLast ? "sx-is-last" : null
                }));
                builder.AddAttribute(13, ScopeAttribute);

                // An anchor is emitted only for an item with a non-empty Href that is neither
                // disabled nor last. For Home (href), Docs (href, disabled) and Page (href), Home
                // is a link, while Docs and Page are spans.
                if (!string.IsNullOrEmpty(item.Href) && !item.IsDisabled && !isLast)
                {
                    builder.OpenElement(14, "a");
                    builder.AddAttribute(15, "href", item.Href);
                    builder.AddAttribute(16, "class", "sx-breadcrumb-link");
                    // The lambda captures the item declared in this iteration, so each link
                    // reports its own item.
                    builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnItemClick.InvokeAsync(item)));
                    builder.AddAttribute(18, ScopeAttribute);
                    builder.AddContent(19, item.Text);
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(20, "span");
                    builder.AddAttribute(21, "class", "sx-breadcrumb-text");
                    // A null value omits the attribute, so only the last span is marked as the
                    // current page.
                    builder.AddAttribute(22, "aria-current", isLast ? "page" : null);
                    // Spans forward clicks as well, so OnItemClick also fires for disabled and
                    // last items. A handler that cares must check IsDisabled itself.
                    builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnItemClick.InvokeAsync(item)));
                    builder.AddAttribute(24, ScopeAttribute);
                    builder.AddContent(25, item.Text);
                    builder.CloseElement();
                }

                // Separators go only between items, so n items produce n-1 separators.
                if (!isLast)
                {
                    builder.OpenElement(26, "span");
                    builder.AddAttribute(27, "class", "sx-breadcrumb-separator");
                    builder.AddAttribute(28, "aria-hidden", "true");
                    builder.AddAttribute(29, ScopeAttribute);
                    if (Separator != null)
                    {
                        builder.AddContent(30, Separator);
                    }
                    else
                    {
                        builder.OpenComponent<SxIcon>(31);
                        builder.AddComponentParameter(32, "Name", "chevron-right");
                        builder.AddComponentParameter(33, "Size", IconSize.Size12);
                        // The default icon's ColorKey is built from this item's Href, Text, index
                        // and a fixed tag.
                        builder.AddComponentParameter(34, "ColorKey", SxIconColorKey.From(new object?[] { item.Href, item.Text, index, "breadcrumb.separator" }));
                        builder.CloseComponent();
                    }
                    builder.CloseElement();
                }

                builder.CloseElement();
            }
        }

        // Closes the ol first, then the nav.
        builder.CloseElement();
        builder.CloseElement();
    }
}
