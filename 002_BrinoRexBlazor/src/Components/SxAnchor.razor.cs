/*
 * A link component whose clicks either go through a cascaded app-shell navigation context or fall
 * back to a caller-supplied click callback. HandleClick makes the choice, and the same routing
 * rule backs ShouldInterceptNavigation. After the first render the component registers an agent
 * affordance that runs that same click path, and Dispose removes it again. The CSS classes come
 * from Appearance and the disabled state.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Models;

namespace BrinoRex.Blazor.Components;

[SxAgentInteractive("Clickable link")]
public partial class SxAnchor : SxComponentBase, IDisposable
{
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Parameter]
    public EventCallback<MouseEventArgs> OnClick { get; set; }

    [Parameter]
    public ButtonAppearance Appearance { get; set; }

    [Parameter]
    public string? IconStart { get; set; }

    [Parameter]
    public string? IconEnd { get; set; }

    [Parameter]
    public IconStyle IconStyle { get; set; } = IconStyle.Regular;

    [Parameter]
    public string? AriaLabel { get; set; }

    [Parameter]
    public string? Href { get; set; }

    [Parameter]
    public string? Target { get; set; }

    [Parameter]
    public string? Download { get; set; }

    [Parameter]
    public string? Hreflang { get; set; }

    [Parameter]
    public string? Ping { get; set; }

    [Parameter]
    public string? ReferrerPolicy { get; set; }

    [Parameter]
    public string? Rel { get; set; }

    [Parameter]
    public bool StopPropagation { get; set; }

    [Parameter]
    public string? Type { get; set; }

    [Parameter]
    public string? TabKey { get; set; }

    [Parameter]
    public SxNavMenuNavigationTarget NavigationTarget { get; set; }

    [CascadingParameter]
    private SxAppShellNavigationContext? AppShellNavigation { get; set; }

    private async Task HandleClick(MouseEventArgs e)
    {
        // A disabled anchor swallows the click entirely, so neither shell navigation nor OnClick
        // runs.
        if (IsDisabled)
        {
            return;
        }

        // A blank or whitespace Href, or no cascaded shell context, skips this branch and falls
        // through to OnClick.
        if (!string.IsNullOrWhiteSpace(Href) && AppShellNavigation is not null)
        {
            await AppShellNavigation.NavigateAsync(new SxAppShellNavigateRequest
            {
                Href = Href,
                TabKey = TabKey,
                Target = NavigationTarget,
            });
            // Returning here means OnClick is never invoked for clicks the shell handles.
            return;
        }

        if (OnClick.HasDelegate)
        {
            await OnClick.InvokeAsync(e);
        }
    }

    /// <summary>
    /// Uses the same test as HandleClick, so markup that intercepts navigation agrees with the
    /// click logic.
    /// </summary>
    private bool ShouldInterceptNavigation =>
        AppShellNavigation is not null
        && !string.IsNullOrWhiteSpace(Href);

    private string GetIconColorKey() => SxIconColorKey.From(TabKey, Href, Title, Id, IconStart, IconEnd, AriaLabel);

    private string GetClass()
    {
        var appearanceClass = GetAppearanceClass();
        var disabledClass = IsDisabled ? "sx-is-disabled" : null;

        return CombineClass(
            "sx-anchor",
            appearanceClass,
            disabledClass
        );
    }

    /// <summary>
    /// NeutralOutline and Link get fixed names; any other value becomes "sx-anchor--" plus its
    /// lowercased enum name.
    /// </summary>
    private string GetAppearanceClass() =>
        Appearance switch
        {
            ButtonAppearance.NeutralOutline => "sx-anchor--neutral-outline",
            ButtonAppearance.Link => "sx-anchor--appearance-link",
            _ => "sx-anchor--" + Appearance.ToString().ToLowerInvariant(),
        };

    protected override void OnAfterRender(bool firstRender)
    {
        if (firstRender)
        {
            // The agent action goes through InvokeAsync, so HandleClick runs on the renderer's
            // dispatcher with an empty MouseEventArgs. Registering only on first render avoids a
            // new registration on every re-render.
            TryRegisterAgentAffordance(() => new ValueTask(InvokeAsync(() => HandleClick(new MouseEventArgs()))), "sx-anchor");
        }
    }

    public void Dispose() => DisposeAgentAffordance();
}
