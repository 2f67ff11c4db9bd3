/*
 * Code-behind for a Blazor setup step that edits an OIDC configuration record. It never mutates
 * Config in place: each edit builds a copy with `with` and raises ConfigChanged, so the parent
 * owns the value and passes it back in. Detection results from the parent drive the presets.
 * OnParametersSet re-selects the Keycloak preset when the incoming authority matches the detected
 * Keycloak realm, and ApplyPreset fills fields from detected service URLs or fixed defaults.
 * _selectedPreset and _presetMessage are local UI state for button highlighting and the status
 * text.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Components.Identity.Setup.Models;

namespace BrinoRex.Blazor.Components.Identity.Setup;

/// <summary>
/// Connect to your OIDC identity server.
/// </summary>
public partial class ConnectOidcStepContent
{
    /// <summary>
    /// Stays null until a preset is applied or restored; GetPresetAppearance compares it by plain
    /// string equality.
    /// </summary>
    private string? _selectedPreset;
    private string? _presetMessage;

    [Parameter]
    public OidcConfig Config { get; set; } = new();

    [Parameter]
    public EventCallback<OidcConfig> ConfigChanged { get; set; }

    [Parameter]
    public string? ValidationError { get; set; }

    [Parameter]
    public DetectionResult? Detection { get; set; }

    /// <summary>
    /// False when Detection is null; true if either DataServer or SharedProfile reports Running.
    /// </summary>
    private bool _hasDetectedServices =>
        Detection?.Services.DataServer == ServiceState.Running ||
        Detection?.Services.SharedProfile == ServiceState.Running;

    protected override void OnParametersSet()
    {
        // Restore the Keycloak preset selection when the config already points at the detected Keycloak
        if (_selectedPreset == null && Detection?.Services.Keycloak == ServiceState.Running)
        {
            // The trailing slash is trimmed exactly as in ApplyKeycloakPreset, so the ordinal
            // comparison below matches an authority that preset produced.
            var keycloakAuthority = (Detection.Services.KeycloakUrl ?? "http://localhost:5088").TrimEnd('/') + "/realms/brinorex";

            if (Config.Authority == keycloakAuthority)
            {
                // Because of the null check above, this restore runs at most until a preset is
                // set, and never overrides a user's later choice.
                _selectedPreset = "Keycloak";
                _presetMessage = Detection?.Services.DataServer == ServiceState.Running
                    ? "Keycloak & DataServer detected — all fields pre-filled"
                    : "Keycloak detected — fields pre-filled";
            }
        }
    }

    private async Task UpdateConfig(OidcConfig newConfig)
    {
        await ConfigChanged.InvokeAsync(newConfig);
    }

    /// <summary>
    /// Handles edits to the DataServer API field. Keeps the SharedProfile API
    /// field in sync with the DataServer address as long as it is empty or
    /// still derived from the previous DataServer address.
    /// </summary>
    private async Task HandleDataServerChanged(string value)
    {
        // The profile address that the old DataServer value would have produced, so a
        // SharedProfileApi that was auto-derived can be recognised.
        var previousDs = (Config.DataServerApi ?? "").TrimEnd('/');
        var previousProfile = string.IsNullOrEmpty(previousDs) ? "" : previousDs + "/api/shared-profiles";

        var newConfig = Config with { DataServerApi = value };

        var currentProfile = Config.SharedProfileApi ?? "";
        // Example: old DataServerApi "X/" gives previousProfile "X/api/shared-profiles"; if
        // SharedProfileApi equals that or is empty, it follows the new value, while a hand-edited
        // one is left alone.
        if (string.IsNullOrEmpty(currentProfile) || currentProfile == previousProfile)
        {
            // Clearing the DataServer field sets SharedProfileApi to null rather than to a bare
            // suffix.
            var newDs = (value ?? "").TrimEnd('/');
            newConfig = newConfig with
            {
                SharedProfileApi = string.IsNullOrEmpty(newDs)
                    ? null
                    : newDs + "/api/shared-profiles",
            };
        }

        await ConfigChanged.InvokeAsync(newConfig);
    }

    private ButtonAppearance GetPresetAppearance(string preset)
    {
        return _selectedPreset == preset ? ButtonAppearance.Accent : ButtonAppearance.Outline;
    }

    private async Task ApplyPreset(string preset)
    {
        // The message is cleared first, and only the Keycloak path may set it again during this
        // call.
        _selectedPreset = preset;
        _presetMessage = null;

        // Non-Keycloak presets reset both API fields to null. An unknown name returns Config
        // unchanged but still raises ConfigChanged.
        var newConfig = preset switch
        {
            "Keycloak" => ApplyKeycloakPreset(),
            "Auth0" => Config with
            {
                Provider = "Auth0",
                Authority = "https://YOUR_DOMAIN.auth0.com",
                ClientId = "",
                ClientSecret = null,
                Scopes = "openid profile email",
                DataServerApi = null,
                SharedProfileApi = null,
            },
            "AzureAD" => Config with
            {
                Provider = "AzureAD",
                Authority = "https://login.microsoftonline.com/YOUR_TENANT_ID/v2.0",
                ClientId = "",
                ClientSecret = null,
                Scopes = "openid profile email",
                DataServerApi = null,
                SharedProfileApi = null,
            },
            "Custom" => Config with
            {
                Provider = "Custom",
                Authority = "",
                ClientId = "",
                ClientSecret = null,
                Scopes = "openid profile email",
                DataServerApi = null,
                SharedProfileApi = null,
            },
            _ => Config,
        };

        await ConfigChanged.InvokeAsync(newConfig);
    }

    private OidcConfig ApplyKeycloakPreset()
    {
        var keycloakUrl = Detection?.Services.KeycloakUrl ?? "http://localhost:5088";
        var dataServerDetected = Detection?.Services.DataServer == ServiceState.Running;

        // Without a running Keycloak, the message stays null from ApplyPreset, even though the
        // fields are still filled from defaults.
        if (Detection?.Services.Keycloak == ServiceState.Running)
        {
            _presetMessage = dataServerDetected
                ? "Keycloak & DataServer detected — all fields pre-filled"
                : "Keycloak detected — fields pre-filled";
        }

        var config = Config with
        {
            Provider = "Keycloak",
            Authority = keycloakUrl.TrimEnd('/') + "/realms/brinorex",
            ClientId = "brinorex-workbench",
            ClientSecret = null,
            Scopes = "openid profile email",
        };

        // A running DataServer takes priority, and its URL also supplies the shared-profile
        // address.
        if (dataServerDetected)
        {
            var dataServerUrl = (Detection!.Services.DataServerUrl ?? "http://localhost:5199").TrimEnd('/');
            config = config with
            {
                DataServerApi = dataServerUrl,
                SharedProfileApi = dataServerUrl + "/api/shared-profiles",
            };
        }
        else if (Detection?.Services.SharedProfile == ServiceState.Running)
        {
            // DataServerApi keeps its previous value here; the SharedProfile URL is used as given,
            // without trimming.
            config = config with
            {
                SharedProfileApi = Detection.Services.SharedProfileUrl ?? "http://localhost:5199/api/shared-profiles",
            };
        }

        // When neither service is detected, both API fields keep their previous values.
        return config;
    }
}
