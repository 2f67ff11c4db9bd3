/*
 * Decides on each render whether to show the wrapped content, based on the injected current user's
 * authentication, roles and permissions. When the user is not authorized it shows fallback content
 * or a login button instead. It subscribes to the user's Changed event when initialized and asks
 * for a re-render whenever that event fires, so IsAuthorized is checked again against fresh user
 * state. Dispose removes the subscription, because the event source holds a reference to the
 * handler and would otherwise keep the component reachable.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.Blazor.Components;
using BrinoRex.Core.Identity;

namespace BrinoRex.Blazor.Components.Identity;

public class SxAuthGuard : ComponentBase, IDisposable
{
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Parameter]
    public RenderFragment? UnauthorizedContent { get; set; }

    [Parameter]
    public RenderFragment? LoadingContent { get; set; }

    [Parameter]
    public string[]? Roles { get; set; }

    [Parameter]
    public string[]? Permissions { get; set; }

    [Parameter]
    public bool RequireAllRoles { get; set; }

    [Parameter]
    public bool RequireAllPermissions { get; set; }

    [Parameter]
    public bool RedirectToLogin { get; set; } = true;

    [Parameter]
    public string? ReturnUrl { get; set; }

    [Parameter]
    public string? LoginText { get; set; }

    [Inject]
    private ICurrentUser User { get; set; } = null!;

    /// <summary>
    /// Selects the loading branch of BuildRenderTree while true; OnInitialized clears it right
    /// after subscribing to user changes.
    /// </summary>
    private bool _isChecking = true;

    protected override void OnInitialized()
    {
        User.Changed += OnUserChanged;
        _isChecking = false;
    }

    /// <summary>
    /// Branches are tried in a fixed order and the first that applies wins: loading, then
    /// authorized ChildContent, then UnauthorizedContent, then a login button when RedirectToLogin
    /// is set; if none applies, nothing is rendered.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (_isChecking)
        {
            if (LoadingContent != null)
            {
                __builder.AddContent(0, LoadingContent);
                return;
            }

            __builder.OpenElement(1, "div");
            __builder.AddAttribute(2, "class", "sx-auth-guard-loading");
            __builder.OpenComponent<SxProgressRing>(3);
            __builder.AddComponentParameter(4, "Size", "ControlSize.Small");
            __builder.CloseComponent();
            __builder.CloseElement();
            return;
        }

        if (IsAuthorized)
        {
            __builder.AddContent(5, ChildContent);
            return;
        }

        if (UnauthorizedContent != null)
        {
            __builder.AddContent(6, UnauthorizedContent);
            return;
        }

        if (RedirectToLogin)
        {
            __builder.OpenComponent<SxLoginButton>(7);
            __builder.AddComponentParameter(8, nameof(SxLoginButton.Text), LoginText);
            __builder.AddComponentParameter(9, nameof(SxLoginButton.ReturnUrl), ReturnUrl);
            __builder.AddComponentParameter(10, nameof(SxLoginButton.Appearance), ButtonAppearance.Accent);
            __builder.CloseComponent();
        }
    }

    /// <summary>
    /// Authentication is checked first. A null or empty Roles or Permissions array skips that
    /// check, and when both arrays are given both checks must pass. Example: Roles [a, b] for a
    /// user in only a passes by default (Any) but fails with RequireAllRoles (All).
    /// </summary>
    private bool IsAuthorized
    {
        get
        {
            if (!User.IsAuthenticated)
                return false;

            if (Roles is { Length: > 0 })
            {
                var hasRole = RequireAllRoles
                    ? Roles.All(r => User.IsInRole(r))
                    : Roles.Any(r => User.IsInRole(r));
                if (!hasRole)
                    return false;
            }

            if (Permissions is { Length: > 0 })
            {
                var hasPermission = RequireAllPermissions
                    ? Permissions.All(p => User.HasPermission(p))
                    : Permissions.Any(p => User.HasPermission(p));
                if (!hasPermission)
                    return false;
            }

            return true;
        }
    }

    private void OnUserChanged()
    {
        // InvokeAsync runs the re-render on the renderer's dispatcher, in case the Changed event
        // is raised outside it.
        InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        User.Changed -= OnUserChanged;
    }
}
