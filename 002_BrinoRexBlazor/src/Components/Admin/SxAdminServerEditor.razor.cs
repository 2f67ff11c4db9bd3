/*
 * Keeps an editable copy of an AdminServer's fields and auth settings in private fields, and
 * builds a new AdminServer from them on request. OnParametersSet loads the fields when a different
 * Server parameter arrives. GetServer and Validate apply the same check that both the name and the
 * URL are filled in. HandleSave builds the server and hands it to OnSave only when that check
 * passes. Static helpers turn server types and auth methods into display text, and the URL
 * placeholder and hint follow the currently selected type.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Identity.Admin.Models;
using BrinoRex.Blazor.Components;

namespace BrinoRex.Blazor.Components.Admin;

/// <summary>
/// An embedded editor component for admin server configuration.
/// Can be embedded within any container (wizard, dialog, page, etc.).
/// </summary>
public partial class SxAdminServerEditor : ComponentBase
{
    #region Parameters

    /// <summary>
    /// Gets or sets the server being edited (null for new server).
    /// </summary>
    [Parameter]
    public AdminServer? Server { get; set; }

    /// <summary>
    /// Gets or sets whether the editor is in read-only mode.
    /// </summary>
    [Parameter]
    public bool ReadOnly { get; set; }

    /// <summary>
    /// Gets or sets whether to show action buttons (Save/Cancel).
    /// </summary>
    [Parameter]
    public bool ShowActions { get; set; } = true;

    /// <summary>
    /// Gets or sets whether to use compact layout.
    /// </summary>
    [Parameter]
    public bool Compact { get; set; }

    /// <summary>
    /// Gets or sets the callback when the server is saved.
    /// </summary>
    [Parameter]
    public EventCallback<AdminServer> OnSave { get; set; }

    /// <summary>
    /// Gets or sets the callback when editing is cancelled.
    /// </summary>
    [Parameter]
    public EventCallback OnCancel { get; set; }

    /// <summary>
    /// Gets or sets the CSS class.
    /// </summary>
    [Parameter]
    public string? Class { get; set; }

    /// <summary>
    /// Gets or sets the CSS style.
    /// </summary>
    [Parameter]
    public string? Style { get; set; }

    #endregion

    #region State

    /// <summary>
    /// Form state starts with a blank name and URL, Keycloak and no authentication, which is what
    /// the form shows while Server is null.
    /// </summary>
    private string _name = "";
    private string _baseUrl = "";
    private ServerType _type = ServerType.Keycloak;
    private string? _defaultRealm;
    private AuthMethod _authMethod = AuthMethod.None;
    private string? _token;
    private string? _username;
    private string? _password;
    private string? _clientId;
    private string? _clientSecret;
    private string? _authRealm;
    /// <summary>
    /// The Server last copied into the form, so a re-render with the same parameter does not
    /// overwrite the user's edits.
    /// </summary>
    private AdminServer? _previousServer;

    /// <summary>
    /// Static, so every editor instance shares these fixed option lists.
    /// </summary>
    private static readonly List<ServerType> _serverTypes = new()
    {
        ServerType.Keycloak,
        ServerType.SharedProfile,
        ServerType.BrinoRexApp,
        ServerType.DataServer
    };

    private static readonly List<AuthMethod> _authMethods = new()
    {
        AuthMethod.None,
        AuthMethod.BearerToken,
        AuthMethod.Password,
        AuthMethod.ClientCredentials
    };

    #endregion

    #region Lifecycle

    /// <summary>
    /// Copies the Server parameter's values into the form fields.
    /// </summary>
    protected override void OnParametersSet()
    {
        // A null Server leaves the current values untouched, and passing the same server again
        // keeps any edits; only a Server that compares unequal to the last one loaded is copied
        // in.
        if (Server != null && Server != _previousServer)
        {
            _previousServer = Server;
            _name = Server.Name;
            _type = Server.Type;
            _baseUrl = Server.BaseUrl;
            _defaultRealm = Server.DefaultRealm;
            _authMethod = Server.Auth.Method;
            _token = Server.Auth.Token;
            _username = Server.Auth.Username;
            _password = Server.Auth.Password;
            _clientId = Server.Auth.ClientId;
            _clientSecret = Server.Auth.ClientSecret;
            _authRealm = Server.Auth.Realm;
        }
    }

    #endregion

    #region Public API

    /// <summary>
    /// Gets the current server configuration (only if valid).
    /// Returns null if the form is not valid.
    /// </summary>
    public AdminServer? GetServer()
    {
        // Blank or whitespace-only name or URL yields null, so callers treat null as invalid.
        if (string.IsNullOrWhiteSpace(_name) || string.IsNullOrWhiteSpace(_baseUrl))
        {
            return null;
        }

        return new AdminServer
        {
            Id = Server?.Id ?? Guid.NewGuid().ToString("N"),
            Name = _name.Trim(),
            Type = _type,
            BaseUrl = _baseUrl.Trim().TrimEnd('/'),
            DefaultRealm = _defaultRealm?.Trim(),
            Auth = new AuthConfig
            {
                Method = _authMethod,
                Token = _authMethod == AuthMethod.BearerToken ? _token?.Trim() : null,
                Username = (_authMethod == AuthMethod.BasicAuth || _authMethod == AuthMethod.Password) ? _username?.Trim() : null,
                Password = (_authMethod == AuthMethod.BasicAuth || _authMethod == AuthMethod.Password) ? _password : null,
                ClientId = _authMethod == AuthMethod.ClientCredentials ? _clientId?.Trim() : null,
                ClientSecret = _authMethod == AuthMethod.ClientCredentials ? _clientSecret : null,
                Realm = (_authMethod == AuthMethod.Password || _authMethod == AuthMethod.ClientCredentials)
                    ? _authRealm?.Trim()
                    : null
            },
            IsDefault = Server?.IsDefault ?? false,
            AddedAt = Server?.AddedAt ?? DateTime.UtcNow,
            LastConnectedAt = Server?.LastConnectedAt,
            Metadata = Server?.Metadata ?? new Dictionary<string, string>()
        };
    }

    /// <summary>
    /// Validates the current form state.
    /// </summary>
    public bool Validate()
    {
        // Returns true only when both the name and the base URL have a non-whitespace character,
        // the same rule that makes GetServer return null.
        return !string.IsNullOrWhiteSpace(_name) && !string.IsNullOrWhiteSpace(_baseUrl);
    }

    #endregion

    #region Event Handlers

    /// <summary>
    /// Runs the same check that GetServer applies, then passes the built server to OnSave.
    /// </summary>
    private async Task HandleSave()
    {
        var server = GetServer();
        // On an invalid form nothing happens: OnSave is not invoked and nothing else reports the
        // failure.
        if (server != null)
        {
            await OnSave.InvokeAsync(server);
        }
    }

    /// <summary>
    /// Forwards the cancel action to OnCancel and leaves the form fields unchanged.
    /// </summary>
    private async Task HandleCancel()
    {
        await OnCancel.InvokeAsync();
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Any value not listed, including future enum members, shows "Unknown".
    /// </summary>
    private static string GetServerTypeName(ServerType type) => type switch
    {
        ServerType.Keycloak => "Keycloak",
        ServerType.SharedProfile => "SharedProfile API",
        ServerType.BrinoRexApp => "BrinoRex Application",
        ServerType.DataServer => "DataServer",
        _ => "Unknown"
    };

    /// <summary>
    /// Any value not listed shows "Unknown".
    /// </summary>
    private static string GetAuthMethodName(AuthMethod method) => method switch
    {
        AuthMethod.None => "No Authentication",
        AuthMethod.BearerToken => "Bearer Token",
        AuthMethod.BasicAuth => "Basic Auth (Username/Password)",
        AuthMethod.Password => "Password (Keycloak Admin)",
        AuthMethod.ClientCredentials => "Client Credentials (OAuth2)",
        _ => "Unknown"
    };

    /// <summary>
    /// Reads the current _type, so the placeholder changes when another server type is selected.
    /// </summary>
    private string GetBaseUrlPlaceholder() => _type switch
    {
        ServerType.Keycloak => "http://localhost:5088",
        ServerType.DataServer => "http://localhost:5199",
        ServerType.SharedProfile => "http://localhost:5199/api/shared-profiles",
        ServerType.BrinoRexApp => "http://localhost:5099",
        _ => "https://example.com"
    };

    /// <summary>
    /// Like the placeholder, the hint follows the selected _type, with a generic prompt for other
    /// values.
    /// </summary>
    private string GetBaseUrlHint() => _type switch
    {
        ServerType.Keycloak => "Local: dotnet run in tools/BrinoRex.Keycloak, or use Deploy Local Environment in Setup Wizard",
        ServerType.DataServer => "Local: dotnet run --project tools/BrinoRex.DataServer (default port 5199)",
        ServerType.SharedProfile => "Provided by DataServer at /api/shared-profiles, or as a standalone service",
        ServerType.BrinoRexApp => "Any application built with BrinoRex that exposes the Standard Admin API",
        _ => "Enter the base URL of your server"
    };

    #endregion
}
