/*
 * Renders a server picker for admin pages in one of three states: a spinner with a "Loading..."
 * caption, an add-server button when no servers are left, or a select list. LoadServers runs on
 * initialization and on RefreshAsync. It reads the servers from config storage, optionally filters
 * them by type, and may pick or replace the selection. Selections made inside the component go
 * through the _selectedServer property. That property writes Value, raises ValueChanged and passes
 * non-null servers to the context service.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Components;
using BrinoRex.Identity.Admin.Models;
using BrinoRex.Identity.Admin.Services;

namespace BrinoRex.Blazor.Components.Admin;

/// <summary>
/// Server selector for admin pages. Shows available servers and allows switching.
/// </summary>
public class SxAdminServerSelector : ComponentBase
{
    /// <summary>
    /// Bound selection. It is also the backing store for _selectedServer, so the component writes
    /// its own parameter, and a later value from the parent overwrites it.
    /// </summary>
    [Parameter]
    public AdminServer? Value { get; set; }

    [Parameter]
    public EventCallback<AdminServer?> ValueChanged { get; set; }

    [Parameter]
    public string? Placeholder { get; set; } = "Select a server...";

    /// <summary>Text shown on the add-server button. Defaults to "Add Server".</summary>
    [Parameter]
    public string? AddServerText { get; set; } = "Add Server";

    [Parameter]
    public string? Width { get; set; } = "280px";

    [Parameter]
    public ControlSize Size { get; set; } = ControlSize.Medium;

    [Parameter]
    public ButtonAppearance ButtonAppearance { get; set; } = ButtonAppearance.Outline;

    [Parameter]
    public bool Compact { get; set; } = false;

    /// <summary>
    /// Keeps only servers whose Type matches exactly. It is read only inside LoadServers, so a
    /// change has no effect until RefreshAsync or a new instance.
    /// </summary>
    [Parameter]
    public ServerType? FilterByType { get; set; }

    /// <summary>
    /// When true, automatically selects the default server on load.
    /// </summary>
    [Parameter]
    public bool AutoSelectDefault { get; set; } = true;

    /// <summary>
    /// Invoked by the add-server button, which is only rendered when the loaded list is empty.
    /// </summary>
    [Parameter]
    public EventCallback OnAddServerClick { get; set; }

    [Parameter]
    public string? Class { get; set; }

    [Parameter]
    public string? Style { get; set; }

    [Inject]
    private IAdminConfigStorage ConfigStorage { get; set; } = null!;

    [Inject]
    private AdminContextService ContextService { get; set; } = null!;

    /// <summary>
    /// Holds the filtered servers after loading. Its count decides between the add button and the
    /// select.
    /// </summary>
    private List<AdminServer> _servers = new();
    /// <summary>
    /// Starts true so the first render shows the spinner before OnInitializedAsync finishes.
    /// </summary>
    private bool _loading = true;

    /// <summary>
    /// Internal setter that syncs with context service.
    /// </summary>
    private AdminServer? _selectedServer
    {
        get => Value;
        set
        {
            // Assigning a value equal to the current one does nothing. This avoids repeated
            // ValueChanged events and context calls.
            if (Value != value)
            {
                Value = value;
                // ValueChanged is started before the context service is notified, and neither is
                // awaited here.
                ValueChanged.InvokeAsync(value);
                OnSelectionChanged(value);
            }
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-admin-server-selector " + Class);
        builder.AddAttribute(2, "style", Style);
        builder.AddAttribute(3, "brinorex-blazor");

        // Loading takes priority. The empty-list button is shown only once loading has finished
        // with no servers.
        if (_loading)
        {
            builder.OpenComponent<SxStack>(4);
            builder.AddComponentParameter(5, "Orientation", StackOrientation.Horizontal);
            builder.AddComponentParameter(6, "Gap", ControlSize.Small);
            builder.AddComponentParameter(7, "VerticalAlignment", VerticalAlignment.Center);
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<SxProgressRing>(9);
                content.AddComponentParameter(10, "Size", ControlSize.Small);
                content.CloseComponent();
                content.AddMarkupContent(11, "\n            ");
                content.OpenComponent<SxTypography>(12);
                content.AddComponentParameter(13, "Variant", TypographyVariant.Caption);
                content.AddAttribute(14, "ChildContent", (RenderFragment)(text => text.AddContent(15, "Loading...")));
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }
        else if (_servers.Count == 0)
        {
            builder.OpenComponent<SxButton>(16);
            builder.AddComponentParameter(17, "Appearance", ButtonAppearance);
            builder.AddComponentParameter(18, "Size", Size);
            builder.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleAddServer));
            builder.AddAttribute(20, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<SxIcon>(21);
                content.AddComponentParameter(22, "Name", "plus");
                content.CloseComponent();
                content.AddMarkupContent(23, "\n            ");
                content.AddContent(24, AddServerText);
            }));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<SxSelect<AdminServer>>(25);
            builder.AddComponentParameter(26, "Items", _servers);
            // A null server shows as an empty string rather than throwing.
            builder.AddComponentParameter(27, "OptionText", (Func<AdminServer, string>)(s => s?.Name ?? string.Empty));
            builder.AddComponentParameter(28, "Placeholder", Placeholder);
            // Clearing is disabled, so the select itself never produces a null selection.
            builder.AddComponentParameter(29, "Clearable", false);
            builder.AddComponentParameter(30, "Width", Width);
            builder.AddComponentParameter(31, "Compact", Compact);
            builder.AddComponentParameter(32, "Value", _selectedServer);
            // Selections from the dropdown go through the _selectedServer setter. That keeps
            // two-way binding and the context service in step.
            builder.AddComponentParameter(33, "ValueChanged", EventCallback.Factory.Create<AdminServer>(this, value => { _selectedServer = value; }));
            // Each option is drawn by RenderServerOption rather than as plain text.
            builder.AddComponentParameter(34, "OptionTemplate", (RenderFragment<AdminServer>)(server => option => RenderServerOption(option, server)));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Builds one option row: type icon, then name over a type subtitle, then an optional Default
    /// badge. The server may be null, so every member access is null-conditional.
    /// </summary>
    private static void RenderServerOption(RenderTreeBuilder builder, AdminServer? server)
    {
        builder.OpenComponent<SxStack>(35);
        builder.AddComponentParameter(36, "Orientation", StackOrientation.Horizontal);
        builder.AddComponentParameter(37, "Gap", ControlSize.Small);
        builder.AddComponentParameter(38, "VerticalAlignment", VerticalAlignment.Center);
        builder.AddComponentParameter(39, "Style", "width: 100%;");
        builder.AddAttribute(40, "ChildContent", (RenderFragment)(row =>
        {
            row.OpenComponent<SxIcon>(41);
            row.AddComponentParameter(42, "Name", GetServerIcon(server));
            row.CloseComponent();
            row.AddMarkupContent(43, "\n                    ");
            row.OpenComponent<SxStack>(44);
            row.AddComponentParameter(45, "Orientation", StackOrientation.Vertical);
            row.AddComponentParameter(46, "Gap", ControlSize.None);
            row.AddComponentParameter(47, "Style", "flex: 1;");
            row.AddAttribute(48, "ChildContent", (RenderFragment)(details =>
            {
                details.OpenComponent<SxTypography>(49);
                details.AddComponentParameter(50, "Variant", TypographyVariant.Body);
                details.AddAttribute(51, "ChildContent", (RenderFragment)(title => title.AddContent(52, server?.Name)));
                details.CloseComponent();
                details.AddMarkupContent(53, "\n                        ");
                details.OpenComponent<SxTypography>(54);
                details.AddComponentParameter(55, "Variant", TypographyVariant.Caption);
                details.AddComponentParameter(56, "Class", "sx-admin-server-selector-subtitle");
                details.AddAttribute(57, "ChildContent", (RenderFragment)(subtitle =>
                {
                    subtitle.AddContent(58, GetServerTypeName(server));
                    // The realm suffix applies only to Keycloak servers with a non-empty
                    // DefaultRealm, giving a subtitle such as "Keycloak - realmA". Other types
                    // show only the type name.
                    if (server?.Type == ServerType.Keycloak && !string.IsNullOrEmpty(server.DefaultRealm))
                    {
                        subtitle.AddContent(59, " - ");
                        subtitle.AddContent(60, server.DefaultRealm);
                    }
                }));
                details.CloseComponent();
            }));
            row.CloseComponent();

            if (server?.IsDefault ?? false)
            {
                row.OpenComponent<SxBadge>(61);
                row.AddComponentParameter(62, "Appearance", BadgeAppearance.Important);
                // The auto left margin pushes the badge to the far right of the full-width row.
                row.AddComponentParameter(63, "Style", "margin-left: auto;");
                row.AddAttribute(64, "ChildContent", (RenderFragment)(badge => badge.AddContent(65, "Default")));
                row.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        await LoadServers();
    }

    /// <summary>
    /// Lets a parent holding a reference reload the list, for example after adding a server. It
    /// applies the current FilterByType.
    /// </summary>
    public async Task RefreshAsync()
    {
        await LoadServers();
    }

    private async Task LoadServers()
    {
        // Shows the spinner at once, before awaiting storage, so a manual refresh also displays
        // the loading state.
        _loading = true;
        StateHasChanged();

        var allServers = await ConfigStorage.GetServersAsync();

        if (FilterByType.HasValue)
        {
            _servers = allServers.Where(s => s.Type == FilterByType.Value).ToList();
        }
        else
        {
            // Without a filter, the list returned by storage is used directly.
            _servers = allServers;
        }

        // Auto-select default server
        if (AutoSelectDefault && Value == null && _servers.Count > 0)
        {
            var defaultServer = _servers.FirstOrDefault(s => s.IsDefault) ?? _servers.First();
            _selectedServer = defaultServer;
        }
        // If current selection is no longer valid, fallback to default
        else if (Value != null && !_servers.Any(s => s.Id == Value.Id))
        {
            _selectedServer = _servers.FirstOrDefault(s => s.IsDefault) ?? _servers.FirstOrDefault();
        }

        // Clearing the flag and re-rendering happens after any selection change, so the select
        // appears with the chosen value.
        _loading = false;
        StateHasChanged();
    }

    /// <summary>
    /// Declared async void because it is called from a property setter that cannot await. Only
    /// non-null servers reach SelectServerAsync.
    /// </summary>
    private async void OnSelectionChanged(AdminServer? server)
    {
        if (server != null)
        {
            await ContextService.SelectServerAsync(server, true);
        }
    }

    private async Task HandleAddServer()
    {
        await OnAddServerClick.InvokeAsync();
    }

    /// <summary>
    /// A null server, or a type not listed, falls to the generic "server" icon.
    /// </summary>
    private static string GetServerIcon(AdminServer? server) => server?.Type switch
    {
        ServerType.Keycloak => "key",
        ServerType.SharedProfile => "id-card",
        ServerType.BrinoRexApp => "globe",
        ServerType.DataServer => "database",
        _ => "server"
    };

    /// <summary>
    /// Mirrors GetServerIcon. A null server or an unlisted type shows "Unknown".
    /// </summary>
    private static string GetServerTypeName(AdminServer? server) => server?.Type switch
    {
        ServerType.Keycloak => "Keycloak",
        ServerType.SharedProfile => "SharedProfile",
        ServerType.BrinoRexApp => "BrinoRex App",
        ServerType.DataServer => "DataServer",
        _ => "Unknown"
    };
}
