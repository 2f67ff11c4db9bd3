/*
 * Renders a file browser whose listing, navigation and selection live in a SxFileManagerModel,
 * which the component gets through SxModelHost from a factory and a string key; the component
 * turns model state into markup and routes user gestures back to model methods. When Provider is
 * null a static placeholder is drawn and no model is created. The factory seeds the model from the
 * parameters and bridges its FileActivated and SelectionChanged events to OnFileOpen and
 * OnSelectionChange. Each render goes through toolbar, body and status fragments, and the body
 * picks a spinner, an error, an empty message or a virtualized viewport whose templates choose
 * preview or plain entries. Cut, copy, paste and delete only invoke the request callbacks with the
 * current selection.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.Blazor.FileManager;
using BrinoRex.Blazor.Models;
using BrinoRex.Core;
using static BrinoRex.Blazor.FileManager.FilePath;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Navigates a file system — local or remote — by delegating every read to an
/// <see cref="IFileSystemDataProvider" />. The component supplies navigation only;
/// copy, cut, paste and delete raise request callbacks and the host performs the
/// action. Preview entries render through the shared preview collection item.
/// </summary>
public class SxFileManager : SxComponentBase
{
    /// <summary>
    /// Bare marker attribute added to every element this class opens itself, though not to the
    /// child components it renders. It gives stylesheets one hook for scoping, whatever the element
    /// or fragment.
    /// </summary>
    private const string ScopeAttribute = "brinorex-blazor";

    /// <summary>
    /// Localizer that supplies the user-facing and ARIA strings by key. The status line also passes
    /// the folder and file counts as format arguments. The agent labels further down are fixed
    /// English strings and do not go through it.
    /// </summary>
    [Inject] private IBrinoRexLocalizer L { get; set; } = default!;

    /// <summary>Gets or sets the data provider — required, there is no injected default. <c>null</c> renders a labelled empty placeholder.</summary>
    [Parameter] public IFileSystemDataProvider? Provider { get; set; }

    /// <summary>Gets or sets the initial directory, forward-slash relative to the provider root; <c>null</c>/empty is the root.</summary>
    [Parameter] public string? InitialPath { get; set; }

    /// <summary>Gets or sets the entry presentation mode.</summary>
    [Parameter] public FileManagerViewMode ViewMode { get; set; }

    /// <summary>Gets or sets whether entries render as preview tiles; <c>false</c> keeps the compact rows.</summary>
    [Parameter] public bool PreviewEnabled { get; set; }

    /// <summary>Gets or sets an explicit height; <c>null</c> lets the viewport fill its container.</summary>
    [Parameter] public string? Height { get; set; }

    /// <summary>Gets or sets the accessible name applied to the root and the viewport; a localized default is used when <c>null</c>.</summary>
    [Parameter] public string? AriaLabel { get; set; }

    /// <summary>Raised on activating a file, never a directory.</summary>
    [Parameter] public EventCallback<FileSystemEntry> OnFileOpen { get; set; }

    /// <summary>Raised whenever the selected entry changes.</summary>
    [Parameter] public EventCallback<FileSystemEntry?> OnSelectionChange { get; set; }

    /// <summary>Raised when the user requests the selection be copied.</summary>
    [Parameter] public EventCallback<IReadOnlyList<FileSystemEntry>> OnCopyRequested { get; set; }

    /// <summary>Raised when the user requests the selection be moved.</summary>
    [Parameter] public EventCallback<IReadOnlyList<FileSystemEntry>> OnCutRequested { get; set; }

    /// <summary>Raised when the user requests a paste into the current directory.</summary>
    [Parameter] public EventCallback OnPasteRequested { get; set; }

    /// <summary>Raised when the user requests the selection be deleted.</summary>
    [Parameter] public EventCallback<IReadOnlyList<FileSystemEntry>> OnDeleteRequested { get; set; }

    /// <summary>
    /// Chooses between two trees. Without a provider it renders the placeholder and returns before
    /// any model exists; with one it hands everything to SxModelHost. The branches use disjoint
    /// sequence numbers (0 to 15, then 16 to 20), because Blazor's diff matches frames by sequence
    /// number. That keeps the placeholder and the host apart when Provider switches between null
    /// and a value.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Provider is null)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "id", Id);
            builder.AddAttribute(2, "class", CombineClass("sx-file-manager", "sx-file-manager--empty", Class));
            builder.AddAttribute(3, "style", RootStyle());
            // Splatted after id, class and style. Blazor lets the later attribute win, so a
            // matching key in AdditionalAttributes overrides those values. The scope marker is
            // added after it.
            builder.AddMultipleAttributes(4, AdditionalAttributes);
            builder.AddAttribute(5, ScopeAttribute);
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "sx-file-manager__placeholder");
            builder.AddAttribute(8, "role", "status");
            builder.AddAttribute(9, ScopeAttribute);
            builder.OpenComponent<SxIcon>(10);
            builder.AddComponentParameter(11, nameof(SxIcon.Name), "folder-open");
            builder.AddComponentParameter(12, nameof(SxIcon.Size), IconSize.Size32);
            builder.CloseComponent();
            builder.OpenComponent<SxTypography>(13);
            builder.AddComponentParameter(14, nameof(SxTypography.Variant), TypographyVariant.Caption);
            builder.AddComponentParameter(15, nameof(SxTypography.ChildContent), TextContent(L["FileManager.NoSource"]));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        // The method groups are first bound to typed delegates so they can be passed as parameter
        // values. The factory takes an IServiceProvider and builds the model, and the fragment
        // renders whatever model it is given.
        Func<IServiceProvider, SxFileManagerModel> factory = CreateModel;
        RenderFragment<SxFileManagerModel> content = RenderFileManager;

        // The loading fragment built by RenderLoading reuses RootStyle, so an explicit Height
        // applies to it just as it does to the full component.
        builder.OpenComponent<SxModelHost<SxFileManagerModel>>(16);
        builder.AddComponentParameter(17, nameof(SxModelHost<SxFileManagerModel>.ModelKey), ModelKey());
        builder.AddComponentParameter(18, nameof(SxModelHost<SxFileManagerModel>.ModelFactory), factory);
        builder.AddComponentParameter(19, nameof(SxModelHost<SxFileManagerModel>.ChildContent), content);
        builder.AddComponentParameter(20, nameof(SxModelHost<SxFileManagerModel>.LoadingContent), RenderLoading());
        builder.CloseComponent();
    }

    /// <summary>
    /// Root of the loaded view. It sets the accessibility role and label and the state markers on
    /// the container, then appends the toolbar, body and status in that order. The two data
    /// attributes expose preview and selection mode as lowercase true or false strings, read from
    /// the model rather than from the parameters.
    /// </summary>
    private RenderFragment RenderFileManager(SxFileManagerModel model) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", FileManagerClass(model));
        builder.AddAttribute(3, "style", RootStyle());
        builder.AddAttribute(4, "role", "group");
        // AriaLabel takes precedence over the localized default. RenderViewport applies the same
        // fallback to the virtual viewport, so the root and the viewport carry one name.
        builder.AddAttribute(5, "aria-label", AriaLabel ?? L["FileManager.Label"]);
        builder.AddAttribute(6, "data-sx-file-manager-preview-enabled", Bool(model.PreviewEnabled));
        builder.AddAttribute(7, "data-sx-file-manager-selection-mode", Bool(model.SelectionMode));
        // Same ordering as in the placeholder: keys in AdditionalAttributes can override the id,
        // class, style, role, aria-label and data attributes set above.
        builder.AddMultipleAttributes(8, AdditionalAttributes);
        builder.AddAttribute(9, ScopeAttribute);
        builder.AddContent(10, RenderToolbar(model));
        builder.AddContent(11, RenderBody(model));
        builder.AddContent(12, RenderStatus(model));
        builder.CloseElement();
    };

    /// <summary>
    /// Toolbar: up and refresh buttons, the breadcrumb path, a spacer span, then the action group
    /// from RenderToolbarActions.
    /// </summary>
    private RenderFragment RenderToolbar(SxFileManagerModel model) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-file-manager__toolbar");
        builder.AddAttribute(2, ScopeAttribute);

        builder.OpenComponent<SxButton>(3);
        builder.AddComponentParameter(4, nameof(SxButton.Appearance), ButtonAppearance.Stealth);
        builder.AddComponentParameter(5, nameof(SxButton.Shape), ButtonShape.Circular);
        builder.AddComponentParameter(6, nameof(SxButton.Size), ControlSize.Small);
        builder.AddComponentParameter(7, nameof(SxButton.IconStart), "arrow-up");
        builder.AddComponentParameter(8, nameof(SxButton.IconOnly), true);
        // Going up is blocked at the root, which has no parent, and also while a load is in
        // progress, as reported by model.Loading.
        builder.AddComponentParameter(9, nameof(SxButton.Disabled), model.IsAtRoot || model.Loading);
        // The lambda returns the model's task, so the event dispatch awaits navigation on a
        // callback whose receiver is this component.
        builder.AddComponentParameter(10, nameof(SxButton.OnClick), EventCallback.Factory.Create<MouseEventArgs>(this, () => model.GoUpAsync()));
        builder.AddComponentParameter(11, nameof(SxButton.AriaLabel), L["FileManager.Up"]);
        builder.AddComponentParameter(12, nameof(SxButton.AgentLabel), "Go up to the parent directory");
        builder.CloseComponent();

        builder.OpenComponent<SxButton>(13);
        builder.AddComponentParameter(14, nameof(SxButton.Appearance), ButtonAppearance.Stealth);
        builder.AddComponentParameter(15, nameof(SxButton.Shape), ButtonShape.Circular);
        builder.AddComponentParameter(16, nameof(SxButton.Size), ControlSize.Small);
        builder.AddComponentParameter(17, nameof(SxButton.IconStart), "arrow-rotate-right");
        builder.AddComponentParameter(18, nameof(SxButton.IconOnly), true);
        // Refresh is only blocked during a load; it stays available at the root and after an
        // error.
        builder.AddComponentParameter(19, nameof(SxButton.Disabled), model.Loading);
        builder.AddComponentParameter(20, nameof(SxButton.OnClick), EventCallback.Factory.Create<MouseEventArgs>(this, () => model.RefreshAsync()));
        builder.AddComponentParameter(21, nameof(SxButton.AriaLabel), L["FileManager.Refresh"]);
        builder.AddComponentParameter(22, nameof(SxButton.AgentLabel), "Reload the current directory");
        builder.CloseComponent();

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "sx-file-manager__path");
        builder.AddAttribute(25, ScopeAttribute);
        builder.OpenComponent<SxBreadcrumb>(26);
        // Breadcrumb items are rebuilt from model.Breadcrumbs on every render. Clicks come back
        // through OnCrumbClick, with each crumb's path stored in Value.
        builder.AddComponentParameter(27, nameof(SxBreadcrumb.Items), Crumbs(model));
        builder.AddComponentParameter(28, nameof(SxBreadcrumb.OnItemClick), EventCallback.Factory.Create<BreadcrumbItem>(this, item => OnCrumbClick(model, item)));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(29, "span");
        builder.AddAttribute(30, "class", "sx-file-manager__spacer");
        builder.AddAttribute(31, ScopeAttribute);
        builder.CloseElement();

        builder.AddContent(32, RenderToolbarActions(model));
        builder.CloseElement();
    };

    private RenderFragment RenderToolbarActions(SxFileManagerModel model) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-file-manager__toolbar-actions");
        builder.AddAttribute(2, ScopeAttribute);

        // Command bar for cut, copy and paste, with labels hidden (LabelMode.Never) and its own
        // small stealth look. The aria-label is passed by attribute name rather than through a
        // typed property.
        builder.OpenComponent<SxCommandBar>(3);
        builder.AddComponentParameter(4, nameof(SxCommandBar.LabelMode), LabelMode.Never);
        builder.AddComponentParameter(5, nameof(SxCommandBar.Size), ControlSize.Small);
        builder.AddComponentParameter(6, nameof(SxCommandBar.Appearance), ButtonAppearance.Stealth);
        builder.AddComponentParameter(7, nameof(SxCommandBar.MoreIcon), "ellipsis");
        builder.AddComponentParameter(8, nameof(SxCommandBar.UseAmbientControlContext), false);
        builder.AddComponentParameter(9, nameof(SxCommandBar.Class), "sx-file-manager__command-bar");
        builder.AddComponentParameter(10, "aria-label", L["FileManager.FileCommands"]);
        builder.AddComponentParameter(11, nameof(SxCommandBar.ChildContent), RenderFileCommands(model));
        builder.CloseComponent();

        builder.OpenComponent<SxSelectBar<FileManagerViewMode>>(12);
        builder.AddComponentParameter(13, nameof(SxSelectBar<FileManagerViewMode>.Value), model.ViewMode);
        // Picking a view mode updates only the model. The ViewMode parameter stays as the host set
        // it, so ModelKey does not change.
        builder.AddComponentParameter(14, nameof(SxSelectBar<FileManagerViewMode>.ValueChanged), EventCallback.Factory.Create<FileManagerViewMode>(this, mode => SetViewModeFromSelectBar(model, mode)));
        builder.AddComponentParameter(15, nameof(SxSelectBar<FileManagerViewMode>.AriaLabel), L["FileManager.ViewMode"]);
        builder.AddComponentParameter(16, nameof(SxSelectBar<FileManagerViewMode>.Size), ControlSize.Small);
        builder.AddComponentParameter(17, nameof(SxSelectBar<FileManagerViewMode>.Shape), SelectBarShape.Capsule);
        builder.AddComponentParameter(18, nameof(SxSelectBar<FileManagerViewMode>.AnimatedSelection), false);
        builder.AddComponentParameter(19, nameof(SxSelectBar<FileManagerViewMode>.Class), "sx-file-manager__view-toggle");
        builder.AddComponentParameter(20, nameof(SxSelectBar<FileManagerViewMode>.ChildContent), RenderViewModeItems());
        builder.CloseComponent();

        builder.OpenComponent<SxButton>(21);
        builder.AddComponentParameter(22, nameof(SxButton.Appearance), ButtonAppearance.Stealth);
        builder.AddComponentParameter(23, nameof(SxButton.Shape), ButtonShape.Circular);
        builder.AddComponentParameter(24, nameof(SxButton.Size), ControlSize.Small);
        builder.AddComponentParameter(25, nameof(SxButton.IconStart), "image");
        builder.AddComponentParameter(26, nameof(SxButton.IconOnly), true);
        // Pressed mirrors the model's preview flag, and the click flips that flag in place. Like
        // the view toggle, it leaves the PreviewEnabled parameter and therefore ModelKey
        // unchanged.
        builder.AddComponentParameter(27, nameof(SxButton.Pressed), model.PreviewEnabled);
        builder.AddComponentParameter(28, nameof(SxButton.AriaLabel), L["FileManager.PreviewToggle"]);
        builder.AddComponentParameter(29, nameof(SxButton.AgentLabel), "Toggle file preview mode");
        builder.AddComponentParameter(30, "data-sx-file-manager-action", "toggle-preview");
        builder.AddComponentParameter(31, nameof(SxButton.OnClick), EventCallback.Factory.Create<MouseEventArgs>(this, () => model.SetPreviewEnabled(!model.PreviewEnabled)));
        builder.CloseComponent();

        // Overflow menu for the selection tools and delete, placed below the trigger and aligned
        // to its end. Its items come from RenderSelectionMenu.
        builder.OpenComponent<SxMenuButton>(32);
        builder.AddComponentParameter(33, nameof(SxMenuButton.TriggerIcon), "ellipsis-vertical");
        builder.AddComponentParameter(34, nameof(SxMenuButton.TriggerIconOnly), true);
        builder.AddComponentParameter(35, nameof(SxMenuButton.TriggerAppearance), ButtonAppearance.Stealth);
        builder.AddComponentParameter(36, nameof(SxMenuButton.TriggerShape), ButtonShape.Circular);
        builder.AddComponentParameter(37, nameof(SxMenuButton.TriggerSize), ControlSize.Small);
        builder.AddComponentParameter(38, nameof(SxMenuButton.TriggerAriaLabel), L["FileManager.ContextMenu"]);
        builder.AddComponentParameter(39, nameof(SxMenuButton.TriggerAgentLabel), "Open file manager context menu");
        builder.AddComponentParameter(40, nameof(SxMenuButton.Placement), MenuPlacement.Bottom);
        builder.AddComponentParameter(41, nameof(SxMenuButton.Alignment), MenuAlignment.End);
        builder.AddComponentParameter(42, nameof(SxMenuButton.LazyMenu), true);
        builder.AddComponentParameter(43, nameof(SxMenuButton.ChildContent), RenderSelectionMenu(model));
        builder.CloseComponent();

        builder.CloseElement();
    };

    /// <summary>
    /// Cut and copy need both a host callback and at least one selected entry. Paste needs only its
    /// callback, since it sends no entries.
    /// </summary>
    private RenderFragment RenderFileCommands(SxFileManagerModel model) => builder =>
    {
        builder.OpenComponent<SxCommandItem>(0);
        builder.AddComponentParameter(1, nameof(SxCommandItem.Icon), "scissors");
        builder.AddComponentParameter(2, nameof(SxCommandItem.Label), L["FileManager.Cut"]);
        builder.AddComponentParameter(3, nameof(SxCommandItem.Disabled), !CanRequestSelectionAction(model, OnCutRequested));
        // The click path checks the same two conditions again in RequestSelectionActionAsync, so
        // an enabled state left over from an earlier render cannot send an empty list.
        builder.AddComponentParameter(4, nameof(SxCommandItem.OnClick), EventCallback.Factory.Create(this, () => RequestSelectionActionAsync(model, OnCutRequested)));
        builder.CloseComponent();

        builder.OpenComponent<SxCommandItem>(5);
        builder.AddComponentParameter(6, nameof(SxCommandItem.Icon), "copy");
        builder.AddComponentParameter(7, nameof(SxCommandItem.Label), L["FileManager.Copy"]);
        builder.AddComponentParameter(8, nameof(SxCommandItem.Disabled), !CanRequestSelectionAction(model, OnCopyRequested));
        builder.AddComponentParameter(9, nameof(SxCommandItem.OnClick), EventCallback.Factory.Create(this, () => RequestSelectionActionAsync(model, OnCopyRequested)));
        builder.CloseComponent();

        builder.OpenComponent<SxCommandItem>(10);
        builder.AddComponentParameter(11, nameof(SxCommandItem.Icon), "paste");
        builder.AddComponentParameter(12, nameof(SxCommandItem.Label), L["FileManager.Paste"]);
        builder.AddComponentParameter(13, nameof(SxCommandItem.Disabled), !OnPasteRequested.HasDelegate);
        // Paste is invoked with no arguments; neither the current directory nor the selection
        // travels with this request.
        builder.AddComponentParameter(14, nameof(SxCommandItem.OnClick), EventCallback.Factory.Create(this, () => OnPasteRequested.InvokeAsync()));
        builder.CloseComponent();
    };

    /// <summary>
    /// Offers only List and Grid. The Value of the chosen item is what SetViewModeFromSelectBar
    /// receives.
    /// </summary>
    private RenderFragment RenderViewModeItems() => builder =>
    {
        builder.OpenComponent<SxSelectBarItem<FileManagerViewMode>>(0);
        builder.AddComponentParameter(1, nameof(SxSelectBarItem<FileManagerViewMode>.Value), FileManagerViewMode.List);
        builder.AddComponentParameter(2, nameof(SxSelectBarItem<FileManagerViewMode>.Label), L["FileManager.ViewList"]);
        builder.AddComponentParameter(3, nameof(SxSelectBarItem<FileManagerViewMode>.Icon), "list");
        builder.AddComponentParameter(4, nameof(SxSelectBarItem<FileManagerViewMode>.AgentLabelOverride), "Show the files as a compact list");
        builder.CloseComponent();

        builder.OpenComponent<SxSelectBarItem<FileManagerViewMode>>(5);
        builder.AddComponentParameter(6, nameof(SxSelectBarItem<FileManagerViewMode>.Value), FileManagerViewMode.Grid);
        builder.AddComponentParameter(7, nameof(SxSelectBarItem<FileManagerViewMode>.Label), L["FileManager.ViewGrid"]);
        builder.AddComponentParameter(8, nameof(SxSelectBarItem<FileManagerViewMode>.Icon), "grip");
        builder.AddComponentParameter(9, nameof(SxSelectBarItem<FileManagerViewMode>.AgentLabelOverride), "Show the files as an icon grid");
        builder.CloseComponent();
    };

    private RenderFragment RenderSelectionMenu(SxFileManagerModel model) => builder =>
    {
        builder.OpenComponent<SxMenuItem>(0);
        builder.AddComponentParameter(1, nameof(SxMenuItem.Text), L["FileManager.SelectionMode"]);
        builder.AddComponentParameter(2, nameof(SxMenuItem.Icon), "square-check");
        builder.AddComponentParameter(3, nameof(SxMenuItem.Checked), model.SelectionMode);
        builder.AddComponentParameter(4, nameof(SxMenuItem.CheckPlacement), SxMenuItemCheckPlacement.End);
        // CloseOnClick is off for this item only. The menu stays open after toggling selection
        // mode, so the other selection items can be used straight away.
        builder.AddComponentParameter(5, nameof(SxMenuItem.CloseOnClick), false);
        // Model methods are passed as method groups, so these items run the model's own selection
        // logic with no wrapping here.
        builder.AddComponentParameter(6, nameof(SxMenuItem.OnClick), EventCallback.Factory.Create(this, model.ToggleSelectionMode));
        builder.CloseComponent();

        builder.OpenComponent<SxMenuItem>(7);
        builder.AddComponentParameter(8, nameof(SxMenuItem.Text), L["FileManager.SelectAll"]);
        builder.AddComponentParameter(9, nameof(SxMenuItem.Icon), "object-group");
        // Select all and invert are disabled for an empty listing. Clear is disabled when
        // model.HasSelectedEntries is false.
        builder.AddComponentParameter(10, nameof(SxMenuItem.Disabled), model.Entries.Count == 0);
        builder.AddComponentParameter(11, nameof(SxMenuItem.OnClick), EventCallback.Factory.Create(this, model.SelectAllEntries));
        builder.CloseComponent();

        builder.OpenComponent<SxMenuItem>(12);
        builder.AddComponentParameter(13, nameof(SxMenuItem.Text), L["FileManager.InvertSelection"]);
        builder.AddComponentParameter(14, nameof(SxMenuItem.Icon), "shuffle");
        builder.AddComponentParameter(15, nameof(SxMenuItem.Disabled), model.Entries.Count == 0);
        builder.AddComponentParameter(16, nameof(SxMenuItem.OnClick), EventCallback.Factory.Create(this, model.InvertSelectedEntries));
        builder.CloseComponent();

        builder.OpenComponent<SxMenuItem>(17);
        builder.AddComponentParameter(18, nameof(SxMenuItem.Text), L["FileManager.ClearSelection"]);
        builder.AddComponentParameter(19, nameof(SxMenuItem.Icon), "square");
        builder.AddComponentParameter(20, nameof(SxMenuItem.Disabled), !model.HasSelectedEntries);
        builder.AddComponentParameter(21, nameof(SxMenuItem.OnClick), EventCallback.Factory.Create(this, model.ClearSelectedEntries));
        builder.CloseComponent();

        builder.OpenComponent<SxDivider>(22);
        builder.AddComponentParameter(23, nameof(SxDivider.Class), "sx-file-manager__menu-divider");
        builder.CloseComponent();

        builder.OpenComponent<SxMenuItem>(24);
        builder.AddComponentParameter(25, nameof(SxMenuItem.Text), L["FileManager.Delete"]);
        builder.AddComponentParameter(26, nameof(SxMenuItem.Icon), "trash");
        builder.AddComponentParameter(27, nameof(SxMenuItem.Class), "sx-menu-item--danger");
        // Delete uses the same guard as cut and copy: a wired OnDeleteRequested and a non-empty
        // selection.
        builder.AddComponentParameter(28, nameof(SxMenuItem.Disabled), !CanRequestSelectionAction(model, OnDeleteRequested));
        builder.AddComponentParameter(29, nameof(SxMenuItem.OnClick), EventCallback.Factory.Create(this, () => RequestSelectionActionAsync(model, OnDeleteRequested)));
        builder.CloseComponent();
    };

    /// <summary>
    /// Exactly one of four states renders, tested in this order: loading with no entries, an error,
    /// an empty listing, then the viewport. While Loading is true and entries are present, the
    /// existing entries stay on screen. An Error that is set while Loading is true with no entries
    /// stays behind the spinner until Loading clears.
    /// </summary>
    private RenderFragment RenderBody(SxFileManagerModel model) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-file-manager__body");
        builder.AddAttribute(2, ScopeAttribute);

        if (model.Loading && model.Entries.Count == 0)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "sx-file-manager__center");
            builder.AddAttribute(5, ScopeAttribute);
            builder.OpenComponent<SxProgressRing>(6);
            builder.AddComponentParameter(7, nameof(SxProgressRing.AriaLabel), L["FileManager.Loading"]);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (model.Error is not null)
        {
            // Error holds a code string that ErrorText maps to a localized message. The message
            // bar cannot be dismissed, and the retry button reloads through the same RefreshAsync
            // as the toolbar.
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "sx-file-manager__center");
            builder.AddAttribute(10, ScopeAttribute);
            builder.OpenComponent<SxMessageBar>(11);
            builder.AddComponentParameter(12, nameof(SxMessageBar.Intent), MessageIntent.Error);
            builder.AddComponentParameter(13, nameof(SxMessageBar.IsDismissable), false);
            builder.AddComponentParameter(14, nameof(SxMessageBar.Message), ErrorText(model.Error));
            builder.CloseComponent();
            builder.OpenComponent<SxButton>(15);
            builder.AddComponentParameter(16, nameof(SxButton.Appearance), ButtonAppearance.Outline);
            builder.AddComponentParameter(17, nameof(SxButton.Size), ControlSize.Small);
            builder.AddComponentParameter(18, nameof(SxButton.IconStart), "arrow-rotate-right");
            builder.AddComponentParameter(19, nameof(SxButton.OnClick), EventCallback.Factory.Create<MouseEventArgs>(this, () => model.RefreshAsync()));
            builder.AddComponentParameter(20, nameof(SxButton.ChildContent), TextContent(L["FileManager.Retry"]));
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (model.Entries.Count == 0)
        {
            // Reached only when the model is not in the loading-with-no-entries state, no error is
            // set and the listing is empty.
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "sx-file-manager__center");
            builder.AddAttribute(23, ScopeAttribute);
            builder.OpenComponent<SxIcon>(24);
            builder.AddComponentParameter(25, nameof(SxIcon.Name), "folder-open");
            builder.AddComponentParameter(26, nameof(SxIcon.Size), IconSize.Size32);
            builder.CloseComponent();
            builder.OpenComponent<SxTypography>(27);
            builder.AddComponentParameter(28, nameof(SxTypography.Variant), TypographyVariant.Caption);
            builder.AddComponentParameter(29, nameof(SxTypography.ChildContent), TextContent(L["FileManager.Empty"]));
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            builder.AddContent(30, RenderViewport(model));
        }

        builder.CloseElement();
    };

    private RenderFragment RenderViewport(SxFileManagerModel model) => builder =>
    {
        // Entries are keyed by Path, so the viewport matches items across renders by path. Two
        // entries with the same path would share a key.
        Func<FileSystemEntry, string> itemKey = EntryKey;
        // Both templates read model.PreviewEnabled when an item renders, not when the fragment is
        // built. Either layout can therefore show preview items or plain entries.
        RenderFragment<SxVirtualCollectionItemContext<FileSystemEntry>> gridTemplate = context => model.PreviewEnabled
            ? RenderPreviewItem(model, context.Item, SxPreviewCollectionItemMode.Grid)
            : RenderPlainEntry(model, context.Item, grid: true);
        RenderFragment<SxVirtualCollectionItemContext<FileSystemEntry>> listTemplate = context => model.PreviewEnabled
            ? RenderPreviewItem(model, context.Item, SxPreviewCollectionItemMode.List)
            : RenderPlainEntry(model, context.Item, grid: false);

        builder.OpenComponent<SxVirtualCollectionViewport<FileSystemEntry>>(0);
        builder.AddComponentParameter(1, nameof(SxVirtualCollectionViewport<FileSystemEntry>.Items), model.Entries);
        builder.AddComponentParameter(2, nameof(SxVirtualCollectionViewport<FileSystemEntry>.ItemsVersion), model.EntriesVersion);
        // Maps the model's view mode onto the viewport's own enum. The sizing values come from the
        // helpers further down and change with the preview flag.
        builder.AddComponentParameter(3, nameof(SxVirtualCollectionViewport<FileSystemEntry>.ViewMode), VirtualViewMode(model.ViewMode));
        builder.AddComponentParameter(4, nameof(SxVirtualCollectionViewport<FileSystemEntry>.ItemKey), itemKey);
        builder.AddComponentParameter(5, nameof(SxVirtualCollectionViewport<FileSystemEntry>.ListItemSizePx), ListItemSizePx(model));
        builder.AddComponentParameter(6, nameof(SxVirtualCollectionViewport<FileSystemEntry>.GridRowSizePx), GridRowSizePx(model));
        // Fixed overscan counts and timing values. The deferred overscan counts are lower than the
        // immediate ones: 4 against 18 list items, and 0 against 5 grid rows.
        builder.AddComponentParameter(7, nameof(SxVirtualCollectionViewport<FileSystemEntry>.ListOverscanCount), 18);
        builder.AddComponentParameter(8, nameof(SxVirtualCollectionViewport<FileSystemEntry>.GridOverscanRowCount), 5);
        builder.AddComponentParameter(9, nameof(SxVirtualCollectionViewport<FileSystemEntry>.DeferredListOverscanCount), 4);
        builder.AddComponentParameter(10, nameof(SxVirtualCollectionViewport<FileSystemEntry>.DeferredGridOverscanRowCount), 0);
        builder.AddComponentParameter(11, nameof(SxVirtualCollectionViewport<FileSystemEntry>.GridMinColumnWidthRem), GridMinColumnWidthRem(model));
        builder.AddComponentParameter(12, nameof(SxVirtualCollectionViewport<FileSystemEntry>.GridGapRem), GridGapRem(model));
        builder.AddComponentParameter(13, nameof(SxVirtualCollectionViewport<FileSystemEntry>.ResizeSettleDelayMs), 64);
        builder.AddComponentParameter(14, nameof(SxVirtualCollectionViewport<FileSystemEntry>.DeferredActionsRevealDelayMs), 500);
        builder.AddComponentParameter(15, nameof(SxVirtualCollectionViewport<FileSystemEntry>.GridRowClassName), "sx-file-manager__virtual-grid-row");
        builder.AddComponentParameter(16, nameof(SxVirtualCollectionViewport<FileSystemEntry>.GridCellClassName), "sx-file-manager__virtual-grid-cell");
        builder.AddComponentParameter(17, nameof(SxVirtualCollectionViewport<FileSystemEntry>.ListRowClassName), "sx-file-manager__virtual-list-row");
        builder.AddComponentParameter(18, nameof(SxVirtualCollectionViewport<FileSystemEntry>.Class), "sx-file-manager__viewport");
        builder.AddComponentParameter(19, nameof(SxVirtualCollectionViewport<FileSystemEntry>.AriaLabel), AriaLabel ?? L["FileManager.Label"]);
        builder.AddComponentParameter(20, "data-sx-file-manager-virtual-viewport", "true");
        builder.AddComponentParameter(21, nameof(SxVirtualCollectionViewport<FileSystemEntry>.GridItemTemplate), gridTemplate);
        builder.AddComponentParameter(22, nameof(SxVirtualCollectionViewport<FileSystemEntry>.ListItemTemplate), listTemplate);
        builder.CloseComponent();
    };

    /// <summary>
    /// Preview tile or row built on the shared SxPreviewCollectionItem. List mode adds the path as
    /// subtitle and a size and date meta row, and uses a 32 icon instead of the 48 used in grid
    /// mode.
    /// </summary>
    private RenderFragment RenderPreviewItem(SxFileManagerModel model, FileSystemEntry entry, SxPreviewCollectionItemMode mode) => builder =>
    {
        var list = mode == SxPreviewCollectionItemMode.List;

        builder.OpenComponent<SxPreviewCollectionItem>(0);
        builder.AddComponentParameter(1, nameof(SxPreviewCollectionItem.Mode), mode);
        builder.AddComponentParameter(2, nameof(SxPreviewCollectionItem.LegacyClassPrefix), "sx-file-manager-preview-item");
        builder.AddComponentParameter(3, nameof(SxPreviewCollectionItem.Class), EntryClass(model, entry, "sx-file-manager-preview-item"));
        builder.AddComponentParameter(4, nameof(SxPreviewCollectionItem.TitleText), entry.Name);
        if (list)
        {
            builder.AddComponentParameter(5, nameof(SxPreviewCollectionItem.Subtitle), entry.Path);
        }

        builder.AddComponentParameter(6, nameof(SxPreviewCollectionItem.AriaLabel), EntryAria(entry));
        // Selection comes from IsSelected, which uses the multi-selection in selection mode and
        // the single SelectedPath otherwise.
        builder.AddComponentParameter(7, nameof(SxPreviewCollectionItem.Selected), IsSelected(model, entry));
        builder.AddComponentParameter(8, nameof(SxPreviewCollectionItem.SelectionMode), model.SelectionMode);
        builder.AddComponentParameter(9, nameof(SxPreviewCollectionItem.Draggable), true);
        builder.AddComponentParameter(10, nameof(SxPreviewCollectionItem.TabIndex), 0);
        builder.AddComponentParameter(11, nameof(SxPreviewCollectionItem.PreviewButtonAriaLabel), EntryAria(entry));
        builder.AddComponentParameter(12, nameof(SxPreviewCollectionItem.PreviewButtonAgentLabel), "Select file manager entry " + entry.Name);
        builder.AddComponentParameter(13, nameof(SxPreviewCollectionItem.SelectionAriaLabel), EntryAria(entry));
        // Single click selects, double click opens, and keys go through OnEntryKey. The
        // interaction-map attribute below lists the same three gestures.
        builder.AddComponentParameter(14, nameof(SxPreviewCollectionItem.OnSelect), EventCallback.Factory.Create<MouseEventArgs>(this, () => model.Select(entry.Path)));
        builder.AddComponentParameter(15, nameof(SxPreviewCollectionItem.OnDoubleClick), EventCallback.Factory.Create<MouseEventArgs>(this, () => model.OpenAsync(entry.Path)));
        builder.AddComponentParameter(16, nameof(SxPreviewCollectionItem.OnKeyDown), EventCallback.Factory.Create<KeyboardEventArgs>(this, e => OnEntryKey(model, entry, e)));
        builder.AddComponentParameter(17, "data-sx-file-manager-entry", "true");
        builder.AddComponentParameter(18, "data-sx-file-manager-entry-path", entry.Path);
        builder.AddComponentParameter(19, "data-sx-file-manager-entry-kind", entry.IsDirectory ? "folder" : "file");
        builder.AddComponentParameter(20, "data-sx-interaction-map-actions", "click doubleClick key");
        builder.AddComponentParameter(21, "data-sx-file-manager-selected", Bool(IsSelected(model, entry)));
        // The icon size follows the mode: 32 for list rows and 48 for grid tiles.
        builder.AddComponentParameter(22, nameof(SxPreviewCollectionItem.PreviewContent), RenderPreviewPlaceholder(entry, list ? IconSize.Size32 : IconSize.Size48));
        if (list)
        {
            builder.AddComponentParameter(23, nameof(SxPreviewCollectionItem.MetaContent), RenderPreviewMeta(entry));
        }

        builder.AddComponentParameter(24, nameof(SxPreviewCollectionItem.EndActions), RenderFilePreviewAction(model, entry));
        // Keying by path keeps each preview component paired with its entry when the listing is
        // reordered, instead of Blazor reusing instances by position.
        builder.SetKey(entry.Path);
        builder.CloseComponent();
    };

    /// <summary>
    /// Icon shown in the preview slot. It is marked aria-hidden because the item's own aria-label
    /// already names the entry.
    /// </summary>
    private static RenderFragment RenderPreviewPlaceholder(FileSystemEntry entry, IconSize size) => builder =>
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "sx-file-manager-preview-item__placeholder");
        builder.AddAttribute(2, "aria-hidden", "true");
        builder.AddAttribute(3, ScopeAttribute);
        builder.OpenComponent<SxIcon>(4);
        builder.AddComponentParameter(5, nameof(SxIcon.Name), IconFor(entry));
        builder.AddComponentParameter(6, nameof(SxIcon.Size), size);
        builder.AddComponentParameter(7, nameof(SxIcon.Class), "sx-file-manager-preview-item__placeholder-icon");
        builder.CloseComponent();
        builder.CloseElement();
    };

    private static RenderFragment RenderPreviewMeta(FileSystemEntry entry) => builder =>
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "sx-preview-collection-item__meta-item");
        builder.AddAttribute(2, ScopeAttribute);
        // An empty span is still emitted for folders and negative sizes, so the date always sits
        // in the second meta position.
        builder.AddContent(3, ShouldRenderSize(entry) ? FileSize.Humanize(entry.Size) : "");
        builder.CloseElement();

        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "sx-preview-collection-item__meta-item");
        builder.AddAttribute(6, ScopeAttribute);
        builder.AddContent(7, FormatDate(entry.Modified));
        builder.CloseElement();
    };

    /// <summary>
    /// Compact row or tile built from plain elements. part picks the class family; a grid entry,
    /// for example, gets sx-file-manager__tile, sx-file-manager__tile-preview and
    /// sx-file-manager__tile-icon.
    /// </summary>
    private RenderFragment RenderPlainEntry(SxFileManagerModel model, FileSystemEntry entry, bool grid) => builder =>
    {
        var part = grid ? "tile" : "row";

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "role", "listitem");
        builder.AddAttribute(2, "class", EntryClass(model, entry, "sx-file-manager__" + part));
        builder.AddAttribute(3, "tabindex", "0");
        builder.AddAttribute(4, "aria-label", EntryAria(entry));
        builder.AddAttribute(5, "data-sx-file-manager-entry", "true");
        builder.AddAttribute(6, "data-sx-file-manager-entry-path", entry.Path);
        builder.AddAttribute(7, "data-sx-file-manager-entry-kind", entry.IsDirectory ? "folder" : "file");
        builder.AddAttribute(8, "data-sx-interaction-map-actions", "click doubleClick key");
        builder.AddAttribute(9, "data-sx-file-manager-selected", Bool(IsSelected(model, entry)));
        builder.AddAttribute(10, "draggable", "true");
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.Select(entry.Path)));
        builder.AddAttribute(12, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.OpenAsync(entry.Path)));
        builder.AddAttribute(13, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => OnEntryKey(model, entry, e)));
        builder.AddAttribute(14, ScopeAttribute);
        // Keys the element by path so Blazor matches DOM nodes to entries rather than to positions
        // in the list.
        builder.SetKey(entry.Path);

        // The check icon appears only in selection mode and is aria-hidden. The selected state is
        // also exposed through data-sx-file-manager-selected and the sx-is-selected class.
        if (model.SelectionMode)
        {
            // Reads the multi-selection directly. This agrees with IsSelected because the branch
            // only runs in selection mode.
            var selected = model.IsEntrySelected(entry);
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", grid ? "sx-file-manager__entry-check" : "sx-file-manager__row-check");
            builder.AddAttribute(17, "aria-hidden", "true");
            builder.AddAttribute(18, ScopeAttribute);
            builder.OpenComponent<SxIcon>(19);
            builder.AddComponentParameter(20, nameof(SxIcon.Name), selected ? "square-check" : "square");
            builder.AddComponentParameter(21, nameof(SxIcon.IconStyle), selected ? IconStyle.Solid : IconStyle.Regular);
            builder.AddComponentParameter(22, nameof(SxIcon.Size), IconSize.Size16);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(23, "span");
        builder.AddAttribute(24, "class", $"sx-file-manager__{part}-preview");
        builder.AddAttribute(25, "aria-hidden", "true");
        builder.AddAttribute(26, ScopeAttribute);
        builder.OpenComponent<SxIcon>(27);
        builder.AddComponentParameter(28, nameof(SxIcon.Name), IconFor(entry));
        // Tiles size their icon through TileIconSize; rows use a fixed 20.
        builder.AddComponentParameter(29, nameof(SxIcon.Size), grid ? TileIconSize(model) : IconSize.Size20);
        builder.AddComponentParameter(30, nameof(SxIcon.Class), $"sx-file-manager__{part}-icon");
        builder.CloseComponent();
        builder.CloseElement();

        if (grid)
        {
            builder.OpenElement(31, "span");
            builder.AddAttribute(32, "class", "sx-file-manager__tile-info");
            builder.AddAttribute(33, ScopeAttribute);
            builder.OpenElement(34, "span");
            builder.AddAttribute(35, "class", "sx-file-manager__tile-name");
            builder.AddAttribute(36, ScopeAttribute);
            builder.AddContent(37, entry.Name);
            builder.CloseElement();
            // Tiles drop the size line for folders and negative sizes. Rows keep an empty size
            // cell instead, so their name, size and date columns stay in the same order.
            if (ShouldRenderSize(entry))
            {
                builder.OpenElement(38, "span");
                builder.AddAttribute(39, "class", "sx-file-manager__tile-meta");
                builder.AddAttribute(40, ScopeAttribute);
                builder.AddContent(41, FileSize.Humanize(entry.Size));
                builder.CloseElement();
            }

            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(42, "span");
            builder.AddAttribute(43, "class", "sx-file-manager__row-name");
            builder.AddAttribute(44, ScopeAttribute);
            builder.AddContent(45, entry.Name);
            builder.CloseElement();

            builder.OpenElement(46, "span");
            builder.AddAttribute(47, "class", "sx-file-manager__row-size");
            builder.AddAttribute(48, ScopeAttribute);
            builder.AddContent(49, ShouldRenderSize(entry) ? FileSize.Humanize(entry.Size) : "");
            builder.CloseElement();

            builder.OpenElement(50, "span");
            builder.AddAttribute(51, "class", "sx-file-manager__row-date");
            builder.AddAttribute(52, ScopeAttribute);
            builder.AddContent(53, FormatDate(entry.Modified));
            builder.CloseElement();
        }

        builder.CloseElement();
    };

    /// <summary>
    /// Status bar: a localized folder and file count, plus the selected entry's name when the model
    /// has a SelectedPath.
    /// </summary>
    private RenderFragment RenderStatus(SxFileManagerModel model) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-file-manager__status");
        builder.AddAttribute(2, ScopeAttribute);
        builder.OpenComponent<SxTypography>(3);
        builder.AddComponentParameter(4, nameof(SxTypography.Variant), TypographyVariant.Caption);
        // Both counts come from the model, folders first and files second, as format arguments of
        // the localized string.
        builder.AddComponentParameter(5, nameof(SxTypography.ChildContent), TextContent(L["FileManager.Status", model.FolderCount, model.FileCount]));
        builder.CloseComponent();

        // The spacer and the name are only emitted when SelectedPath is non-null. FilePath.Name
        // reduces the path to its last segment for display.
        if (model.SelectedPath is not null)
        {
            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "sx-file-manager__spacer");
            builder.AddAttribute(8, ScopeAttribute);
            builder.CloseElement();
            builder.OpenComponent<SxTypography>(9);
            builder.AddComponentParameter(10, nameof(SxTypography.Variant), TypographyVariant.Caption);
            builder.AddComponentParameter(11, nameof(SxTypography.Class), "sx-file-manager__selected");
            builder.AddComponentParameter(12, nameof(SxTypography.ChildContent), TextContent(FilePath.Name(model.SelectedPath)));
            builder.CloseComponent();
        }

        builder.CloseElement();
    };

    /// <summary>
    /// Loading content handed to SxModelHost. It carries RootStyle, so an explicit Height applies,
    /// but not Id, Class or AdditionalAttributes.
    /// </summary>
    private RenderFragment RenderLoading() => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-file-manager sx-file-manager--empty");
        builder.AddAttribute(2, "style", RootStyle());
        builder.AddAttribute(3, ScopeAttribute);
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "sx-file-manager__center");
        builder.AddAttribute(6, ScopeAttribute);
        builder.OpenComponent<SxProgressRing>(7);
        builder.AddComponentParameter(8, nameof(SxProgressRing.AriaLabel), L["FileManager.Loading"]);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Wraps a plain string as a fragment for parameters typed as RenderFragment, such as
    /// ChildContent.
    /// </summary>
    private static RenderFragment TextContent(string text) => builder => builder.AddContent(0, text);

    private SxFileManagerModel CreateModel(IServiceProvider services)
    {
        // ActivatorUtilities resolves the model's constructor dependencies from the given service
        // provider, so the model type itself does not have to be registered.
        var model = ActivatorUtilities.CreateInstance<SxFileManagerModel>(services);
        // Attach seeds the model with the parameter values current at creation. Later changes to
        // these four parameters are not pushed into this model here; they only alter ModelKey.
        model.Attach(Provider, InitialPath, ViewMode, PreviewEnabled);
        // InvokeAsync runs the host callbacks on this component's dispatcher, whatever thread the
        // model raises its events from.
        model.FileActivated += entry => InvokeAsync(() => OnFileOpen.InvokeAsync(entry));
        model.SelectionChanged += entry => InvokeAsync(() => OnSelectionChange.InvokeAsync(entry));
        return model;
    }

    /// <summary>
    /// Joins the provider key, the normalized initial path, the view mode and the preview flag with
    /// "::". For example, a provider key of local, a path that Normalize turns into docs, List and
    /// false give local::docs::List::False. A null Provider key gives an empty first part.
    /// </summary>
    private string ModelKey() => $"{Provider?.Key}::{Normalize(InitialPath)}::{ViewMode}::{PreviewEnabled}";

    /// <summary>
    /// A non-empty Height becomes a height declaration merged with Style. A Height of 24rem, for
    /// example, contributes height:24rem; a null or empty Height contributes null.
    /// </summary>
    private string RootStyle() => CombineStyle(Height is { Length: > 0 } ? "height:" + Height : null, Style);

    /// <summary>
    /// Builds the root classes from model state. A model in Grid view with preview on and selection
    /// mode off passes sx-file-manager, sx-file-manager--grid, sx-file-manager--preview-on, null
    /// and Class to CombineClass.
    /// </summary>
    private string FileManagerClass(SxFileManagerModel model) => CombineClass(
        "sx-file-manager",
        "sx-file-manager--" + model.ViewMode.ToString().ToLowerInvariant(),
        model.PreviewEnabled ? "sx-file-manager--preview-on" : "sx-file-manager--preview-off",
        model.SelectionMode ? "sx-file-manager--selection-mode" : null,
        Class);

    /// <summary>
    /// Lowercase strings for data attributes, unlike bool.ToString, which would give True or False.
    /// </summary>
    private static string Bool(bool value) => value ? "true" : "false";

    /// <summary>
    /// Sizing pairs chosen by the preview flag, with preview on and off: list rows 88 or 44 px,
    /// grid rows 236 or 92 px, minimum grid column 12 or 5.75 rem, grid gap 1 or 0.375 rem.
    /// </summary>
    private static double ListItemSizePx(SxFileManagerModel model) => model.PreviewEnabled ? 88 : 44;

    private static double GridRowSizePx(SxFileManagerModel model) => model.PreviewEnabled ? 236 : 92;

    private static double GridMinColumnWidthRem(SxFileManagerModel model) => model.PreviewEnabled ? 12 : 5.75;

    private static double GridGapRem(SxFileManagerModel model) => model.PreviewEnabled ? 1 : 0.375;

    /// <summary>
    /// Tile icon size, 48 with preview and 32 without.
    /// </summary>
    private static IconSize TileIconSize(SxFileManagerModel model) => model.PreviewEnabled ? IconSize.Size48 : IconSize.Size32;

    /// <summary>A directory has no meaningful size, and a provider may report an unknown one as negative.</summary>
    private static bool ShouldRenderSize(FileSystemEntry entry) =>
        entry is { IsDirectory: false, Size: >= 0 };

    /// <summary>
    /// Changes the model's view mode synchronously and returns a completed task for the select
    /// bar's ValueChanged callback.
    /// </summary>
    private static Task SetViewModeFromSelectBar(SxFileManagerModel model, FileManagerViewMode mode)
    {
        model.SetViewMode(mode);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Both conditions must hold; this drives the Disabled state of cut, copy and delete.
    /// </summary>
    private static bool CanRequestSelectionAction(
        SxFileManagerModel model,
        EventCallback<IReadOnlyList<FileSystemEntry>> callback) =>
        callback.HasDelegate && model.HasSelectedEntries;

    /// <summary>
    /// Click handler shared by cut, copy and delete. Each caller passes its own callback, so one
    /// routine serves all three.
    /// </summary>
    private static async Task RequestSelectionActionAsync(
        SxFileManagerModel model,
        EventCallback<IReadOnlyList<FileSystemEntry>> callback)
    {
        // Checks the render-time guard again at click time; without a delegate or a selection the
        // click does nothing.
        if (!callback.HasDelegate || !model.HasSelectedEntries)
        {
            return;
        }

        // The host receives the list built by model.GetSelectedEntries at the moment of the click.
        await callback.InvokeAsync(model.GetSelectedEntries());
    }

    /// <summary>
    /// Projects the model's crumbs into breadcrumb items. Href is left null, and Value carries the
    /// path that OnCrumbClick navigates to.
    /// </summary>
    private List<BreadcrumbItem> Crumbs(SxFileManagerModel model) =>
        model.Breadcrumbs.Select(c => new BreadcrumbItem { Text = c.Label, Value = c.Path, Href = null }).ToList();

    private void OnCrumbClick(SxFileManagerModel model, BreadcrumbItem item)
    {
        // Items whose Value is not a string are ignored, so no navigation starts for them.
        if (item.Value is string path)
        {
            model.NavigateToAsync(path);
        }
    }

    /// <summary>
    /// Enter opens the entry. Space, as " " or the older "Spacebar" key value, selects it. Every
    /// other key is ignored here.
    /// </summary>
    private void OnEntryKey(SxFileManagerModel model, FileSystemEntry entry, KeyboardEventArgs e)
    {
        if (e.Key == "Enter")
        {
            model.OpenAsync(entry.Path);
        }
        else if (e.Key is " " or "Spacebar")
        {
            model.Select(entry.Path);
        }
    }

    /// <summary>
    /// Adds a folder or file modifier and sx-is-selected to the base class. A selected directory
    /// row, for example, gets sx-file-manager__row, sx-file-manager__entry--dir and sx-is-selected.
    /// </summary>
    private string EntryClass(SxFileManagerModel model, FileSystemEntry entry, string baseClass) => CombineClass(
        baseClass,
        entry.IsDirectory ? "sx-file-manager__entry--dir" : "sx-file-manager__entry--file",
        IsSelected(model, entry) ? "sx-is-selected" : null);

    /// <summary>
    /// In selection mode membership comes from the model's multi-selection. Otherwise only the
    /// single SelectedPath counts, compared ordinally, so Docs and docs are different entries.
    /// </summary>
    private static bool IsSelected(SxFileManagerModel model, FileSystemEntry entry) =>
        model.SelectionMode
            ? model.IsEntrySelected(entry)
            : string.Equals(model.SelectedPath, entry.Path, StringComparison.Ordinal);

    /// <summary>
    /// Separate expand button on preview items that opens the entry. Stopping click propagation
    /// keeps the same click from also reaching ancestor click handlers, such as the item's
    /// selection.
    /// </summary>
    private RenderFragment RenderFilePreviewAction(SxFileManagerModel model, FileSystemEntry entry) => builder =>
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "sx-preview-collection-item__icon-button sx-file-manager-preview-item__icon-button");
        builder.AddAttribute(3, "aria-label", L["FileManager.PreviewToggle"]);
        builder.AddAttribute(4, "data-sx-file-manager-action", "preview-entry");
        builder.AddAttribute(5, "data-sx-file-manager-entry-path", entry.Path);
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.OpenAsync(entry.Path)));
        builder.AddEventStopPropagationAttribute(7, "onclick", true);
        builder.AddAttribute(8, ScopeAttribute);
        builder.OpenComponent<SxIcon>(9);
        builder.AddComponentParameter(10, nameof(SxIcon.Name), "expand");
        builder.AddComponentParameter(11, nameof(SxIcon.Size), IconSize.Size12);
        builder.CloseComponent();
        builder.CloseElement();
    };

    /// <summary>
    /// Builds the accessible name from the localized kind and the entry name. Folders give kind:
    /// name; files add the humanized size, as kind: name, size.
    /// </summary>
    private string EntryAria(FileSystemEntry entry)
    {
        var kind = entry.IsDirectory ? L["FileManager.Folder"] : L["FileManager.File"];
        return entry.IsDirectory ? $"{kind}: {entry.Name}" :
            $"{kind}: {entry.Name}, {FileSize.Humanize(entry.Size)}";
    }

    /// <summary>
    /// Path doubles as the identity of an entry in the viewport.
    /// </summary>
    private static string EntryKey(FileSystemEntry entry) => entry.Path;

    /// <summary>
    /// Grid maps to the viewport's grid; every other value, including any not listed, falls back to
    /// List.
    /// </summary>
    private static SxVirtualCollectionViewMode VirtualViewMode(FileManagerViewMode viewMode) => viewMode switch
    {
        FileManagerViewMode.Grid => SxVirtualCollectionViewMode.Grid,
        _ => SxVirtualCollectionViewMode.List,
    };

    /// <summary>
    /// Maps model error codes to localized messages. request-failed and io-error share one message,
    /// and any unlisted code gets the generic text.
    /// </summary>
    private string ErrorText(string code) => code switch
    {
        "not-found" => L["FileManager.Error.NotFound"],
        "permission-denied" => L["FileManager.Error.Permission"],
        "not-a-directory" => L["FileManager.Error.NotDirectory"],
        "invalid-path" => L["FileManager.Error.InvalidPath"],
        "browse-remote-unsupported" => L["FileManager.Error.RemoteUnsupported"],
        "request-failed" or "io-error" => L["FileManager.Error.Request"],
        _ => L["FileManager.Error.Generic"],
    };

    /// <summary>
    /// Null gives an empty string. Otherwise the value is converted to local time and formatted as
    /// year-month-day and 24-hour hours and minutes. The colon in the pattern is the culture's time
    /// separator.
    /// </summary>
    private static string FormatDate(DateTimeOffset? value) => value?.LocalDateTime.ToString("yyyy-MM-dd HH:mm") ?? "";

    /// <summary>
    /// Picks an icon name from the entry's kind and file extension; folders return before the
    /// extension is examined.
    /// </summary>
    private static string IconFor(FileSystemEntry entry)
    {
        if (entry.IsDirectory)
        {
            return "folder";
        }

        // Only the last extension counts, trimmed of its dot and lowercased. archive.tar.gz gives
        // gz, Photo.JPG gives jpg, a name without a dot gives an empty string, and .gitignore
        // gives gitignore.
        var ex = Path.GetExtension(entry.Name).TrimStart('.').ToLowerInvariant();
        // Known extensions map to an icon family. Anything unlisted, including an empty extension,
        // falls back to the generic file icon.
        return ex switch
        {
            "json" or "md" or "html" or "htm" or "js" or "ts" or "cs" or
                "yml" or "yaml" or "xml" or "css" or "razor"
                => "file-code",
            "png" or "jpg" or "jpeg" or "gif" or "webp" or "svg" or "bmp" or "ico" or "avif"
                => "file-image",
            "csv" or "txt" or "log" => "file-lines",
            "mp4" or "webm" or "mov" or "mkv" or "avi" => "file-video",
            "mp3" or "flac" or "wav" or "ogg" => "file-audio",
            "pdf" => "file-pdf",
            "zip" or "tar" or "gz" or "7z" or "rar" => "file-zipper",
            "ttf" or "otf" or "woff" or "woff2" or "eot" => "font",
            _ => "file",
        };
    }
}
