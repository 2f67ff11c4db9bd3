using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;

namespace BrinoRex.Blazor.Components;

public class SxNavActionGroup : SxComponentBase
{
    /// <summary>
    /// Incremented every time _overflowItems is replaced and passed as ContentKey to the menu slot,
    /// so the slot gets a new value on each replacement even when the new list has the same count
    /// as the old one.
    /// </summary>
    private int _overflowContentKey;

    [CascadingParameter]
    private SxNavBarSlotNotifier? Notifier { get; set; }

    [CascadingParameter]
    private SxNavBarControlContext? NavBarControlContext { get; set; }

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Parameter]
    public bool UseGlobalMenuOverflow { get; set; } = true;

    [Parameter]
    public OverflowBehavior OverflowBehavior { get; set; } = OverflowBehavior.Both;

    [Parameter]
    public int MinVisibleItems { get; set; }

    [Parameter]
    public string? MoreIcon { get; set; }

    [Parameter]
    public ControlSize Size { get; set; } = ControlSize.Small;

    [Parameter]
    public ButtonAppearance Appearance { get; set; } = ButtonAppearance.Stealth;

    [Parameter]
    public LabelMode LabelMode { get; set; }

    [Parameter]
    public CommandBarJustify Justify { get; set; } = CommandBarJustify.End;

    [Parameter]
    public bool UseAmbientControlContext { get; set; } = true;

    /// <summary>
    /// Global overflow needs both the opt-in flag and a cascaded notifier; without a notifier, the
    /// command bar keeps its overflow locally.
    /// </summary>
    private bool ShouldUseGlobalOverflow => UseGlobalMenuOverflow && Notifier is not null;

    /// <summary>
    /// Only one overflow surface is offered: the command bar's own trigger is hidden exactly while
    /// items go to the global menu.
    /// </summary>
    private bool ShowLocalOverflowTrigger => !ShouldUseGlobalOverflow;

    /// <summary>
    /// The ambient context overrides the Size parameter when it is enabled and present; for
    /// example, Size=Small with a context ControlSize of Large gives Large.
    /// </summary>
    private ControlSize GetEffectiveSize()
    {
        if (!UseAmbientControlContext || NavBarControlContext is null)
        {
            return Size;
        }

        return NavBarControlContext.ControlSize;
    }

    /// <summary>
    /// Falls back to group 0 when the ambient context is turned off or absent.
    /// </summary>
    private int GetOverflowMenuGroupIndex()
    {
        if (!UseAmbientControlContext || NavBarControlContext is null)
        {
            return 0;
        }

        return NavBarControlContext.MenuGroupIndex;
    }

    /// <summary>
    /// Unlike the other getters, this one yields null rather than a default value, because the
    /// priority is nullable; the null-conditional handles a missing context.
    /// </summary>
    private int? GetOverflowMenuPriority()
    {
        if (!UseAmbientControlContext)
        {
            return null;
        }

        return NavBarControlContext?.GroupPriority;
    }

    /// <summary>
    /// Falls back to DefaultGroupFirst when no ambient context applies.
    /// </summary>
    private NavBarSlotGroupPriorityMode GetOverflowMenuPriorityMode()
    {
        if (!UseAmbientControlContext || NavBarControlContext is null)
        {
            return NavBarSlotGroupPriorityMode.DefaultGroupFirst;
        }

        return NavBarControlContext.GroupPriorityMode;
    }

    /// <summary>
    /// Starts as an empty array, so the Count checks in rendering and in the handler never meet
    /// null.
    /// </summary>
    private IReadOnlyList<CommandBarOverflowItem> _overflowItems = Array.Empty<CommandBarOverflowItem>();

    /// <summary>
    /// Renders the command bar inside a host div. After that, and only while global overflow is
    /// active and items have been reported, it adds a menu-zone slot that mirrors those items as
    /// menu items.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "sx-nav-action-group-host");
        __builder.AddAttribute(2, "brinorex-blazor");
        
        __builder.OpenComponent<SxCommandBar>(3);
        __builder.AddComponentParameter(4, "Id", Id);
        __builder.AddComponentParameter(5, "Class", CombineClass("sx-nav-action-group", Class));
        __builder.AddComponentParameter(6, "Style", Style);
        __builder.AddComponentParameter(7, "Title", Title);
        __builder.AddComponentParameter(8, "Disabled", Disabled);
        __builder.AddComponentParameter(9, "OverflowBehavior", OverflowBehavior);
        __builder.AddComponentParameter(10, "MinVisibleItems", MinVisibleItems);
        __builder.AddComponentParameter(11, "MoreIcon", MoreIcon);
        __builder.AddComponentParameter(12, "Size", GetEffectiveSize());
        __builder.AddComponentParameter(13, "Appearance", Appearance);
        __builder.AddComponentParameter(14, "LabelMode", LabelMode);
        __builder.AddComponentParameter(15, "Justify", Justify);
        __builder.AddComponentParameter(16, "UseAmbientControlContext", UseAmbientControlContext);
        __builder.AddComponentParameter(17, "ShowOverflowTrigger", ShowLocalOverflowTrigger);
        // The callback is created with this component as receiver, so reported items arrive in
        // HandleOverflowItemsChanged.
        __builder.AddComponentParameter(18, "OnOverflowItemsChanged", 
            EventCallback.Factory.Create<IReadOnlyList<CommandBarOverflowItem>>(this, HandleOverflowItemsChanged));
        __builder.AddMultipleAttributes(19, AdditionalAttributes);
        __builder.AddAttribute(20, "ChildContent", (RenderFragment)((__builder2) =>
        {
            __builder2.AddContent(21, ChildContent);
        }));
        __builder.CloseComponent();
        __builder.CloseElement();

        // With zero items the slot is left out of the render tree, which removes any menu entries
        // it previously contributed.
        if (ShouldUseGlobalOverflow && _overflowItems.Count > 0)
        {
            __builder.OpenComponent<SxNavBarSlot>(22);
            __builder.AddComponentParameter(23, "Zone", (NavBarSlotZone?)NavBarSlotZone.Menu);
            __builder.AddComponentParameter(24, "Show", NavBarSlotShow.InShell);
            __builder.AddComponentParameter(25, "GroupIndex", GetOverflowMenuGroupIndex());
            __builder.AddComponentParameter(26, "GroupPriorityMode", GetOverflowMenuPriorityMode());
            __builder.AddComponentParameter(27, "GroupPriority", GetOverflowMenuPriority());
            __builder.AddComponentParameter(28, "ContentKey", _overflowContentKey);
            __builder.AddAttribute(29, "ChildContent", (RenderFragment)((__builder2) =>
            {
                foreach (var overflowItem in _overflowItems)
                {
                    __builder2.OpenComponent<SxMenuItem>(30);
                    __builder2.AddComponentParameter(31, "Text", overflowItem.Text);
                    __builder2.AddComponentParameter(32, "Icon", overflowItem.Icon);
                    __builder2.AddComponentParameter(33, "IconStyle", overflowItem.IconStyle);
                    __builder2.AddComponentParameter(34, "Disabled", overflowItem.IsDisabled);
                    // Each menu item forwards its click to the matching overflow item's OnClick.
                    // The foreach variable is fresh on each iteration, so every lambda invokes its
                    // own item.
                    __builder2.AddComponentParameter(35, "OnClick", 
                        EventCallback.Factory.Create(this, () => overflowItem.OnClick.InvokeAsync()));
                    __builder2.CloseComponent();
                }
            }));
            __builder.CloseComponent();
        }
    }

    /// <summary>
    /// Stores the reported items, bumps the content key and schedules a re-render through
    /// InvokeAsync, which runs StateHasChanged on the component's dispatcher.
    /// </summary>
    private Task HandleOverflowItemsChanged(IReadOnlyList<CommandBarOverflowItem> items)
    {
        if (!ShouldUseGlobalOverflow)
        {
            // With global overflow off, the reported items are discarded; if nothing was stored,
            // it returns without re-rendering.
            if (_overflowItems.Count == 0)
            {
                return Task.CompletedTask;
            }

            // Clears items kept from a time when global overflow was active, for example before
            // the flag was turned off or the notifier went away, so the next render drops the
            // slot.
            _overflowItems = Array.Empty<CommandBarOverflowItem>();
            _overflowContentKey++;
            return InvokeAsync(StateHasChanged);
        }

        // The list reference is stored as received, and the key bump marks it as new content for
        // the slot.
        _overflowItems = items;
        _overflowContentKey++;
        return InvokeAsync(StateHasChanged);
    }
}
