/*
 * Renders a floating action button: a positioned wrapper div around a SxButton trigger, plus an
 * optional container of actions taken from ChildContent. With ChildContent the button becomes
 * expandable, and each click flips a private open flag that swaps the icon and adds an open class.
 * A non-empty Text gives a rounded button with a label; otherwise the button is circular and shows
 * only an icon. OnClick is raised on every enabled click, after any toggle.
 */
#nullable enable
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BrinoRex.Blazor.Components;

public class SxFab : SxComponentBase
{
    private const string CssScope = "brinorex-blazor";

    /// <summary>
    /// Empty or null selects the circular, icon-only trigger; any other value is shown as the label
    /// of a rounded trigger.
    /// </summary>
    [Parameter] public string Text { get; set; } = null!;
    [Parameter] public string Icon { get; set; } = "plus";
    [Parameter] public string OpenIcon { get; set; } = "xmark";
    [Parameter] public ControlSize Size { get; set; } = ControlSize.Large;
    [Parameter] public ButtonAppearance Appearance { get; set; } = ButtonAppearance.Accent;
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public FabDirection Direction { get; set; }
    [Parameter] public FabPosition Position { get; set; }
    [Parameter] public EventCallback<MouseEventArgs> OnClick { get; set; }

    /// <summary>
    /// Kept as private state rather than a parameter, so a parent can neither read nor set it.
    /// </summary>
    private bool IsOpen { get; set; }
    private bool HasActions => ChildContent != null;
    /// <summary>
    /// With Icon "plus" and OpenIcon "xmark", an open FAB with actions shows "xmark"; without
    /// ChildContent it always shows "plus".
    /// </summary>
    private string CurrentIcon => IsOpen && HasActions ? OpenIcon : Icon;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        // The position and direction modifiers are the enum member names in lower case.
        builder.AddAttribute(2, "class", CombineClass(
            "sx-fab",
            "sx-fab--" + Position.ToString().ToLowerInvariant(),
            "sx-fab--" + Direction.ToString().ToLowerInvariant(),
            HasActions ? "sx-fab--expandable" : null,
            IsOpen ? "sx-is-open" : null,
            IsDisabled ? "sx-is-disabled" : null));
        builder.AddAttribute(3, "style", CombineStyle());
        builder.AddAttribute(4, "title", Title);
        builder.AddMultipleAttributes(5, AdditionalAttributes);
        builder.AddAttribute(6, CssScope);

        // The actions container is present whenever ChildContent is set, open or closed; only the
        // root's open class changes with the state.
        if (HasActions)
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "sx-fab-actions");
            builder.AddAttribute(9, CssScope);
            builder.AddContent(10, ChildContent);
            builder.CloseElement();
        }

        // The two branches use different sequence numbers, so when Text switches between empty and
        // non-empty the trigger is built as a new component rather than updated.
        if (!string.IsNullOrEmpty(Text))
        {
            builder.OpenComponent<SxButton>(11);
            builder.AddComponentParameter(12, "Appearance", Appearance);
            builder.AddComponentParameter(13, "Shape", ButtonShape.Rounded);
            builder.AddComponentParameter(14, "Size", Size);
            builder.AddComponentParameter(15, "IconStart", CurrentIcon);
            builder.AddComponentParameter(16, "IconStyle", IconStyle.Solid);
            builder.AddComponentParameter(17, "Disabled", IsDisabled);
            // All five strings are passed to SxIconColorKey.From, and its result becomes the
            // button's Action parameter.
            builder.AddComponentParameter(18, "Action", GetIconColorKey());
            builder.AddComponentParameter(19, "Class", "sx-fab-trigger");
            builder.AddComponentParameter(20, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleClick));
            builder.AddComponentParameter(21, "ChildContent", (RenderFragment)(content => content.AddContent(22, Text)));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<SxButton>(23);
            builder.AddComponentParameter(24, "Appearance", Appearance);
            builder.AddComponentParameter(25, "Shape", ButtonShape.Circular);
            builder.AddComponentParameter(26, "Size", Size);
            builder.AddComponentParameter(27, "IconStart", CurrentIcon);
            builder.AddComponentParameter(28, "IconStyle", IconStyle.Solid);
            builder.AddComponentParameter(29, "Disabled", IsDisabled);
            builder.AddComponentParameter(30, "Action", GetIconColorKey());
            builder.AddComponentParameter(31, "Class", "sx-fab-trigger");
            builder.AddComponentParameter(32, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleClick));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    private string GetIconColorKey()
    {
        return SxIconColorKey.From(Text, Title, Id, Icon, OpenIcon);
    }

    /// <summary>
    /// The guard repeats the trigger's own Disabled state at the handler level. The toggle happens
    /// only when there are actions, and it runs before OnClick, which fires in both cases.
    /// </summary>
    private async Task HandleClick(MouseEventArgs args)
    {
        if (IsDisabled)
        {
            return;
        }

        if (HasActions)
        {
            IsOpen = !IsOpen;
        }

        await OnClick.InvokeAsync(args);
    }
}
