/*
 * Blazor component that lists the roles of the admin provider built for the server currently
 * selected in the shared AdminContextService, and lets the user add, edit and delete them through
 * an editor dialog and a delete dialog. Startup subscribes to context changes, initializes the
 * context if needed, builds the provider and loads the roles, and every later context change
 * rebuilds the provider and reloads. The open and confirm methods fill private dialog fields that
 * SaveRole and DeleteRole then read. After a successful provider call, those methods raise the
 * matching callback, show a toast and reload the list.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Services;
using BrinoRex.Identity.Admin.Providers;
using BrinoRex.Identity.Admin.Services;
// The roles here are the admin provider's; this namespace has its own AdminRole for the user dialogs.
using ProviderAdminRole = BrinoRex.Identity.Admin.Providers.AdminRole;

namespace BrinoRex.Blazor.Components.Admin;

/// <summary>
/// Connected component for role management.
/// Manages its own provider lifecycle and handles role CRUD operations.
/// Automatically reacts to changes in the shared AdminContextService.
/// </summary>
public partial class SxAdminRoleListConnected : ComponentBase, IDisposable
{
    // Injected Dependencies
    [Inject]
    private ISxToastService ToastService { get; set; } = default!;

    [Inject]
    private IAdminProviderFactory ProviderFactory { get; set; } = default!;

    [Inject]
    private AdminContextService ContextService { get; set; } = default!;

    // Parameters
    [Parameter]
    public string? Class { get; set; }

    [Parameter]
    public string? Style { get; set; }

    /// <summary>
    /// Header text displayed above the role list. Defaults to "Role Management".
    /// </summary>
    [Parameter]
    public string HeaderText { get; set; } = "Role Management";

    #region Callbacks

    /// <summary>
    /// Callback invoked when a role is added.
    /// </summary>
    [Parameter]
    public EventCallback<ProviderAdminRole> OnRoleAdded { get; set; }

    /// <summary>
    /// Callback invoked when a role is edited.
    /// </summary>
    [Parameter]
    public EventCallback<ProviderAdminRole> OnRoleEdited { get; set; }

    /// <summary>
    /// Callback invoked when a role is deleted.
    /// </summary>
    [Parameter]
    public EventCallback<ProviderAdminRole> OnRoleDeleted { get; set; }

    #endregion

    // State
    private bool _loading = true;
    private string? _error;
    private List<ProviderAdminRole> _roles = new();

    // Provider - managed here for the connected component
    private IAdminProvider? _provider;

    // Editor State
    private bool _editorDialogOpen;
    private bool _isNewRole;
    private ProviderAdminRole? _editingRole;
    private string _editingRoleName = "";
    private string _editingRoleDescription = "";

    // Delete State
    private bool _deleteDialogOpen;
    private ProviderAdminRole? _deletingRole;

    protected override async Task OnInitializedAsync()
    {
        // The handler is attached before the awaited initialization, so any ContextChanged raised
        // from that point on, including during InitializeAsync, rebuilds the provider; Dispose
        // detaches it.
        ContextService.ContextChanged += OnContextChanged;

        if (!ContextService.IsInitialized)
        {
            await ContextService.InitializeAsync();
        }

        InitializeProvider();
        await RefreshRoles();
    }

    private void InitializeProvider()
    {
        // Both are cleared first so a missing server or a failed creation never leaves the
        // previous server's provider in use; with no CurrentServer the provider stays null and no
        // error is set, so the list simply shows empty.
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
                // The failure is kept in _error for display instead of a toast; Retry runs the
                // same rebuild and reload.
                _error = $"Failed to create provider: {ex.Message}";
            }
        }
    }

    /// <summary>
    /// Called when the shared context changes (tenant, realm, or server selection).
    /// </summary>
    private void OnContextChanged()
    {
        InitializeProvider();
        // The event can arrive outside the renderer's context, so RefreshRoles is dispatched
        // through InvokeAsync, where its StateHasChanged calls are allowed.
        InvokeAsync(RefreshRoles);
    }

    private async Task Retry()
    {
        InitializeProvider();
        await RefreshRoles();
    }

    private async Task RefreshRoles()
    {
        // Without a provider there is nothing to fetch, so the list is emptied and loading ends at
        // once.
        if (_provider is null)
        {
            _loading = false;
            _roles = new List<ProviderAdminRole>();
            StateHasChanged();
            return;
        }

        _loading = true;
        // Rendering here, before the await, shows the loading state while the roles are fetched.
        StateHasChanged();

        try
        {
            _roles = await _provider.GetRolesAsync();
        }
        catch (Exception ex)
        {
            // A load failure only shows a toast and leaves an empty list; _error is not set, so
            // the component stays usable.
            ToastService.Notify($"Failed to load roles: {ex.Message}", "Error", ToastAppearance.Error);
            _roles = new List<ProviderAdminRole>();
        }
        finally
        {
            _loading = false;
            StateHasChanged();
        }
    }

    #region Role Management

    private void OpenAddRoleDialog()
    {
        _isNewRole = true;
        _editingRole = null;
        _editingRoleName = "";
        _editingRoleDescription = "";
        _editorDialogOpen = true;
    }

    private void OpenEditRoleDialog(ProviderAdminRole role)
    {
        _isNewRole = false;
        _editingRole = role;
        _editingRoleName = role.Name;
        _editingRoleDescription = role.Description ?? "";
        _editorDialogOpen = true;
    }

    private void CancelEdit()
    {
        _editorDialogOpen = false;
        _editingRole = null;
    }

    private async Task SaveRole()
    {
        // A blank or whitespace-only name makes the save do nothing, and the dialog stays open.
        if (_provider is null || string.IsNullOrWhiteSpace(_editingRoleName))
            return;

        try
        {
            if (_isNewRole)
            {
                // Values are trimmed, so a name typed as "  Editors " is created as "Editors", and
                // an empty description is sent as an empty string rather than null.
                var newRole = new ProviderAdminRole
                {
                    Name = _editingRoleName.Trim(),
                    Description = _editingRoleDescription.Trim()
                };

                await _provider.CreateRoleAsync(newRole);
                await OnRoleAdded.InvokeAsync(newRole);

                ToastService.Notify($"Role '{newRole.Name}' created successfully.", "Success", ToastAppearance.Success);
            }
            else if (_editingRole is not null)
            {
                // Only the description is changed on edit; the role keeps its original name, and
                // the change is written to the listed role object itself before the provider call.
                _editingRole.Description = _editingRoleDescription.Trim();
                await _provider.UpdateRoleAsync(_editingRole);
                await OnRoleEdited.InvokeAsync(_editingRole);

                ToastService.Notify($"Role '{_editingRole.Name}' updated.", "Success", ToastAppearance.Success);
            }

            // The dialog is closed and cleared only after success; if the provider throws, it
            // stays open with the entered values.
            _editorDialogOpen = false;
            _editingRole = null;
            await RefreshRoles();
        }
        catch (Exception ex)
        {
            ToastService.Notify($"Failed to save role: {ex.Message}", "Error", ToastAppearance.Error);
        }
    }

    private void ConfirmDeleteRole(ProviderAdminRole role)
    {
        // Deletion is two-step: this only records the role and opens the confirmation dialog, and
        // DeleteRole acts on it.
        _deletingRole = role;
        _deleteDialogOpen = true;
    }

    private async Task DeleteRole()
    {
        if (_provider is null || _deletingRole is null)
            return;

        try
        {
            // The role is deleted by Id. The callback and the toast follow only if this call
            // succeeds; on failure, the dialog and the recorded role stay as they were.
            await _provider.DeleteRoleAsync(_deletingRole.Id);
            await OnRoleDeleted.InvokeAsync(_deletingRole);

            ToastService.Notify($"Role '{_deletingRole.Name}' deleted successfully.", "Success", ToastAppearance.Success);

            _deleteDialogOpen = false;
            _deletingRole = null;
            await RefreshRoles();
        }
        catch (Exception ex)
        {
            ToastService.Notify($"Failed to delete role: {ex.Message}", "Error", ToastAppearance.Error);
        }
    }

    #endregion

    /// <summary>
    /// Unsubscribes from context changes when disposed.
    /// </summary>
    public void Dispose()
    {
        // Detaching the handler stops the shared service from rebuilding providers and rendering
        // for a disposed component.
        ContextService.ContextChanged -= OnContextChanged;
    }
}
