/*
 * Renders a dialog, only while Visible, that lists the sync schemas a data server at BaseUrl
 * offers and those already installed there, and lets the user install a catalog entry or a pasted
 * JSON manifest. OnParametersSetAsync calls ReloadAsync when the dialog opens or BaseUrl changes,
 * and ReloadAsync fills _catalog and _installed through IDataServerAdminService for the render
 * methods to read. Installs go through InstallAsync, which sets a per-row or custom busy flag,
 * calls the service, reloads, then sets a success message. After render a JS module is imported
 * and wired to the paste button and text area; it calls back through the two JSInvokable methods
 * and is detached when the dialog hides and on disposal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using BrinoRex.Core;
using BrinoRex.Identity.Admin.Models;
using BrinoRex.Identity.Admin.Services;

namespace BrinoRex.Blazor.Components.Admin;

/// <summary>
/// Dialog para instalar schemas pré-definidos e custom no DataServer.
/// </summary>
public class SxAdminSyncSchemaDialog : LocalizedComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Two-way bound with VisibleChanged; when false BuildRenderTree emits nothing, and
    /// OnAfterRenderAsync uses it to decide whether to attach or detach the clipboard handlers.
    /// </summary>
    [Parameter] public bool Visible { get; set; }
    [Parameter] public EventCallback<bool> VisibleChanged { get; set; }
    /// <summary>
    /// Passed to every service call; while it is empty or whitespace nothing is loaded and
    /// ReloadAsync returns at once.
    /// </summary>
    [Parameter] public string BaseUrl { get; set; } = string.Empty;

    [Inject] private IDataServerAdminService DataServerAdmin { get; set; } = default!;
    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;

    /// <summary>
    /// Guid "N" formatting gives 32 hex digits without hyphens, so each dialog instance gets
    /// element ids that the JS module can look up without clashing with another instance on the
    /// page.
    /// </summary>
    private readonly string _customManifestTextAreaId = $"sx-admin-sync-schema-custom-{Guid.NewGuid():N}";
    private readonly string _pasteButtonId = $"sx-admin-sync-schema-paste-{Guid.NewGuid():N}";
    /// <summary>
    /// True for the span of ReloadAsync; it hides the lists and custom section and disables the
    /// refresh button.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Visible as seen by the previous OnParametersSetAsync, used to detect the hidden-to-visible
    /// transition that forces a reload.
    /// </summary>
    private bool _wasVisible;
    /// <summary>
    /// Set only after both catalog and installed lists load, so while a load keeps failing it
    /// differs from BaseUrl and the next parameter set while visible tries again.
    /// </summary>
    private string? _loadedBaseUrl;
    private string? _errorMessage;
    private string? _successMessage;
    private List<SyncSchemaCatalogItemInfo> _catalog = new();
    private List<InstalledSyncSchemaManifestInfo> _installed = new();
    /// <summary>
    /// Bound to the text area; it also gates the custom install button and is cleared after a
    /// successful custom install.
    /// </summary>
    private string? _customManifestJson;
    /// <summary>
    /// ManifestId of the catalog row whose install is running; only that row's button is disabled
    /// and shows a spinner.
    /// </summary>
    private string? _installingManifestId;
    private bool _installingCustom;
    private IJSObjectReference? _clipboardModule;
    private DotNetObjectReference<SxAdminSyncSchemaDialog>? _clipboardRef;
    /// <summary>
    /// Whether attachClipboardPaste has completed for the current visible period;
    /// OnAfterRenderAsync attaches when it is false and the dialog is visible, and detaches when it
    /// is true and the dialog is hidden.
    /// </summary>
    private bool _clipboardPasteAttached;
    /// <summary>
    /// Set at the start of DisposeAsync so a later after-render pass does no JS interop.
    /// </summary>
    private bool _disposed;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Hiding removes the text area and paste button from the DOM; the JS handlers are detached
        // in the next OnAfterRenderAsync.
        if (!Visible)
            return;

        string title = L["Admin.SyncSchemas.DialogTitle"];
        RenderFragment dialogContent = dialog =>
        {
            dialog.OpenComponent<SxStack>(0);
            dialog.AddComponentParameter(1, "Orientation", StackOrientation.Vertical);
            dialog.AddComponentParameter(2, "Gap", ControlSize.Medium);
            dialog.AddAttribute(3, "ChildContent", new RenderFragment(RenderDialogContent));
            dialog.CloseComponent();
        };

        builder.OpenComponent<SxDialog>(0);
        // Always true here because the hidden case returned above; closing from inside SxDialog is
        // reported through HandleVisibleChanged so the parent decides the new value.
        builder.AddComponentParameter(1, "Visible", true);
        builder.AddComponentParameter(2, "VisibleChanged", EventCallback.Factory.Create<bool>(this, HandleVisibleChanged));
        builder.AddComponentParameter(3, "Title", title);
        builder.AddComponentParameter(4, "Width", "min(56rem, 96vw)");
        builder.AddAttribute(5, "ChildContent", dialogContent);
        builder.CloseComponent();
    }

    /// <summary>
    /// Order of sections is messages, catalog header, catalog rows, installed rows, then the custom
    /// install area. Each conditional branch uses its own fixed range of sequence numbers so the
    /// render diff can match frames between renders.
    /// </summary>
    private void RenderDialogContent(RenderTreeBuilder content)
    {
        if (!string.IsNullOrWhiteSpace(_errorMessage))
        {
            content.OpenComponent<SxMessageBar>(0);
            content.AddComponentParameter(1, "Intent", MessageIntent.Error);
            content.AddComponentParameter(2, "Dismissible", "true");
            // The callback targets this component and only clears the field; the bar disappears on
            // the next render.
            content.AddComponentParameter(3, "OnDismiss", EventCallback.Factory.Create(this, () => _errorMessage = null));
            content.AddAttribute(4, "ChildContent", new RenderFragment(message => message.AddContent(0, _errorMessage)));
            content.CloseComponent();
        }

        if (!string.IsNullOrWhiteSpace(_successMessage))
        {
            content.OpenComponent<SxMessageBar>(5);
            content.AddComponentParameter(6, "Intent", MessageIntent.Success);
            content.AddComponentParameter(7, "Dismissible", "true");
            content.AddComponentParameter(8, "OnDismiss", EventCallback.Factory.Create(this, () => _successMessage = null));
            content.AddAttribute(9, "ChildContent", new RenderFragment(message => message.AddContent(0, _successMessage)));
            content.CloseComponent();
        }

        content.OpenComponent<SxStack>(10);
        content.AddComponentParameter(11, "Orientation", StackOrientation.Horizontal);
        content.AddComponentParameter(12, "Gap", ControlSize.Small);
        content.AddComponentParameter(13, "VerticalAlignment", VerticalAlignment.Center);
        content.AddAttribute(14, "ChildContent", new RenderFragment(RenderCatalogHeader));
        content.CloseComponent();

        // While loading, only the message bars, the catalog header and the spinner render; the
        // method returns before the lists and the custom install area.
        if (_loading)
        {
            content.OpenComponent<SxStack>(15);
            content.AddComponentParameter(16, "Orientation", StackOrientation.Horizontal);
            content.AddComponentParameter(17, "Gap", ControlSize.Small);
            content.AddComponentParameter(18, "VerticalAlignment", VerticalAlignment.Center);
            content.AddAttribute(19, "ChildContent", new RenderFragment(loading =>
            {
                loading.OpenComponent<SxProgressRing>(0);
                loading.AddComponentParameter(1, "Size", "ControlSize.Small");
                loading.CloseComponent();
                loading.AddMarkupContent(2, " ");
                loading.OpenComponent<SxTypography>(3);
                loading.AddAttribute(4, "ChildContent", new RenderFragment(text => text.AddContent(0, L["Admin.SyncSchemas.Loading"])));
                loading.CloseComponent();
            }));
            content.CloseComponent();
            return;
        }

        // An empty catalog shows an info bar instead of rows; the installed section below still
        // renders.
        if (_catalog.Count == 0)
        {
            content.OpenComponent<SxMessageBar>(20);
            content.AddComponentParameter(21, "Intent", MessageIntent.Info);
            content.AddAttribute(22, "ChildContent", new RenderFragment(message => message.AddContent(0, L["Admin.SyncSchemas.NoCatalog"])));
            content.CloseComponent();
        }
        else
        {
            content.OpenComponent<SxStack>(23);
            content.AddComponentParameter(24, "Orientation", StackOrientation.Vertical);
            content.AddComponentParameter(25, "Gap", ControlSize.Small);
            content.AddAttribute(26, "ChildContent", new RenderFragment(rows =>
            {
                foreach (var manifest in _catalog)
                    RenderCatalogRow(rows, manifest);
            }));
            content.CloseComponent();
        }

        content.OpenComponent<SxDivider>(27);
        content.CloseComponent();

        content.OpenComponent<SxTypography>(28);
        content.AddComponentParameter(29, "Variant", TypographyVariant.BodyStrong);
        content.AddAttribute(30, "ChildContent", new RenderFragment(text => text.AddContent(0, L["Admin.SyncSchemas.Installed"])));
        content.CloseComponent();

        if (_installed.Count == 0)
        {
            content.OpenComponent<SxMessageBar>(31);
            content.AddComponentParameter(32, "Intent", MessageIntent.Info);
            content.AddAttribute(33, "ChildContent", new RenderFragment(message => message.AddContent(0, L["Admin.SyncSchemas.NoInstalled"])));
            content.CloseComponent();
        }
        else
        {
            content.OpenComponent<SxStack>(34);
            content.AddComponentParameter(35, "Orientation", StackOrientation.Vertical);
            content.AddComponentParameter(36, "Gap", ControlSize.Small);
            content.AddAttribute(37, "ChildContent", new RenderFragment(rows =>
            {
                foreach (var manifest in _installed)
                    RenderInstalledRow(rows, manifest);
            }));
            content.CloseComponent();
        }

        content.OpenComponent<SxDivider>(38);
        content.CloseComponent();

        content.OpenComponent<SxStack>(39);
        content.AddComponentParameter(40, "Orientation", StackOrientation.Horizontal);
        content.AddComponentParameter(41, "Gap", ControlSize.Small);
        content.AddComponentParameter(42, "VerticalAlignment", VerticalAlignment.Center);
        content.AddAttribute(43, "ChildContent", new RenderFragment(RenderCustomHeader));
        content.CloseComponent();
        content.AddMarkupContent(44, " ");

        // ValueChanged writes each new value straight into _customManifestJson, which
        // RenderCustomActions reads to enable or disable the install button.
        string placeholder = L["Admin.SyncSchemas.CustomInstallPlaceholder"];
        content.OpenComponent<SxTextArea>(45);
        content.AddComponentParameter(46, "Id", _customManifestTextAreaId);
        content.AddComponentParameter(47, "Immediate", true);
        content.AddComponentParameter(48, "Rows", (int?)8);
        content.AddComponentParameter(49, "Placeholder", placeholder);
        content.AddComponentParameter(50, "Value", _customManifestJson);
        content.AddComponentParameter(51, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _customManifestJson = value));
        content.CloseComponent();
        content.AddMarkupContent(52, " ");

        content.OpenComponent<SxStack>(53);
        content.AddComponentParameter(54, "Orientation", StackOrientation.Horizontal);
        content.AddComponentParameter(55, "Gap", ControlSize.Small);
        content.AddAttribute(56, "ChildContent", new RenderFragment(RenderCustomActions));
        content.CloseComponent();
    }

    /// <summary>
    /// Title on the left, a spacer pushing the refresh button to the right; the button is disabled
    /// while a load is running.
    /// </summary>
    private void RenderCatalogHeader(RenderTreeBuilder header)
    {
        header.OpenComponent<SxTypography>(0);
        header.AddComponentParameter(1, "Variant", TypographyVariant.BodyStrong);
        header.AddAttribute(2, "ChildContent", new RenderFragment(text => text.AddContent(0, L["Admin.SyncSchemas.Available"])));
        header.CloseComponent();
        header.AddMarkupContent(3, " ");
        header.OpenComponent<SxSpacer>(4);
        header.CloseComponent();
        header.AddMarkupContent(5, " ");
        header.OpenComponent<SxButton>(6);
        header.AddComponentParameter(7, "Appearance", ButtonAppearance.Outline);
        header.AddComponentParameter(8, "Size", ControlSize.Small);
        header.AddComponentParameter(9, "Disabled", _loading);
        header.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ReloadAsync));
        header.AddAttribute(11, "ChildContent", new RenderFragment(button =>
        {
            button.OpenComponent<SxIcon>(0);
            button.AddComponentParameter(1, "Name", "arrows-rotate");
            button.CloseComponent();
            button.AddMarkupContent(2, " ");
            button.AddContent(3, L["Admin.SyncSchemas.Refresh"]);
        }));
        header.CloseComponent();
    }

    /// <summary>
    /// The manifest is captured by the row's lambdas, so each row's button installs its own
    /// ManifestId and compares it against _installingManifestId at render time.
    /// </summary>
    private void RenderCatalogRow(RenderTreeBuilder rows, SyncSchemaCatalogItemInfo manifest)
    {
        rows.OpenElement(0, "div");
        rows.AddAttribute(1, "class", "sx-admin-sync-schema-row");
        rows.OpenComponent<SxStack>(2);
        rows.AddComponentParameter(3, "Orientation", StackOrientation.Horizontal);
        rows.AddComponentParameter(4, "Gap", ControlSize.Medium);
        rows.AddComponentParameter(5, "VerticalAlignment", VerticalAlignment.Center);
        rows.AddComponentParameter(6, "Style", "width: 100%;");
        rows.AddAttribute(7, "ChildContent", new RenderFragment(row =>
        {
            row.OpenElement(0, "div");
            row.OpenComponent<SxTypography>(1);
            row.AddComponentParameter(2, "Variant", TypographyVariant.BodyStrong);
            row.AddAttribute(3, "ChildContent", new RenderFragment(text => text.AddContent(0, GetManifestTitle(manifest))));
            row.CloseComponent();
            row.AddMarkupContent(4, " ");
            row.OpenComponent<SxTypography>(5);
            row.AddComponentParameter(6, "Variant", TypographyVariant.Caption);
            row.AddComponentParameter(7, "Class", "sx-admin-text-muted");
            row.AddAttribute(8, "ChildContent", new RenderFragment(text =>
            {
                // Caption joins id, namespace, version and table count; for ManifestId "core",
                // Namespace "app" and Version "2" it reads "core · app · v2 · " followed by the
                // localized table count.
                text.AddContent(0, manifest.ManifestId);
                text.AddMarkupContent(1, " · ");
                text.AddContent(2, manifest.Namespace);
                text.AddMarkupContent(3, " · v");
                text.AddContent(4, manifest.Version);
                text.AddMarkupContent(5, " · ");
                text.AddContent(6, L["Admin.SyncSchemas.TablesCount", manifest.TableCount]);
            }));
            row.CloseComponent();
            if (!string.IsNullOrWhiteSpace(manifest.Description))
            {
                row.OpenComponent<SxTypography>(9);
                row.AddComponentParameter(10, "Variant", TypographyVariant.Caption);
                row.AddComponentParameter(11, "Class", "sx-admin-text-muted");
                row.AddAttribute(12, "ChildContent", new RenderFragment(text => text.AddContent(0, manifest.Description)));
                row.CloseComponent();
            }
            row.CloseElement();
            row.AddMarkupContent(13, " ");
            row.OpenComponent<SxSpacer>(14);
            row.CloseComponent();

            // The badge shows InstalledVersion, falling back to the catalog Version when the
            // server sent none.
            if (manifest.Installed)
            {
                row.OpenComponent<SxBadge>(15);
                row.AddComponentParameter(16, "Appearance", BadgeAppearance.Lightweight);
                row.AddAttribute(17, "ChildContent", new RenderFragment(badge =>
                    badge.AddContent(0, L["Admin.SyncSchemas.InstalledVersion", manifest.InstalledVersion ?? manifest.Version])));
                row.CloseComponent();
            }

            // Only the row being installed is disabled; other rows stay clickable during that
            // install.
            bool installing = _installingManifestId == manifest.ManifestId;
            row.OpenComponent<SxButton>(18);
            // Accent styling marks rows where the server reports an upgrade.
            row.AddComponentParameter(19, "Appearance", manifest.UpgradeAvailable ? ButtonAppearance.Accent : ButtonAppearance.Outline);
            row.AddComponentParameter(20, "Size", ControlSize.Small);
            row.AddComponentParameter(21, "Disabled", installing);
            row.AddComponentParameter(22, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => InstallCatalogManifestAsync(manifest.ManifestId)));
            row.AddAttribute(23, "ChildContent", new RenderFragment(button =>
            {
                if (_installingManifestId == manifest.ManifestId)
                {
                    button.OpenComponent<SxProgressRing>(0);
                    button.AddComponentParameter(1, "Size", "ControlSize.Small");
                    button.CloseComponent();
                }
                else
                {
                    button.OpenComponent<SxIcon>(2);
                    button.AddComponentParameter(3, "Name", "download");
                    button.CloseComponent();
                }

                // Label choice: not installed gives Install; installed with UpgradeAvailable gives
                // Upgrade; installed without it gives Reinstall.
                button.AddContent(4, manifest.Installed
                    ? manifest.UpgradeAvailable ? L["Admin.SyncSchemas.Upgrade"] : L["Admin.SyncSchemas.Reinstall"]
                    : L["Admin.SyncSchemas.Install"]);
            }));
            row.CloseComponent();
        }));
        rows.CloseComponent();
        rows.CloseElement();
    }

    /// <summary>
    /// Same layout as a catalog row, plus a line with source and last update time, and a badge
    /// repeating Source in place of an install button.
    /// </summary>
    private void RenderInstalledRow(RenderTreeBuilder rows, InstalledSyncSchemaManifestInfo manifest)
    {
        rows.OpenElement(0, "div");
        rows.AddAttribute(1, "class", "sx-admin-sync-schema-row");
        rows.OpenComponent<SxStack>(2);
        rows.AddComponentParameter(3, "Orientation", StackOrientation.Horizontal);
        rows.AddComponentParameter(4, "Gap", ControlSize.Medium);
        rows.AddComponentParameter(5, "VerticalAlignment", VerticalAlignment.Center);
        rows.AddComponentParameter(6, "Style", "width: 100%;");
        rows.AddAttribute(7, "ChildContent", new RenderFragment(row =>
        {
            row.OpenElement(0, "div");
            row.OpenComponent<SxTypography>(1);
            row.AddComponentParameter(2, "Variant", TypographyVariant.BodyStrong);
            row.AddAttribute(3, "ChildContent", new RenderFragment(text => text.AddContent(0, GetInstalledTitle(manifest))));
            row.CloseComponent();
            row.AddMarkupContent(4, " ");
            row.OpenComponent<SxTypography>(5);
            row.AddComponentParameter(6, "Variant", TypographyVariant.Caption);
            row.AddComponentParameter(7, "Class", "sx-admin-text-muted");
            row.AddAttribute(8, "ChildContent", new RenderFragment(text =>
            {
                text.AddContent(0, manifest.ManifestId);
                text.AddMarkupContent(1, " · ");
                text.AddContent(2, manifest.Namespace);
                text.AddMarkupContent(3, " · v");
                text.AddContent(4, manifest.Version);
                text.AddMarkupContent(5, " · ");
                text.AddContent(6, L["Admin.SyncSchemas.TablesCount", manifest.TableCount]);
            }));
            row.CloseComponent();
            row.AddMarkupContent(9, " ");
            row.OpenComponent<SxTypography>(10);
            row.AddComponentParameter(11, "Variant", TypographyVariant.Caption);
            row.AddComponentParameter(12, "Class", "sx-admin-text-muted");
            row.AddAttribute(13, "ChildContent", new RenderFragment(text =>
            {
                text.AddContent(0, L["Admin.SyncSchemas.Source", manifest.Source]);
                text.AddMarkupContent(1, " · ");
                // UpdatedAt is converted with ToLocalTime on the machine running this component
                // and formatted with "g", the short date and time pattern of the current culture.
                text.AddContent(2, L["Admin.SyncSchemas.UpdatedAt", manifest.UpdatedAt.ToLocalTime().ToString("g")]);
            }));
            row.CloseComponent();
            row.CloseElement();
            row.AddMarkupContent(14, " ");
            row.OpenComponent<SxSpacer>(15);
            row.CloseComponent();
            row.AddMarkupContent(16, " ");
            row.OpenComponent<SxBadge>(17);
            row.AddComponentParameter(18, "Appearance", BadgeAppearance.Lightweight);
            row.AddAttribute(19, "ChildContent", new RenderFragment(badge => badge.AddContent(0, manifest.Source)));
            row.CloseComponent();
        }));
        rows.CloseComponent();
        rows.CloseElement();
    }

    /// <summary>
    /// The paste button gets no OnClick here; its click is handled by the JS module, which
    /// attachClipboardPaste wires up by _pasteButtonId and which reports back through the
    /// JSInvokable methods.
    /// </summary>
    private void RenderCustomHeader(RenderTreeBuilder header)
    {
        header.OpenElement(0, "div");
        header.OpenComponent<SxTypography>(1);
        header.AddComponentParameter(2, "Variant", TypographyVariant.BodyStrong);
        header.AddAttribute(3, "ChildContent", new RenderFragment(text => text.AddContent(0, L["Admin.SyncSchemas.CustomInstall"])));
        header.CloseComponent();
        header.AddMarkupContent(4, " ");
        header.OpenComponent<SxTypography>(5);
        header.AddComponentParameter(6, "Variant", TypographyVariant.Caption);
        header.AddComponentParameter(7, "Class", "sx-admin-text-muted");
        header.AddAttribute(8, "ChildContent", new RenderFragment(text => text.AddContent(0, L["Admin.SyncSchemas.CustomInstallHint"])));
        header.CloseComponent();
        header.CloseElement();
        header.AddMarkupContent(9, " ");
        header.OpenComponent<SxSpacer>(10);
        header.CloseComponent();
        header.AddMarkupContent(11, " ");
        header.OpenComponent<SxButton>(12);
        header.AddComponentParameter(13, "Id", _pasteButtonId);
        header.AddComponentParameter(14, "Appearance", ButtonAppearance.Outline);
        header.AddComponentParameter(15, "Size", ControlSize.Small);
        // Disabled while a custom install runs so a paste cannot replace the text mid-install.
        header.AddComponentParameter(16, "Disabled", _installingCustom);
        header.AddAttribute(17, "ChildContent", new RenderFragment(button =>
        {
            button.OpenComponent<SxIcon>(0);
            button.AddComponentParameter(1, "Name", "clipboard");
            button.CloseComponent();
            button.AddMarkupContent(2, " ");
            button.AddContent(3, L["Admin.SyncSchemas.PasteFromClipboard"]);
        }));
        header.CloseComponent();
    }

    private void RenderCustomActions(RenderTreeBuilder actions)
    {
        actions.OpenComponent<SxSpacer>(0);
        actions.CloseComponent();
        actions.AddMarkupContent(1, " ");
        actions.OpenComponent<SxButton>(2);
        actions.AddComponentParameter(3, "Appearance", ButtonAppearance.Accent);
        // Disabled while installing or while the text is empty or whitespace; the JSON is not
        // parsed here, so its validity is decided by the server call.
        actions.AddComponentParameter(4, "Disabled", _installingCustom || string.IsNullOrWhiteSpace(_customManifestJson));
        actions.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, InstallCustomManifestAsync));
        actions.AddAttribute(6, "ChildContent", new RenderFragment(button =>
        {
            if (_installingCustom)
            {
                button.OpenComponent<SxProgressRing>(0);
                button.AddComponentParameter(1, "Size", "ControlSize.Small");
                button.CloseComponent();
            }
            else
            {
                button.OpenComponent<SxIcon>(2);
                button.AddComponentParameter(3, "Name", "upload");
                button.CloseComponent();
            }

            button.AddContent(4, L["Admin.SyncSchemas.InstallCustom"]);
        }));
        actions.CloseComponent();
    }

    /// <inheritdoc />
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // After DisposeAsync has started, no further interop is attempted.
        if (_disposed)
            return;

        // Attaches once per visible period; DetachClipboardPasteAsync resets the flag, so
        // reopening the dialog attaches again.
        if (Visible && !_clipboardPasteAttached)
        {
            try
            {
                // ??= keeps the same .NET reference and JS module across open and close cycles, so
                // each is created at most once per instance.
                _clipboardRef ??= DotNetObjectReference.Create(this);
                // Dynamic import of the module served from this library's static web assets;
                // ConfigureAwait(false) is fine because only fields are touched afterwards.
                _clipboardModule ??= await JSRuntime
                    .InvokeAsync<IJSObjectReference>(
                        "import",
                        "./_content/BrinoRex.Blazor/js/sx-admin-sync-schema-dialog.js")
                    .ConfigureAwait(false);
                if (_clipboardModule != null)
                {
                    await _clipboardModule
                        .InvokeVoidAsync(
                            "attachClipboardPaste",
                            _pasteButtonId,
                            _customManifestTextAreaId,
                            _clipboardRef)
                        .ConfigureAwait(false);
                    // Set only after the JS call returns; if it throws one of the caught
                    // exceptions the flag stays false and a later render tries again.
                    _clipboardPasteAttached = true;
                }
            }
            catch (JSDisconnectedException)
            {
                // Circuit closed before JS interop finished.
            }
            catch (ObjectDisposedException)
            {
                // Component disposed before JS interop finished.
            }
        }
        else if (!Visible && _clipboardPasteAttached)
        {
            await DetachClipboardPasteAsync().ConfigureAwait(false);
        }
    }

    /// <inheritdoc />
    protected override async Task OnParametersSetAsync()
    {
        if (Visible && !string.IsNullOrWhiteSpace(BaseUrl)
            && (!_wasVisible || !string.Equals(_loadedBaseUrl, BaseUrl, StringComparison.Ordinal)))
        {
            // ReloadAsync renders the spinner itself before fetching, so the dialog shows progress
            // while this await runs.
            await ReloadAsync().ConfigureAwait(false);
        }

        // Recorded after the check so the next call compares against this render's visibility.
        _wasVisible = Visible;
    }

    /// <summary>
    /// Only forwards the request; Visible changes when the parent passes a new value.
    /// </summary>
    private async Task HandleVisibleChanged(bool visible)
        => await VisibleChanged.InvokeAsync(visible);

    /// <summary>
    /// Sets the loading state and clears both messages, fetches the catalog and then the installed
    /// list one after the other, and renders again at the end whether or not the fetches succeeded.
    /// If the second fetch fails, _catalog is already replaced while _installed keeps its previous
    /// contents.
    /// </summary>
    private async Task ReloadAsync()
    {
        if (string.IsNullOrWhiteSpace(BaseUrl))
            return;

        _loading = true;
        _errorMessage = null;
        _successMessage = null;
        // InstallAsync calls this after a server call that may finish away from the renderer's
        // context, so this refresh goes through InvokeAsync too.
        await InvokeAsync(StateHasChanged);

        try
        {
            var catalog = await DataServerAdmin.GetSyncSchemaCatalogAsync(BaseUrl).ConfigureAwait(false);
            // A new list replaces the field rather than being filled in place, so a render never
            // iterates a half-filled list.
            _catalog = catalog.ToList();

            var installed = await DataServerAdmin.GetInstalledSyncSchemasAsync(BaseUrl).ConfigureAwait(false);
            _installed = installed.ToList();
            _loadedBaseUrl = BaseUrl;
        }
        catch (Exception ex)
        {
            // The exception text is shown as the error bar; ReloadAsync does not rethrow.
            _errorMessage = ex.Message;
        }
        finally
        {
            _loading = false;
            // Runs on success and failure, so the spinner never stays on.
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// A catalog request carries only the id; the same id keys the per-row busy state.
    /// </summary>
    private async Task InstallCatalogManifestAsync(string manifestId)
        => await InstallAsync(new SyncSchemaInstallRequest(manifestId, null), manifestId, isCustom: false);

    /// <summary>
    /// A custom request carries only the JSON; with isCustom true InstallAsync sets
    /// _installingCustom and never reads the "custom" label.
    /// </summary>
    private async Task InstallCustomManifestAsync()
        => await InstallAsync(new SyncSchemaInstallRequest(null, _customManifestJson), "custom", isCustom: true);

    /// <summary>
    /// Recebe o manifest JSON do botão «Colar» (clipboard) sem alterar o estado de carregamento.
    /// </summary>
    [JSInvokable]
    public async Task HandleClipboardManifestJsonAsync(string? manifestJson)
    {
        // Replaces the whole text area content with the pasted text; a null payload clears it.
        _customManifestJson = manifestJson;
        _errorMessage = null;
        _successMessage = null;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Trata falhas do <c>navigator.clipboard.readText()</c> no módulo JS.
    /// </summary>
    [JSInvokable]
    public async Task HandleClipboardManifestPasteErrorAsync(string? message)
    {
        // Without a reason the generic failure text is shown; otherwise the reason is placed into
        // the localized message.
        _errorMessage = string.IsNullOrWhiteSpace(message)
            ? L["Admin.SyncSchemas.PasteClipboardFailed"]
            : L["Admin.SyncSchemas.PasteClipboardFailedWithReason", message];
        _successMessage = null;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Clears messages, marks the busy state, sends the request, reloads both lists, then sets the
    /// outcome message; the busy flags are cleared in finally whatever happens.
    /// </summary>
    private async Task InstallAsync(SyncSchemaInstallRequest request, string manifestId, bool isCustom)
    {
        _errorMessage = null;
        _successMessage = null;
        if (isCustom)
            _installingCustom = true;
        else
            _installingManifestId = manifestId;
        // Called before any await, so it still runs on the renderer's context and shows the
        // spinner at once.
        StateHasChanged();

        try
        {
            var result = await DataServerAdmin.InstallSyncSchemaAsync(BaseUrl, request).ConfigureAwait(false);
            // ReloadAsync clears both messages when it starts, so it runs before the success
            // message is set.
            await ReloadAsync().ConfigureAwait(false);
            // ReloadAsync catches its own exceptions, so a failed reload leaves its error bar and
            // this success bar both displayed. AlreadyCurrent wins over Upgraded; for Upgraded
            // true, ManifestId "x" and Version "3" the UpgradeSuccess text is built from "x" and
            // "3".
            _successMessage = result.AlreadyCurrent
                ? L["Admin.SyncSchemas.AlreadyCurrent", result.ManifestId]
                : result.Upgraded
                    ? L["Admin.SyncSchemas.UpgradeSuccess", result.ManifestId, result.Version]
                    : L["Admin.SyncSchemas.InstallSuccess", result.ManifestId, result.Version];

            // The pasted JSON is cleared only after a successful install, so a failed one leaves
            // it for editing.
            if (isCustom)
                _customManifestJson = null;

        }
        catch (Exception ex)
        {
            // Reached when the install call throws; the text area and lists keep their state.
            _errorMessage = ex.Message;
        }
        finally
        {
            // Both flags are cleared whichever kind of install ran.
            _installingManifestId = null;
            _installingCustom = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Blank DisplayName falls back to ManifestId; DisplayName "" with ManifestId "core" gives
    /// "core".
    /// </summary>
    private static string GetManifestTitle(SyncSchemaCatalogItemInfo manifest)
        => string.IsNullOrWhiteSpace(manifest.DisplayName) ? manifest.ManifestId : manifest.DisplayName!;

    private static string GetInstalledTitle(InstalledSyncSchemaManifestInfo manifest)
        => string.IsNullOrWhiteSpace(manifest.DisplayName) ? manifest.ManifestId : manifest.DisplayName!;

    /// <summary>
    /// With no module loaded there is nothing to detach, so only the flag is cleared. Otherwise the
    /// flag is cleared in finally even when the JS call fails.
    /// </summary>
    private async ValueTask DetachClipboardPasteAsync()
    {
        if (_clipboardModule == null)
        {
            _clipboardPasteAttached = false;
            return;
        }

        try
        {
            await _clipboardModule.InvokeVoidAsync("detachClipboardPaste", _pasteButtonId).ConfigureAwait(false);
        }
        catch (JSDisconnectedException)
        {
            // Circuit already closed.
        }
        catch (ObjectDisposedException)
        {
            // Component disposed before JS interop finished.
        }
        finally
        {
            _clipboardPasteAttached = false;
        }
    }

    /// <summary>
    /// Releases the JavaScript module used by the dialog.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Set before any await so a render that completes during teardown skips interop.
        _disposed = true;
        await DetachClipboardPasteAsync().ConfigureAwait(false);
        if (_clipboardModule != null)
        {
            try
            {
                // Disposed after the detach call, which still needs the module.
                await _clipboardModule.DisposeAsync().ConfigureAwait(false);
            }
            catch
            {
                // Module may already be disposed during circuit teardown.
            }
        }

        // Released last; afterwards JS calls back into this instance no longer reach it.
        _clipboardRef?.Dispose();
    }
}
