/*
 * Handles the list row's behaviour: clicks and Enter or Space key presses both go to OnClick, but
 * only when a delegate is bound and the item is not disabled. The icon color key is built from the
 * row's text, title, id and icon, so the icon and label share one hue. After the first render the
 * click handler is registered as an agent affordance, and Dispose removes it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.AI.Abstractions.Capabilities;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// An item row for lists (NavMenu, dropdown menus, etc.).
/// Renders a div with optional icon slot and label slot that share
/// one color-key hue by cascading an SxIconColorKey value.
/// </summary>
[SxAgentInteractive("Clickable list item")]
public partial class SxListItem : SxComponentBase, IDisposable
{
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public string? Text { get; set; }
    [Parameter] public string? SecondaryText { get; set; }
    [Parameter] public string? Icon { get; set; }
    [Parameter] public IconStyle IconStyle { get; set; } = IconStyle.Regular;
    [Parameter] public RenderFragment? ActionContent { get; set; }
    [Parameter] public EventCallback OnClick { get; set; }

    private string GetIconColorKey() =>
        SxIconColorKey.From(Text, SecondaryText, Title, Id, Icon);

    private async Task HandleClick()
    {
        if (IsDisabled) return;
        if (OnClick.HasDelegate)
            await OnClick.InvokeAsync();
    }

    private async Task HandleKeyDown(KeyboardEventArgs e)
    {
        if (IsDisabled || !OnClick.HasDelegate) return;
        // Both the " " and "Spacebar" key values count as Space, so either form reported by the
        // browser triggers the click.
        if (e.Key == "Enter" || e.Key == " " || e.Key == "Spacebar")
            await OnClick.InvokeAsync();
    }

    protected override void OnAfterRender(bool firstRender)
    {
        if (firstRender)
        {
            // Registration happens once, on the first render. The delegate goes through
            // InvokeAsync, so agent-driven clicks run on the component's dispatcher.
            TryRegisterAgentAffordance(
                () => new ValueTask(InvokeAsync(HandleClick)),
                "sx-list-item");
        }
    }

    public void Dispose() => DisposeAgentAffordance();
}
