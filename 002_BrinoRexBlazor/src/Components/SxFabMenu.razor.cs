/*
 * Renders a data-driven floating action menu whose items exist in the render tree only while Open
 * is true. Open pairs with OpenChanged for two-way binding: the trigger flips the local value and
 * reports it, and an enabled item click raises OnItemClick and then, by default, closes the menu
 * and reports false. A parent that passes Open without handling OpenChanged will overwrite the
 * local value on its next render.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BrinoRex.Blazor.Components;

public class SxFabMenu : SxComponentBase
{
    private const string CssScope = "brinorex-blazor";

    [Inject] private BrinoRex.Core.IBrinoRexLocalizer L { get; set; } = null!;

    [Parameter] public IReadOnlyList<SxFabMenuItem>? Items { get; set; }
    [Parameter] public bool Open { get; set; }
    [Parameter] public EventCallback<bool> OpenChanged { get; set; }
    [Parameter] public EventCallback<SxFabMenuItemClickEventArgs> OnItemClick { get; set; }
    [Parameter] public string? AriaLabel { get; set; }
    [Parameter] public string Icon { get; set; } = "plus";
    [Parameter] public string OpenIcon { get; set; } = "xmark";
    [Parameter] public ControlSize Size { get; set; } = ControlSize.Large;
    [Parameter] public ButtonAppearance Appearance { get; set; } = ButtonAppearance.Accent;
    [Parameter] public FabDirection Direction { get; set; }
    [Parameter] public FabPosition Position { get; set; }
    [Parameter] public bool CloseOnItemClick { get; set; } = true;

    /// <summary>
    /// A null Items list becomes an empty array, so an open menu then renders an empty container.
    /// </summary>
    private IReadOnlyList<SxFabMenuItem> EffectiveItems => Items ?? Array.Empty<SxFabMenuItem>();
    /// <summary>
    /// The same label, an explicit one or the localized fallback, is used for the menu container
    /// and for the trigger.
    /// </summary>
    private string EffectiveAriaLabel => AriaLabel ?? L["FabMenu.Label"];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", GetRootClass());
        builder.AddAttribute(3, "style", CombineStyle());
        builder.AddAttribute(4, "title", Title);
        builder.AddMultipleAttributes(5, AdditionalAttributes);
        builder.AddAttribute(6, CssScope);

        // Unlike SxFab, the items are removed from the tree when the menu closes instead of being
        // kept in place.
        if (Open)
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "sx-fab-menu__items");
            builder.AddAttribute(9, "role", "menu");
            builder.AddAttribute(10, "aria-label", EffectiveAriaLabel);
            builder.AddAttribute(11, CssScope);

            // Every item reuses sequence numbers 12 to 22 and has no key, so items are matched by
            // their position when the list changes.
            foreach (var item in EffectiveItems)
            {
                builder.OpenComponent<SxButton>(12);
                builder.AddComponentParameter(13, "IconStart", item.Icon);
                builder.AddComponentParameter(14, "Appearance", item.Appearance);
                builder.AddComponentParameter(15, "Shape", ButtonShape.Rounded);
                builder.AddComponentParameter(16, "Size", Size);
                // An item is disabled when the whole menu is disabled or when the item itself is.
                builder.AddComponentParameter(17, "Disabled", IsDisabled || item.Disabled);
                builder.AddComponentParameter(18, "AriaLabel", item.Label);
                builder.AddComponentParameter(19, "Class", "sx-fab-menu__item");
                // Each foreach iteration has its own item variable, so each button's handler
                // reports its own item.
                builder.AddComponentParameter(20, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs _) => HandleItemClick(item)));
                builder.AddComponentParameter(21, "ChildContent", (RenderFragment)(content => content.AddContent(22, item.Label)));
                builder.CloseComponent();
            }

            builder.CloseElement();
        }

        builder.OpenComponent<SxButton>(23);
        // The trigger icon follows Open directly, for example "plus" while closed and "xmark"
        // while open with the defaults.
        builder.AddComponentParameter(24, "IconStart", Open ? OpenIcon : Icon);
        builder.AddComponentParameter(25, "Appearance", Appearance);
        builder.AddComponentParameter(26, "Shape", ButtonShape.Circular);
        builder.AddComponentParameter(27, "Size", Size);
        builder.AddComponentParameter(28, "Disabled", IsDisabled);
        builder.AddComponentParameter(29, "AriaLabel", EffectiveAriaLabel);
        builder.AddComponentParameter(30, "Class", "sx-fab-menu__trigger");
        builder.AddComponentParameter(31, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleOpen));
        builder.CloseComponent();

        builder.CloseElement();
    }

    private string GetRootClass()
    {
        return CombineClass(
            "sx-fab-menu",
            "sx-fab-menu--" + Position.ToString().ToLowerInvariant(),
            "sx-fab-menu--" + Direction.ToString().ToLowerInvariant(),
            Open ? "sx-is-open" : null,
            IsDisabled ? "sx-is-disabled" : null);
    }

    /// <summary>
    /// Writes the new value locally so this component re-renders at once, then reports it to the
    /// parent.
    /// </summary>
    private async Task ToggleOpen(MouseEventArgs args)
    {
        if (IsDisabled)
        {
            return;
        }

        Open = !Open;
        await OpenChanged.InvokeAsync(Open);
    }

    /// <summary>
    /// OnItemClick is awaited before closing, so the menu stays open while the handler runs. When
    /// CloseOnItemClick is false, Open is left unchanged.
    /// </summary>
    private async Task HandleItemClick(SxFabMenuItem item)
    {
        if (IsDisabled || item.Disabled)
        {
            return;
        }

        await OnItemClick.InvokeAsync(new SxFabMenuItemClickEventArgs(item));

        if (CloseOnItemClick)
        {
            Open = false;
            await OpenChanged.InvokeAsync(false);
        }
    }
}
