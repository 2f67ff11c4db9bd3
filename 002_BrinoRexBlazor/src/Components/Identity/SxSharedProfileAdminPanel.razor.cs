/*
 * Renders an admin panel for shared profiles: a search box and refresh button, a sortable grid
 * with edit and delete buttons on each row, an edit dialog and a delete confirmation dialog.
 * Profiles come from the injected admin service, which the component subscribes to on
 * initialization so any ProfilesChanged event triggers a reload. Row buttons only set dialog state
 * fields; the dialogs then call the service to patch or delete, and raise the matching callback
 * parameter. Search filtering happens locally over the loaded list each time the component
 * renders. Dispose unsubscribes from the service and marks the component so late change
 * notifications are ignored.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Identity;
using BrinoRex.Identity.Admin;

namespace BrinoRex.Blazor.Components.Identity;

/// <summary>
/// Admin panel for managing shared profiles across sites.
/// </summary>
public class SxSharedProfileAdminPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Gets or sets the callback invoked when a profile is edited.
    /// </summary>
    [Parameter]
    public EventCallback<SharedProfile> OnProfileEdited { get; set; }

    /// <summary>
    /// Gets or sets the callback invoked when a profile is deleted.
    /// </summary>
    [Parameter]
    public EventCallback<SharedProfile> OnProfileDeleted { get; set; }

    /// <summary>
    /// Gets or sets the CSS class.
    /// </summary>
    [Parameter]
    public string? Class { get; set; }

    /// <summary>
    /// Gets or sets the inline style.
    /// </summary>
    [Parameter]
    public string? Style { get; set; }

    /// <summary>
    /// Gets or sets the placeholder for the search input.
    /// </summary>
    [Parameter]
    public string SearchPlaceholder { get; set; } = "Search by user ID or display name...";

    /// <summary>
    /// Gets or sets the empty content message.
    /// </summary>
    [Parameter]
    public string EmptyMessage { get; set; } = "No profiles found.";

    /// <summary>
    /// Provides the profile list, patch and delete operations, and the ProfilesChanged event; the
    /// subscription made in OnInitializedAsync is removed in Dispose.
    /// </summary>
    [Inject]
    private ISharedProfileAdminService AdminService { get; set; } = default!;

    /// <summary>
    /// Replaced as a whole by each LoadProfiles call; edits and deletes never change its items or
    /// count.
    /// </summary>
    private List<SharedProfile> _profiles = new();
    /// <summary>
    /// Starts true so the first render shows the loading row instead of an empty grid before the
    /// first fetch completes.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Bound to the search box; an empty or whitespace value turns filtering off.
    /// </summary>
    private string _searchText = "";
    private bool _editDialogOpen;
    /// <summary>
    /// Holds a detached copy made by EditProfile, so the editor never changes the grid's row
    /// objects; null hides the editor inside the dialog.
    /// </summary>
    private SharedProfile? _editingProfile;
    private bool _deleteDialogOpen;
    /// <summary>
    /// Holds the actual row instance chosen for deletion, not a copy.
    /// </summary>
    private SharedProfile? _deletingProfile;
    /// <summary>
    /// Set by Dispose and checked by OnProfilesChanged both before and after switching to the
    /// renderer's context.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Recomputed on every read and read twice per render, once for the grid and once for the
    /// summary count. With no search text it returns _profiles itself rather than a copy.
    /// </summary>
    private List<SharedProfile> FilteredProfiles
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(_searchText))
            {
                // Matches a substring of the user ID or display name, ignoring case, and treats a
                // null field as no match; for example "ann" matches user ID "ANN-7" but not a
                // profile whose two fields are both null.
                return _profiles
                    .Where(p => (p.UserId?.Contains(_searchText, StringComparison.OrdinalIgnoreCase) ?? false) ||
                                (p.DisplayName?.Contains(_searchText, StringComparison.OrdinalIgnoreCase) ?? false))
                    .ToList();
            }
            return _profiles;
        }
    }

    /// <summary>
    /// Sequence numbers in this method and RenderProfileGrid are fixed literals that Blazor uses to
    /// diff renders, so each must stay unique and unchanged for its source position; the grid takes
    /// 38 to 127, which is why the summary resumes at 128.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // With Class null the result is the base class name followed by a trailing space, which
        // does no harm in a class list.
        builder.AddAttribute(1, "class", "sx-shared-profile-admin-panel " + Class);
        builder.AddAttribute(2, "style", Style);
        // Adds the attribute without a value; the same marker is repeated on the strong element in
        // the delete dialog.
        builder.AddAttribute(3, "brinorex-blazor");

        builder.OpenComponent<SxStack>(4);
        builder.AddComponentParameter(5, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(6, "Gap", ControlSize.Medium);
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(panel =>
        {
            // Toolbar: search and refresh
            panel.OpenComponent<SxStack>(8);
            panel.AddComponentParameter(9, "Orientation", StackOrientation.Horizontal);
            panel.AddComponentParameter(10, "Gap", ControlSize.Medium);
            panel.AddComponentParameter(11, "VerticalAlignment", VerticalAlignment.Center);
            panel.AddAttribute(12, "ChildContent", (RenderFragment)(toolbar =>
            {
                toolbar.OpenComponent<SxSearch>(13);
                toolbar.AddComponentParameter(14, "Placeholder", SearchPlaceholder);
                toolbar.AddComponentParameter(15, "Style", "flex: 1; max-width: 400px;");
                // Value and ValueChanged form a two-way binding; because the callback is created
                // with this component as receiver, the component re-renders after each change and
                // the grid and count pick up the new filter.
                toolbar.AddComponentParameter(16, "Value", _searchText);
                toolbar.AddComponentParameter(17, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, value => { _searchText = value; }));
                toolbar.CloseComponent();
                toolbar.AddMarkupContent(18, "\n            ");

                toolbar.OpenComponent<SxButton>(19);
                toolbar.AddComponentParameter(20, "Appearance", ButtonAppearance.Outline);
                toolbar.AddComponentParameter(21, "Size", ControlSize.Small);
                // The click arguments are ignored; the button simply awaits LoadProfiles, which
                // shows the loading state again during the fetch.
                toolbar.AddComponentParameter(22, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(LoadProfiles)));
                toolbar.AddAttribute(23, "ChildContent", (RenderFragment)(button =>
                {
                    button.OpenComponent<SxIcon>(24);
                    button.AddComponentParameter(25, "Name", "arrows-rotate");
                    button.CloseComponent();
                    button.AddMarkupContent(26, "\n                Refresh\n            ");
                }));
                toolbar.CloseComponent();
            }));
            panel.CloseComponent();

            // While loading, only the progress row appears; the grid and summary are left out of
            // the tree, so grid state such as sorting is rebuilt once loading ends.
            if (_loading)
            {
                panel.OpenComponent<SxStack>(27);
                panel.AddComponentParameter(28, "Orientation", StackOrientation.Horizontal);
                panel.AddComponentParameter(29, "Gap", ControlSize.Small);
                panel.AddComponentParameter(30, "VerticalAlignment", VerticalAlignment.Center);
                panel.AddAttribute(31, "ChildContent", (RenderFragment)(loading =>
                {
                    loading.OpenComponent<SxProgressRing>(32);
                    loading.AddComponentParameter(33, "Size", ControlSize.Small);
                    loading.CloseComponent();
                    loading.AddMarkupContent(34, "\n                ");
                    loading.OpenComponent<SxTypography>(35);
                    loading.AddAttribute(36, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddContent(37, "Loading profiles...");
                    }));
                    loading.CloseComponent();
                }));
                panel.CloseComponent();
            }
            else
            {
                // Renders into the same panel builder so its sequence numbers share this
                // fragment's numbering.
                RenderProfileGrid(panel);

                panel.OpenComponent<SxTypography>(128);
                panel.AddComponentParameter(129, "Variant", TypographyVariant.Caption);
                panel.AddAttribute(130, "ChildContent", (RenderFragment)(summary =>
                {
                    summary.AddMarkupContent(131, "\n                Showing ");
                    // Shows the filtered count against the total, for example "Showing 3 of 10
                    // profiles" when the search matches three of ten loaded profiles.
                    summary.AddContent(132, FilteredProfiles.Count);
                    summary.AddContent(133, " of ");
                    summary.AddContent(134, _profiles.Count);
                    summary.AddMarkupContent(135, " profiles\n            ");
                }));
                panel.CloseComponent();
            }
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(136, "\n\n    ");

        // Edit dialog
        builder.OpenComponent<SxDialog>(137);
        builder.AddComponentParameter(138, "Title", "Edit Profile");
        // Two-way binding on visibility, so closing the dialog from its own controls clears
        // _editDialogOpen; _editingProfile stays set until the next edit or a successful save.
        builder.AddComponentParameter(139, "Visible", _editDialogOpen);
        builder.AddComponentParameter(140, "VisibleChanged",
            EventCallback.Factory.Create<bool>(this, value => { _editDialogOpen = value; }));
        builder.AddAttribute(141, "ChildContent", (RenderFragment)(dialog =>
        {
            // After a save sets _editingProfile to null, the dialog content renders nothing even
            // if the dialog has not yet hidden.
            if (_editingProfile != null)
            {
                dialog.OpenComponent<SxSharedProfileEditor>(142);
                dialog.AddComponentParameter(143, "Profile", _editingProfile);
                dialog.AddComponentParameter(144, "ShowHeader", true);
                dialog.AddComponentParameter(145, "ShowActions", true);
                dialog.AddComponentParameter(146, "OnSave",
                    EventCallback.Factory.Create<IDictionary<string, object?>>(this, SaveEditingProfile));
                dialog.AddComponentParameter(147, "OnCancel",
                    EventCallback.Factory.Create(this, () => { _editDialogOpen = false; }));
                dialog.CloseComponent();
            }
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(148, "\n\n    ");

        // Delete confirmation dialog
        builder.OpenComponent<SxDialog>(149);
        builder.AddComponentParameter(150, "Title", "Delete Profile");
        // Same two-way visibility binding as the edit dialog; _deletingProfile is left in place if
        // the dialog is closed this way.
        builder.AddComponentParameter(151, "Visible", _deleteDialogOpen);
        builder.AddComponentParameter(152, "VisibleChanged",
            EventCallback.Factory.Create<bool>(this, value => { _deleteDialogOpen = value; }));
        builder.AddAttribute(153, "ChildContent", (RenderFragment)(dialog =>
        {
            dialog.OpenComponent<SxStack>(154);
            dialog.AddComponentParameter(155, "Orientation", StackOrientation.Vertical);
            dialog.AddComponentParameter(156, "Gap", ControlSize.Medium);
            dialog.AddAttribute(157, "ChildContent", (RenderFragment)(body =>
            {
                body.OpenComponent<SxMessageBar>(158);
                body.AddComponentParameter(159, "Intent", MessageIntent.Error);
                body.AddAttribute(160, "ChildContent", (RenderFragment)(warning =>
                {
                    warning.OpenComponent<SxIcon>(161);
                    warning.AddComponentParameter(162, "Name", "triangle-exclamation");
                    warning.CloseComponent();
                    warning.AddMarkupContent(163, "\n                    This action cannot be undone.\n                ");
                }));
                body.CloseComponent();
                body.AddMarkupContent(164, "\n                ");

                body.OpenComponent<SxTypography>(165);
                body.AddComponentParameter(166, "Variant", TypographyVariant.Body);
                body.AddAttribute(167, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddMarkupContent(168, "\n                    Are you sure you want to delete the profile for ");
                    text.OpenElement(169, "strong");
                    text.AddAttribute(170, "brinorex-blazor");
                    // When no profile is selected both values are null and render as empty text,
                    // leaving "()" in the sentence.
                    text.AddContent(171, _deletingProfile?.DisplayName);
                    text.CloseElement();
                    text.AddContent(172, " (");
                    text.AddContent(173, _deletingProfile?.UserId);
                    text.AddMarkupContent(174, ")?\n                ");
                }));
                body.CloseComponent();
            }));
            dialog.CloseComponent();
        }));
        // The footer is passed as a separate fragment parameter of the same dialog, after its
        // ChildContent.
        builder.AddAttribute(175, "Footer", (RenderFragment)(footer =>
        {
            footer.OpenComponent<SxButton>(176);
            footer.AddComponentParameter(177, "Appearance", ButtonAppearance.Outline);
            footer.AddComponentParameter(178, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => { _deleteDialogOpen = false; }));
            footer.AddAttribute(179, "ChildContent", (RenderFragment)(button =>
            {
                button.AddMarkupContent(180, "\n                Cancel\n            ");
            }));
            footer.CloseComponent();
            footer.AddMarkupContent(181, "\n            ");

            footer.OpenComponent<SxButton>(182);
            footer.AddComponentParameter(183, "Appearance", ButtonAppearance.Accent);
            // DeleteProfile returns without doing anything when no profile is selected.
            footer.AddComponentParameter(184, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(DeleteProfile)));
            footer.AddAttribute(185, "ChildContent", (RenderFragment)(button =>
            {
                button.OpenComponent<SxIcon>(186);
                button.AddComponentParameter(187, "Name", "trash");
                button.CloseComponent();
                button.AddMarkupContent(188, "\n                Delete\n            ");
            }));
            footer.CloseComponent();
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Builds the data grid and its six columns; the grid receives the current filtered list on
    /// every render.
    /// </summary>
    private void RenderProfileGrid(RenderTreeBuilder panel)
    {
        panel.OpenComponent<SxDataGrid<SharedProfile>>(38);
        // Wraps the in-memory list as a queryable so the grid can apply its own sorting over it.
        panel.AddComponentParameter(39, "Items", FilteredProfiles.AsQueryable());
        panel.AddComponentParameter(40, "ShowHover", true);
        panel.AddComponentParameter(41, "RowSize", DataGridRowSize.Medium);
        panel.AddComponentParameter(42, "Style", "min-height: 200px;");
        // Shown by the grid when the filtered list is empty, which covers both no loaded profiles
        // and a search that matches nothing.
        panel.AddAttribute(43, "EmptyContent", (RenderFragment)(empty =>
        {
            empty.OpenComponent<SxStack>(44);
            empty.AddComponentParameter(45, "Orientation", StackOrientation.Vertical);
            empty.AddComponentParameter(46, "Gap", ControlSize.Small);
            empty.AddComponentParameter(47, "HorizontalAlignment", HorizontalAlignment.Center);
            empty.AddComponentParameter(48, "Style", "padding: 2rem;");
            empty.AddAttribute(49, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<SxIcon>(50);
                content.AddComponentParameter(51, "Name", "users");
                content.AddComponentParameter(52, "Style", "font-size: 2rem; color: var(--sx-color-neutral-foreground-3);");
                content.CloseComponent();
                content.AddMarkupContent(53, "\n                        ");
                content.OpenComponent<SxTypography>(54);
                content.AddComponentParameter(55, "Variant", TypographyVariant.Body);
                content.AddAttribute(56, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(57, EmptyMessage);
                }));
                content.CloseComponent();
            }));
            empty.CloseComponent();
        }));
        panel.AddAttribute(58, "ChildContent", (RenderFragment)(columns =>
        {
            // Avatar
            columns.OpenComponent<SxTemplateColumn<SharedProfile>>(59);
            columns.AddComponentParameter(60, "Title", "");
            columns.AddComponentParameter(61, "Width", "50px");
            // Each template column gets the row's profile as context and returns the cell content
            // for that row.
            columns.AddAttribute(62, "ChildContent", (RenderFragment<SharedProfile>)(context => cell =>
            {
                cell.OpenComponent<SxAvatar>(63);
                cell.AddComponentParameter(64, "Src", context.AvatarUrl);
                cell.AddComponentParameter(65, "Name", context.DisplayName);
                cell.AddComponentParameter(66, "Size", ControlSize.Small);
                cell.CloseComponent();
            }));
            columns.CloseComponent();
            columns.AddMarkupContent(67, "\n                    ");

            // User ID
            columns.OpenComponent<SxPropertyColumn<SharedProfile, string>>(68);
            // Property expressions let the grid read the value and sort on it; only the user ID
            // and display name columns are sortable.
            columns.AddComponentParameter(69, "Property", (Expression<Func<SharedProfile, string>>)(p => p.UserId));
            columns.AddComponentParameter(70, "Title", "User ID");
            columns.AddComponentParameter(71, "Sortable", (bool?)true);
            columns.CloseComponent();
            columns.AddMarkupContent(72, "\n                    ");

            // Display name
            columns.OpenComponent<SxPropertyColumn<SharedProfile, string>>(73);
            columns.AddComponentParameter(74, "Property", (Expression<Func<SharedProfile, string>>)(p => p.DisplayName));
            columns.AddComponentParameter(75, "Title", "Display Name");
            columns.AddComponentParameter(76, "Sortable", (bool?)true);
            columns.CloseComponent();
            columns.AddMarkupContent(77, "\n                    ");

            // Language
            columns.OpenComponent<SxTemplateColumn<SharedProfile>>(78);
            columns.AddComponentParameter(79, "Title", "Language");
            columns.AddComponentParameter(80, "Width", "120px");
            columns.AddAttribute(81, "ChildContent", (RenderFragment<SharedProfile>)(context => cell =>
            {
                cell.OpenComponent<SxBadge>(82);
                cell.AddComponentParameter(83, "Appearance", BadgeAppearance.Lightweight);
                cell.AddAttribute(84, "ChildContent", (RenderFragment)(badge =>
                {
                    // A null language is shown as a dash so the badge is never empty.
                    badge.AddContent(85, context.PreferredLanguage ?? "-");
                }));
                cell.CloseComponent();
            }));
            columns.CloseComponent();
            columns.AddMarkupContent(86, "\n                    ");

            // Theme
            columns.OpenComponent<SxTemplateColumn<SharedProfile>>(87);
            columns.AddComponentParameter(88, "Title", "Theme");
            columns.AddComponentParameter(89, "Width", "100px");
            columns.AddAttribute(90, "ChildContent", (RenderFragment<SharedProfile>)(context => cell =>
            {
                cell.OpenComponent<SxBadge>(91);
                // The badge style depends on the theme value, while the text shows the raw value
                // or a dash.
                cell.AddComponentParameter(92, "Appearance", GetThemeBadgeAppearance(context.ThemePreference));
                cell.AddAttribute(93, "ChildContent", (RenderFragment)(badge =>
                {
                    badge.AddContent(94, context.ThemePreference ?? "-");
                }));
                cell.CloseComponent();
            }));
            columns.CloseComponent();
            columns.AddMarkupContent(95, "\n                    ");

            // Updated
            columns.OpenComponent<SxTemplateColumn<SharedProfile>>(96);
            columns.AddComponentParameter(97, "Title", "Updated");
            columns.AddComponentParameter(98, "Width", "180px");
            columns.AddAttribute(99, "ChildContent", (RenderFragment<SharedProfile>)(context => cell =>
            {
                cell.OpenComponent<SxTypography>(100);
                cell.AddComponentParameter(101, "Variant", TypographyVariant.Caption);
                cell.AddAttribute(102, "ChildContent", (RenderFragment)(text =>
                {
                    // Formatted with the "g" pattern, so the text follows the current culture of
                    // the rendering thread.
                    text.AddContent(103, context.UpdatedAt.ToString("g"));
                }));
                cell.CloseComponent();
            }));
            columns.CloseComponent();
            columns.AddMarkupContent(104, "\n                    ");

            // Actions
            columns.OpenComponent<SxTemplateColumn<SharedProfile>>(105);
            columns.AddComponentParameter(106, "Title", "");
            columns.AddComponentParameter(107, "Width", "100px");
            columns.AddAttribute(108, "ChildContent", (RenderFragment<SharedProfile>)(context => cell =>
            {
                cell.OpenComponent<SxStack>(109);
                cell.AddComponentParameter(110, "Orientation", StackOrientation.Horizontal);
                cell.AddComponentParameter(111, "Gap", ControlSize.Small);
                cell.AddAttribute(112, "ChildContent", (RenderFragment)(actions =>
                {
                    actions.OpenComponent<SxButton>(113);
                    actions.AddComponentParameter(114, "Appearance", ButtonAppearance.Stealth);
                    actions.AddComponentParameter(115, "Size", ControlSize.Small);
                    actions.AddComponentParameter(116, "OnClick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => { EditProfile(context); }));
                    actions.AddAttribute(117, "ChildContent", (RenderFragment)(button =>
                    {
                        button.OpenComponent<SxIcon>(118);
                        button.AddComponentParameter(119, "Name", "pen");
                        button.CloseComponent();
                    }));
                    actions.CloseComponent();
                    actions.AddMarkupContent(120, "\n                            ");

                    actions.OpenComponent<SxButton>(121);
                    actions.AddComponentParameter(122, "Appearance", ButtonAppearance.Stealth);
                    actions.AddComponentParameter(123, "Size", ControlSize.Small);
                    actions.AddComponentParameter(124, "OnClick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => { ConfirmDelete(context); }));
                    actions.AddAttribute(125, "ChildContent", (RenderFragment)(button =>
                    {
                        button.OpenComponent<SxIcon>(126);
                        button.AddComponentParameter(127, "Name", "trash");
                        button.CloseComponent();
                    }));
                    actions.CloseComponent();
                }));
                cell.CloseComponent();
            }));
            columns.CloseComponent();
        }));
        panel.CloseComponent();
    }

    /// <summary>
    /// Subscribes before the first load so a change raised while loading still triggers another
    /// reload.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        AdminService.ProfilesChanged += OnProfilesChanged;
        await LoadProfiles();
    }

    /// <summary>
    /// Event handlers must return void, so exceptions other than the one caught here cannot be
    /// observed by the caller.
    /// </summary>
    private async void OnProfilesChanged()
    {
        if (_disposed)
        {
            return;
        }

        try
        {
            // Runs the reload on the renderer's synchronization context, which StateHasChanged
            // inside LoadProfiles requires when the event is raised on another thread.
            await InvokeAsync(async () =>
            {
                if (_disposed)
                {
                    return;
                }
                await LoadProfiles();
            });
        }
        catch (ObjectDisposedException)
        {
            // The component may have been disposed between the _disposed check and InvokeAsync.
        }
    }

    /// <summary>
    /// Renders twice per call: once to show the loading state, then again with the new list once
    /// the service returns.
    /// </summary>
    private async Task LoadProfiles()
    {
        _loading = true;
        // Forces the loading indicator to show right away, since the await below can take a while
        // before the next automatic render.
        StateHasChanged();

        _profiles = await AdminService.GetAllProfilesAsync();

        _loading = false;
        StateHasChanged();
    }

    private void EditProfile(SharedProfile profile)
    {
        // Copies each field so the editor works on an independent object; the row in _profiles
        // keeps its old values until the list is reloaded.
        _editingProfile = new SharedProfile
        {
            UserId = profile.UserId,
            DisplayName = profile.DisplayName,
            AvatarUrl = profile.AvatarUrl,
            PreferredLanguage = profile.PreferredLanguage,
            ThemePreference = profile.ThemePreference,
            Timezone = profile.Timezone,
            UpdatedAt = profile.UpdatedAt,
            Version = profile.Version
        };
        _editDialogOpen = true;
    }

    /// <summary>
    /// Receives only the fields the editor reports as changed; the patch goes to the service first,
    /// and the local copy and callback follow only if that call completes.
    /// </summary>
    private async Task SaveEditingProfile(IDictionary<string, object?> updates)
    {
        if (_editingProfile == null) return;

        var userId = _editingProfile.UserId;
        // The user ID is read before any update is applied, and it is never among the keys
        // ApplyUpdatesToProfile writes.
        await AdminService.PatchProfileAsync(userId, updates);

        // Makes the copy match what was sent, so OnProfileEdited receives the edited values even
        // though the grid row is unchanged.
        ApplyUpdatesToProfile(_editingProfile, updates);
        await OnProfileEdited.InvokeAsync(_editingProfile);

        // Closing and clearing happen last, so if the patch or callback throws the dialog stays
        // open with the copy intact.
        _editDialogOpen = false;
        _editingProfile = null;
    }

    /// <summary>
    /// Applies five known camelCase keys to the profile; missing keys leave a field alone and a
    /// null value sets it to null. For example, updates containing only "displayName" set to "Ana"
    /// change DisplayName and nothing else. User ID, version and update time are never touched.
    /// </summary>
    private static void ApplyUpdatesToProfile(SharedProfile profile, IDictionary<string, object?> updates)
    {
        if (updates.TryGetValue("displayName", out var dn))
            profile.DisplayName = dn?.ToString();
        if (updates.TryGetValue("preferredLanguage", out var pl))
            profile.PreferredLanguage = pl?.ToString();
        if (updates.TryGetValue("themePreference", out var tp))
            profile.ThemePreference = tp?.ToString();
        if (updates.TryGetValue("timezone", out var tz))
            profile.Timezone = tz?.ToString();
        if (updates.TryGetValue("avatarUrl", out var au))
            profile.AvatarUrl = au?.ToString();
    }

    /// <summary>
    /// Only records the selection and opens the dialog; nothing is deleted until the dialog's
    /// Delete button is pressed.
    /// </summary>
    private void ConfirmDelete(SharedProfile profile)
    {
        _deletingProfile = profile;
        _deleteDialogOpen = true;
    }

    private async Task DeleteProfile()
    {
        if (_deletingProfile == null) return;

        // The callback receives the same row instance that was shown in the grid; the local list
        // still contains it until the next reload.
        await AdminService.DeleteProfileAsync(_deletingProfile.UserId);
        await OnProfileDeleted.InvokeAsync(_deletingProfile);

        _deleteDialogOpen = false;
        _deletingProfile = null;
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "Dark", null or any other value falls back to the
    /// lightweight style.
    /// </summary>
    private static BadgeAppearance GetThemeBadgeAppearance(string? theme)
    {
        return theme switch
        {
            "dark" => BadgeAppearance.Important,
            "light" => BadgeAppearance.Informational,
            _ => BadgeAppearance.Lightweight
        };
    }

    public void Dispose()
    {
        // Set before unsubscribing so a handler already running sees the flag and skips its
        // reload.
        _disposed = true;
        AdminService.ProfilesChanged -= OnProfilesChanged;
    }
}
