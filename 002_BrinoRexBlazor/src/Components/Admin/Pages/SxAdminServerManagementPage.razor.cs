/*
 * Lists, edits, deletes and tests admin server entries kept in the injected config storage. On
 * start it loads the list and then starts connection tests for every server without waiting for
 * them. Add and edit work on a working object in a dialog; saving takes the result from the child
 * editor, stores it, raises the add or update callback and reloads. Delete and set-default also go
 * through storage, raise their callback and reload. Failures are kept in _error as localized text
 * instead of being thrown.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Identity.Admin.Models;
using BrinoRex.Identity.Admin.Services;

namespace BrinoRex.Blazor.Components.Admin.Pages;

/// <summary>
/// Page component for managing servers (SharedProfile, Keycloak, BrinoRex).
/// Uses simplified flat layout without tabs.
/// </summary>
public partial class SxAdminServerManagementPage
{
    /// <summary>
    /// Injected config storage.
    /// </summary>
    [Inject]
    private IAdminConfigStorage ConfigStorage { get; set; } = default!;

    /// <summary>
    /// Replaced as a whole on each load, never edited in place; an empty list means either no
    /// servers or a failed load.
    /// </summary>
    private List<AdminServer> _servers = [];
    private bool _loading = true;
    private bool _saving;
    private string? _error;
    /// <summary>
    /// Ids of servers whose test is running; both the bulk and the single test add an id before the
    /// call and remove it in finally.
    /// </summary>
    private HashSet<string> _testingServers = [];
    /// <summary>
    /// Latest test result per server id. A reload does not clear it, so results for servers that
    /// still exist carry over; entries are dropped only on delete or when a single test restarts.
    /// </summary>
    private Dictionary<string, ConnectionTestResult> _connectionStatus = [];

    /// <summary>
    /// Edit dialog state. _editingServer is a new or copied server, and SaveServer reads the edited
    /// values from _serverEditor, so it does nothing while that reference is null.
    /// </summary>
    private bool _editDialogOpen;
    private bool _isNewServer;
    private AdminServer? _editingServer;
    private SxAdminServerEditor? _serverEditor;

    private bool _deleteDialogOpen;
    private AdminServer? _deletingServer;

    /// <inheritdoc />
    protected override async Task OnInitializedAsync()
    {
        // Awaited first so _servers is filled before the background tests read it.
        await LoadServersAsync();
        // Test connections in background after loading
        _ = TestAllConnectionsAsync();
    }

    /// <summary>
    /// Starts one test per server, all running at once, and each one updates the shared
    /// _testingServers and _connectionStatus. It uses InvokeAsync(StateHasChanged) because
    /// continuations may resume off the renderer's context. Unlike the single test, the failure
    /// text here is the raw exception message.
    /// </summary>
    private async Task TestAllConnectionsAsync()
    {
        // Without a handler or with no servers there is nothing to test.
        if (TestConnectionHandler == null || _servers.Count == 0)
        {
            return;
        }

        // Select is lazy; the tasks start when Task.WhenAll enumerates the sequence.
        var testTasks = _servers.Select(async server =>
        {
            _testingServers.Add(server.Id);
            await InvokeAsync(StateHasChanged);

            try
            {
                var result = await TestConnectionHandler(server);
                _connectionStatus[server.Id] = result;

                // Save successful test timestamp
                if (result.Success)
                {
                    // Only a successful test stamps the UTC time and saves the whole server; a
                    // failed test leaves the stored entry unchanged.
                    server.LastConnectedAt = DateTime.UtcNow;
                    await ConfigStorage.SaveServerAsync(server);
                }
            }
            catch (Exception ex)
            {
                _connectionStatus[server.Id] = ConnectionTestResult.Failed(ex.Message);
            }
            finally
            {
                _testingServers.Remove(server.Id);
                await InvokeAsync(StateHasChanged);
            }
        });

        await Task.WhenAll(testTasks);
    }

    /// <summary>
    /// Title displayed at top of page.
    /// </summary>
    [Parameter]
    public string? Title { get; set; }

    /// <summary>
    /// Subtitle displayed below title.
    /// </summary>
    [Parameter]
    public string? Subtitle { get; set; }

    /// <summary>
    /// Handler to test connection to a server.
    /// </summary>
    [Parameter]
    public Func<AdminServer, Task<ConnectionTestResult>>? TestConnectionHandler { get; set; }

    /// <summary>
    /// Callback when a server is added.
    /// </summary>
    [Parameter]
    public EventCallback<AdminServer> OnServerAdded { get; set; }

    /// <summary>
    /// Callback when a server is updated.
    /// </summary>
    [Parameter]
    public EventCallback<AdminServer> OnServerUpdated { get; set; }

    /// <summary>
    /// Callback when a server is deleted.
    /// </summary>
    [Parameter]
    public EventCallback<AdminServer> OnServerDeleted { get; set; }

    /// <summary>
    /// Callback when a server is set as default.
    /// </summary>
    [Parameter]
    public EventCallback<AdminServer> OnDefaultServerChanged { get; set; }

    /// <summary>
    /// Callback when navigating to a server detail page (specialized per-type admin UI).
    /// </summary>
    [Parameter]
    public EventCallback<AdminServer> OnNavigateToServerDetail { get; set; }

    /// <summary>
    /// Additional CSS classes.
    /// </summary>
    [Parameter]
    public string? Class { get; set; }

    /// <summary>
    /// Additional CSS styles.
    /// </summary>
    [Parameter]
    public string? Style { get; set; }

    /// <summary>
    /// Refreshes the server list.
    /// </summary>
    public async Task RefreshAsync()
    {
        // Clears the old error first; if the load fails, LoadServersAsync sets it again.
        _error = null;
        await LoadServersAsync();
    }

    /// <summary>
    /// Renders once with _loading set before the await, so a loading state can show. On failure the
    /// list is emptied, and finally always clears _loading.
    /// </summary>
    private async Task LoadServersAsync()
    {
        _loading = true;
        StateHasChanged();

        try
        {
            _servers = await ConfigStorage.GetServersAsync();
        }
        catch (Exception ex)
        {
            _error = L["Admin.ServerManagement.Error.LoadFailed", ex.Message];
            _servers = [];
        }
        finally
        {
            _loading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// _isNewServer decides whether SaveServer raises OnServerAdded or OnServerUpdated.
    /// </summary>
    private void HandleAddServer()
    {
        _isNewServer = true;
        _editingServer = new AdminServer();
        _editDialogOpen = true;
    }

    private void HandleEditServer(AdminServer server)
    {
        _isNewServer = false;
        // Field-by-field copy with a new AuthConfig and a new Metadata dictionary, so edits in the
        // dialog do not touch the listed server until saved. A property added to AdminServer but
        // left out here is lost when editing.
        _editingServer = new AdminServer
        {
            Id = server.Id,
            Name = server.Name,
            Type = server.Type,
            BaseUrl = server.BaseUrl,
            Auth = new AuthConfig
            {
                Method = server.Auth.Method,
                Token = server.Auth.Token,
                Username = server.Auth.Username,
                Password = server.Auth.Password,
                ClientId = server.Auth.ClientId,
                ClientSecret = server.Auth.ClientSecret,
                Realm = server.Auth.Realm
            },
            IsDefault = server.IsDefault,
            DefaultRealm = server.DefaultRealm,
            AddedAt = server.AddedAt,
            LastConnectedAt = server.LastConnectedAt,
            Metadata = new Dictionary<string, string>(server.Metadata)
        };
        _editDialogOpen = true;
    }

    private void CancelEdit()
    {
        _editDialogOpen = false;
        _editingServer = null;
    }

    private async Task SaveServer()
    {
        // Returns before _saving is set if no dialog is open or the editor is not bound.
        if (_editingServer == null || _serverEditor == null)
        {
            return;
        }

        _saving = true;
        StateHasChanged();

        try
        {
            var server = _serverEditor.GetServer();
            // The editor can give back null; the dialog then stays open, and finally still clears
            // _saving.
            if (server == null)
            {
                return;
            }

            // Storage is written before the callback runs. If the callback throws, the server is
            // already saved but the dialog stays open with the error shown.
            await ConfigStorage.SaveServerAsync(server);

            if (_isNewServer)
            {
                await OnServerAdded.InvokeAsync(server);
            }
            else
            {
                await OnServerUpdated.InvokeAsync(server);
            }

            _editDialogOpen = false;
            _editingServer = null;
            await LoadServersAsync();
        }
        catch (Exception ex)
        {
            _error = L["Admin.ServerManagement.Error.SaveFailed", ex.Message];
        }
        finally
        {
            _saving = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Only records the target; nothing is deleted until ConfirmDeleteServer runs.
    /// </summary>
    private void HandleDeleteServer(AdminServer server)
    {
        _deletingServer = server;
        _deleteDialogOpen = true;
    }

    private async Task ConfirmDeleteServer()
    {
        if (_deletingServer == null)
        {
            return;
        }

        _saving = true;
        StateHasChanged();

        try
        {
            // Deletes by id. If this or the callback fails, the dialog stays open with
            // _deletingServer kept, so the user can confirm again.
            await ConfigStorage.DeleteServerAsync(_deletingServer.Id);
            await OnServerDeleted.InvokeAsync(_deletingServer);
            // Drops the cached result so a stale status is not kept for the removed id.
            _connectionStatus.Remove(_deletingServer.Id);
            _deleteDialogOpen = false;
            _deletingServer = null;
            await LoadServersAsync();
        }
        catch (Exception ex)
        {
            _error = L["Admin.ServerManagement.Error.DeleteFailed", ex.Message];
        }
        finally
        {
            _saving = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Does not toggle _saving. Storage handles the default flag for the other servers, and the
    /// reload shows the new IsDefault values.
    /// </summary>
    private async Task HandleSetDefault(AdminServer server)
    {
        try
        {
            await ConfigStorage.SetDefaultServerAsync(server.Id);
            await OnDefaultServerChanged.InvokeAsync(server);
            await LoadServersAsync();
        }
        catch (Exception ex)
        {
            _error = L["Admin.ServerManagement.Error.SetDefaultFailed", ex.Message];
        }
    }

    private async Task HandleTestConnection(AdminServer server)
    {
        if (TestConnectionHandler == null)
        {
            return;
        }

        _testingServers.Add(server.Id);
        // Clears the previous result so an old status is not shown while the new test runs.
        _connectionStatus.Remove(server.Id);
        StateHasChanged();

        try
        {
            var result = await TestConnectionHandler(server);
            _connectionStatus[server.Id] = result;

            // Save successful test timestamp
            if (result.Success)
            {
                server.LastConnectedAt = DateTime.UtcNow;
                await ConfigStorage.SaveServerAsync(server);
            }
        }
        catch (Exception ex)
        {
            // Wraps the exception message in localized text and stores it as a failed result, so
            // the error shows per server instead of in _error.
            _connectionStatus[server.Id] = ConnectionTestResult.Failed(L["Admin.ServerManagement.Error.TestFailed", ex.Message]);
        }
        finally
        {
            _testingServers.Remove(server.Id);
            StateHasChanged();
        }
    }

    private async Task HandleViewDetails(AdminServer server)
    {
        await OnNavigateToServerDetail.InvokeAsync(server);
    }

    private string GetServerCardClass(AdminServer server)
    {
        // The default server gets an extra class, for example "sx-admin-server-card
        // sx-is-default".
        var classes = "sx-admin-server-card";
        if (server.IsDefault)
        {
            classes += " sx-is-default";
        }
        return classes;
    }

    /// <summary>
    /// Icon name for each type; any type not listed falls back to "server".
    /// </summary>
    private static string GetServerIcon(ServerType type) => type switch
    {
        ServerType.Keycloak => "key",
        ServerType.SharedProfile => "id-card",
        ServerType.BrinoRexApp => "globe",
        ServerType.DataServer => "database",
        _ => "server"
    };

    private string GetServerTypeName(ServerType type) => type switch
    {
        ServerType.Keycloak => L["Admin.ServerManagement.ServerType.Keycloak"],
        ServerType.SharedProfile => L["Admin.ServerManagement.ServerType.SharedProfile"],
        ServerType.BrinoRexApp => L["Admin.ServerManagement.ServerType.BrinoRexApp"],
        ServerType.DataServer => "DataServer",
        _ => L["Admin.ServerManagement.ServerType.Unknown"]
    };

    /// <summary>
    /// Any method not listed maps to the Unknown key.
    /// </summary>
    private string GetAuthMethodName(AuthMethod method) => method switch
    {
        AuthMethod.None => L["Admin.ServerManagement.Auth.None"],
        AuthMethod.BearerToken => L["Admin.ServerManagement.Auth.Bearer"],
        AuthMethod.BasicAuth => L["Admin.ServerManagement.Auth.Basic"],
        AuthMethod.Password => L["Admin.ServerManagement.Auth.Password"],
        AuthMethod.ClientCredentials => L["Admin.ServerManagement.Auth.ClientCredentials"],
        _ => L["Admin.ServerManagement.Auth.Unknown"]
    };
}
