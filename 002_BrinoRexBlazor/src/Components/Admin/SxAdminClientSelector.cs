using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.Identity.Admin.Keycloak;
using BrinoRex.Identity.Admin.Keycloak.Models;

namespace BrinoRex.Blazor.Components.Admin;

/// <summary>
/// A specialized selector component for choosing Keycloak clients.
/// Loads clients from the Keycloak API and displays them in a select dropdown.
/// </summary>
public class SxAdminClientSelector : ComponentBase
{
    [Parameter] public string? Value { get; set; }
    [Parameter] public EventCallback<string?> ValueChanged { get; set; }
    [Parameter] public EventCallback<string?> OnValueChanged { get; set; }
    
    /// <summary>
    /// The Keycloak admin client used to load clients.
    /// </summary>
    [Parameter] public IKeycloakAdminClient? KeycloakClient { get; set; }
    
    /// <summary>
    /// The realm to load clients from. Defaults to "master".
    /// </summary>
    [Parameter] public string Realm { get; set; } = "master";
    
    /// <summary>
    /// Input label.
    /// </summary>
    [Parameter] public string? Label { get; set; }
    
    /// <summary>
    /// Placeholder text.
    /// </summary>
    [Parameter] public string Placeholder { get; set; } = "Select a client...";
    
    /// <summary>
    /// Whether the control is disabled.
    /// </summary>
    [Parameter] public bool Disabled { get; set; }
    
    /// <summary>
    /// Whether to allow clearing the selection.
    /// </summary>
    [Parameter] public bool AllowClear { get; set; } = true;
    
    /// <summary>
    /// Control width.
    /// </summary>
    [Parameter] public string? Width { get; set; }
    
    /// <summary>
    /// Additional CSS classes for the wrapper.
    /// </summary>
    [Parameter] public string? Class { get; set; }
    
    /// <summary>
    /// Additional inline styles for the wrapper.
    /// </summary>
    [Parameter] public string? Style { get; set; }

    /// <summary>
    /// Selecting through the dropdown writes here. The setter updates Value and raises both
    /// callbacks only when the value actually differs. Reselecting the current client raises
    /// nothing.
    /// </summary>
    private string? _selectedValue
    {
        get => Value;
        set
        {
            if (Value != value)
            {
                Value = value;
                // The returned tasks are not awaited, so exceptions thrown by the handlers are not
                // observed here.
                ValueChanged.InvokeAsync(value);
                OnValueChanged.InvokeAsync(value);
            }
        }
    }

    private List<ClientRepresentation> _clients = new();
    private List<string> _clientIds = new();
    private bool _loading = true;
    private string? _loadedRealm;
    private IKeycloakAdminClient? _loadedClient;

    protected override async Task OnInitializedAsync()
    {
        await LoadClients();
    }

    protected override async Task OnParametersSetAsync()
    {
        // This method computes the first client's Id but never uses it. Changes to Realm or
        // KeycloakClient reload the list.
        if (KeycloakClient != null && (!ReferenceEquals(KeycloakClient, _loadedClient) || Realm != _loadedRealm))
        {
            await LoadClients();
        }
        if (_clients.Count > 0)
        {
            var firstId = _clients.FirstOrDefault()?.Id;
        }
    }

    private async Task LoadClients()
    {
        // With no admin client, _loading stays at its initial true, so the dropdown remains
        // disabled until a client is supplied.
        if (KeycloakClient == null)
        {
            return;
        }

        _loadedClient = KeycloakClient;
        _loadedRealm = Realm;

        _loading = true;
        // This renders the disabled state before the await, so the user cannot pick from a stale
        // list during a refresh.
        StateHasChanged();

        try
        {
            // A client with a null or empty Id is kept in _clients but left out of _clientIds, so
            // it can never be selected.
            _clients = await KeycloakClient.GetClientsAsync(Realm);
            // Store client IDs for the select dropdown
            _clientIds = _clients
                .Where(c => !string.IsNullOrEmpty(c.Id))
                .Select(c => c.Id!)
                .ToList();
        }
        catch (Exception)
        {
            // Keep empty collections on error
            _clients = new List<ClientRepresentation>();
            // Any failure leaves an empty, enabled dropdown, and the exception is discarded.
            _clientIds = new List<string>();
        }
        finally
        {
            // This runs on success and on failure, so the control is always re-enabled once a load
            // attempt finishes.
            _loading = false;
            StateHasChanged();
        }
    }

    private string GetClientLabel(string clientId)
    {
        // A linear search runs for each rendered item, so rendering the labels is O(n²) in the
        // number of clients.
        var client = _clients.FirstOrDefault(c => c.Id == clientId);
        if (client == null) return clientId;
        
        // Display client name if available, otherwise display clientId
        if (!string.IsNullOrEmpty(client.Name))
        {
            // For example, Name "Portal" and ClientId "web" display as "Portal (web)". If ClientId
            // is null, the result is "Portal ()".
            return $"{client.Name} ({client.ClientId})";
        }
        return client.ClientId ?? clientId;
    }

    /// <summary>
    /// Gets the currently selected client object.
    /// </summary>
    public ClientRepresentation? GetSelectedClient()
    {
        if (string.IsNullOrEmpty(Value)) return null;
        // The match is on Id, the same key the dropdown stores, not on ClientId.
        return _clients.FirstOrDefault(c => c.Id == Value);
    }

    /// <summary>
    /// Refreshes the list of available clients.
    /// </summary>
    public async Task RefreshAsync() => await LoadClients();

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "sx-admin-client-selector " + Class);
        __builder.AddAttribute(2, "style", Style);
        __builder.AddAttribute(3, "brinorex-blazor");
        __builder.OpenComponent<SxSelect<string>>(4);
        __builder.AddComponentParameter(5, "Label", Label);
        __builder.AddComponentParameter(6, "Placeholder", Placeholder);
        __builder.AddComponentParameter(7, "Items", (IEnumerable<string>)_clientIds);
        __builder.AddComponentParameter(8, "LabelSelector", (Func<string, string>)GetClientLabel);
        // Loading overrides the Disabled parameter, so the control stays disabled even when
        // Disabled is false.
        __builder.AddComponentParameter(9, "Disabled", Disabled || _loading);
        __builder.AddComponentParameter(10, "AllowClear", AllowClear);
        __builder.AddComponentParameter(11, "Width", Width);
        __builder.AddComponentParameter(12, "Value", _selectedValue);
        __builder.AddComponentParameter(13, "ValueChanged", EventCallback.Factory.Create<string>(this, RuntimeHelpers.CreateInferredEventCallback(this, (__value) => _selectedValue = __value, _selectedValue)));
        __builder.CloseComponent();
        __builder.CloseElement();
    }
}
