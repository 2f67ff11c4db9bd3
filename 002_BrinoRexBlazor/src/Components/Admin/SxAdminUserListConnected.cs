/*
 * Shows an administrative user list bound to whichever identity server the shared
 * AdminContextService currently points at, and turns the list's callbacks into calls on an
 * IAdminProvider built for that server. On startup it subscribes to the context's change event,
 * waits for the context to finish initializing if needed, then builds the provider; every context
 * change rebuilds the provider and re-renders. Rendering picks one of four views in order:
 * initializing, no server, provider error with a retry button, or the SxAdminUserList wired to the
 * load and mutation handlers below. The handlers convert between the list's user and role types
 * and the provider's types, and report outcomes through toasts instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor;
using BrinoRex.Blazor.Services;
using BrinoRex.Identity.Admin.Services;
using BrinoRex.Identity.Admin.Providers;

namespace BrinoRex.Blazor.Components.Admin;

/// <summary>
/// User list component that automatically uses the current server context from AdminContextService.
/// No provider configuration needed - it reads from the shared context singleton.
/// </summary>
public class SxAdminUserListConnected : ComponentBase, IDisposable
{
    [Inject]
    private ISxToastService ToastService { get; set; } = null!;

    [Inject]
    private IAdminProviderFactory ProviderFactory { get; set; } = null!;

    [Inject]
    private AdminContextService ContextService { get; set; } = null!;

    private SxAdminUserList? _userList;
    /// <summary>
    /// Null when the context has no current server or CreateProvider threw; each loader and handler
    /// checks it and returns empty data or does nothing in that case.
    /// </summary>
    private IAdminProvider? _provider;
    /// <summary>
    /// Holds the provider creation failure message; non-null selects the error view, but only once
    /// the context is initialized and has a server, since those branches are tested first.
    /// </summary>
    private string? _error = null;

    /// <summary>
    /// Optional CSS class to apply to the component.
    /// </summary>
    [Parameter]
    public string? Class { get; set; }

    /// <summary>
    /// Optional inline styles to apply to the component.
    /// </summary>
    [Parameter]
    public string? Style { get; set; }

    /// <summary>
    /// Placeholder text for the search input.
    /// </summary>
    [Parameter]
    public string SearchPlaceholder { get; set; } = "Search by username or email...";

    /// <summary>
    /// Message to display when no users are found.
    /// </summary>
    [Parameter]
    public string EmptyMessage { get; set; } = "No users found.";

    /// <summary>
    /// Number of users to load per page.
    /// </summary>
    [Parameter]
    public int PageSize { get; set; } = 20;

    protected override async Task OnInitializedAsync()
    {
        // Subscribing before the awaited initialization means a ContextChanged raised during
        // InitializeAsync also reaches OnContextChanged; Dispose removes this handler.
        ContextService.ContextChanged += OnContextChanged;
        
        // Ensure context is initialized
        if (!ContextService.IsInitialized)
        {
            // While this await is pending Blazor already renders once, and IsInitialized is still
            // false then, which is what shows the Initializing view.
            await ContextService.InitializeAsync();
        }
        
        // Runs after initialization so CurrentServer reflects the loaded context; the framework
        // re-renders when OnInitializedAsync completes, picking up _provider or _error.
        InitializeProvider();
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The sequence numbers passed to the builder identify each position in the tree for
        // diffing; they must stay fixed and unique across all four branches, so a new element
        // takes a new number instead of reusing one.
        if (!ContextService.IsInitialized)
        {
            __builder.OpenComponent<SxStack>(0);
            __builder.AddComponentParameter(1, "Orientation", StackOrientation.Horizontal);
            __builder.AddComponentParameter(2, "Gap", ControlSize.Small);
            __builder.AddComponentParameter(3, "VerticalAlignment", VerticalAlignment.Center);
            __builder.AddComponentParameter(4, "Style", "padding: 2rem;");
            __builder.AddAttribute(5, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<SxProgressRing>(6);
                stack.AddComponentParameter(7, "Size", ControlSize.Small);
                stack.CloseComponent();
                stack.AddMarkupContent(8, "\n        ");
                stack.OpenComponent<SxTypography>(9);
                stack.AddAttribute(10, "ChildContent", (RenderFragment)(text => text.AddContent(11, "Initializing...")));
                stack.CloseComponent();
            }));
            __builder.CloseComponent();
        }
        else if (!ContextService.HasServer)
        {
            // Shown whenever the context is initialized but HasServer is false, regardless of any
            // stored error.
            __builder.OpenComponent<SxCard>(12);
            __builder.AddAttribute(13, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<SxStack>(14);
                card.AddComponentParameter(15, "Orientation", StackOrientation.Vertical);
                card.AddComponentParameter(16, "Gap", ControlSize.Medium);
                card.AddComponentParameter(17, "HorizontalAlignment", HorizontalAlignment.Center);
                card.AddComponentParameter(18, "Style", "padding: 2rem;");
                card.AddAttribute(19, "ChildContent", (RenderFragment)(stack =>
                {
                    stack.OpenComponent<SxIcon>(20);
                    stack.AddComponentParameter(21, "Name", "server");
                    stack.AddComponentParameter(22, "Style", "font-size: 3rem; color: var(--sx-color-neutral-foreground-3);");
                    stack.CloseComponent();
                    stack.AddMarkupContent(23, "\n            ");
                    stack.OpenComponent<SxTypography>(24);
                    stack.AddComponentParameter(25, "Variant", TypographyVariant.H6);
                    stack.AddAttribute(26, "ChildContent", (RenderFragment)(text => text.AddContent(27, "No Server Selected")));
                    stack.CloseComponent();
                    stack.AddMarkupContent(28, "\n            ");
                    stack.OpenComponent<SxTypography>(29);
                    stack.AddComponentParameter(30, "Variant", TypographyVariant.Body);
                    stack.AddComponentParameter(31, "Style", "color: var(--sx-color-neutral-foreground-3);");
                    stack.AddAttribute(32, "ChildContent", (RenderFragment)(text =>
                        text.AddMarkupContent(33, "\n                Please select an identity server to manage users.\n            ")));
                    stack.CloseComponent();
                }));
                card.CloseComponent();
            }));
            __builder.CloseComponent();
        }
        else if (_error is not null)
        {
            __builder.OpenComponent<SxCard>(34);
            __builder.AddAttribute(35, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<SxStack>(36);
                card.AddComponentParameter(37, "Orientation", StackOrientation.Vertical);
                card.AddComponentParameter(38, "Gap", ControlSize.Medium);
                card.AddComponentParameter(39, "HorizontalAlignment", HorizontalAlignment.Center);
                card.AddComponentParameter(40, "Style", "padding: 2rem;");
                card.AddAttribute(41, "ChildContent", (RenderFragment)(stack =>
                {
                    stack.OpenComponent<SxIcon>(42);
                    stack.AddComponentParameter(43, "Name", "circle-exclamation");
                    stack.AddComponentParameter(44, "Style", "font-size: 3rem; color: var(--sx-colorPaletteRedForeground1);");
                    stack.CloseComponent();
                    stack.AddMarkupContent(45, "\n            ");
                    stack.OpenComponent<SxTypography>(46);
                    stack.AddComponentParameter(47, "Variant", TypographyVariant.H6);
                    stack.AddAttribute(48, "ChildContent", (RenderFragment)(text => text.AddContent(49, "Error")));
                    stack.CloseComponent();
                    stack.AddMarkupContent(50, "\n            ");
                    stack.OpenComponent<SxTypography>(51);
                    stack.AddComponentParameter(52, "Variant", TypographyVariant.Body);
                    stack.AddComponentParameter(53, "Style", "color: var(--sx-color-neutral-foreground-3);");
                    stack.AddAttribute(54, "ChildContent", (RenderFragment)(text => text.AddContent(55, _error)));
                    stack.CloseComponent();
                    stack.AddMarkupContent(56, "\n            ");
                    stack.OpenComponent<SxButton>(57);
                    stack.AddComponentParameter(58, "Appearance", ButtonAppearance.Outline);
                    // Retry rebuilds the provider from the current server; if creation fails again
                    // the message is replaced and this view stays.
                    stack.AddComponentParameter(59, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Retry));
                    stack.AddAttribute(60, "ChildContent", (RenderFragment)(button =>
                    {
                        button.OpenComponent<SxIcon>(61);
                        button.AddComponentParameter(62, "Name", "arrows-rotate");
                        button.CloseComponent();
                        button.AddMarkupContent(63, "\n                Retry\n            ");
                    }));
                    stack.CloseComponent();
                }));
                card.CloseComponent();
            }));
            __builder.CloseComponent();
        }
        else
        {
            __builder.OpenComponent<SxAdminUserList>(64);
            __builder.AddComponentParameter(65, "SearchPlaceholder", SearchPlaceholder);
            __builder.AddComponentParameter(66, "EmptyMessage", EmptyMessage);
            __builder.AddComponentParameter(67, "PageSize", PageSize);
            __builder.AddComponentParameter(68, "Class", Class);
            __builder.AddComponentParameter(69, "Style", Style);
            // AddComponentParameter takes an object, so the method groups need explicit delegate
            // casts; tuple element names are not part of the delegate type, so the named tuples
            // returned by LoadUsers and LoadRoles still match.
            __builder.AddComponentParameter(70, "LoadUsersHandler", (Func<UserSearchRequest, Task<(List<AdminUser>, int)>>)LoadUsers);
            __builder.AddComponentParameter(71, "LoadRolesHandler", (Func<Task<(List<AdminRole>, Dictionary<string, List<AdminRole>>)>>)LoadRoles);
            __builder.AddComponentParameter(72, "OnUserCreated", EventCallback.Factory.Create<AdminUser>(this, HandleUserCreated));
            __builder.AddComponentParameter(73, "OnUserEdited", EventCallback.Factory.Create<AdminUser>(this, HandleUserEdited));
            __builder.AddComponentParameter(74, "OnUserDeleted", EventCallback.Factory.Create<AdminUser>(this, HandleUserDeleted));
            __builder.AddComponentParameter(75, "OnUserStatusChanged", EventCallback.Factory.Create<AdminUser>(this, HandleUserStatusChanged));
            __builder.AddComponentParameter(76, "OnPasswordReset", EventCallback.Factory.Create<(AdminUser, PasswordResetRequest)>(this, HandlePasswordReset));
            __builder.AddComponentParameter(77, "OnRolesChanged", EventCallback.Factory.Create<(AdminUser, UserRolesUpdate)>(this, HandleRolesChanged));
            // Keying by server id makes Blazor discard and recreate the list when the current
            // server changes, so no paging, search or rows from the previous server carry over; a
            // null id is accepted as a key as well.
            __builder.SetKey(ContextService.CurrentServer?.Id);
            // Reassigned on each render of this branch with the live child instance.
            __builder.AddComponentReferenceCapture(78, value => _userList = (SxAdminUserList)value);
            __builder.CloseComponent();
        }
    }

    private void InitializeProvider()
    {
        // Both fields are cleared first so a server switch or retry never keeps a provider or
        // message from an earlier attempt; with no current server both stay null.
        _error = null;
        _provider = null;
        
        if (ContextService.CurrentServer is not null)
        {
            try
            {
                _provider = ProviderFactory.CreateProvider(ContextService.CurrentServer);
            }
            catch (Exception ex)
            {
                // The exception is kept as text and not rethrown so the component renders the
                // error view instead of failing.
                _error = $"Failed to create provider: {ex.Message}";
            }
        }
    }

    private void OnContextChanged()
    {
        InitializeProvider();
        // The event may be raised outside the component's renderer context, so the re-render is
        // dispatched through InvokeAsync.
        InvokeAsync(StateHasChanged);
    }

    private async Task Retry()
    {
        InitializeProvider();
        StateHasChanged();
        // Only gives the async method something to await; the work above is synchronous.
        await Task.CompletedTask;
    }

    private async Task<(List<AdminUser> Users, int TotalCount)> LoadUsers(UserSearchRequest request)
    {
        if (_provider is null)
        {
            return (new List<AdminUser>(), 0);
        }

        try
        {
            // Page is the row offset divided by the page size: First 40 with Max 20 gives page 2,
            // First 0 gives page 0, First 45 with Max 20 truncates to page 2. Math.Max keeps the
            // divisor at least 1, so Max 0 does not throw and yields Page equal to First with
            // PageSize 0.
            var loadQuery = new UserQuery
            {
                Search = request.Search,
                Username = request.Username,
                Email = request.Email,
                Enabled = request.Enabled,
                Page = request.First / Math.Max(1, request.Max),
                PageSize = request.Max
            };

            var result = await _provider.GetUsersAsync(loadQuery);

            // TotalCount is the provider's own count, returned alongside only the current page's
            // converted users.
            var users = result.Items.Select(ConvertToBlazorUser).ToList();
            return (users, result.TotalCount);
        }
        catch (Exception ex)
        {
            // Load failures surface only as a toast; the list receives an empty page with total 0,
            // the same result as when no provider exists.
            ToastService.Notify($"Failed to load users: {ex.Message}", "Error", ToastAppearance.Error, 3000);
            return (new List<AdminUser>(), 0);
        }
    }

    private async Task<(List<AdminRole> RealmRoles, Dictionary<string, List<AdminRole>> ClientRoles)> LoadRoles()
    {
        if (_provider is null)
        {
            return (new List<AdminRole>(), new Dictionary<string, List<AdminRole>>());
        }

        try
        {
            var allRoles = await _provider.GetRolesAsync();
            
            // Roles are split by IsClientRole; client roles are grouped into a dictionary keyed by
            // ClientId, with null ids collected under the key unknown. For example realm roles
            // admin and user plus client roles r1 and r2 of client app and r3 with no client give
            // realm [admin, user] and {app: [r1, r2], unknown: [r3]}.
            var realmRoles = allRoles
                .Where(r => !r.IsClientRole)
                .Select(ConvertToBlazorRole)
                .ToList();

            var clientRoles = allRoles
                .Where(r => r.IsClientRole)
                .GroupBy(r => r.ClientId ?? "unknown")
                .ToDictionary(
                    g => g.Key,
                    g => g.Select(ConvertToBlazorRole).ToList()
                );

            return (realmRoles, clientRoles);
        }
        catch (Exception ex)
        {
            ToastService.Notify($"Failed to load roles: {ex.Message}", "Error", ToastAppearance.Error, 3000);
            return (new List<AdminRole>(), new Dictionary<string, List<AdminRole>>());
        }
    }

    private async Task HandleUserCreated(AdminUser user)
    {
        // Each mutation handler returns silently when no provider exists, and catches every
        // exception so a failed call shows an error toast instead of propagating to the list.
        if (_provider is null) return;

        try
        {
            var providerUser = ConvertToProviderUser(user);
            await _provider.CreateUserAsync(providerUser);
            ToastService.Notify($"User '{user.Username}' created successfully.", "Success", ToastAppearance.Success, 3000);
        }
        catch (Exception ex)
        {
            ToastService.Notify($"Failed to create user: {ex.Message}", "Error", ToastAppearance.Error, 3000);
        }
    }

    private async Task HandleUserEdited(AdminUser user)
    {
        if (_provider is null) return;

        try
        {
            var providerUser = ConvertToProviderUser(user);
            // The update uses the list's user Id as the key and the full converted user as the new
            // state.
            await _provider.UpdateUserAsync(user.Id, providerUser);
            ToastService.Notify($"User '{user.Username}' updated successfully.", "Success", ToastAppearance.Success, 3000);
        }
        catch (Exception ex)
        {
            ToastService.Notify($"Failed to update user: {ex.Message}", "Error", ToastAppearance.Error, 3000);
        }
    }

    private async Task HandleUserDeleted(AdminUser user)
    {
        if (_provider is null) return;

        try
        {
            await _provider.DeleteUserAsync(user.Id);
            ToastService.Notify($"User '{user.Username}' deleted successfully.", "Success", ToastAppearance.Success, 3000);
        }
        catch (Exception ex)
        {
            ToastService.Notify($"Failed to delete user: {ex.Message}", "Error", ToastAppearance.Error, 3000);
        }
    }

    private async Task HandleUserStatusChanged(AdminUser user)
    {
        if (_provider is null) return;

        try
        {
            var providerUser = ConvertToProviderUser(user);
            // Status changes go through the same full update as edits; the toast wording follows
            // user.Enabled as received.
            await _provider.UpdateUserAsync(user.Id, providerUser);
            var status = user.Enabled ? "enabled" : "disabled";
            ToastService.Notify($"User '{user.Username}' has been {status}.", "Success", ToastAppearance.Success, 3000);
        }
        catch (Exception ex)
        {
            ToastService.Notify($"Failed to update user status: {ex.Message}", "Error", ToastAppearance.Error, 3000);
        }
    }

    private async Task HandlePasswordReset((AdminUser User, PasswordResetRequest Request) args)
    {
        if (_provider is null) return;

        // Only posts an informational toast, styled Accent, naming the user.
        ToastService.Notify($"Password reset for '{args.User.Username}' - this operation may require direct provider API access.", "Info", ToastAppearance.Accent, 3000);
        await Task.CompletedTask;
    }

    private async Task HandleRolesChanged((AdminUser User, UserRolesUpdate Changes) args)
    {
        if (_provider is null) return;

        try
        {
            // Role names from the list are resolved to provider ids by matching Name against a
            // fresh GetRolesAsync result; names with no match are dropped, and no call is made if
            // none match. For example adding [admin, ghost] when only admin exists assigns admin's
            // id alone.
            if (args.Changes.AddRealmRoles.Count > 0)
            {
                var allRoles = await _provider.GetRolesAsync();
                var rolesToAssign = allRoles
                    .Where(r => args.Changes.AddRealmRoles.Contains(r.Name))
                    .Select(r => r.Id)
                    .ToList();
                
                if (rolesToAssign.Count > 0)
                {
                    await _provider.AssignUserRolesAsync(args.User.Id, rolesToAssign);
                }
            }

            // Removal runs after assignment and fetches roles again; if this step throws, roles
            // already assigned above stay assigned and only the error toast is shown.
            if (args.Changes.RemoveRealmRoles.Count > 0)
            {
                var allRoles = await _provider.GetRolesAsync();
                var rolesToRemove = allRoles
                    .Where(r => args.Changes.RemoveRealmRoles.Contains(r.Name))
                    .Select(r => r.Id)
                    .ToList();
                
                if (rolesToRemove.Count > 0)
                {
                    await _provider.RemoveUserRolesAsync(args.User.Id, rolesToRemove);
                }
            }

            // Shown after both steps even when no names matched and nothing changed.
            ToastService.Notify($"Roles updated for '{args.User.Username}'.", "Success", ToastAppearance.Success, 3000);
        }
        catch (Exception ex)
        {
            ToastService.Notify($"Failed to update roles: {ex.Message}", "Error", ToastAppearance.Error, 3000);
        }
    }

    #region Conversion Helpers

    /// <summary>
    /// A null Username becomes an empty string, and the provider's Roles become RealmRoles.
    /// CreatedAt keeps only its clock time and drops the offset: 10:00 at +02:00 becomes 10:00.
    /// </summary>
    private static AdminUser ConvertToBlazorUser(BrinoRex.Identity.Admin.Providers.AdminUser providerUser)
    {
        return new AdminUser
        {
            Id = providerUser.Id,
            Username = providerUser.Username ?? "",
            Email = providerUser.Email,
            FirstName = providerUser.FirstName,
            LastName = providerUser.LastName,
            Enabled = providerUser.Enabled,
            EmailVerified = providerUser.EmailVerified,
            CreatedTimestamp = providerUser.CreatedAt?.DateTime,
            Attributes = providerUser.Attributes,
            RealmRoles = providerUser.Roles
        };
    }

    /// <summary>
    /// CreatedTimestamp is read back as a zero offset, so the 10:00 from the example above returns
    /// as 10:00 at +00:00. The DateTimeOffset constructor throws ArgumentException for a
    /// DateTimeKind.Local value when the local offset is not zero; the callers' catch blocks turn
    /// that into an error toast.
    /// </summary>
    private static BrinoRex.Identity.Admin.Providers.AdminUser ConvertToProviderUser(AdminUser blazorUser)
    {
        return new BrinoRex.Identity.Admin.Providers.AdminUser
        {
            Id = blazorUser.Id,
            Username = blazorUser.Username,
            Email = blazorUser.Email,
            FirstName = blazorUser.FirstName,
            LastName = blazorUser.LastName,
            Enabled = blazorUser.Enabled,
            EmailVerified = blazorUser.EmailVerified,
            CreatedAt = blazorUser.CreatedTimestamp.HasValue 
                ? new DateTimeOffset(blazorUser.CreatedTimestamp.Value, TimeSpan.Zero) 
                : null,
            Attributes = blazorUser.Attributes,
            Roles = blazorUser.RealmRoles
        };
    }

    /// <summary>
    /// Maps IsComposite to Composite, IsClientRole to ClientRole and the provider's ClientId to
    /// ContainerId.
    /// </summary>
    private static AdminRole ConvertToBlazorRole(BrinoRex.Identity.Admin.Providers.AdminRole providerRole)
    {
        return new AdminRole
        {
            Id = providerRole.Id,
            Name = providerRole.Name,
            Description = providerRole.Description,
            Composite = providerRole.IsComposite,
            ClientRole = providerRole.IsClientRole,
            ContainerId = providerRole.ClientId
        };
    }

    #endregion

    public void Dispose()
    {
        // Without this the context service would keep a reference to this component and keep
        // invoking OnContextChanged after it is removed.
        ContextService.ContextChanged -= OnContextChanged;
    }
}
