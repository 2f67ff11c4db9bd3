/*
 * Builds the list item's markup by hand. The outer div's role, tabindex and aria-disabled depend
 * on whether OnClick is bound. It wraps a named cascading value that passes the color key to the
 * icon, text, secondary text and action slots inside it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// An item row for lists (NavMenu, dropdown menus, etc.).
/// Renders a div with optional icon slot and label slot that share
/// one color-key hue by cascading an SxIconColorKey value.
/// </summary>
public partial class SxListItem
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // This one flag sets the role, focusability and clickable class. A row with no OnClick
        // handler renders as a plain listitem that cannot be focused.
        var clickable = OnClick.HasDelegate;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", CombineClass(
            "sx-list-item",
            clickable ? "sx-is-clickable" : null,
            IsDisabled ? "sx-is-disabled" : null));
        builder.AddAttribute(3, "style", CombineStyle());
        builder.AddAttribute(4, "title", Title);
        builder.AddAttribute(5, "role", clickable ? "button" : "listitem");
        // A null value drops the attribute, so disabled or non-clickable rows stay out of the tab
        // order. aria-disabled likewise appears only on rows that are both clickable and disabled.
        builder.AddAttribute(6, "tabindex", clickable && !IsDisabled ? "0" : null);
        builder.AddAttribute(7, "aria-disabled", clickable && IsDisabled ? "true" : null);
        // Caller attributes are splatted after the fixed ones, so they can override id, class,
        // role and the rest. They come before onclick and onkeydown, so those two handlers are
        // always the ones used.
        builder.AddMultipleAttributes(8, AdditionalAttributes);
        // The handlers are attached even to non-clickable rows. HandleClick and HandleKeyDown then
        // do nothing unless a delegate is bound and the row is enabled.
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleClick));
        builder.AddAttribute(10, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDown));
        builder.AddAttribute(11, "brinorex-blazor");

        // IsFixed is false, so descendants reading the "SxIconColorKey" value re-render when Text,
        // SecondaryText, Title, Id or Icon change the key.
        builder.OpenComponent<CascadingValue<string>>(12);
        builder.AddComponentParameter(13, "Name", "SxIconColorKey");
        builder.AddComponentParameter(14, "Value", GetIconColorKey());
        builder.AddComponentParameter(15, "IsFixed", false);
        builder.AddComponentParameter(16, "ChildContent", (RenderFragment)(content =>
        {
            // The icon slot is rendered only for a non-empty Icon name; otherwise the content
            // block comes first.
            if (!string.IsNullOrEmpty(Icon))
            {
                content.OpenComponent<SxIcon>(17);
                content.AddComponentParameter(18, "Name", Icon);
                content.AddComponentParameter(19, "IconStyle", IconStyle);
                content.AddComponentParameter(20, "Class", "sx-list-item__icon");
                content.CloseComponent();
            }

            content.OpenElement(21, "div");
            content.AddAttribute(22, "class", "sx-list-item__content");
            content.AddAttribute(23, "brinorex-blazor");

            content.OpenElement(24, "div");
            content.AddAttribute(25, "class", "sx-list-item__text");
            content.AddAttribute(26, "brinorex-blazor");
            // ChildContent takes precedence over Text. When both are set, Text is not shown in the
            // primary line.
            if (ChildContent != null)
                content.AddContent(27, ChildContent);
            else
                content.AddContent(28, Text);
            content.CloseElement();

            if (!string.IsNullOrEmpty(SecondaryText))
            {
                content.OpenElement(29, "div");
                content.AddAttribute(30, "class", "sx-list-item__secondary");
                content.AddAttribute(31, "brinorex-blazor");
                content.AddContent(32, SecondaryText);
                content.CloseElement();
            }

            content.CloseElement();

            if (ActionContent != null)
            {
                content.OpenElement(33, "div");
                content.AddAttribute(34, "class", "sx-list-item__actions");
                content.AddAttribute(35, "brinorex-blazor");
                content.AddContent(36, ActionContent);
                content.CloseElement();
            }
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }
}
