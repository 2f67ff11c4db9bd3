/*
 * Renders a split button: a wrapper div that holds a main SxButton forwarding clicks to OnClick, a
 * divider, an icon-only arrow SxButton that toggles the menu, and an SxMenu anchored to the
 * wrapper by its generated id. Open state lives in _isOpen. OnParametersSet resets it from the
 * Open parameter. ToggleMenu and the menu's IsOpenChanged callback change it locally and report
 * the new value through OpenChanged, so a parent bound to Open stays in agreement. The wrapper
 * class and both buttons follow IsDisabled.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// SxSplitButton is a Blazor component for the BrinoRex Split Button.
/// </summary>
public class SxSplitButton : SxComponentBase
{
    /// <summary>
    /// Passed to SxMenu as IsOpen. OnParametersSet overwrites it from Open, so a local toggle lasts
    /// only until the parent next supplies parameters, unless the parent stores the value it
    /// receives from OpenChanged.
    /// </summary>
    private bool _isOpen = false;
    /// <summary>
    /// Built from a GUID in "N" format (32 hex digits, no dashes), so each instance has its own id.
    /// It serves as the wrapper's DOM id and as the menu's AnchorId, and the two must stay
    /// identical for the menu to find its anchor.
    /// </summary>
    private string _containerId = $"sx-split-btn-{Guid.NewGuid():N}";

    [Parameter]
    public string? Text { get; set; }

    [Parameter]
    public ButtonAppearance Appearance { get; set; } = ButtonAppearance.Neutral;

    [Parameter]
    public ButtonShape Shape { get; set; } = ButtonShape.Rounded;

    [Parameter]
    public ControlSize Size { get; set; } = ControlSize.Medium;

    [Parameter]
    public string? IconStart { get; set; }

    [Parameter]
    public string? IconEnd { get; set; }

    [Parameter]
    public IconStyle IconStyle { get; set; } = IconStyle.Regular;

    [Parameter]
    public bool Fluid { get; set; } = false;

    [Parameter]
    public bool Adaptive { get; set; } = false;

    [Parameter]
    public MenuPlacement Placement { get; set; } = MenuPlacement.Bottom;

    [Parameter]
    public MenuAlignment Alignment { get; set; } = MenuAlignment.Start;

    [Parameter]
    public bool Open { get; set; }

    [Parameter]
    public EventCallback<bool> OpenChanged { get; set; }

    [Parameter]
    public EventCallback<MouseEventArgs> OnClick { get; set; }

    [Parameter]
    public EventCallback<MenuChangeEventArgs> OnMenuChanged { get; set; }

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Parameter]
    public RenderFragment? MenuContent { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", _containerId);
        // Shape and Size become lowercase modifiers, e.g. Rounded and Medium give
        // "sx-split-btn--rounded" and "sx-split-btn--medium". The fluid, adaptive and disabled
        // modifiers pass null when they are off.
        builder.AddAttribute(2, "class", CombineClass("sx-split-btn", GetAppearanceClass(), "sx-split-btn--" + Shape.ToString().ToLowerInvariant(), "sx-split-btn--" + Size.ToString().ToLowerInvariant(), Fluid ? "sx-split-btn--fluid" : null, Adaptive ? "sx-split-btn--adaptive" : null, IsDisabled ? "sx-is-disabled" : null));
        builder.AddAttribute(3, "style", CombineStyle());
        builder.AddAttribute(4, "title", Title);
        builder.AddAttribute(5, "accesskey", AccessKey);
        builder.AddAttribute(6, "tabindex", TabIndex);
        builder.AddMultipleAttributes(7, AdditionalAttributes);

        builder.OpenComponent<SxButton>(8);
        builder.AddComponentParameter(9, "Appearance", Appearance);
        builder.AddComponentParameter(10, "Shape", Shape);
        builder.AddComponentParameter(11, "Size", Size);
        builder.AddComponentParameter(12, "IconStart", IconStart);
        builder.AddComponentParameter(13, "IconEnd", IconEnd);
        builder.AddComponentParameter(14, "IconStyle", this.IconStyle);
        builder.AddComponentParameter(15, "Adaptive", Adaptive);
        builder.AddComponentParameter(16, "Action", GetButtonColorKey());
        // Routed through HandleMainClick rather than bound to OnClick directly, so the disabled
        // check runs before the parent's handler.
        builder.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleMainClick));
        builder.AddComponentParameter(18, "Disabled", IsDisabled);
        builder.AddComponentParameter(19, "Class", "sx-split-main");
        builder.AddAttribute(20, "ChildContent", (RenderFragment)(content =>
        {
            // A non-empty Text takes precedence and ChildContent is then not rendered; the two are
            // never shown together.
            if (!string.IsNullOrEmpty(Text))
            {
                content.AddContent(21, Text);
            }
            else
            {
                content.AddContent(22, ChildContent);
            }
        }));
        builder.CloseComponent();

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "sx-split-divider");
        builder.CloseElement();

        builder.OpenComponent<SxButton>(25);
        builder.AddComponentParameter(26, "Appearance", Appearance);
        builder.AddComponentParameter(27, "Shape", Shape);
        builder.AddComponentParameter(28, "Size", Size);
        builder.AddComponentParameter(29, "IconOnly", true);
        // Because the callback is created with this component as receiver, the component
        // re-renders after ToggleMenu completes, which hands the new _isOpen to SxMenu.
        builder.AddComponentParameter(30, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleMenu));
        builder.AddComponentParameter(31, "Disabled", IsDisabled);
        builder.AddComponentParameter(32, "AriaLabel", GetMenuButtonAriaLabel());
        builder.AddComponentParameter(33, "Action", GetButtonColorKey());
        builder.AddComponentParameter(34, "Class", "sx-split-arrow");
        builder.AddAttribute(35, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<SxIcon>(36);
            content.AddComponentParameter(37, "Name", "chevron-down");
            content.AddComponentParameter(38, "ColorKey", GetButtonColorKey());
            content.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<SxMenu>(39);
        builder.AddComponentParameter(40, "AnchorId", _containerId);
        builder.AddComponentParameter(41, "Placement", Placement);
        builder.AddComponentParameter(42, "Alignment", Alignment);
        builder.AddComponentParameter(43, "UseMenuService", true);
        // Menu change events go straight to the parent's OnMenuChanged with no local handling.
        builder.AddComponentParameter(44, "OnMenuChanged", EventCallback.Factory.Create<MenuChangeEventArgs>(this, OnMenuChanged));
        builder.AddComponentParameter(45, "IsOpen", _isOpen);
        // A close from inside the menu (an item chosen, outside click) is mirrored into Open and
        // reported, so the parent's next render does not reopen the menu.
        builder.AddComponentParameter(46, "IsOpenChanged", EventCallback.Factory.Create<bool>(this, value => { _isOpen = Open = value; return OpenChanged.InvokeAsync(value); }));
        builder.AddAttribute(47, "ChildContent", (RenderFragment)(content =>
        {
            content.AddContent(48, MenuContent);
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// NeutralOutline and Link map to fixed class names. Any other value becomes its lowercased
    /// name, e.g. Neutral gives "sx-split-btn--neutral".
    /// </summary>
    private string GetAppearanceClass()
    {
        return Appearance switch
        {
            ButtonAppearance.NeutralOutline => "sx-split-btn--neutral-outline",
            ButtonAppearance.Link => "sx-split-btn--appearance-link",
            _ => $"sx-split-btn--{Appearance.ToString().ToLowerInvariant()}"
        };
    }

    /// <summary>
    /// Derived from Text, Title, Id and both icon names. Both buttons and the chevron icon use it,
    /// so they render with the same key.
    /// </summary>
    private string GetButtonColorKey()
    {
        return SxIconColorKey.From(Text, Title, Id, IconStart, IconEnd);
    }

    private string GetMenuButtonAriaLabel()
    {
        // Text "Save" gives "Open menu for Save". Null, empty or whitespace-only Text falls back
        // to the generic label.
        return string.IsNullOrWhiteSpace(Text)
            ? "Open split button menu"
            : $"Open menu for {Text}";
    }

    protected override void OnParametersSet()
    {
        // Each parameter pass discards any locally toggled state in favour of the parent's Open
        // value.
        _isOpen = Open;
    }

    private async Task HandleMainClick(MouseEventArgs e)
    {
        // Repeats the disabled guard even though Disabled is also passed to the button. Does
        // nothing when no OnClick handler is bound.
        if (IsDisabled) return;
        if (OnClick.HasDelegate)
        {
            await OnClick.InvokeAsync(e);
        }
    }

    private async Task ToggleMenu()
    {
        if (IsDisabled) return;
        // Flips the local state and writes it back to the Open property so both agree until the
        // next parameter pass, then notifies the parent.
        _isOpen = !_isOpen;
        Open = _isOpen;
        if (OpenChanged.HasDelegate)
        {
            await OpenChanged.InvokeAsync(Open);
        }
    }
}
