/*
 * Renders, by building the render tree in code, the identity clients of the current realm on a
 * Keycloak server, with search, create, edit and delete. On initialization it subscribes to the
 * admin context's change event, initializes the context if needed, asks the provider factory for a
 * Keycloak provider and loads the clients. Every later context change repeats the provider lookup
 * and the reload. BuildRenderTree checks five states in order: context not initialized, no server,
 * a server that is not Keycloak, a provider error, and the working list with its three dialogs.
 * Each dialog is driven by private open flags and edit fields that the handlers fill before
 * showing it and the inputs bind back. Every successful write calls RefreshClients so the grid
 * reflects the server again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Services;
using BrinoRex.Identity.Admin.Keycloak.Models;
using BrinoRex.Identity.Admin.Keycloak.Operations;
using BrinoRex.Identity.Admin.Providers;
using BrinoRex.Identity.Admin.Services;

namespace BrinoRex.Blazor.Components.Admin;

/// <summary>
/// Connected client list component that manages identity client data and lifecycle operations.
/// Renders the client list and handles loading/CRUD operations.
/// </summary>
public class SxAdminClientListConnected : ComponentBase, IDisposable
{
    /// <summary>
    /// Injected by the framework before OnInitializedAsync runs; the default! initializers only
    /// silence nullable warnings. ToastService reports load, save and delete outcomes,
    /// ProviderFactory turns the current server into a provider, and ContextService supplies the
    /// server, the realm and the ContextChanged event this component listens to.
    /// </summary>
    [Inject] private ISxToastService ToastService { get; set; } = default!;
    [Inject] private IAdminProviderFactory ProviderFactory { get; set; } = default!;
    [Inject] private AdminContextService ContextService { get; set; } = default!;

    /// <summary>
    /// Header text displayed above the client list.
    /// </summary>
    [Parameter]
    public string HeaderText { get; set; } = "Client Management";

    /// <summary>
    /// Whether to show the Create button.
    /// </summary>
    [Parameter]
    public bool ShowCreateButton { get; set; } = true;

    /// <summary>
    /// Whether to show the Delete button.
    /// </summary>
    [Parameter]
    public bool ShowDeleteButton { get; set; } = true;

    /// <summary>
    /// Gets or sets additional CSS classes.
    /// </summary>
    [Parameter]
    public string? Class { get; set; }

    /// <summary>
    /// Gets or sets inline CSS styles.
    /// </summary>
    [Parameter]
    public string? Style { get; set; }

    /// <summary>
    /// Event callback when a client is created.
    /// </summary>
    [Parameter]
    public EventCallback OnClientCreate { get; set; }

    /// <summary>
    /// Event callback when a client is deleted.
    /// </summary>
    [Parameter]
    public EventCallback<ClientRepresentation> OnClientDeleted { get; set; }

    /// <summary>
    /// Starts true so the first render, which happens before OnInitializedAsync finishes, shows the
    /// loading spinner rather than the empty-list card.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Empty or whitespace-only text means no filter; FilteredClients then returns the whole list.
    /// </summary>
    private string _searchText = "";
    /// <summary>
    /// Last list loaded for the realm. RefreshClients assigns a new list on every load, and an
    /// empty list on failure or when there is no provider.
    /// </summary>
    private List<ClientRepresentation> _clients = new();

    /// <summary>
    /// Null whenever the current server is not Keycloak, the factory returned another provider
    /// type, or creating the provider threw. Every load and write checks for null and returns
    /// without doing anything in that case.
    /// </summary>
    private KeycloakAdminProvider? _keycloakProvider;
    /// <summary>
    /// Set only by InitializeProvider. When non-null, BuildRenderTree shows the error card with
    /// Retry instead of the list. Failed loads, saves and deletes report through toasts or dialog
    /// messages and leave this field alone.
    /// </summary>
    private string? _error;

    // Settings dialog state
    private bool _settingsDialogOpen;
    /// <summary>
    /// The object from _clients that the settings dialog edits. SaveClientChanges writes the edit
    /// fields into this same instance before sending it, and nothing resets it to null when the
    /// dialog closes.
    /// </summary>
    private ClientRepresentation? _selectedClient;
    /// <summary>
    /// _saving disables every input and both footer buttons of the settings dialog while the update
    /// call is awaited. _saveError holds the exception message shown at the top of that dialog.
    /// </summary>
    private bool _saving;
    private string? _saveError;

    // Edit model
    private string _editName = "";
    /// <summary>
    /// The edit fields are a working copy of the selected client. ViewClientSettings fills them,
    /// the inputs bind to them, and SaveClientChanges copies them back, so typing in the dialog
    /// never touches the client until Save.
    /// </summary>
    private string _editDescription = "";
    private bool _editEnabled = true;
    private string _editRootUrl = "";
    private string _editBaseUrl = "";
    /// <summary>
    /// Redirect URIs and web origins are held as one entry per line. ViewClientSettings joins the
    /// lists with newlines, and ParseLines splits them back into lists on save.
    /// </summary>
    private string _editRedirectUris = "";
    private string _editWebOrigins = "";
    private bool _editStandardFlow = true;
    private bool _editImplicitFlow;
    private bool _editServiceAccount;

    // Delete confirmation
    private bool _deleteDialogOpen;
    /// <summary>
    /// Remembered when the trash button of a row is clicked. It is cleared only after a successful
    /// delete; Cancel leaves it set until the next ConfirmDeleteClient overwrites it.
    /// </summary>
    private ClientRepresentation? _deletingClient;

    // Create dialog state
    private bool _createDialogOpen;
    /// <summary>
    /// _creating drives the spinner and the disabled buttons while CreateClient awaits the server.
    /// _createError holds the failure message shown inside the create dialog.
    /// </summary>
    private bool _creating;
    private string? _createError;
    private string _newClientId = "";
    private string _newClientName = "";
    /// <summary>
    /// CreateClient compares this value against the literal strings "public" and "bearer-only". The
    /// radio values in RenderCreateDialog must match them exactly, or the client is created as
    /// confidential.
    /// </summary>
    private string _newClientType = "public"; // "public", "confidential", "bearer-only"

    /// <summary>
    /// Computed on each access, and read several times per render: the empty check, the grid items
    /// and the count caption. With a filter it builds a new list each time. Without one it returns
    /// _clients itself.
    /// </summary>
    private List<ClientRepresentation> FilteredClients
    {
        get
        {
            // Matching is a case-insensitive substring test on ClientId or Name, and a null field
            // counts as no match. For example, a search for "web" keeps a client with ClientId
            // "my-web-app" and one named "Webshop", and drops one whose Name is null and whose
            // ClientId is "api".
            if (!string.IsNullOrWhiteSpace(_searchText))
            {
                return _clients.Where(c =>
                    (c.ClientId?.Contains(_searchText, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (c.Name?.Contains(_searchText, StringComparison.OrdinalIgnoreCase) ?? false)
                ).ToList();
            }
            return _clients;
        }
    }

    /// <summary>
    /// Every provider call passes this realm. When the context has no current realm, loads and
    /// writes go to "master".
    /// </summary>
    private string CurrentRealm => ContextService.CurrentRealm ?? "master";

    #region Rendering

    /// <summary>
    /// Each guard renders its own card and returns, so only one state appears at a time, and the
    /// list with its dialogs is reached only with an initialized context, a Keycloak server and no
    /// provider error. The sequence numbers are literal constants because Blazor diffs frames by
    /// sequence; they must stay stable and distinct inside each builder when markup is added or
    /// moved.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Shown while OnInitializedAsync is still awaiting ContextService.InitializeAsync, before
        // any provider exists.
        if (!ContextService.IsInitialized)
        {
            builder.OpenComponent<SxStack>(0);
            builder.AddComponentParameter(1, "Orientation", StackOrientation.Horizontal);
            builder.AddComponentParameter(2, "Gap", ControlSize.Small);
            builder.AddComponentParameter(3, "VerticalAlignment", VerticalAlignment.Center);
            builder.AddComponentParameter(4, "Style", "padding: 2rem;");
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<SxProgressRing>(6);
                stack.AddComponentParameter(7, "Size", "ControlSize.Small");
                stack.CloseComponent();
                stack.OpenComponent<SxTypography>(9);
                stack.AddAttribute(10, "ChildContent", (RenderFragment)(text => text.AddContent(11, "Initializing...")));
                stack.CloseComponent();
            }));
            builder.CloseComponent();
            return;
        }

        if (!ContextService.HasServer)
        {
            builder.OpenComponent<SxCard>(12);
            builder.AddAttribute(13, "ChildContent", (RenderFragment)(card =>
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
                    stack.OpenComponent<SxTypography>(24);
                    stack.AddComponentParameter(25, "Variant", TypographyVariant.H6);
                    stack.AddAttribute(26, "ChildContent", (RenderFragment)(text => text.AddContent(27, "No Server Selected")));
                    stack.CloseComponent();
                    stack.OpenComponent<SxTypography>(29);
                    stack.AddComponentParameter(30, "Variant", TypographyVariant.Body);
                    stack.AddComponentParameter(31, "Style", "color: var(--sx-color-neutral-foreground-3);");
                    stack.AddAttribute(32, "ChildContent", (RenderFragment)(text => text.AddContent(33, "Please select an identity server to manage clients.")));
                    stack.CloseComponent();
                }));
                card.CloseComponent();
            }));
            builder.CloseComponent();
            return;
        }

        // Any server type other than Keycloak lands here, including a null CurrentServer, because
        // the null-conditional comparison is then false.
        if (ContextService.CurrentServer?.Type != BrinoRex.Identity.Admin.Models.ServerType.Keycloak)
        {
            builder.OpenComponent<SxCard>(34);
            builder.AddAttribute(35, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<SxStack>(36);
                card.AddComponentParameter(37, "Orientation", StackOrientation.Vertical);
                card.AddComponentParameter(38, "Gap", ControlSize.Medium);
                card.AddComponentParameter(39, "HorizontalAlignment", HorizontalAlignment.Center);
                card.AddComponentParameter(40, "Style", "padding: 2rem;");
                card.AddAttribute(41, "ChildContent", (RenderFragment)(stack =>
                {
                    stack.OpenComponent<SxIcon>(42);
                    stack.AddComponentParameter(43, "Name", "window-maximize");
                    stack.AddComponentParameter(44, "Style", "font-size: 3rem; color: var(--sx-color-neutral-foreground-3);");
                    stack.CloseComponent();
                    stack.OpenComponent<SxTypography>(46);
                    stack.AddComponentParameter(47, "Variant", TypographyVariant.H6);
                    stack.AddAttribute(48, "ChildContent", (RenderFragment)(text => text.AddContent(49, "Client Management Not Available")));
                    stack.CloseComponent();
                    stack.OpenComponent<SxTypography>(51);
                    stack.AddComponentParameter(52, "Variant", TypographyVariant.Body);
                    stack.AddComponentParameter(53, "Style", "color: var(--sx-color-neutral-foreground-3);");
                    stack.AddAttribute(54, "ChildContent", (RenderFragment)(text => text.AddContent(55, "Client/Application management is only available for Keycloak servers.")));
                    stack.CloseComponent();
                    stack.OpenComponent<SxTypography>(57);
                    stack.AddComponentParameter(58, "Variant", TypographyVariant.Caption);
                    stack.AddComponentParameter(59, "Style", "color: var(--sx-color-neutral-foreground-3);");
                    stack.AddAttribute(60, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddContent(61, "Current server type: ");
                        // Writes the server type through AddContent, so it appears as the enum
                        // value's text.
                        text.AddContent(62, ContextService.CurrentServer?.Type);
                    }));
                    stack.CloseComponent();
                }));
                card.CloseComponent();
            }));
            builder.CloseComponent();
            return;
        }

        // Only provider creation failures reach this card. The Retry button rebuilds the provider
        // and reloads, which clears the card if the factory now succeeds.
        if (_error != null)
        {
            builder.OpenComponent<SxCard>(63);
            builder.AddAttribute(64, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<SxStack>(65);
                card.AddComponentParameter(66, "Orientation", StackOrientation.Vertical);
                card.AddComponentParameter(67, "Gap", ControlSize.Medium);
                card.AddComponentParameter(68, "HorizontalAlignment", HorizontalAlignment.Center);
                card.AddComponentParameter(69, "Style", "padding: 2rem;");
                card.AddAttribute(70, "ChildContent", (RenderFragment)(stack =>
                {
                    stack.OpenComponent<SxIcon>(71);
                    stack.AddComponentParameter(72, "Name", "circle-exclamation");
                    stack.AddComponentParameter(73, "Style", "font-size: 3rem; color: var(--sx-colorPaletteRedForeground1);");
                    stack.CloseComponent();
                    stack.OpenComponent<SxTypography>(75);
                    stack.AddComponentParameter(76, "Variant", TypographyVariant.H6);
                    stack.AddAttribute(77, "ChildContent", (RenderFragment)(text => text.AddContent(78, "Error")));
                    stack.CloseComponent();
                    stack.OpenComponent<SxTypography>(80);
                    stack.AddComponentParameter(81, "Variant", TypographyVariant.Body);
                    stack.AddComponentParameter(82, "Style", "color: var(--sx-color-neutral-foreground-3);");
                    stack.AddAttribute(83, "ChildContent", (RenderFragment)(text => text.AddContent(84, _error)));
                    stack.CloseComponent();
                    stack.OpenComponent<SxButton>(86);
                    stack.AddComponentParameter(87, "Appearance", ButtonAppearance.Outline);
                    // Created with this component as receiver, so Blazor re-renders the component
                    // once Retry's task completes.
                    stack.AddComponentParameter(88, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Retry));
                    stack.AddAttribute(89, "ChildContent", (RenderFragment)(button =>
                    {
                        button.OpenComponent<SxIcon>(90);
                        button.AddComponentParameter(91, "Name", "arrows-rotate");
                        button.CloseComponent();
                        button.AddContent(92, "Retry");
                    }));
                    stack.CloseComponent();
                }));
                card.CloseComponent();
            }));
            builder.CloseComponent();
            return;
        }

        // Class is appended after a space. When Class is null the concatenation yields the base
        // class followed by a trailing space, and the style attribute gets Style as given.
        builder.OpenElement(93, "div");
        builder.AddAttribute(94, "class", "sx-admin-client-list-connected " + Class);
        builder.AddAttribute(95, "style", Style);

        builder.OpenComponent<SxStack>(96);
        builder.AddComponentParameter(97, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(98, "Gap", ControlSize.Medium);
        builder.AddAttribute(99, "ChildContent", (RenderFragment)RenderClientList);
        builder.CloseComponent();

        // The three dialogs are always in the tree and are shown or hidden through their Visible
        // parameters. Their field values therefore survive between openings until the open methods
        // reset them.
        RenderSettingsDialog(builder);
        RenderDeleteDialog(builder);
        RenderCreateDialog(builder);

        builder.CloseElement();
    }

    /// <summary>
    /// Draws the header row, then the search box, then exactly one of the loading row, the empty
    /// card or the grid with its count caption. The search box stays visible in all three cases.
    /// </summary>
    private void RenderClientList(RenderTreeBuilder content)
    {
        content.OpenComponent<SxStack>(100);
        content.AddComponentParameter(101, "Orientation", StackOrientation.Horizontal);
        content.AddComponentParameter(102, "Gap", ControlSize.Medium);
        content.AddComponentParameter(103, "VerticalAlignment", VerticalAlignment.Center);
        content.AddAttribute(104, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<SxTypography>(105);
            header.AddComponentParameter(106, "Variant", TypographyVariant.H5);
            header.AddComponentParameter(107, "Style", "flex: 1;");
            header.AddAttribute(108, "ChildContent", (RenderFragment)(text => text.AddContent(109, HeaderText)));
            header.CloseComponent();

            header.OpenComponent<SxButton>(111);
            header.AddComponentParameter(112, "Appearance", ButtonAppearance.Outline);
            header.AddComponentParameter(113, "Size", ControlSize.Small);
            header.AddComponentParameter(114, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshClients));
            // Disabled while a load is running, so the button cannot start a second
            // GetClientsAsync on top of one already in flight.
            header.AddComponentParameter(115, "Disabled", _loading);
            header.AddAttribute(116, "ChildContent", (RenderFragment)(button =>
            {
                button.OpenComponent<SxIcon>(117);
                button.AddComponentParameter(118, "Name", "arrows-rotate");
                button.CloseComponent();
                button.AddContent(119, "Refresh");
            }));
            header.CloseComponent();

            // ShowCreateButton hides only this button. The create dialog and its handlers stay in
            // place and are simply never opened.
            if (ShowCreateButton)
            {
                header.OpenComponent<SxButton>(120);
                header.AddComponentParameter(121, "Appearance", ButtonAppearance.Accent);
                header.AddComponentParameter(122, "Size", ControlSize.Small);
                header.AddComponentParameter(123, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreateClientDialog));
                header.AddAttribute(124, "ChildContent", (RenderFragment)(button =>
                {
                    button.OpenComponent<SxIcon>(125);
                    button.AddComponentParameter(126, "Name", "plus");
                    button.CloseComponent();
                    button.AddContent(127, "Add Client");
                }));
                header.CloseComponent();
            }
        }));
        content.CloseComponent();

        content.OpenComponent<SxSearch>(129);
        content.AddComponentParameter(130, "Placeholder", "Search clients by ID or name...");
        content.AddComponentParameter(131, "Style", "max-width: 400px;");
        content.AddComponentParameter(132, "Value", _searchText);
        // The handler only stores the text. Because the callback targets this component, Blazor
        // re-renders it afterwards, and FilteredClients applies the new filter during that render.
        content.AddComponentParameter(133, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _searchText = value; }));
        content.CloseComponent();

        // Returns right after the spinner, so neither the empty card nor the grid is built while
        // _loading is true.
        if (_loading)
        {
            content.OpenComponent<SxStack>(134);
            content.AddComponentParameter(135, "Orientation", StackOrientation.Horizontal);
            content.AddComponentParameter(136, "Gap", ControlSize.Small);
            content.AddComponentParameter(137, "VerticalAlignment", VerticalAlignment.Center);
            content.AddAttribute(138, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<SxProgressRing>(139);
                stack.AddComponentParameter(140, "Size", "ControlSize.Small");
                stack.CloseComponent();
                stack.OpenComponent<SxTypography>(142);
                stack.AddAttribute(143, "ChildContent", (RenderFragment)(text => text.AddContent(144, "Loading clients...")));
                stack.CloseComponent();
            }));
            content.CloseComponent();
            return;
        }

        // Reached both when the realm has no clients and when the filter removes every one. The
        // heading and the extra hint depend on whether any search text was entered.
        if (FilteredClients.Count == 0)
        {
            content.OpenComponent<SxCard>(145);
            content.AddAttribute(146, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<SxStack>(147);
                card.AddComponentParameter(148, "Orientation", StackOrientation.Vertical);
                card.AddComponentParameter(149, "Gap", ControlSize.Medium);
                card.AddComponentParameter(150, "HorizontalAlignment", HorizontalAlignment.Center);
                card.AddComponentParameter(151, "Style", "padding: 2rem;");
                card.AddAttribute(152, "ChildContent", (RenderFragment)(stack =>
                {
                    stack.OpenComponent<SxIcon>(153);
                    stack.AddComponentParameter(154, "Name", "window-maximize");
                    stack.AddComponentParameter(155, "Style", "font-size: 3rem; color: var(--sx-color-neutral-foreground-3);");
                    stack.CloseComponent();
                    stack.OpenComponent<SxTypography>(157);
                    stack.AddComponentParameter(158, "Variant", TypographyVariant.H6);
                    stack.AddAttribute(159, "ChildContent", (RenderFragment)(text =>
                        text.AddContent(160, string.IsNullOrEmpty(_searchText) ? "No clients found" : "No clients match your search")));
                    stack.CloseComponent();
                    if (string.IsNullOrEmpty(_searchText))
                    {
                        stack.OpenComponent<SxTypography>(161);
                        stack.AddComponentParameter(162, "Variant", TypographyVariant.Body);
                        stack.AddComponentParameter(163, "Style", "color: var(--sx-color-neutral-foreground-3);");
                        stack.AddAttribute(164, "ChildContent", (RenderFragment)(text =>
                            text.AddContent(165, "Clients represent applications that can request authentication.")));
                        stack.CloseComponent();
                    }
                }));
                card.CloseComponent();
            }));
            content.CloseComponent();
            return;
        }

        content.OpenComponent<SxDataGrid<ClientRepresentation>>(166);
        // The grid receives the filtered list as an IQueryable, so sorting on the sortable column
        // happens on this in-memory snapshot rather than on the server.
        content.AddComponentParameter(167, "Items", FilteredClients.AsQueryable());
        content.AddComponentParameter(168, "ShowHover", true);
        content.AddComponentParameter(169, "RowSize", DataGridRowSize.Medium);
        content.AddComponentParameter(170, "Style", "min-height: 200px;");
        content.AddAttribute(171, "ChildContent", (RenderFragment)RenderClientColumns);
        content.CloseComponent();

        // Compares the filtered count with the full count. For example, 12 loaded clients with 3
        // matching the search gives "Showing 3 of 12 clients".
        content.OpenComponent<SxTypography>(257);
        content.AddComponentParameter(258, "Variant", TypographyVariant.Caption);
        content.AddAttribute(259, "ChildContent", (RenderFragment)(text =>
        {
            text.AddContent(260, "Showing ");
            text.AddContent(261, FilteredClients.Count);
            text.AddContent(262, " of ");
            text.AddContent(263, _clients.Count);
            text.AddContent(264, " clients");
        }));
        content.CloseComponent();
    }

    /// <summary>
    /// Defines the grid columns: icon, client ID, name, protocol, type, status and row actions.
    /// Each template column receives the row's ClientRepresentation and reads only its flags and
    /// strings.
    /// </summary>
    private void RenderClientColumns(RenderTreeBuilder columns)
    {
        columns.OpenComponent<SxTemplateColumn<ClientRepresentation>>(172);
        columns.AddComponentParameter(173, "Title", "");
        columns.AddComponentParameter(174, "Width", "50px");
        columns.AddAttribute(175, "ChildContent", (RenderFragment<ClientRepresentation>)(client => cell =>
        {
            cell.OpenElement(176, "div");
            // A disabled client gets the extra sx-is-disabled class. An enabled one gets the base
            // class plus a trailing space, since the conditional yields an empty string.
            cell.AddAttribute(177, "class", "sx-admin-client-icon " + (client.Enabled ? "" : "sx-is-disabled"));
            cell.OpenComponent<SxIcon>(178);
            cell.AddComponentParameter(179, "Name", GetClientIcon(client));
            cell.CloseComponent();
            cell.CloseElement();
        }));
        columns.CloseComponent();

        columns.OpenComponent<SxPropertyColumn<ClientRepresentation, string>>(181);
        // The only sortable column. The grid reads ClientId through this expression, and the cast
        // gives the parameter its exact expression type.
        columns.AddComponentParameter(182, "Property", (Expression<Func<ClientRepresentation, string>>)(c => c.ClientId));
        columns.AddComponentParameter(183, "Title", "Client ID");
        columns.AddComponentParameter(184, "Sortable", (bool?)true);
        columns.CloseComponent();

        columns.OpenComponent<SxTemplateColumn<ClientRepresentation>>(186);
        columns.AddComponentParameter(187, "Title", "Name");
        columns.AddAttribute(188, "ChildContent", (RenderFragment<ClientRepresentation>)(client => cell =>
        {
            // An empty or null name renders a muted dash, so the cell never looks missing.
            if (!string.IsNullOrEmpty(client.Name))
            {
                cell.AddContent(189, client.Name);
            }
            else
            {
                cell.AddMarkupContent(190, "<span style=\"color: var(--sx-color-neutral-foreground-3);\">-</span>");
            }
        }));
        columns.CloseComponent();

        columns.OpenComponent<SxTemplateColumn<ClientRepresentation>>(192);
        columns.AddComponentParameter(193, "Title", "Protocol");
        columns.AddComponentParameter(194, "Width", "120px");
        columns.AddAttribute(195, "ChildContent", (RenderFragment<ClientRepresentation>)(client => cell =>
        {
            cell.OpenComponent<SxBadge>(196);
            cell.AddComponentParameter(197, "Appearance", BadgeAppearance.Lightweight);
            // A null protocol is shown as "openid-connect", the same value CreateClient writes for
            // new clients.
            cell.AddAttribute(198, "ChildContent", (RenderFragment)(badge => badge.AddContent(199, client.Protocol ?? "openid-connect")));
            cell.CloseComponent();
        }));
        columns.CloseComponent();

        columns.OpenComponent<SxTemplateColumn<ClientRepresentation>>(201);
        columns.AddComponentParameter(202, "Title", "Type");
        columns.AddComponentParameter(203, "Width", "140px");
        columns.AddAttribute(204, "ChildContent", (RenderFragment<ClientRepresentation>)(client => cell =>
        {
            // PublicClient is tested first, then BearerOnly, and a client with neither flag is
            // labelled Confidential. This matches the three choices offered in the create dialog.
            if (client.PublicClient)
            {
                cell.OpenComponent<SxBadge>(205);
                cell.AddComponentParameter(206, "Appearance", BadgeAppearance.Informational);
                cell.AddAttribute(207, "ChildContent", (RenderFragment)(badge => badge.AddContent(208, "Public")));
                cell.CloseComponent();
            }
            else if (client.BearerOnly)
            {
                cell.OpenComponent<SxBadge>(209);
                cell.AddComponentParameter(210, "Appearance", BadgeAppearance.Important);
                cell.AddAttribute(211, "ChildContent", (RenderFragment)(badge => badge.AddContent(212, "Bearer Only")));
                cell.CloseComponent();
            }
            else
            {
                cell.OpenComponent<SxBadge>(213);
                cell.AddComponentParameter(214, "Appearance", BadgeAppearance.Lightweight);
                cell.AddAttribute(215, "ChildContent", (RenderFragment)(badge => badge.AddContent(216, "Confidential")));
                cell.CloseComponent();
            }
        }));
        columns.CloseComponent();

        columns.OpenComponent<SxTemplateColumn<ClientRepresentation>>(218);
        columns.AddComponentParameter(219, "Title", "Status");
        columns.AddComponentParameter(220, "Width", "100px");
        columns.AddAttribute(221, "ChildContent", (RenderFragment<ClientRepresentation>)(client => cell =>
        {
            // Picks the green or red badge from Enabled alone. The colours come from inline styles
            // over the Neutral appearance.
            if (client.Enabled)
            {
                cell.OpenComponent<SxBadge>(222);
                cell.AddComponentParameter(223, "Appearance", BadgeAppearance.Neutral);
                cell.AddComponentParameter(224, "Style", "background-color: var(--sx-colorPaletteGreenBackground2); color: var(--sx-colorPaletteGreenForeground1);");
                cell.AddAttribute(225, "ChildContent", (RenderFragment)(badge => badge.AddContent(226, "Enabled")));
                cell.CloseComponent();
            }
            else
            {
                cell.OpenComponent<SxBadge>(227);
                cell.AddComponentParameter(228, "Appearance", BadgeAppearance.Neutral);
                cell.AddComponentParameter(229, "Style", "background-color: var(--sx-colorPaletteRedBackground2); color: var(--sx-colorPaletteRedForeground1);");
                cell.AddAttribute(230, "ChildContent", (RenderFragment)(badge => badge.AddContent(231, "Disabled")));
                cell.CloseComponent();
            }
        }));
        columns.CloseComponent();

        columns.OpenComponent<SxTemplateColumn<ClientRepresentation>>(233);
        columns.AddComponentParameter(234, "Title", "");
        columns.AddComponentParameter(235, "Width", "150px");
        // Each lambda captures the row's own client object, so clicking opens settings or delete
        // for that exact instance from _clients.
        columns.AddAttribute(236, "ChildContent", (RenderFragment<ClientRepresentation>)(client => cell =>
        {
            cell.OpenComponent<SxStack>(237);
            cell.AddComponentParameter(238, "Orientation", StackOrientation.Horizontal);
            cell.AddComponentParameter(239, "Gap", ControlSize.Small);
            cell.AddAttribute(240, "ChildContent", (RenderFragment)(actions =>
            {
                actions.OpenComponent<SxButton>(241);
                actions.AddComponentParameter(242, "Appearance", ButtonAppearance.Stealth);
                actions.AddComponentParameter(243, "Size", ControlSize.Small);
                actions.AddComponentParameter(244, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ViewClientSettings(client)));
                actions.AddComponentParameter(245, "Title", "Settings");
                actions.AddAttribute(246, "ChildContent", (RenderFragment)(button =>
                {
                    button.OpenComponent<SxIcon>(247);
                    button.AddComponentParameter(248, "Name", "gear");
                    button.CloseComponent();
                }));
                actions.CloseComponent();

                // ShowDeleteButton removes only the trash button. The settings button is always
                // present.
                if (ShowDeleteButton)
                {
                    actions.OpenComponent<SxButton>(249);
                    actions.AddComponentParameter(250, "Appearance", ButtonAppearance.Stealth);
                    actions.AddComponentParameter(251, "Size", ControlSize.Small);
                    actions.AddComponentParameter(252, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmDeleteClient(client)));
                    actions.AddComponentParameter(253, "Title", "Delete");
                    actions.AddAttribute(254, "ChildContent", (RenderFragment)(button =>
                    {
                        button.OpenComponent<SxIcon>(255);
                        button.AddComponentParameter(256, "Name", "trash");
                        button.CloseComponent();
                    }));
                    actions.CloseComponent();
                }
            }));
            cell.CloseComponent();
        }));
        columns.CloseComponent();
    }

    /// <summary>
    /// Builds the edit dialog. The title concatenates the selected ClientId, which gives just "Edit
    /// Client: " before any client has been selected.
    /// </summary>
    private void RenderSettingsDialog(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxDialog>(266);
        builder.AddComponentParameter(267, "Title", "Edit Client: " + _selectedClient?.ClientId);
        builder.AddComponentParameter(268, "Width", "700px");
        builder.AddComponentParameter(269, "Visible", _settingsDialogOpen);
        // Keeps _settingsDialogOpen in step when the dialog reports a visibility change itself.
        // This path leaves _saveError as it is, but ViewClientSettings clears it on the next
        // opening.
        builder.AddComponentParameter(270, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => { _settingsDialogOpen = value; }));
        builder.AddAttribute(271, "ChildContent", (RenderFragment)(dialog =>
        {
            // Before the first client is chosen, the dialog body is empty. This also lets the
            // inner fragments read _selectedClient without null checks.
            if (_selectedClient is null)
            {
                return;
            }

            dialog.OpenComponent<SxStack>(272);
            dialog.AddComponentParameter(273, "Orientation", StackOrientation.Vertical);
            dialog.AddComponentParameter(274, "Gap", ControlSize.Medium);
            dialog.AddAttribute(275, "ChildContent", (RenderFragment)(form =>
            {
                // The last save failure is shown above the form. It stays until the next save
                // attempt, Cancel, or a new opening clears it.
                if (!string.IsNullOrWhiteSpace(_saveError))
                {
                    form.OpenComponent<SxMessageBar>(276);
                    form.AddComponentParameter(277, "Intent", MessageIntent.Error);
                    form.AddAttribute(278, "ChildContent", (RenderFragment)(message => message.AddContent(279, _saveError)));
                    form.CloseComponent();
                }

                // Basic information
                form.OpenComponent<SxStack>(280);
                form.AddComponentParameter(281, "Orientation", StackOrientation.Vertical);
                form.AddComponentParameter(282, "Gap", ControlSize.Small);
                form.AddAttribute(283, "ChildContent", (RenderFragment)(section =>
                {
                    section.OpenComponent<SxTypography>(284);
                    section.AddComponentParameter(285, "Variant", TypographyVariant.BodyStrong);
                    section.AddAttribute(286, "ChildContent", (RenderFragment)(text => text.AddContent(287, "Basic Information")));
                    section.CloseComponent();

                    section.OpenComponent<SxGrid>(289);
                    section.AddComponentParameter(290, "Columns", "2");
                    section.AddComponentParameter(291, "Gap", (ControlSize?)ControlSize.Medium);
                    section.AddAttribute(292, "ChildContent", (RenderFragment)(grid =>
                    {
                        grid.OpenComponent<SxStack>(293);
                        grid.AddComponentParameter(294, "Orientation", StackOrientation.Vertical);
                        grid.AddComponentParameter(295, "Gap", ControlSize.None);
                        grid.AddAttribute(296, "ChildContent", (RenderFragment)(field =>
                        {
                            field.OpenComponent<SxTypography>(297);
                            field.AddComponentParameter(298, "Variant", TypographyVariant.Caption);
                            field.AddAttribute(299, "ChildContent", (RenderFragment)(text => text.AddContent(300, "Client ID (read-only)")));
                            field.CloseComponent();
                            field.OpenComponent<SxTypography>(302);
                            field.AddComponentParameter(303, "Variant", TypographyVariant.Body);
                            // Client ID and protocol are displayed but never edited.
                            // SaveClientChanges sends them back unchanged from the selected
                            // object.
                            field.AddAttribute(304, "ChildContent", (RenderFragment)(text => text.AddContent(305, _selectedClient.ClientId)));
                            field.CloseComponent();
                        }));
                        grid.CloseComponent();

                        grid.OpenComponent<SxStack>(307);
                        grid.AddComponentParameter(308, "Orientation", StackOrientation.Vertical);
                        grid.AddComponentParameter(309, "Gap", ControlSize.None);
                        grid.AddAttribute(310, "ChildContent", (RenderFragment)(field =>
                        {
                            field.OpenComponent<SxTypography>(311);
                            field.AddComponentParameter(312, "Variant", TypographyVariant.Caption);
                            field.AddAttribute(313, "ChildContent", (RenderFragment)(text => text.AddContent(314, "Protocol (read-only)")));
                            field.CloseComponent();
                            field.OpenComponent<SxTypography>(316);
                            field.AddComponentParameter(317, "Variant", TypographyVariant.Body);
                            field.AddAttribute(318, "ChildContent", (RenderFragment)(text => text.AddContent(319, _selectedClient.Protocol ?? "openid-connect")));
                            field.CloseComponent();
                        }));
                        grid.CloseComponent();
                    }));
                    section.CloseComponent();

                    section.OpenComponent<SxInput>(321);
                    section.AddComponentParameter(322, "Label", "Name");
                    section.AddComponentParameter(323, "Placeholder", "Enter display name...");
                    // Every input is disabled while saving. The edit fields are copied into the
                    // client before the update call is awaited, so changes typed during a save
                    // would not be sent.
                    section.AddComponentParameter(324, "Disabled", _saving);
                    section.AddComponentParameter(325, "Value", _editName);
                    section.AddComponentParameter(326, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _editName = value; }));
                    section.CloseComponent();

                    section.OpenComponent<SxTextArea>(328);
                    section.AddComponentParameter(329, "Label", "Description");
                    section.AddComponentParameter(330, "Placeholder", "Enter description...");
                    section.AddComponentParameter(331, "Rows", (int?)2);
                    section.AddComponentParameter(332, "Disabled", _saving);
                    section.AddComponentParameter(333, "Value", _editDescription);
                    section.AddComponentParameter(334, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _editDescription = value; }));
                    section.CloseComponent();

                    section.OpenComponent<SxCheckbox>(336);
                    section.AddComponentParameter(337, "Label", "Enabled");
                    section.AddComponentParameter(338, "Disabled", _saving);
                    section.AddComponentParameter(339, "Value", _editEnabled);
                    section.AddComponentParameter(340, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => { _editEnabled = value; }));
                    section.CloseComponent();
                }));
                form.CloseComponent();

                form.OpenComponent<SxDivider>(342);
                form.CloseComponent();

                // URLs
                form.OpenComponent<SxStack>(344);
                form.AddComponentParameter(345, "Orientation", StackOrientation.Vertical);
                form.AddComponentParameter(346, "Gap", ControlSize.Small);
                form.AddAttribute(347, "ChildContent", (RenderFragment)(section =>
                {
                    section.OpenComponent<SxTypography>(348);
                    section.AddComponentParameter(349, "Variant", TypographyVariant.BodyStrong);
                    section.AddAttribute(350, "ChildContent", (RenderFragment)(text => text.AddContent(351, "URLs")));
                    section.CloseComponent();

                    section.OpenComponent<SxInput>(353);
                    section.AddComponentParameter(354, "Label", "Root URL");
                    section.AddComponentParameter(355, "Placeholder", "https://example.com");
                    section.AddComponentParameter(356, "Disabled", _saving);
                    section.AddComponentParameter(357, "Value", _editRootUrl);
                    section.AddComponentParameter(358, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _editRootUrl = value; }));
                    section.CloseComponent();

                    section.OpenComponent<SxInput>(360);
                    section.AddComponentParameter(361, "Label", "Base URL");
                    section.AddComponentParameter(362, "Placeholder", "/app");
                    section.AddComponentParameter(363, "Disabled", _saving);
                    section.AddComponentParameter(364, "Value", _editBaseUrl);
                    section.AddComponentParameter(365, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _editBaseUrl = value; }));
                    section.CloseComponent();

                    section.OpenComponent<SxTextArea>(367);
                    section.AddComponentParameter(368, "Label", "Redirect URIs (one per line)");
                    // The placeholder shows the one-per-line format that ParseLines expects. A
                    // wildcard entry is kept as typed.
                    section.AddComponentParameter(369, "Placeholder", "https://example.com/callback\nhttps://localhost:5000/*");
                    section.AddComponentParameter(370, "Rows", (int?)3);
                    section.AddComponentParameter(371, "Disabled", _saving);
                    section.AddComponentParameter(372, "Value", _editRedirectUris);
                    section.AddComponentParameter(373, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _editRedirectUris = value; }));
                    section.CloseComponent();

                    section.OpenComponent<SxTextArea>(375);
                    section.AddComponentParameter(376, "Label", "Web Origins (one per line)");
                    // Each line becomes one web origin after ParseLines trims it. The "+" line in
                    // the placeholder is passed through like any other entry.
                    section.AddComponentParameter(377, "Placeholder", "https://example.com\n+");
                    section.AddComponentParameter(378, "Rows", (int?)2);
                    section.AddComponentParameter(379, "Disabled", _saving);
                    section.AddComponentParameter(380, "Value", _editWebOrigins);
                    section.AddComponentParameter(381, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _editWebOrigins = value; }));
                    section.CloseComponent();
                }));
                form.CloseComponent();

                form.OpenComponent<SxDivider>(383);
                form.CloseComponent();

                // Capabilities
                form.OpenComponent<SxStack>(385);
                form.AddComponentParameter(386, "Orientation", StackOrientation.Vertical);
                form.AddComponentParameter(387, "Gap", ControlSize.Small);
                form.AddAttribute(388, "ChildContent", (RenderFragment)(section =>
                {
                    section.OpenComponent<SxTypography>(389);
                    section.AddComponentParameter(390, "Variant", TypographyVariant.BodyStrong);
                    section.AddAttribute(391, "ChildContent", (RenderFragment)(text => text.AddContent(392, "Capabilities")));
                    section.CloseComponent();

                    section.OpenComponent<SxStack>(394);
                    section.AddComponentParameter(395, "Orientation", StackOrientation.Vertical);
                    section.AddComponentParameter(396, "Gap", ControlSize.XSmall);
                    section.AddAttribute(397, "ChildContent", (RenderFragment)(options =>
                    {
                        // The three checkboxes map one-to-one onto StandardFlowEnabled,
                        // ImplicitFlowEnabled and ServiceAccountsEnabled when SaveClientChanges
                        // copies the fields back.
                        options.OpenComponent<SxCheckbox>(398);
                        options.AddComponentParameter(399, "Label", "Standard Flow (Authorization Code)");
                        options.AddComponentParameter(400, "Disabled", _saving);
                        options.AddComponentParameter(401, "Value", _editStandardFlow);
                        options.AddComponentParameter(402, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => { _editStandardFlow = value; }));
                        options.CloseComponent();

                        options.OpenComponent<SxCheckbox>(404);
                        options.AddComponentParameter(405, "Label", "Implicit Flow");
                        options.AddComponentParameter(406, "Disabled", _saving);
                        options.AddComponentParameter(407, "Value", _editImplicitFlow);
                        options.AddComponentParameter(408, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => { _editImplicitFlow = value; }));
                        options.CloseComponent();

                        options.OpenComponent<SxCheckbox>(410);
                        options.AddComponentParameter(411, "Label", "Service Account Enabled");
                        options.AddComponentParameter(412, "Disabled", _saving);
                        options.AddComponentParameter(413, "Value", _editServiceAccount);
                        options.AddComponentParameter(414, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => { _editServiceAccount = value; }));
                        options.CloseComponent();
                    }));
                    section.CloseComponent();
                }));
                form.CloseComponent();
            }));
            dialog.CloseComponent();
        }));
        // While saving, a progress ring appears before the buttons and both buttons are disabled,
        // so the dialog cannot be cancelled or saved twice through the footer.
        builder.AddAttribute(415, "Footer", (RenderFragment)(footer =>
        {
            if (_saving)
            {
                footer.OpenComponent<SxProgressRing>(416);
                footer.AddComponentParameter(417, "Size", "ControlSize.Small");
                footer.CloseComponent();
            }

            footer.OpenComponent<SxButton>(418);
            footer.AddComponentParameter(419, "Appearance", ButtonAppearance.Outline);
            // Cancel only hides the dialog and clears the error. The edit fields keep their values
            // until ViewClientSettings overwrites them on the next opening.
            footer.AddComponentParameter(420, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseSettingsDialog));
            footer.AddComponentParameter(421, "Disabled", _saving);
            footer.AddAttribute(422, "ChildContent", (RenderFragment)(button => button.AddContent(423, "Cancel")));
            footer.CloseComponent();

            footer.OpenComponent<SxButton>(425);
            footer.AddComponentParameter(426, "Appearance", ButtonAppearance.Accent);
            footer.AddComponentParameter(427, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveClientChanges));
            footer.AddComponentParameter(428, "Disabled", _saving);
            footer.AddAttribute(429, "ChildContent", (RenderFragment)(button =>
            {
                button.OpenComponent<SxIcon>(430);
                button.AddComponentParameter(431, "Name", "floppy-disk");
                button.CloseComponent();
                button.AddContent(432, "Save");
            }));
            footer.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the confirmation dialog. It names _deletingClient through a null-conditional, so an
    /// empty name renders if the dialog is ever shown without a client.
    /// </summary>
    private void RenderDeleteDialog(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxDialog>(434);
        builder.AddComponentParameter(435, "Title", "Delete Client");
        builder.AddComponentParameter(436, "Visible", _deleteDialogOpen);
        builder.AddComponentParameter(437, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => { _deleteDialogOpen = value; }));
        builder.AddAttribute(438, "ChildContent", (RenderFragment)(dialog =>
        {
            dialog.OpenComponent<SxStack>(439);
            dialog.AddComponentParameter(440, "Orientation", StackOrientation.Vertical);
            dialog.AddComponentParameter(441, "Gap", ControlSize.Medium);
            dialog.AddAttribute(442, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<SxMessageBar>(443);
                stack.AddComponentParameter(444, "Intent", MessageIntent.Error);
                stack.AddAttribute(445, "ChildContent", (RenderFragment)(message =>
                {
                    message.OpenComponent<SxIcon>(446);
                    message.AddComponentParameter(447, "Name", "triangle-exclamation");
                    message.CloseComponent();
                    message.AddContent(448, "This action cannot be undone.");
                }));
                stack.CloseComponent();

                stack.OpenComponent<SxTypography>(450);
                stack.AddComponentParameter(451, "Variant", TypographyVariant.Body);
                stack.AddAttribute(452, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(453, "Are you sure you want to delete the client ");
                    text.OpenElement(454, "strong");
                    text.AddContent(455, _deletingClient?.ClientId);
                    text.CloseElement();
                    text.AddContent(456, "?");
                }));
                stack.CloseComponent();

                stack.OpenComponent<SxMessageBar>(458);
                stack.AddComponentParameter(459, "Intent", MessageIntent.Warning);
                stack.AddAttribute(460, "ChildContent", (RenderFragment)(message =>
                {
                    message.OpenComponent<SxIcon>(461);
                    message.AddComponentParameter(462, "Name", "info-circle");
                    message.CloseComponent();
                    message.AddContent(463, "All client roles and configurations will be permanently deleted.");
                }));
                stack.CloseComponent();
            }));
            dialog.CloseComponent();
        }));
        builder.AddAttribute(464, "Footer", (RenderFragment)(footer =>
        {
            footer.OpenComponent<SxButton>(465);
            footer.AddComponentParameter(466, "Appearance", ButtonAppearance.Outline);
            // Only hides the dialog. _deletingClient stays set, and DeleteClient would still act
            // on it if invoked later.
            footer.AddComponentParameter(467, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _deleteDialogOpen = false; }));
            footer.AddAttribute(468, "ChildContent", (RenderFragment)(button => button.AddContent(469, "Cancel")));
            footer.CloseComponent();

            footer.OpenComponent<SxButton>(471);
            footer.AddComponentParameter(472, "Appearance", ButtonAppearance.Accent);
            // This Delete button has no disabled state, so it stays clickable while DeleteClient
            // is awaiting the server.
            footer.AddComponentParameter(473, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteClient));
            footer.AddAttribute(474, "ChildContent", (RenderFragment)(button =>
            {
                button.OpenComponent<SxIcon>(475);
                button.AddComponentParameter(476, "Name", "trash");
                button.CloseComponent();
                button.AddContent(477, "Delete");
            }));
            footer.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the create form. OpenCreateClientDialog resets all of its fields, so each opening
    /// starts from an empty ID, an empty name and the public type.
    /// </summary>
    private void RenderCreateDialog(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxDialog>(479);
        builder.AddComponentParameter(480, "Title", "Add Client");
        builder.AddComponentParameter(481, "Width", "600px");
        builder.AddComponentParameter(482, "Visible", _createDialogOpen);
        builder.AddComponentParameter(483, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => { _createDialogOpen = value; }));
        builder.AddAttribute(484, "ChildContent", (RenderFragment)(dialog =>
        {
            dialog.OpenComponent<SxStack>(485);
            dialog.AddComponentParameter(486, "Orientation", StackOrientation.Vertical);
            dialog.AddComponentParameter(487, "Gap", ControlSize.Medium);
            dialog.AddAttribute(488, "ChildContent", (RenderFragment)(form =>
            {
                form.OpenComponent<SxInput>(489);
                form.AddComponentParameter(490, "Label", "Client ID");
                form.AddComponentParameter(491, "Placeholder", "Enter a unique client ID...");
                // The Create button's disabled state depends on _newClientId. That state refreshes
                // only when this input reports a new value through ValueChanged.
                form.AddComponentParameter(492, "Required", true);
                form.AddComponentParameter(493, "Immediate", true);
                form.AddComponentParameter(494, "Value", _newClientId);
                form.AddComponentParameter(495, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _newClientId = value; }));
                form.CloseComponent();

                form.OpenComponent<SxInput>(497);
                form.AddComponentParameter(498, "Label", "Name");
                form.AddComponentParameter(499, "Placeholder", "Enter a display name (optional)...");
                form.AddComponentParameter(500, "Value", _newClientName);
                form.AddComponentParameter(501, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _newClientName = value; }));
                form.CloseComponent();

                form.OpenComponent<SxStack>(503);
                form.AddComponentParameter(504, "Orientation", StackOrientation.Vertical);
                form.AddComponentParameter(505, "Gap", ControlSize.XSmall);
                form.AddAttribute(506, "ChildContent", (RenderFragment)(section =>
                {
                    section.OpenComponent<SxTypography>(507);
                    section.AddComponentParameter(508, "Variant", TypographyVariant.Caption);
                    section.AddComponentParameter(509, "Style", "font-weight: var(--sx-font-weight-semibold);");
                    section.AddAttribute(510, "ChildContent", (RenderFragment)(text => text.AddContent(511, "Client Type")));
                    section.CloseComponent();

                    // Binds to _newClientType in both directions. The three radio values are
                    // exactly the strings CreateClient compares against.
                    section.OpenComponent<SxRadioGroup<string>>(513);
                    section.AddComponentParameter(514, "Orientation", Orientation.Vertical);
                    section.AddComponentParameter(515, "Value", _newClientType);
                    section.AddComponentParameter(516, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _newClientType = value; }));
                    section.AddAttribute(517, "ChildContent", (RenderFragment)(radios =>
                    {
                        radios.OpenComponent<SxRadio<string>>(518);
                        radios.AddComponentParameter(519, "Value", "public");
                        radios.AddComponentParameter(520, "Label", "Public - For browser-based apps (SPA, mobile). No client secret.");
                        radios.CloseComponent();

                        radios.OpenComponent<SxRadio<string>>(522);
                        radios.AddComponentParameter(523, "Value", "confidential");
                        radios.AddComponentParameter(524, "Label", "Confidential - For server-side apps. Has a client secret.");
                        radios.CloseComponent();

                        radios.OpenComponent<SxRadio<string>>(526);
                        radios.AddComponentParameter(527, "Value", "bearer-only");
                        radios.AddComponentParameter(528, "Label", "Bearer Only - For APIs/services that only validate tokens.");
                        radios.CloseComponent();
                    }));
                    section.CloseComponent();
                }));
                form.CloseComponent();

                // The creation failure is shown under the form while the typed values remain, so
                // the user can correct the ID and try again.
                if (!string.IsNullOrWhiteSpace(_createError))
                {
                    form.OpenComponent<SxMessageBar>(529);
                    form.AddComponentParameter(530, "Intent", MessageIntent.Error);
                    form.AddAttribute(531, "ChildContent", (RenderFragment)(message => message.AddContent(532, _createError)));
                    form.CloseComponent();
                }
            }));
            dialog.CloseComponent();
        }));
        builder.AddAttribute(533, "Footer", (RenderFragment)(footer =>
        {
            footer.OpenComponent<SxButton>(534);
            footer.AddComponentParameter(535, "Appearance", ButtonAppearance.Outline);
            footer.AddComponentParameter(536, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseCreateDialog));
            footer.AddComponentParameter(537, "Disabled", _creating);
            footer.AddAttribute(538, "ChildContent", (RenderFragment)(button => button.AddContent(539, "Cancel")));
            footer.CloseComponent();

            footer.OpenComponent<SxButton>(541);
            footer.AddComponentParameter(542, "Appearance", ButtonAppearance.Accent);
            footer.AddComponentParameter(543, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateClient));
            // Blocks clicks while creating or while the ID is blank. CreateClient repeats the
            // blank check, so the rule also holds if it is called another way.
            footer.AddComponentParameter(544, "Disabled", _creating || string.IsNullOrWhiteSpace(_newClientId));
            footer.AddAttribute(545, "ChildContent", (RenderFragment)(button =>
            {
                // While creating, the button swaps its plus icon and label for a spinner and
                // "Creating...".
                if (_creating)
                {
                    button.OpenComponent<SxProgressRing>(546);
                    button.AddComponentParameter(547, "Size", "ControlSize.Small");
                    button.CloseComponent();
                    button.AddMarkupContent(549, "<span>Creating...</span>");
                }
                else
                {
                    button.OpenComponent<SxIcon>(550);
                    button.AddComponentParameter(551, "Name", "plus");
                    button.CloseComponent();
                    button.AddMarkupContent(553, "<span>Create</span>");
                }
            }));
            footer.CloseComponent();
        }));
        builder.CloseComponent();
    }

    #endregion

    /// <summary>
    /// Subscribes before initializing the context. If InitializeAsync raises ContextChanged,
    /// OnContextChanged also builds a provider and starts a load, in addition to the two calls
    /// below.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        ContextService.ContextChanged += OnContextChanged;
        if (!ContextService.IsInitialized)
        {
            await ContextService.InitializeAsync();
        }
        // The provider must exist before RefreshClients runs. Otherwise RefreshClients sees null,
        // clears the list and stops loading without calling the server.
        InitializeProvider();
        await RefreshClients();
    }

    /// <summary>
    /// Resets both the error and the provider first, so a provider for a previous server is never
    /// reused after a switch. Only Keycloak servers get a provider. If the factory returns another
    /// type, the provider stays null and no error is set, so the list simply loads empty. An
    /// exception puts its message into _error, which switches the render to the error card.
    /// </summary>
    private void InitializeProvider()
    {
        _error = null;
        _keycloakProvider = null;

        if (ContextService.CurrentServer?.Type == BrinoRex.Identity.Admin.Models.ServerType.Keycloak)
        {
            try
            {
                var provider = ProviderFactory.CreateProvider(ContextService.CurrentServer);
                if (provider is KeycloakAdminProvider keycloakProvider)
                {
                    _keycloakProvider = keycloakProvider;
                }
            }
            catch (Exception ex)
            {
                _error = $"Failed to create provider: {ex.Message}";
            }
        }
    }

    /// <summary>
    /// Can be raised outside the renderer's context, so the reload is dispatched through
    /// InvokeAsync and its task is discarded. InitializeProvider runs first, on the caller's
    /// thread. RefreshClients catches provider errors itself, so a failed load still ends in a
    /// toast.
    /// </summary>
    private void OnContextChanged()
    {
        InitializeProvider();
        _ = InvokeAsync(RefreshClients);
    }

    /// <summary>
    /// Rebuilds the provider before reloading, because the error card only appears when provider
    /// creation failed.
    /// </summary>
    private async Task Retry()
    {
        InitializeProvider();
        await RefreshClients();
    }

    /// <summary>Reloads the realm's clients (e.g. after a client was registered elsewhere on the page).</summary>
    public async Task RefreshClients()
    {
        // Without a provider there is nothing to load. Loading is cleared so the spinner does not
        // stay up forever, and the client list is emptied.
        if (_keycloakProvider is null)
        {
            // StateHasChanged is called directly because this method can run from
            // OnContextChanged, outside any UI event.
            _loading = false;
            _clients = new List<ClientRepresentation>();
            StateHasChanged();
            return;
        }

        // Setting the flag and rendering before the await shows the spinner and disables Refresh
        // for the whole request.
        _loading = true;
        StateHasChanged();

        try
        {
            // The list returned by the provider replaces _clients as a whole. The filter and the
            // count caption are recomputed from it on the next render.
            var result = await _keycloakProvider.GetClientsAsync(CurrentRealm);
            _clients = result;
        }
        catch (Exception ex)
        {
            // A load failure becomes a toast plus an empty list. _error stays null, so the normal
            // list with its Refresh button remains for a retry.
            ToastService.Notify($"Failed to load clients: {ex.Message}", "Error", ToastAppearance.Error, 3000, ToastPosition.TopRight);
            _clients = new List<ClientRepresentation>();
        }
        finally
        {
            // Runs on success and failure alike, so the spinner never stays up after the call
            // ends.
            _loading = false;
            StateHasChanged();
        }
    }

    #region Create Operations

    /// <summary>
    /// Resets the ID, the name, the type, the error and the busy flag on every opening, so nothing
    /// from an earlier attempt carries over.
    /// </summary>
    private void OpenCreateClientDialog()
    {
        _newClientId = "";
        _newClientName = "";
        _newClientType = "public";
        _createError = null;
        _creating = false;
        _createDialogOpen = true;
    }

    /// <summary>
    /// Leaves the typed ID, name and type in place; only the next opening resets them.
    /// </summary>
    private void CloseCreateDialog()
    {
        _createDialogOpen = false;
        _createError = null;
    }

    /// <summary>
    /// Creates a client from the dialog fields, notifies the parent and reloads the list. Any
    /// exception keeps the dialog open and shows the message inside it.
    /// </summary>
    private async Task CreateClient()
    {
        if (_keycloakProvider is null || string.IsNullOrWhiteSpace(_newClientId))
        {
            return;
        }

        // Rendering before the await switches the Create button to its spinner and disables both
        // footer buttons.
        _creating = true;
        _createError = null;
        StateHasChanged();

        try
        {
            // The three type strings map to flags as follows. "public" gives PublicClient true,
            // BearerOnly false and StandardFlow true. "confidential" gives all three as false,
            // false, true. "bearer-only" gives false, true, false. The ID is trimmed, and a blank
            // name becomes null; for example "  My App " becomes "My App".
            var client = new ClientRepresentation
            {
                ClientId = _newClientId.Trim(),
                Name = string.IsNullOrWhiteSpace(_newClientName) ? null : _newClientName.Trim(),
                Enabled = true,
                Protocol = "openid-connect",
                PublicClient = _newClientType == "public",
                BearerOnly = _newClientType == "bearer-only",
                StandardFlowEnabled = _newClientType != "bearer-only",
                DirectAccessGrantsEnabled = false
            };

            await _keycloakProvider.CreateClientAsync(client, CurrentRealm);

            // The message quotes _newClientId as typed, untrimmed, while the server received the
            // trimmed ID.
            ToastService.Notify($"Client '{_newClientId}' created successfully.", "Success", ToastAppearance.Success, 3000, ToastPosition.TopRight);
            // The parent is told after the server call succeeds and before the list reloads. An
            // exception thrown from its callback is caught below and shown as the create error.
            await OnClientCreate.InvokeAsync();
            // The dialog is hidden before the reload, so the refreshed list renders without it.
            _createDialogOpen = false;
            await RefreshClients();
        }
        catch (Exception ex)
        {
            // Only the message is kept. The dialog stays open with the typed values, and
            // _createDialogOpen is left true.
            _createError = ex.Message;
        }
        finally
        {
            // Always clears the busy state and re-renders, whether the creation succeeded or
            // failed.
            _creating = false;
            StateHasChanged();
        }
    }

    #endregion

    #region Settings Operations

    private void ViewClientSettings(ClientRepresentation client)
    {
        _selectedClient = client;

        // Populate edit model
        _editName = client.Name ?? "";
        _editDescription = client.Description ?? "";
        _editEnabled = client.Enabled;
        _editRootUrl = client.RootUrl ?? "";
        _editBaseUrl = client.BaseUrl ?? "";
        _editRedirectUris = string.Join("\n", client.RedirectUris ?? new List<string>());
        _editWebOrigins = string.Join("\n", client.WebOrigins ?? new List<string>());
        _editStandardFlow = client.StandardFlowEnabled;
        _editImplicitFlow = client.ImplicitFlowEnabled;
        _editServiceAccount = client.ServiceAccountsEnabled;

        // Clears any earlier save error and busy flag, so a failed save on another client does not
        // show in the new dialog.
        _saveError = null;
        _saving = false;
        _settingsDialogOpen = true;
    }

    private void CloseSettingsDialog()
    {
        _settingsDialogOpen = false;
        _saveError = null;
    }

    /// <summary>
    /// Writes the edit fields straight into _selectedClient, which is the same instance held in
    /// _clients, and then sends it. If the update throws, that object keeps the edited values, and
    /// the grid shows them until the next RefreshClients replaces the list.
    /// </summary>
    private async Task SaveClientChanges()
    {
        if (_keycloakProvider is null || _selectedClient is null)
        {
            return;
        }

        _saving = true;
        _saveError = null;
        // Rendering before the await disables the form and shows the footer spinner during the
        // update.
        StateHasChanged();

        try
        {
            _selectedClient.Name = string.IsNullOrWhiteSpace(_editName) ? null : _editName.Trim();
            _selectedClient.Description = string.IsNullOrWhiteSpace(_editDescription) ? null : _editDescription.Trim();
            _selectedClient.Enabled = _editEnabled;
            _selectedClient.RootUrl = string.IsNullOrWhiteSpace(_editRootUrl) ? null : _editRootUrl.Trim();
            _selectedClient.BaseUrl = string.IsNullOrWhiteSpace(_editBaseUrl) ? null : _editBaseUrl.Trim();
            // Each text area is parsed back into a list. A blank text area becomes an empty list,
            // not null.
            _selectedClient.RedirectUris = ParseLines(_editRedirectUris);
            _selectedClient.WebOrigins = ParseLines(_editWebOrigins);
            _selectedClient.StandardFlowEnabled = _editStandardFlow;
            _selectedClient.ImplicitFlowEnabled = _editImplicitFlow;
            _selectedClient.ServiceAccountsEnabled = _editServiceAccount;

            // The whole representation, including the unchanged ID and protocol, is sent as the
            // update.
            await _keycloakProvider.UpdateClientAsync(_selectedClient, CurrentRealm);

            ToastService.Notify($"Client '{_selectedClient.ClientId}' updated successfully.", "Success", ToastAppearance.Success, 3000, ToastPosition.TopRight);
            // The dialog is closed before the reload, so the refreshed grid renders without it.
            _settingsDialogOpen = false;
            await RefreshClients();
        }
        catch (Exception ex)
        {
            // The message appears in the bar at the top of the dialog, which stays open with the
            // user's edits intact.
            _saveError = ex.Message;
        }
        finally
        {
            _saving = false;
            StateHasChanged();
        }
    }

    private static List<string> ParseLines(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return new();
        }
        return text.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim())
            .Where(s => !string.IsNullOrEmpty(s))
            .ToList();
    }

    #endregion

    #region Delete Operations

    /// <summary>
    /// Only records the row and opens the dialog; nothing is sent until Delete is clicked.
    /// </summary>
    private void ConfirmDeleteClient(ClientRepresentation client)
    {
        _deletingClient = client;
        _deleteDialogOpen = true;
    }

    /// <summary>
    /// Deletes the remembered client, tells the parent, then reloads. A failure only toasts, and
    /// the dialog and the remembered client stay as they were.
    /// </summary>
    private async Task DeleteClient()
    {
        if (_keycloakProvider is null || _deletingClient is null)
        {
            return;
        }

        try
        {
            // Passes the representation's Id, not the ClientId shown in the grid and the dialog.
            await _keycloakProvider.DeleteClientAsync(_deletingClient.Id, CurrentRealm);

            // The parent receives the deleted object before the success toast and before the list
            // reloads.
            await OnClientDeleted.InvokeAsync(_deletingClient);

            ToastService.Notify($"Client '{_deletingClient.ClientId}' deleted successfully.", "Success", ToastAppearance.Success, 3000, ToastPosition.TopRight);
            // The dialog closes and the remembered client is cleared only on success, just before
            // the reload removes the row.
            _deleteDialogOpen = false;
            _deletingClient = null;
            await RefreshClients();
        }
        catch (Exception ex)
        {
            ToastService.Notify($"Failed to delete client: {ex.Message}", "Error", ToastAppearance.Error, 3000, ToastPosition.TopRight);
        }
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// BearerOnly is tested before PublicClient, and everything else gets the same icon used for
    /// the no-clients card. For example, a client with both flags false shows "window-maximize".
    /// </summary>
    private static string GetClientIcon(ClientRepresentation client)
    {
        if (client.BearerOnly)
            return "key";
        if (client.PublicClient)
            return "globe";
        return "window-maximize";
    }

    #endregion

    /// <summary>
    /// Unsubscribing removes this component from the service's event, so a later context change no
    /// longer rebuilds a provider or starts a reload for it.
    /// </summary>
    public void Dispose()
    {
        ContextService.ContextChanged -= OnContextChanged;
    }
}
