/*
 * Renders an optional divider and a single menu item that navigates to ProfileAdminRoute, but only
 * for an authenticated user who holds at least one of AdminRoles; otherwise it renders nothing.
 */
using Microsoft.AspNetCore.Components;
using BrinoRex.Blazor.Components;
using BrinoRex.Core.Identity;

namespace BrinoRex.Blazor.Components.Identity;

public class SxIdentityAdminMenuItems : ComponentBase
{
    [Parameter]
    public bool ShowDivider { get; set; } = true;

    [Parameter]
    public string ProfileAdminText { get; set; } = "Profile Admin";

    [Parameter]
    public string ProfileAdminRoute { get; set; } = "/identity/shared-profile-admin";

    [Parameter]
    public string[] AdminRoles { get; set; } = ["admin", "Admin"];

    [Inject]
    private ICurrentUser CurrentUser { get; set; } = null!;

    [Inject]
    private NavigationManager Nav { get; set; } = null!;

    /// <summary>
    /// Role names match case-insensitively, so a user role of ADMIN matches the default list; an
    /// empty AdminRoles array hides the items for every user.
    /// </summary>
    private bool ShowAdminItems => CurrentUser.Roles.Any(r => AdminRoles.Contains(r, StringComparer.OrdinalIgnoreCase));

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        if (CurrentUser.IsAuthenticated && ShowAdminItems)
        {
            if (ShowDivider)
            {
                // The markup string is emitted as-is, giving a plain div that carries the userbar
                // menu divider CSS class.
                __builder.AddMarkupContent(0, "<div class=\"sx-userbar-menu-divider\"></div>");
            }
            __builder.OpenComponent<SxMenuItem>(1);
            __builder.AddComponentParameter(2, nameof(SxMenuItem.Text), ProfileAdminText);
            __builder.AddComponentParameter(3, nameof(SxMenuItem.Icon), "users-gear");
            __builder.AddComponentParameter(4, nameof(SxMenuItem.OnClick), EventCallback.Factory.Create(this, NavigateToProfileAdmin));
            __builder.CloseComponent();
        }
    }

    private void NavigateToProfileAdmin() => Nav.NavigateTo(ProfileAdminRoute);
}
