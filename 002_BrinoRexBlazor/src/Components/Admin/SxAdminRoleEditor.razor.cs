/*
 * Lets an admin create or edit a Keycloak role: its name, its description, whether it is
 * composite, and which realm and client roles it includes. The whole UI is built in code from
 * render fragments. Each fragment reads the private fields, and each input or button callback
 * writes them back. OnParametersSetAsync seeds the fields whenever the parent passes in a
 * different Role object, then fetches that role's current composites. The "Add Roles" dialog
 * fetches the available roles from the admin client and moves the picked ones into the included
 * lists. Save builds a fresh role with GetRole and hands it to OnSave, while the included roles
 * are read separately through GetCompositeRoles.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Identity.Admin.Keycloak;
using BrinoRex.Identity.Admin.Keycloak.Models;

namespace BrinoRex.Blazor.Components.Admin;

/// <summary>
/// A role editor component for creating or editing Keycloak roles.
/// </summary>
public class SxAdminRoleEditor : ComponentBase
{
    #region Parameters

    /// <summary>
    /// Gets or sets the role to edit. Null creates a new role.
    /// </summary>
    [Parameter]
    public RoleRepresentation? Role { get; set; }

    /// <summary>
    /// Gets or sets the realm name for loading composite roles.
    /// </summary>
    [Parameter]
    public string Realm { get; set; } = "master";

    /// <summary>
    /// Gets or sets the client ID for loading client-specific composite roles.
    /// </summary>
    [Parameter]
    public string? ClientId { get; set; }

    /// <summary>
    /// Gets or sets the Keycloak admin client.
    /// </summary>
    [Parameter]
    public IKeycloakAdminClient? KeycloakClient { get; set; }

    /// <summary>
    /// Gets or sets whether the editor is in read-only mode.
    /// </summary>
    [Parameter]
    public bool ReadOnly { get; set; }

    /// <summary>
    /// Gets or sets whether to show action buttons.
    /// </summary>
    [Parameter]
    public bool ShowActions { get; set; } = true;

    /// <summary>
    /// Gets or sets the event callback invoked when saving.
    /// </summary>
    [Parameter]
    public EventCallback<RoleRepresentation> OnSave { get; set; }

    /// <summary>
    /// Gets or sets the event callback invoked when canceling.
    /// </summary>
    [Parameter]
    public EventCallback OnCancel { get; set; }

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

    #endregion

    #region Fields

    /// <summary>
    /// Edited role name. It is seeded from Role.Name, updated by the name input, and trimmed only
    /// when GetRole builds the result.
    /// </summary>
    private string _name = "";
    private string? _description;
    private bool _isComposite;
    /// <summary>
    /// Included roles, split by the ClientRole flag. Render and save both read these lists, so
    /// every add or remove goes through AddCompositeRole and RemoveCompositeRole.
    /// </summary>
    private List<RoleRepresentation> _compositeRealmRoles = [];
    private List<RoleRepresentation> _compositeClientRoles = [];
    private bool _loadingComposites;
    private bool _rolePickerOpen;
    /// <summary>
    /// The picker's active tab id. It is either "realm" or "client", matching the two SxTabPanel
    /// ids, and LoadAvailableRoles branches on it.
    /// </summary>
    private string _pickerTab = "realm";
    /// <summary>
    /// Roles the picker offers. Each list is refilled by LoadAvailableRoles and shrinks as roles
    /// are added.
    /// </summary>
    private List<RoleRepresentation> _availableRealmRoles = [];
    private List<RoleRepresentation> _availableClientRoles = [];
    /// <summary>
    /// The client chosen inside the picker. It is separate from the ClientId parameter, which only
    /// decides how composites are fetched and what ClientRole a new role gets.
    /// </summary>
    private string? _pickerClientId;
    private bool _loadingAvailable;
    /// <summary>
    /// The Role object the fields were last seeded from. It is compared by reference so that a
    /// re-render with the same object keeps unsaved edits.
    /// </summary>
    private RoleRepresentation? _shownRole;

    #endregion

    #region Computed Properties

    /// <summary>
    /// A null Role, or a Role without an Id, counts as new. This unlocks the name input and skips
    /// the composite fetch.
    /// </summary>
    private bool IsNew => Role?.Id == null;

    private bool IsClientPickerTab => _pickerTab == "client";

    #endregion

    #region Rendering

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Class is appended after a space. When Class is null, only the base class name and a
        // trailing space are written.
        builder.AddAttribute(1, "class", "sx-admin-role-editor " + Class);
        builder.AddAttribute(2, "style", Style);
        // Adds a boolean attribute with no value, which marks the root element.
        builder.AddAttribute(3, "brinorex-blazor");

        // Sequence numbers are fixed per call site, so the diff can match frames across renders.
        // Within this builder each number is used only once.
        builder.OpenComponent<SxStack>(4);
        builder.AddComponentParameter(5, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(6, "Gap", ControlSize.Medium);
        builder.AddAttribute(7, "ChildContent", EditorContent);
        builder.CloseComponent();

        builder.OpenComponent<SxDialog>(8);
        builder.AddComponentParameter(9, "Title", "Add Roles to Composite");
        builder.AddComponentParameter(10, "Width", "600px");
        // Visible and VisibleChanged make a two-way binding, so closing the dialog from inside
        // writes false back to _rolePickerOpen.
        builder.AddComponentParameter(11, "Visible", _rolePickerOpen);
        builder.AddComponentParameter(12, "VisibleChanged",
            EventCallback.Factory.Create<bool>(this, value => { _rolePickerOpen = value; }));
        builder.AddAttribute(13, "ChildContent", RolePickerContent);
        builder.AddAttribute(14, "Footer", RolePickerFooter);
        builder.CloseComponent();

        builder.CloseElement();
    }

    private RenderFragment EditorContent => builder =>
    {
        builder.OpenComponent<SxStack>(0);
        builder.AddComponentParameter(1, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(2, "Gap", ControlSize.Small);
        builder.AddAttribute(3, "ChildContent", BasicInformationContent);
        builder.CloseComponent();

        builder.OpenComponent<SxDivider>(4);
        builder.CloseComponent();

        builder.OpenComponent<SxStack>(5);
        builder.AddComponentParameter(6, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(7, "Gap", ControlSize.Small);
        builder.AddAttribute(8, "ChildContent", CompositeSectionContent);
        builder.CloseComponent();

        // The Cancel and Save row and its divider render only when the editor is editable and the
        // parent has not hidden the actions.
        if (!ReadOnly && ShowActions)
        {
            builder.OpenComponent<SxDivider>(9);
            builder.CloseComponent();

            builder.OpenComponent<SxStack>(10);
            builder.AddComponentParameter(11, "Orientation", StackOrientation.Horizontal);
            builder.AddComponentParameter(12, "Gap", ControlSize.Small);
            builder.AddComponentParameter(13, "HorizontalAlignment", HorizontalAlignment.End);
            builder.AddAttribute(14, "ChildContent", ActionsContent);
            builder.CloseComponent();
        }
    };

    private RenderFragment BasicInformationContent => builder =>
    {
        builder.OpenComponent<SxTypography>(0);
        builder.AddComponentParameter(1, "Variant", TypographyVariant.BodyStrong);
        builder.AddAttribute(2, "ChildContent", Text("Basic Information"));
        builder.CloseComponent();

        builder.OpenComponent<SxInput>(3);
        builder.AddComponentParameter(4, "Label", "Role Name");
        builder.AddComponentParameter(5, "Placeholder", "Enter role name");
        builder.AddComponentParameter(6, "Required", true);
        // The name can be typed only for a new role. Composites of an existing role are looked up
        // by its stored Role.Name, which this lock keeps unchanged.
        builder.AddComponentParameter(7, "ReadOnly", ReadOnly || !IsNew);
        builder.AddComponentParameter(8, "Style", "max-width: 400px;");
        builder.AddComponentParameter(9, "Value", _name);
        // Each keystroke or change only updates _name. Validation happens later, in GetRole or
        // Validate.
        builder.AddComponentParameter(10, "ValueChanged",
            EventCallback.Factory.Create<string>(this, value => { _name = value; }));
        builder.CloseComponent();

        builder.OpenComponent<SxTextArea>(11);
        builder.AddComponentParameter(12, "Label", "Description");
        builder.AddComponentParameter(13, "Placeholder", "Enter role description");
        builder.AddComponentParameter(14, "Rows", 3);
        builder.AddComponentParameter(15, "ReadOnly", ReadOnly);
        builder.AddComponentParameter(16, "Value", _description);
        // A cleared text area can leave _description empty or null. GetRole passes it through with
        // Trim only when it is not null.
        builder.AddComponentParameter(17, "ValueChanged",
            EventCallback.Factory.Create<string>(this, value => { _description = value; }));
        builder.CloseComponent();
    };

    private RenderFragment CompositeSectionContent => builder =>
    {
        builder.OpenComponent<SxStack>(0);
        builder.AddComponentParameter(1, "Orientation", StackOrientation.Horizontal);
        builder.AddComponentParameter(2, "Gap", ControlSize.Small);
        builder.AddComponentParameter(3, "VerticalAlignment", VerticalAlignment.Center);
        builder.AddAttribute(4, "ChildContent", CompositeToggleContent);
        builder.CloseComponent();

        builder.OpenComponent<SxTypography>(5);
        builder.AddComponentParameter(6, "Variant", TypographyVariant.Caption);
        builder.AddComponentParameter(7, "Style", "color: var(--sx-color-neutral-foreground-3);");
        builder.AddAttribute(8, "ChildContent",
            Text("A composite role combines multiple roles into one. Users with this role inherit all included roles."));
        builder.CloseComponent();

        // The included-roles card renders only while the switch is on. Turning the switch off
        // hides the lists but does not clear them, so GetCompositeRoles still returns them.
        if (_isComposite)
        {
            builder.OpenComponent<SxCard>(9);
            builder.AddComponentParameter(10, "Style", "margin-top: var(--sx-spacing-md);");
            builder.AddAttribute(11, "ChildContent", (RenderFragment)(cardBuilder =>
            {
                cardBuilder.OpenComponent<SxStack>(0);
                cardBuilder.AddComponentParameter(1, "Orientation", StackOrientation.Vertical);
                cardBuilder.AddComponentParameter(2, "Gap", ControlSize.Medium);
                cardBuilder.AddAttribute(3, "ChildContent", CompositeRolesContent);
                cardBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }
    };

    private RenderFragment CompositeToggleContent => builder =>
    {
        builder.OpenComponent<SxSwitch>(0);
        builder.AddComponentParameter(1, "Disabled", ReadOnly);
        builder.AddComponentParameter(2, "Value", _isComposite);
        // Flipping the switch only changes the flag. It does not fetch composites; those come only
        // from OnParametersSetAsync.
        builder.AddComponentParameter(3, "ValueChanged",
            EventCallback.Factory.Create<bool>(this, value => { _isComposite = value; }));
        builder.CloseComponent();

        builder.OpenComponent<SxTypography>(4);
        builder.AddComponentParameter(5, "Variant", TypographyVariant.BodyStrong);
        builder.AddAttribute(6, "ChildContent", Text("Composite Role"));
        builder.CloseComponent();
    };

    private RenderFragment CompositeRolesContent => builder =>
    {
        builder.OpenComponent<SxStack>(0);
        builder.AddComponentParameter(1, "Orientation", StackOrientation.Horizontal);
        builder.AddComponentParameter(2, "Gap", ControlSize.Medium);
        builder.AddComponentParameter(3, "VerticalAlignment", VerticalAlignment.Center);
        builder.AddAttribute(4, "ChildContent", CompositeHeaderContent);
        builder.CloseComponent();

        // Three mutually exclusive states: a spinner while composites load, an info bar when both
        // lists are empty, or one group per non-empty list.
        if (_loadingComposites)
        {
            builder.OpenComponent<SxStack>(5);
            builder.AddComponentParameter(6, "Orientation", StackOrientation.Horizontal);
            builder.AddComponentParameter(7, "Gap", ControlSize.Small);
            builder.AddComponentParameter(8, "VerticalAlignment", VerticalAlignment.Center);
            builder.AddAttribute(9, "ChildContent", Loading("Loading composite roles..."));
            builder.CloseComponent();
        }
        else if (_compositeRealmRoles.Count == 0 && _compositeClientRoles.Count == 0)
        {
            builder.OpenComponent<SxMessageBar>(10);
            builder.AddComponentParameter(11, "Intent", MessageIntent.Info);
            builder.AddAttribute(12, "ChildContent",
                Info(" No roles included yet. Add roles to make this a composite role. "));
            builder.CloseComponent();
        }
        else
        {
            if (_compositeRealmRoles.Count > 0)
            {
                // The realm group gets the shield icon and isClient false, so its tags remove from
                // the realm list.
                builder.AddContent(13, RoleGroup("Realm Roles", _compositeRealmRoles, "shield-halved", isClient: false));
            }

            if (_compositeClientRoles.Count > 0)
            {
                builder.AddContent(14, RoleGroup("Client Roles", _compositeClientRoles, "window-maximize", isClient: true));
            }
        }
    };

    private RenderFragment CompositeHeaderContent => builder =>
    {
        builder.OpenComponent<SxTypography>(0);
        builder.AddComponentParameter(1, "Variant", TypographyVariant.BodyStrong);
        builder.AddComponentParameter(2, "Style", "flex: 1;");
        builder.AddAttribute(3, "ChildContent", Text("Included Roles"));
        builder.CloseComponent();

        builder.OpenComponent<SxButton>(4);
        builder.AddComponentParameter(5, "Appearance", ButtonAppearance.Outline);
        builder.AddComponentParameter(6, "Size", ControlSize.Small);
        // Opening the picker is async. ShowRolePicker resets the tab and awaits the realm role
        // fetch.
        builder.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowRolePicker));
        builder.AddComponentParameter(8, "Disabled", ReadOnly);
        builder.AddAttribute(9, "ChildContent", IconText("plus", " Add Roles "));
        builder.CloseComponent();
    };

    /// <summary>
    /// Renders one titled group of removable tags. Each role object is captured per iteration, so a
    /// tag's OnRemove removes exactly that object from the list picked by isClient.
    /// </summary>
    private RenderFragment RoleGroup(string title, List<RoleRepresentation> roles, string icon, bool isClient) => builder =>
    {
        builder.OpenComponent<SxStack>(0);
        builder.AddComponentParameter(1, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(2, "Gap", ControlSize.Small);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(groupBuilder =>
        {
            groupBuilder.OpenComponent<SxTypography>(0);
            groupBuilder.AddComponentParameter(1, "Variant", TypographyVariant.Caption);
            groupBuilder.AddAttribute(2, "ChildContent", Text(title));
            groupBuilder.CloseComponent();

            groupBuilder.OpenComponent<SxStack>(3);
            groupBuilder.AddComponentParameter(4, "Orientation", StackOrientation.Horizontal);
            groupBuilder.AddComponentParameter(5, "Gap", ControlSize.Small);
            groupBuilder.AddComponentParameter(6, "Style", "flex-wrap: wrap;");
            groupBuilder.AddAttribute(7, "ChildContent", (RenderFragment)(tagsBuilder =>
            {
                foreach (var role in roles)
                {
                    // The tag keeps sequence numbers 0 to 4 on every loop pass and has no key, so
                    // tags are matched by position when the list changes.
                    tagsBuilder.OpenComponent<SxTag>(0);
                    // In read-only mode the tags cannot be removed, matching the disabled switch
                    // and Add Roles button.
                    tagsBuilder.AddComponentParameter(1, "Removable", !ReadOnly);
                    tagsBuilder.AddComponentParameter(2, "OnRemove",
                        EventCallback.Factory.Create(this, () => RemoveCompositeRole(role, isClient)));
                    tagsBuilder.AddAttribute(3, "ChildContent", (RenderFragment)(tagBuilder =>
                    {
                        tagBuilder.OpenComponent<SxIcon>(0);
                        tagBuilder.AddComponentParameter(1, "Name", icon);
                        tagBuilder.AddComponentParameter(2, "Size", IconSize.Size12);
                        tagBuilder.CloseComponent();
                        tagBuilder.AddMarkupContent(3, " ");
                        tagBuilder.AddContent(4, role.Name);
                    }));
                    tagsBuilder.CloseComponent();
                }
            }));
            groupBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    };

    private RenderFragment ActionsContent => builder =>
    {
        // Cancel is offered only when the parent has bound OnCancel. Save is always shown inside
        // this row.
        if (OnCancel.HasDelegate)
        {
            builder.OpenComponent<SxButton>(0);
            builder.AddComponentParameter(1, "Appearance", ButtonAppearance.Outline);
            builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleCancel));
            builder.AddAttribute(3, "ChildContent", Text("Cancel"));
            builder.CloseComponent();
        }

        builder.OpenComponent<SxButton>(4);
        builder.AddComponentParameter(5, "Appearance", ButtonAppearance.Accent);
        builder.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleSave));
        builder.AddAttribute(7, "ChildContent", IconText("floppy-disk", " Save "));
        builder.CloseComponent();
    };

    private RenderFragment RolePickerContent => builder =>
    {
        builder.OpenComponent<SxStack>(0);
        builder.AddComponentParameter(1, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(2, "Gap", ControlSize.Medium);
        builder.AddAttribute(3, "ChildContent", RolePickerBody);
        builder.CloseComponent();
    };

    private RenderFragment RolePickerBody => builder =>
    {
        builder.OpenComponent<SxTabs>(0);
        builder.AddComponentParameter(1, "Appearance", TabsAppearance.Standard);
        // Switching tabs only sets _pickerTab. Nothing is fetched here; client roles load once a
        // client is picked in the selector.
        builder.AddComponentParameter(2, "ActiveTabId", _pickerTab);
        builder.AddComponentParameter(3, "ActiveTabIdChanged",
            EventCallback.Factory.Create<string>(this, value => { _pickerTab = value; }));
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(tabsBuilder =>
        {
            tabsBuilder.OpenComponent<SxTabPanel>(0);
            tabsBuilder.AddComponentParameter(1, "Id", "realm");
            tabsBuilder.AddComponentParameter(2, "Label", "Realm Roles");
            tabsBuilder.AddComponentParameter(3, "Icon", "shield-halved");
            tabsBuilder.CloseComponent();

            tabsBuilder.OpenComponent<SxTabPanel>(4);
            tabsBuilder.AddComponentParameter(5, "Id", "client");
            tabsBuilder.AddComponentParameter(6, "Label", "Client Roles");
            tabsBuilder.AddComponentParameter(7, "Icon", "window-maximize");
            tabsBuilder.CloseComponent();
        }));
        builder.CloseComponent();

        // The client selector appears only on the client tab, because client roles cannot be
        // listed until a client id is known.
        if (IsClientPickerTab)
        {
            builder.OpenComponent<SxStack>(5);
            builder.AddComponentParameter(6, "Orientation", StackOrientation.Horizontal);
            builder.AddComponentParameter(7, "Gap", ControlSize.Medium);
            builder.AddComponentParameter(8, "VerticalAlignment", VerticalAlignment.Center);
            builder.AddAttribute(9, "ChildContent", ClientSelectorContent);
            builder.CloseComponent();
        }

        // While loading, only the spinner renders and the method returns early. The list below
        // would otherwise show stale or empty data.
        if (_loadingAvailable)
        {
            builder.OpenComponent<SxStack>(10);
            builder.AddComponentParameter(11, "Orientation", StackOrientation.Horizontal);
            builder.AddComponentParameter(12, "Gap", ControlSize.Small);
            builder.AddComponentParameter(13, "VerticalAlignment", VerticalAlignment.Center);
            builder.AddAttribute(14, "ChildContent", Loading("Loading available roles..."));
            builder.CloseComponent();
            return;
        }

        // The tab decides the list. For example, on "client" with no client chosen,
        // _availableClientRoles is empty and the message branch below runs.
        var availableRoles = _pickerTab == "realm" ? _availableRealmRoles : _availableClientRoles;
        if (availableRoles.Count == 0)
        {
            builder.OpenComponent<SxMessageBar>(15);
            builder.AddComponentParameter(16, "Intent", MessageIntent.Info);
            builder.AddAttribute(17, "ChildContent", (RenderFragment)(messageBuilder =>
            {
                messageBuilder.OpenComponent<SxIcon>(0);
                messageBuilder.AddComponentParameter(1, "Name", "info-circle");
                messageBuilder.CloseComponent();

                // Tells the two empty cases apart: on the client tab with no client picked, the
                // user is asked to choose one; otherwise nothing is left to add.
                if (IsClientPickerTab && string.IsNullOrEmpty(_pickerClientId))
                {
                    messageBuilder.AddMarkupContent(2, "Select a client to view available roles.\n");
                }
                else
                {
                    messageBuilder.AddMarkupContent(3, "No available roles to add.\n");
                }
            }));
            builder.CloseComponent();
            return;
        }

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "style", "max-height: 300px; overflow-y: auto;");
        builder.AddAttribute(20, "brinorex-blazor");
        builder.OpenComponent<SxStack>(21);
        builder.AddComponentParameter(22, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(23, "Gap", ControlSize.Small);
        builder.AddAttribute(24, "ChildContent", (RenderFragment)(listBuilder =>
        {
            foreach (var role in availableRoles)
            {
                listBuilder.OpenComponent<SxCard>(0);
                listBuilder.AddComponentParameter(1, "Hoverable", true);
                listBuilder.AddComponentParameter(2, "Style", "cursor: pointer;");
                // Clicking a card adds that role. The current tab decides which included list it
                // joins, not the role's own ClientRole flag.
                listBuilder.AddComponentParameter(3, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => AddCompositeRole(role, IsClientPickerTab)));
                listBuilder.AddAttribute(4, "ChildContent", AvailableRoleContent(role));
                listBuilder.CloseComponent();
            }
        }));
        builder.CloseComponent();
        builder.CloseElement();
    };

    private RenderFragment ClientSelectorContent => builder =>
    {
        builder.OpenComponent<SxTypography>(0);
        builder.AddComponentParameter(1, "Variant", TypographyVariant.Body);
        builder.AddAttribute(2, "ChildContent", Text("Client:"));
        builder.CloseComponent();

        // Two callbacks are bound. ValueChanged stores the id, and OnValueChanged also stores it
        // and then reloads the client role list.
        builder.OpenComponent<SxAdminClientSelector>(3);
        builder.AddComponentParameter(4, "Realm", Realm);
        builder.AddComponentParameter(5, "KeycloakClient", KeycloakClient);
        builder.AddComponentParameter(6, "OnValueChanged",
            EventCallback.Factory.Create<string>(this, OnPickerClientChanged));
        builder.AddComponentParameter(7, "Style", "flex: 1;");
        builder.AddComponentParameter(8, "Value", _pickerClientId);
        builder.AddComponentParameter(9, "ValueChanged",
            EventCallback.Factory.Create<string>(this, value => { _pickerClientId = value; }));
        builder.CloseComponent();
    };

    private RenderFragment AvailableRoleContent(RoleRepresentation role) => builder =>
    {
        builder.OpenComponent<SxStack>(0);
        builder.AddComponentParameter(1, "Orientation", StackOrientation.Horizontal);
        builder.AddComponentParameter(2, "Gap", ControlSize.Medium);
        builder.AddComponentParameter(3, "VerticalAlignment", VerticalAlignment.Center);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(rowBuilder =>
        {
            rowBuilder.OpenComponent<SxCheckbox>(0);
            // The checkbox has no ValueChanged, so it only reflects IsRoleSelected. Adding happens
            // through the surrounding card's click.
            rowBuilder.AddComponentParameter(1, "Value", IsRoleSelected(role));
            rowBuilder.CloseComponent();

            rowBuilder.OpenComponent<SxStack>(2);
            rowBuilder.AddComponentParameter(3, "Orientation", StackOrientation.Vertical);
            rowBuilder.AddComponentParameter(4, "Gap", ControlSize.None);
            rowBuilder.AddComponentParameter(5, "Style", "flex: 1;");
            rowBuilder.AddAttribute(6, "ChildContent", (RenderFragment)(textBuilder =>
            {
                textBuilder.OpenComponent<SxTypography>(0);
                textBuilder.AddComponentParameter(1, "Variant", TypographyVariant.BodyStrong);
                textBuilder.AddAttribute(2, "ChildContent", Text(role.Name));
                textBuilder.CloseComponent();

                // The caption line is skipped when the description is null or empty, so roles
                // without a description take a single line.
                if (!string.IsNullOrEmpty(role.Description))
                {
                    textBuilder.OpenComponent<SxTypography>(3);
                    textBuilder.AddComponentParameter(4, "Variant", TypographyVariant.Caption);
                    textBuilder.AddComponentParameter(5, "Style", "color: var(--sx-color-neutral-foreground-3);");
                    textBuilder.AddAttribute(6, "ChildContent", Text(role.Description));
                    textBuilder.CloseComponent();
                }
            }));
            rowBuilder.CloseComponent();

            // Flags roles that are themselves composite, so the user can see when a pick brings in
            // further roles.
            if (role.Composite)
            {
                rowBuilder.OpenComponent<SxBadge>(7);
                rowBuilder.AddComponentParameter(8, "Appearance", BadgeAppearance.Informational);
                rowBuilder.AddAttribute(9, "ChildContent", Text("Composite"));
                rowBuilder.CloseComponent();
            }
        }));
        builder.CloseComponent();
    };

    private RenderFragment RolePickerFooter => builder =>
    {
        builder.OpenComponent<SxButton>(0);
        builder.AddComponentParameter(1, "Appearance", ButtonAppearance.Outline);
        builder.AddComponentParameter(2, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => { _rolePickerOpen = false; }));
        builder.AddAttribute(3, "ChildContent", Text("Done"));
        builder.CloseComponent();
    };

    /// <summary>
    /// Adds the text as encoded content. A null text produces no output.
    /// </summary>
    private static RenderFragment Text(string? text) => builder => builder.AddContent(0, text);

    private static RenderFragment IconText(string icon, string text) => builder =>
    {
        builder.OpenComponent<SxIcon>(0);
        builder.AddComponentParameter(1, "Name", icon);
        builder.CloseComponent();
        // The text goes in as raw markup, not encoded text. Callers pass fixed strings whose
        // spaces pad the text away from the icon.
        builder.AddMarkupContent(2, text);
    };

    /// <summary>
    /// Shorthand for the info icon followed by a message, used in the empty composites bar.
    /// </summary>
    private static RenderFragment Info(string text) => IconText("info-circle", text);

    /// <summary>
    /// A small progress ring beside a caption. It is placed inside a horizontal centered stack by
    /// its callers.
    /// </summary>
    private static RenderFragment Loading(string text) => builder =>
    {
        builder.OpenComponent<SxProgressRing>(0);
        builder.AddComponentParameter(1, "Size", ControlSize.Small);
        builder.CloseComponent();

        builder.OpenComponent<SxTypography>(2);
        builder.AddAttribute(3, "ChildContent", Text(text));
        builder.CloseComponent();
    };

    #endregion

    #region Lifecycle Methods

    /// <inheritdoc />
    protected override async Task OnParametersSetAsync()
    {
        // This runs on every parameter set, not only the first. When the parent supplies another
        // non-null Role, the name, description, composite flag and included roles are reset from it
        // and the composites are fetched again; a re-render with the same Role keeps unsaved edits.
        // With a null Role the fields keep their current values.
        if (Role is not null && !ReferenceEquals(Role, _shownRole))
        {
            _shownRole = Role;
            // A role with no name starts with an empty string, so the name input and GetRole see
            // "" rather than null.
            _name = Role.Name ?? "";
            _description = Role.Description;
            _isComposite = Role.Composite;
            // Both lists are cleared before any fetch, so a role shown earlier never leaks its
            // included roles into this one.
            _compositeRealmRoles = [];
            _compositeClientRoles = [];

            // Composites are only fetched for an existing role, because the lookup goes by the
            // role's stored name. A new or non-composite role starts with empty lists, so it never
            // keeps the included roles of a role shown before.
            if (_isComposite && !IsNew)
            {
                await LoadCompositeRoles();
            }
        }
    }

    #endregion

    #region Composite Roles Methods

    private async Task LoadCompositeRoles()
    {
        // Without a client or a stored name, nothing is fetched, the loading flag is never set,
        // and the lists stay as just reset.
        if (KeycloakClient is null || string.IsNullOrEmpty(Role?.Name)) return;

        _loadingComposites = true;
        // Renders now so the spinner shows while the awaited call runs. This method can run in the
        // middle of the lifecycle.
        StateHasChanged();

        try
        {
            List<RoleRepresentation> composites;

            // The branch follows the ClientId parameter. When it is empty, Role.Name is treated as
            // a realm role; otherwise it is looked up under that client.
            if (string.IsNullOrEmpty(ClientId))
            {
                composites = await KeycloakClient.GetRealmRoleCompositesAsync(Realm, Role.Name);
            }
            else
            {
                composites = await KeycloakClient.GetClientRoleCompositesAsync(Realm, ClientId, Role.Name);
            }

            // One response is split by each role's ClientRole flag. For example, [admin(realm),
            // view(client)] gives realm [admin] and client [view].
            _compositeRealmRoles = composites.Where(r => !r.ClientRole).ToList();
            _compositeClientRoles = composites.Where(r => r.ClientRole).ToList();
        }
        catch (Exception)
        {
            // Any failure leaves both lists empty, so the editor shows the "No roles included yet"
            // bar and no error is shown.
            _compositeRealmRoles = [];
            _compositeClientRoles = [];
        }
        finally
        {
            // The finally block clears the spinner on both success and failure, and renders the
            // result.
            _loadingComposites = false;
            StateHasChanged();
        }
    }

    private async Task ShowRolePicker()
    {
        _rolePickerOpen = true;
        // The tab resets to realm before loading, because LoadAvailableRoles decides what to fetch
        // from _pickerTab.
        _pickerTab = "realm";
        await LoadAvailableRoles();
    }

    private async Task LoadAvailableRoles()
    {
        // With no client, the dialog still opens but the available lists keep whatever they held
        // before.
        if (KeycloakClient is null) return;

        _loadingAvailable = true;
        StateHasChanged();

        try
        {
            if (_pickerTab == "realm")
            {
                var roles = await KeycloakClient.GetRealmRolesAsync(Realm);
                // Drops the role currently being edited (by its typed name) and any realm role
                // already included. For example, realm roles [admin, user, editor] with _name
                // "editor" and [user] included leave [admin].
                _availableRealmRoles = roles.Where(r => r.Name != _name && 
                    !_compositeRealmRoles.Any(cr => cr.Name == r.Name)).ToList();
            }
            else if (!string.IsNullOrEmpty(_pickerClientId))
            {
                var roles = await KeycloakClient.GetClientRolesAsync(Realm, _pickerClientId);
                // Client roles are matched by both Name and ContainerId, since two clients can
                // each own a role with the same name.
                _availableClientRoles = roles.Where(r => 
                    !_compositeClientRoles.Any(cr => cr.Name == r.Name && cr.ContainerId == r.ContainerId)).ToList();
            }
            else
            {
                // On the client tab with no client chosen, the list is emptied, which shows the
                // "Select a client" message.
                _availableClientRoles = [];
            }
        }
        catch (Exception)
        {
            // Any failed fetch clears both lists, not only the one for the current tab.
            _availableRealmRoles = [];
            _availableClientRoles = [];
        }
        finally
        {
            _loadingAvailable = false;
            StateHasChanged();
        }
    }

    private async Task OnPickerClientChanged(string? clientId)
    {
        // Stored here as well as through ValueChanged, so the reload below sees the new id
        // whichever callback runs first.
        _pickerClientId = clientId;
        await LoadAvailableRoles();
    }

    private void AddCompositeRole(RoleRepresentation role, bool isClient)
    {
        if (isClient)
        {
            // A client role counts as a duplicate only when both Name and ContainerId match, so
            // repeated clicks add it once.
            if (!_compositeClientRoles.Any(r => r.Name == role.Name && r.ContainerId == role.ContainerId))
            {
                _compositeClientRoles.Add(role);
                // Removal is by reference. This works because the clicked role object came from
                // this same list.
                _availableClientRoles.Remove(role);
            }
        }
        else
        {
            // Realm roles are matched by name alone.
            if (!_compositeRealmRoles.Any(r => r.Name == role.Name))
            {
                _compositeRealmRoles.Add(role);
                _availableRealmRoles.Remove(role);
            }
        }
        // Re-renders both the dialog list and the included tags behind it.
        StateHasChanged();
    }

    private void RemoveCompositeRole(RoleRepresentation role, bool isClient)
    {
        if (isClient)
        {
            // Removal is by reference, using the object the tag captured from this list. The role
            // is not put back in the available list until the picker reloads.
            _compositeClientRoles.Remove(role);
        }
        else
        {
            _compositeRealmRoles.Remove(role);
        }
        StateHasChanged();
    }

    private bool IsRoleSelected(RoleRepresentation role)
    {
        // Uses the role's own ClientRole flag to choose the list and the matching rule, the same
        // rules AddCompositeRole uses.
        return role.ClientRole
            ? _compositeClientRoles.Any(r => r.Name == role.Name && r.ContainerId == role.ContainerId)
            : _compositeRealmRoles.Any(r => r.Name == role.Name);
    }

    #endregion

    #region Public API

    /// <summary>
    /// Gets the edited role with composite configuration.
    /// </summary>
    public RoleRepresentation? GetRole()
    {
        // A blank or whitespace-only name gives null, which makes HandleSave skip OnSave.
        if (string.IsNullOrWhiteSpace(_name))
            return null;

        // Builds a new object instead of changing Role. Id, ContainerId and Attributes come from
        // the incoming Role, and the included roles are left out; GetCompositeRoles returns those
        // separately.
        var role = new RoleRepresentation
        {
            Id = Role?.Id,
            Name = _name.Trim(),
            Description = _description?.Trim(),
            Composite = _isComposite,
            ClientRole = Role?.ClientRole ?? !string.IsNullOrEmpty(ClientId),
            ContainerId = Role?.ContainerId,
            Attributes = Role?.Attributes
        };

        return role;
    }

    /// <summary>
    /// Gets the list of composite roles to add.
    /// </summary>
    public List<RoleRepresentation> GetCompositeRoles()
    {
        // Returns a new list with the realm roles first, then the client roles. It is filled even
        // when the composite switch is off.
        return [.. _compositeRealmRoles, .. _compositeClientRoles];
    }

    /// <summary>
    /// Validates the current role state.
    /// </summary>
    public bool Validate()
    {
        // Uses the same rule as GetRole's null check, so Validate returns true exactly when
        // GetRole returns a role.
        return !string.IsNullOrWhiteSpace(_name);
    }

    #endregion

    #region Event Handlers

    private async Task HandleSave()
    {
        // GetCompositeRoles is not called here. A parent that needs the included roles must read
        // them from this component itself.
        var role = GetRole();
        if (role is not null)
        {
            await OnSave.InvokeAsync(role);
        }
    }

    private async Task HandleCancel()
    {
        await OnCancel.InvokeAsync();
    }

    #endregion
}
