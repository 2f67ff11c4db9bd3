/*
 * Renders an agent conversation workspace around an SxAgentWorkspaceModel, which is handed to
 * SxModelHost along with the Model parameter and the CreateModel factory. The workspace has a
 * history sidebar (a splitter pane when wide, a drawer when narrow), a transcript with current and
 * selected-run tabs, a resizable composer footer, and three confirmation dialogs. Conversation
 * data and actions go through the model. The component keeps only view state: sidebar, drag,
 * sweep-selection, composer-size and custom-choice fields. Each conversation render records a
 * transcript signature, the model and the active read key; OnAfterRenderAsync uses these to drive
 * a lazily imported JS module, which calls back through SetNarrow and MarkActiveConversationRead.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;
using BrinoRex.AI.Abstractions;
using BrinoRex.Blazor.Models;
using BrinoRex.Blazor.Presentation;
using BrinoRex.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Popout-window friendly landing surface for BrinoRexAgent direct conversations.
/// </summary>
public class SxAgentWorkspace : SxComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Every visible string and aria label is looked up here under "SxAgentWorkspace." keys. Some
    /// keys take a format argument, such as the delete dialog body with the pending title and the
    /// bulk texts with the pending count.
    /// </summary>
    [Inject]
    private IBrinoRexLocalizer L { get; set; } = null!;
    /// <summary>
    /// Used only in OnAfterRenderAsync, to import the workspace JS module; every later interop call
    /// goes through that module reference.
    /// </summary>
    [Inject]
    private IJSRuntime JS { get; set; } = null!;
    /// <summary>
    /// Read only in CreateModel, where it is copied onto the new model before the model is
    /// returned.
    /// </summary>
    [Parameter]
    public string AppId { get; set; } = "workspace";
    /// <summary>
    /// Copied onto the model in CreateModel only when it is not null or whitespace; a blank value
    /// leaves the model's own SessionId untouched.
    /// </summary>
    [Parameter]
    public string? SessionId { get; set; }
    /// <summary>
    /// Copied in CreateModel only when it is not blank. After that, rendering reads the model's
    /// PreferredProviderId, not this parameter.
    /// </summary>
    [Parameter]
    public string? PreferredProviderId { get; set; }
    /// <summary>
    /// Takes effect only together with a non-blank PreferredProviderId, because CreateModel copies
    /// it inside that branch; with no preferred provider the model keeps its own value.
    /// </summary>
    [Parameter]
    public bool AllowScriptedFallbackWhenPreferredUnavailable { get; set; }
    /// <summary>
    /// Unlike the preferred-provider flag, this one is copied onto the model unconditionally, so
    /// its default of true reaches every model that CreateModel builds.
    /// </summary>
    [Parameter]
    public bool AllowScriptedFallbackWhenNoBackend { get; set; } = true;
    /// <summary>
    /// Gates every history surface: the wide splitter pane, the narrow drawer, and the
    /// sidebar-toggle and new-conversation buttons in the tab header prefix.
    /// </summary>
    [Parameter]
    public bool ShowHistory { get; set; } = true;
    /// <summary>
    /// Selects the history splitter's class modifier, its starting position and both panel minimum
    /// sizes. Vertical gives 34, "5rem" and "10rem"; any other value gives 28, "8rem" and "22rem".
    /// </summary>
    [Parameter]
    public StackOrientation HistoryOrientation { get; set; }

    /// <summary>
    /// Optional app-owned model that keeps the workspace alive while its host tab is hidden if this
    /// component instance is rehosted.
    /// </summary>
    [Parameter]
    public SxAgentWorkspaceModel? Model { get; set; }

    /// <summary>
    /// Optional leading content rendered at the start of the desktop conversation tab banner.
    /// </summary>
    [Parameter]
    public RenderFragment? TabHeaderLeading { get; set; }

    /// <summary>
    /// Optional trailing content rendered at the end of the desktop conversation tab banner.
    /// </summary>
    [Parameter]
    public RenderFragment? TabHeaderActions { get; set; }

    /// <summary>
    /// Keys already toggled during the current drag-sweep, compared ordinally. It is cleared when a
    /// sweep begins and when it ends, so each row flips at most once per sweep even if the pointer
    /// passes over it again.
    /// </summary>
    private readonly HashSet<string> _sweptConversationKeys = new(StringComparer.Ordinal);

    /// <summary>
    /// Desktop-only collapse state; in narrow mode the drawer flag is used instead, and this value
    /// is kept for when the width grows again.
    /// </summary>
    private bool _sidebarCollapsed;
    /// <summary>
    /// A conversation group with 40 or more items is rendered through Virtualize. With 39 items it
    /// is still rendered as a plain loop.
    /// </summary>
    private const int HistoryVirtualizationThreshold = 40;
    /// <summary>
    /// Row height in pixels passed to Virtualize as ItemSize, which Virtualize uses to estimate
    /// scroll extent for rows that are not rendered.
    /// </summary>
    private const float HistoryVirtualItemSize = 44;
    /// <summary>
    /// Number of extra rows Virtualize renders beyond the visible window on each side.
    /// </summary>
    private const int HistoryVirtualOverscanCount = 10;
    /// <summary>
    /// Starting height in pixels of the composer pane, used until the splitter reports a valid
    /// size.
    /// </summary>
    private const double ComposerPaneDefaultSizePx = 148;
    /// <summary>
    /// Lower clamp for composer sizes reported by the splitter; together with the maximum it bounds
    /// _composerPaneSize to 112–320 px.
    /// </summary>
    private const double ComposerPaneMinSizePx = 112;
    /// <summary>
    /// Upper clamp for reported composer sizes. For example, a drag that reports 400 px is stored
    /// as 320.
    /// </summary>
    private const double ComposerPaneMaxSizePx = 320;
    /// <summary>
    /// CSS minimum given to the splitter for the composer panel. At a 16 px root font size this
    /// equals the 112 px clamp.
    /// </summary>
    private const string ComposerPaneMinSize = "7rem";
    /// <summary>
    /// CSS maximum given to the splitter for the composer panel. At a 16 px root font size this
    /// equals the 320 px clamp.
    /// </summary>
    private const string ComposerPaneMaxSize = "20rem";
    /// <summary>
    /// Key of the history row being dragged. It is set on dragstart and cleared on dragend or on a
    /// handled drop. While it is set, an empty pinned group is still rendered so it can receive the
    /// drop.
    /// </summary>
    private string? _draggingConversationKey;
    /// <summary>
    /// Free text typed into the "other" field of a choice prompt. A single field serves whatever
    /// prompt is shown, and it is emptied on a successful custom submit or when the prompt is
    /// closed.
    /// </summary>
    private string? _choiceCustomText;
    /// <summary>
    /// Last accepted composer pane height in pixels; it is fed back to the splitter as Panel2Size
    /// on every render.
    /// </summary>
    private double _composerPaneSize = ComposerPaneDefaultSizePx;
    /// <summary>
    /// True from a primary-button mousedown on a row in selection mode until mouseup on a row, or
    /// mouseup or mouseleave on the history container.
    /// </summary>
    private bool _conversationSweepSelectionActive;
    /// <summary>
    /// Key of the row where a sweep started. The click that follows that mousedown is swallowed
    /// once, so the toggle already done on mousedown is not repeated by the click handlers.
    /// </summary>
    private string? _suppressNextConversationClickKey;

    /// <summary>
    /// Width in pixels handed to the JS observeWidth call. The comparison is done in the module,
    /// which reports the result through SetNarrow.
    /// </summary>
    private const int NarrowThreshold = 768;
    /// <summary>
    /// Captured on the transcript body inside the composer splitter's first panel. It is the
    /// element given to every autoscroll and scroll-jump interop call.
    /// </summary>
    private ElementReference _transcriptScrollRoot;
    /// <summary>
    /// Captured on the outermost div and passed to observeWidth and disconnectWidth.
    /// </summary>
    private ElementReference _workspaceRoot;
    /// <summary>
    /// Imported at most once, on the first render where the import succeeds, and disposed in
    /// DisposeAsync. While it is null, the scroll buttons do nothing.
    /// </summary>
    private IJSObjectReference? _workspaceModule;
    /// <summary>
    /// Created once and passed to the JS module so it can call SetNarrow and
    /// MarkActiveConversationRead. It is disposed on every DisposeAsync path.
    /// </summary>
    private DotNetObjectReference<SxAgentWorkspace>? _selfRef;
    /// <summary>
    /// Signature computed while rendering the conversation; OnAfterRenderAsync compares it with the
    /// last synced value to decide whether to talk to JS.
    /// </summary>
    private string? _transcriptScrollSignature;
    /// <summary>
    /// Signature at the last successful syncTranscriptAutoScroll. Because it is only written after
    /// the call succeeds, a failed sync is retried on the next render.
    /// </summary>
    private string? _lastSyncedTranscriptScrollSignature;
    /// <summary>
    /// Key of the conversation shown in the transcript at the last render.
    /// MarkActiveConversationRead ignores any other key, so a late callback for a conversation the
    /// user has left does not mark it read.
    /// </summary>
    private string? _activeReadConversationKey;
    /// <summary>
    /// Model from the most recent conversation render. Render fragments get the model as an
    /// argument, but JS callbacks and ConversationItemClass do not, so they read it from here.
    /// </summary>
    private SxAgentWorkspaceModel? _renderedModel;
    /// <summary>
    /// Ensures initTranscriptAutoScroll runs once. It is set only after that call returns without
    /// throwing.
    /// </summary>
    private bool _transcriptAutoScrollInitialized;
    /// <summary>
    /// Ensures observeWidth runs once and tells DisposeAsync whether disconnectWidth is needed. It
    /// is set only after the call succeeds.
    /// </summary>
    private bool _widthObserved;
    /// <summary>
    /// Last width state reported by JS. It starts false, so the first render uses the wide layout
    /// until SetNarrow says otherwise.
    /// </summary>
    private bool _isNarrow;
    /// <summary>
    /// Open state of the narrow-mode history drawer. SetNarrow resets it to false when the layout
    /// becomes wide.
    /// </summary>
    private bool _sidebarDrawerOpen;
    /// <summary>
    /// Set at the start of DisposeAsync. It makes the JS callbacks, the composer size handler, the
    /// scroll calls and OnAfterRenderAsync return early.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Assigned lazily by GetComposerSplitterId so the composer splitter keeps the same DOM id for
    /// the component's lifetime.
    /// </summary>
    private string? _composerSplitterId;

    /// <summary>
    /// Emits the root div with the shared Id, class, style and title, then hosts the whole
    /// workspace inside SxModelHost. SxModelHost receives the Model parameter, the CreateModel
    /// factory, RenderWorkspace as its templated child, and a loading placeholder.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", Id);
        // The base class from SxComponentBase is combined with "sx-agent-workspace", which the
        // nested class selectors in this file build on.
        __builder.AddAttribute(2, "class", CombineClass(new[] { "sx-agent-workspace" }));
        __builder.AddAttribute(3, "style", Style);
        __builder.AddAttribute(4, "title", Title);
        __builder.AddAttribute(5, "data-sx-agent-surface", "agent-workspace");
        // In Blazor the later of two same-named element attributes wins. Caller-supplied
        // AdditionalAttributes come after id, class, style and title, so they can override those
        // four.
        __builder.AddMultipleAttributes(6, AdditionalAttributes);
        __builder.AddAttribute(7, "brinorex-blazor");
        // The root element is captured here so OnAfterRenderAsync can register width observation
        // on it.
        __builder.AddElementReferenceCapture(8, value => _workspaceRoot = value);
        __builder.OpenComponent<SxModelHost<SxAgentWorkspaceModel>>(9);
        __builder.AddComponentParameter(10, "Model", Model);
        // CreateModel is passed as a factory delegate; it copies this component's parameters onto
        // a model it builds from the service provider.
        __builder.AddComponentParameter(11, "ModelFactory", new Func<IServiceProvider, SxAgentWorkspaceModel>(CreateModel));
        // The host calls RenderWorkspace with the model instance, and every nested fragment below
        // receives that same instance as m.
        __builder.AddComponentParameter(12, "ChildContent", new RenderFragment<SxAgentWorkspaceModel>(RenderWorkspace));
        // Fallback markup handed to the host: a caption showing the localized loading text.
        __builder.AddComponentParameter(121, "LoadingContent", new RenderFragment(__builder2 =>
        {
            __builder2.OpenElement(122, "div");
            __builder2.AddAttribute(123, "class", "sx-agent-workspace__loading");
            __builder2.AddAttribute(124, "brinorex-blazor");
            __builder2.OpenComponent<SxTypography>(125);
            __builder2.AddComponentParameter(126, "Variant", TypographyVariant.Caption);
            __builder2.AddComponentParameter(127, "ChildContent", new RenderFragment(__builder3 =>
                __builder3.AddContent(128, L["SxAgentWorkspace.Loading"])));
            __builder2.CloseComponent();
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
        __builder.CloseElement();
    }

    /// <summary>
    /// Lays out the workspace for a given model: an optional title header, a body that is either
    /// split or single-pane depending on width and sidebar state, and three dialogs for the raw
    /// log, single delete and bulk actions.
    /// </summary>
    private RenderFragment RenderWorkspace(SxAgentWorkspaceModel m) => __builder =>
    {
        // The header is rendered only for a non-blank Title, which is also emitted as the root
        // element's title attribute.
        if (!string.IsNullOrWhiteSpace(Title))
        {
            __builder.OpenElement(13, "header");
            __builder.AddAttribute(14, "class", "sx-agent-workspace__header");
            __builder.AddAttribute(15, "brinorex-blazor");
            __builder.OpenComponent<SxTypography>(16);
            __builder.AddComponentParameter(17, "Variant", TypographyVariant.H4);
            __builder.AddComponentParameter(18, "ChildContent", new RenderFragment(__builder2 =>
                __builder2.AddContent(19, Title)));
            __builder.CloseComponent();
            __builder.CloseElement();
        }

        __builder.OpenElement(20, "div");
        __builder.AddAttribute(21, "class", "sx-agent-workspace__body");
        __builder.AddAttribute(22, "brinorex-blazor");
        // Wide layout with the sidebar expanded uses a history/conversation splitter. For example,
        // with ShowHistory true and _isNarrow true, the else branch renders the conversation alone
        // and the drawer below carries the sidebar.
        if (ShowHistory && !_isNarrow && !_sidebarCollapsed)
        {
            __builder.OpenComponent<SxSplitter>(23);
            __builder.AddComponentParameter(24, "Orientation", HistoryOrientation);
            __builder.AddComponentParameter(25, "Class", GetHistorySplitterClass());
            __builder.AddComponentParameter(26, "Position", GetHistorySplitterPosition());
            __builder.AddComponentParameter(27, "Panel1MinSize", GetHistoryPanelMinSize());
            __builder.AddComponentParameter(28, "Panel2MinSize", GetConversationPanelMinSize());
            __builder.AddComponentParameter(29, "Appearance", SplitterAppearance.Handle);
            __builder.AddComponentParameter(30, "BarVisible", true);
            __builder.AddComponentParameter(31, "BarGapSize", ControlSize.Small);
            __builder.AddComponentParameter(32, "BarGapSides", SplitterGapSides.Both);
            __builder.AddComponentParameter(33, "ShowHandleWhenInactive", false);
            // The history pane size is applied when dragging ends rather than on every pointer
            // move.
            __builder.AddComponentParameter(34, "UpdatePositionWhileDragging", false);
            __builder.AddComponentParameter(35, "AriaLabel", L["SxAgentWorkspace.ResizeHistoryPane"]);
            // The same sidebar fragment is used here and in the narrow drawer; only one of the two
            // branches runs in any render.
            __builder.AddComponentParameter(36, "Panel1", RenderSidebar(m));
            __builder.AddComponentParameter(38, "Panel2", RenderConversation(m));
            __builder.CloseComponent();
        }
        else
        {
            __builder.AddContent(40, RenderConversation(m));
        }
        // The narrow drawer is added after the main content, so it sits beside the single
        // conversation pane. It does not depend on _sidebarCollapsed.
        if (ShowHistory && _isNarrow)
        {
            __builder.OpenComponent<SxDrawer>(41);
            __builder.AddComponentParameter(42, "IsOpen", _sidebarDrawerOpen);
            // When the drawer closes itself, for example from its overlay, the reported value is
            // written back so the header toggle button and its label stay in step.
            __builder.AddComponentParameter(43, "IsOpenChanged", EventCallback.Factory.Create<bool>(this, open => _sidebarDrawerOpen = open));
            __builder.AddComponentParameter(44, "Position", DrawerPlacement.Left);
            __builder.AddComponentParameter(45, "PositioningMode", SxDrawerPositioningMode.Absolute);
            __builder.AddComponentParameter(46, "OverlayMode", SxDrawerOverlayMode.Default);
            __builder.AddComponentParameter(47, "Width", "16rem");
            __builder.AddComponentParameter(48, "BodyPadding", "0");
            __builder.AddComponentParameter(49, "Class", "sx-agent-workspace__sidebar-drawer");
            __builder.AddComponentParameter(50, "ChildContent", RenderSidebar(m));
            __builder.CloseComponent();
        }
        __builder.CloseElement();

        // Raw-log dialog, fully driven by the model: visibility, title and events come from it,
        // and closing is reported through SetRawLogDialogOpen.
        __builder.OpenComponent<SxDialog>(53);
        __builder.AddComponentParameter(54, "Visible", m.RawLogDialogOpen);
        __builder.AddComponentParameter(55, "VisibleChanged", EventCallback.Factory.Create<bool>(this, open => m.SetRawLogDialogOpen(open)));
        __builder.AddComponentParameter(56, "Title", m.RawLogDialogTitle);
        __builder.AddComponentParameter(57, "Width", "min(58rem, 92vw)");
        __builder.AddComponentParameter(58, "Height", "min(40rem, 84vh)");
        __builder.AddComponentParameter(59, "FillBody", true);
        __builder.AddComponentParameter(60, "Hidden", true);
        __builder.AddComponentParameter(61, "ChildContent", new RenderFragment(__builder2 =>
        {
            __builder2.OpenComponent<SxAgentRunLog>(62);
            __builder2.AddComponentParameter(63, "Events", m.RawLogDialogEvents);
            __builder2.AddComponentParameter(64, "EmptyText", L["SxAgentWorkspace.RawLogEmpty"]);
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();

        // Single-conversation delete confirmation. Its visibility comes from the model's
        // DeleteDialogOpen.
        __builder.OpenComponent<SxDialog>(66);
        __builder.AddComponentParameter(67, "Visible", m.DeleteDialogOpen);
        __builder.AddComponentParameter(68, "VisibleChanged", EventCallback.Factory.Create<bool>(this, open =>
        {
            // Only a close is forwarded. Any way of dismissing the dialog cancels the pending
            // delete, while opening is left to the model.
            if (!open)
                m.CancelDeleteConversation();
        }));
        __builder.AddComponentParameter(69, "Title", L["SxAgentWorkspace.DeleteDialogTitle"]);
        __builder.AddComponentParameter(70, "Width", "min(28rem, 92vw)");
        __builder.AddComponentParameter(71, "Hidden", true);
        __builder.AddComponentParameter(72, "Body", new RenderFragment(__builder2 =>
        {
            __builder2.OpenComponent<SxStack>(73);
            __builder2.AddComponentParameter(74, "Gap", ControlSize.Small);
            __builder2.AddComponentParameter(75, "ChildContent", new RenderFragment(__builder3 =>
            {
                __builder3.OpenComponent<SxTypography>(76);
                __builder3.AddComponentParameter(77, "Variant", TypographyVariant.Body);
                __builder3.AddComponentParameter(78, "ChildContent", new RenderFragment(__builder4 =>
                    __builder4.AddContent(79, L["SxAgentWorkspace.DeleteDialogBody", m.PendingDeleteConversationTitle ?? string.Empty])));
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
        }));
        __builder.AddComponentParameter(80, "Footer", new RenderFragment(__builder2 =>
        {
            __builder2.OpenComponent<SxButton>(81);
            __builder2.AddComponentParameter(82, "Appearance", ButtonAppearance.Outline);
            __builder2.AddComponentParameter(83, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => m.CancelDeleteConversation()));
            __builder2.AddComponentParameter(84, "ChildContent", new RenderFragment(__builder3 =>
                __builder3.AddContent(85, L["SxAgentWorkspace.Cancel"])));
            __builder2.CloseComponent();
            __builder2.OpenComponent<SxButton>(87);
            __builder2.AddComponentParameter(88, "Appearance", ButtonAppearance.Accent);
            __builder2.AddComponentParameter(89, "IconStart", "trash");
            // Confirmation is delegated to the model's async delete; the component neither closes
            // the dialog nor changes state itself.
            __builder2.AddComponentParameter(90, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => m.ConfirmDeleteConversationAsync()));
            __builder2.AddComponentParameter(91, "ChildContent", new RenderFragment(__builder3 =>
                __builder3.AddContent(92, L["SxAgentWorkspace.Delete"])));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();

        // Bulk-action confirmation. Its title, body, icon and confirm text are all chosen from
        // PendingBulkAction, and any value other than Delete is worded as archive.
        __builder.OpenComponent<SxDialog>(94);
        __builder.AddComponentParameter(95, "Visible", m.BulkActionDialogOpen);
        __builder.AddComponentParameter(96, "VisibleChanged", EventCallback.Factory.Create<bool>(this, open =>
        {
            // As with the delete dialog, dismissing it in any way cancels the pending bulk action.
            if (!open)
                m.CancelBulkConversationAction();
        }));
        __builder.AddComponentParameter(97, "Title", BulkActionDialogTitle(m));
        __builder.AddComponentParameter(98, "Width", "min(30rem, 92vw)");
        __builder.AddComponentParameter(99, "Hidden", true);
        __builder.AddComponentParameter(100, "Body", new RenderFragment(__builder2 =>
        {
            __builder2.OpenComponent<SxStack>(101);
            __builder2.AddComponentParameter(102, "Gap", ControlSize.Small);
            __builder2.AddComponentParameter(103, "ChildContent", new RenderFragment(__builder3 =>
            {
                __builder3.OpenComponent<SxTypography>(104);
                __builder3.AddComponentParameter(105, "Variant", TypographyVariant.Body);
                __builder3.AddComponentParameter(106, "ChildContent", new RenderFragment(__builder4 =>
                    __builder4.AddContent(107, BulkActionDialogBody(m))));
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
        }));
        __builder.AddComponentParameter(108, "Footer", new RenderFragment(__builder2 =>
        {
            __builder2.OpenComponent<SxButton>(109);
            __builder2.AddComponentParameter(110, "Appearance", ButtonAppearance.Outline);
            __builder2.AddComponentParameter(111, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => m.CancelBulkConversationAction()));
            __builder2.AddComponentParameter(112, "ChildContent", new RenderFragment(__builder3 =>
                __builder3.AddContent(113, L["SxAgentWorkspace.Cancel"])));
            __builder2.CloseComponent();
            __builder2.OpenComponent<SxButton>(115);
            __builder2.AddComponentParameter(116, "Appearance", ButtonAppearance.Accent);
            __builder2.AddComponentParameter(117, "IconStart", BulkActionDialogIcon(m));
            __builder2.AddComponentParameter(118, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => m.ConfirmBulkConversationActionAsync()));
            __builder2.AddComponentParameter(119, "ChildContent", new RenderFragment(__builder3 =>
                __builder3.AddContent(120, BulkActionDialogConfirmText(m))));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    };

    /// <summary>
    /// Brings the transcript view back by toggling only when the raw log is showing, so repeated
    /// calls leave it off instead of flipping it back on.
    /// </summary>
    private static void ShowConversation(SxAgentWorkspaceModel m)
    {
        if (m.ShowRawLog) m.ToggleRawLog();
    }

    /// <summary>
    /// Counterpart of ShowConversation: toggles only when the raw log is hidden, so the end state
    /// is always "shown".
    /// </summary>
    private static void ShowRawLog(SxAgentWorkspaceModel m)
    {
        if (!m.ShowRawLog) m.ToggleRawLog();
    }

    /// <summary>
    /// Builds the model through ActivatorUtilities, which resolves the model's constructor
    /// dependencies from the given provider, and then applies this component's parameters.
    /// </summary>
    private SxAgentWorkspaceModel CreateModel(IServiceProvider sp)
    {
        var m = ActivatorUtilities.CreateInstance<SxAgentWorkspaceModel>(sp);
        m.AppId = AppId;
        // A blank SessionId is skipped rather than assigned, keeping whatever session the model
        // chose on construction.
        if (!string.IsNullOrWhiteSpace(SessionId))
            m.SessionId = SessionId;
        if (!string.IsNullOrWhiteSpace(PreferredProviderId))
        {
            // The preferred-unavailable fallback flag belongs to a preferred provider, so both
            // values are set together or not at all.
            m.PreferredProviderId = PreferredProviderId;
            m.AllowScriptedFallbackWhenPreferredUnavailable = AllowScriptedFallbackWhenPreferredUnavailable;
        }
        m.AllowScriptedFallbackWhenNoBackend = AllowScriptedFallbackWhenNoBackend;
        return m;
    }

    /// <summary>
    /// Sidebar aside: a header with a title, a running-only filter toggle and a run-list options
    /// menu, followed by the history groups from RenderHistory.
    /// </summary>
    private RenderFragment RenderSidebar(SxAgentWorkspaceModel m) => __builder =>
    {
        __builder.OpenElement(129, "aside");
        __builder.AddAttribute(130, "class", "sx-agent-workspace__sidebar");
        __builder.AddAttribute(131, "aria-label", L["SxAgentWorkspace.SidebarAriaLabel"]);
        __builder.AddAttribute(132, "brinorex-blazor");
        __builder.OpenElement(133, "div");
        __builder.AddAttribute(134, "class", "sx-agent-workspace__sidebar-header");
        __builder.AddAttribute(135, "brinorex-blazor");
        __builder.OpenComponent<SxTypography>(136);
        __builder.AddComponentParameter(137, "Variant", TypographyVariant.BodyStrong);
        __builder.AddComponentParameter(138, "Class", "sx-agent-workspace__sidebar-title");
        __builder.AddComponentParameter(139, "ChildContent", new RenderFragment(__builder2 =>
            __builder2.AddContent(140, L["SxAgentWorkspace.SidebarTitle"])));
        __builder.CloseComponent();
        __builder.OpenElement(142, "div");
        __builder.AddAttribute(143, "class", "sx-agent-workspace__sidebar-header-actions");
        __builder.AddAttribute(144, "brinorex-blazor");
        __builder.OpenComponent<SxButton>(145);
        __builder.AddComponentParameter(146, "Appearance", ButtonAppearance.Stealth);
        __builder.AddComponentParameter(147, "Shape", ButtonShape.Circular);
        __builder.AddComponentParameter(148, "Size", ControlSize.Small);
        __builder.AddComponentParameter(149, "IconStart", "filter");
        __builder.AddComponentParameter(150, "IconOnly", true);
        __builder.AddComponentParameter(151, "AriaLabel", L["SxAgentWorkspace.ShowRunningOnly"]);
        // The class gains "sx-is-active" while ShowRunningOnly is on, which is the only visual
        // state the icon-only filter button has.
        __builder.AddComponentParameter(152, "Class", RunningFilterButtonClass(m));
        __builder.AddComponentParameter(153, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => m.ToggleShowRunningOnly()));
        __builder.CloseComponent();
        __builder.OpenComponent<SxMenuButton>(155);
        __builder.AddComponentParameter(156, "TriggerAppearance", ButtonAppearance.Stealth);
        __builder.AddComponentParameter(157, "TriggerShape", ButtonShape.Circular);
        __builder.AddComponentParameter(158, "TriggerSize", ControlSize.Small);
        __builder.AddComponentParameter(159, "TriggerIcon", "ellipsis-vertical");
        __builder.AddComponentParameter(160, "TriggerIconOnly", true);
        __builder.AddComponentParameter(161, "TriggerAriaLabel", L["SxAgentWorkspace.RunListOptions"]);
        __builder.AddComponentParameter(162, "StopPropagation", true);
        __builder.AddComponentParameter(163, "Placement", MenuPlacement.Bottom);
        __builder.AddComponentParameter(164, "Alignment", MenuAlignment.End);
        __builder.AddComponentParameter(165, "UseMenuService", false);
        __builder.AddComponentParameter(166, "ChildContent", new RenderFragment(__builder2 =>
        {
            __builder2.OpenComponent<SxMenuItem>(167);
            __builder2.AddComponentParameter(168, "Text", L["SxAgentWorkspace.ShowArchived"]);
            __builder2.AddComponentParameter(169, "Icon", "box-archive");
            __builder2.AddComponentParameter(170, "Checked", m.ShowArchivedRuns);
            __builder2.AddComponentParameter(171, "CheckPlacement", SxMenuItemCheckPlacement.End);
            __builder2.AddComponentParameter(172, "OnClick", EventCallback.Factory.Create(this, () => m.ToggleShowArchivedRuns()));
            __builder2.CloseComponent();
            __builder2.OpenComponent<SxMenuItem>(174);
            __builder2.AddComponentParameter(175, "Text", L["SxAgentWorkspace.SelectionMode"]);
            __builder2.AddComponentParameter(176, "Icon", "list-check");
            __builder2.AddComponentParameter(177, "Checked", m.SelectionMode);
            __builder2.AddComponentParameter(178, "CheckPlacement", SxMenuItemCheckPlacement.End);
            // The selection-mode item sets CloseOnClick to false, so the menu stays open after
            // entering selection mode and the select/invert/clear items below can be used straight
            // away.
            __builder2.AddComponentParameter(179, "CloseOnClick", false);
            __builder2.AddComponentParameter(180, "OnClick", EventCallback.Factory.Create(this, () => m.ToggleSelectionMode()));
            __builder2.CloseComponent();
            __builder2.OpenComponent<SxDivider>(182);
            __builder2.CloseComponent();
            __builder2.OpenComponent<SxMenuItem>(184);
            __builder2.AddComponentParameter(185, "Text", L["SxAgentWorkspace.SelectAll"]);
            __builder2.AddComponentParameter(186, "Icon", "square-check");
            // Select-all and invert depend on VisibleConversationCount, while clear depends on
            // SelectedConversationCount. So clear stays enabled when selected rows are hidden by a
            // filter.
            __builder2.AddComponentParameter(187, "Disabled", m.VisibleConversationCount == 0);
            __builder2.AddComponentParameter(188, "OnClick", EventCallback.Factory.Create(this, () => m.SelectAllVisibleConversations()));
            __builder2.CloseComponent();
            __builder2.OpenComponent<SxMenuItem>(190);
            __builder2.AddComponentParameter(191, "Text", L["SxAgentWorkspace.InvertSelection"]);
            __builder2.AddComponentParameter(192, "Icon", "shuffle");
            __builder2.AddComponentParameter(193, "Disabled", m.VisibleConversationCount == 0);
            __builder2.AddComponentParameter(194, "OnClick", EventCallback.Factory.Create(this, () => m.InvertVisibleConversationSelection()));
            __builder2.CloseComponent();
            __builder2.OpenComponent<SxMenuItem>(196);
            __builder2.AddComponentParameter(197, "Text", L["SxAgentWorkspace.ClearSelection"]);
            __builder2.AddComponentParameter(198, "Icon", "xmark");
            __builder2.AddComponentParameter(199, "Disabled", m.SelectedConversationCount == 0);
            __builder2.AddComponentParameter(200, "OnClick", EventCallback.Factory.Create(this, () => m.ClearConversationSelection()));
            __builder2.CloseComponent();
            __builder2.OpenComponent<SxDivider>(202);
            __builder2.CloseComponent();
            __builder2.OpenComponent<SxMenuItem>(204);
            __builder2.AddComponentParameter(205, "Text", L["SxAgentWorkspace.ArchiveSelected"]);
            __builder2.AddComponentParameter(206, "Icon", "box-archive");
            // Archive and delete of the selection use SelectedVisibleConversationCount, so
            // selected rows that the current filters hide do not enable them.
            __builder2.AddComponentParameter(207, "Disabled", m.SelectedVisibleConversationCount == 0);
            // Here the action is only requested. The bulk dialog in RenderWorkspace is where
            // ConfirmBulkConversationActionAsync is called.
            __builder2.AddComponentParameter(208, "OnClick", EventCallback.Factory.Create(this, () => m.RequestArchiveSelectedConversations()));
            __builder2.CloseComponent();
            __builder2.OpenComponent<SxMenuItem>(210);
            __builder2.AddComponentParameter(211, "Text", L["SxAgentWorkspace.DeleteSelected"]);
            __builder2.AddComponentParameter(212, "Icon", "trash");
            __builder2.AddComponentParameter(213, "Disabled", m.SelectedVisibleConversationCount == 0);
            __builder2.AddComponentParameter(214, "OnClick", EventCallback.Factory.Create(this, () => m.RequestDeleteSelectedConversations()));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.AddContent(216, RenderHistory(m));
        __builder.CloseElement();
    };

    /// <summary>
    /// Renders the conversation column. As side effects it records the scroll signature, the
    /// rendered model and the active read key, which OnAfterRenderAsync and
    /// MarkActiveConversationRead rely on. This fragment appears once per render in either layout
    /// branch, so the last render's values are what JS sees.
    /// </summary>
    private RenderFragment RenderConversation(SxAgentWorkspaceModel m) => __builder =>
    {
        _transcriptScrollSignature = BuildTranscriptScrollSignature(m);
        _renderedModel = m;
        _activeReadConversationKey = ActiveConversationReadKey(m);
        // The current conversation's list item is looked up once and reused for the current tab's
        // label icon and data attributes.
        var currentItem = CurrentConversationItem(m);
        __builder.OpenElement(217, "div");
        __builder.AddAttribute(218, "class", "sx-agent-workspace__conversation sx-agent-workspace__transcript");
        __builder.AddAttribute(219, "brinorex-blazor");

        // Error surfaces above the transcript
        if (!string.IsNullOrWhiteSpace(m.ErrorMessage))
        {
            __builder.OpenComponent<SxMessageBar>(220);
            __builder.AddComponentParameter(221, "Intent", MessageIntent.Error);
            __builder.AddComponentParameter(222, "IsDismissable", false);
            __builder.AddComponentParameter(223, "ChildContent", new RenderFragment(__builder2 =>
                __builder2.AddContent(224, m.ErrorMessage)));
            __builder.CloseComponent();
        }
        // The notice is read into a local once, so the intent check and the message in the child
        // content use the same instance.
        var routeNotice = m.RouteNotice;
        if (routeNotice is not null)
        {
            __builder.OpenComponent<SxMessageBar>(225);
            // A recovery notice is shown as success and any other notice as a warning. Unlike the
            // error bar, it can be dismissed through the model.
            __builder.AddComponentParameter(226, "Intent", routeNotice.IsRecovery ? MessageIntent.Success : MessageIntent.Warning);
            __builder.AddComponentParameter(227, "Class", "sx-agent-workspace__route-notice");
            __builder.AddComponentParameter(228, "role", "status");
            __builder.AddComponentParameter(229, "aria-live", "polite");
            __builder.AddComponentParameter(230, "IsDismissable", true);
            __builder.AddComponentParameter(231, "OnDismiss", EventCallback.Factory.Create(this, () => m.DismissRouteNotice()));
            __builder.AddComponentParameter(232, "ChildContent", new RenderFragment(__builder2 =>
                __builder2.AddContent(233, routeNotice.Message)));
            __builder.CloseComponent();
        }

        // Vertical splitter dividing the transcript from the composer. Panel1 has a zero minimum,
        // so the transcript can shrink fully, while the composer is bounded by the rem limits and
        // restored from _composerPaneSize.
        __builder.OpenComponent<SxSplitter>(234);
        // A stable generated id is used so the splitter element keeps its identity across renders.
        __builder.AddComponentParameter(235, "Id", GetComposerSplitterId());
        __builder.AddComponentParameter(236, "Orientation", StackOrientation.Vertical);
        __builder.AddComponentParameter(237, "Class", "sx-agent-workspace__composer-splitter");
        __builder.AddComponentParameter(238, "Appearance", SplitterAppearance.Handle);
        __builder.AddComponentParameter(239, "BarVisible", true);
        __builder.AddComponentParameter(240, "ShowHandleWhenInactive", false);
        __builder.AddComponentParameter(241, "BarGapSize", ControlSize.Small);
        __builder.AddComponentParameter(242, "BarGapSides", SplitterGapSides.Both);
        __builder.AddComponentParameter(243, "Panel2Size", GetComposerPanelSize());
        __builder.AddComponentParameter(244, "Panel1MinSize", "0px");
        __builder.AddComponentParameter(245, "Panel2MinSize", ComposerPaneMinSize);
        __builder.AddComponentParameter(246, "Panel2MaxSize", ComposerPaneMaxSize);
        __builder.AddComponentParameter(247, "UpdatePositionWhileDragging", false);
        __builder.AddComponentParameter(248, "AriaLabel", L["SxAgentWorkspace.ResizeComposerPane"]);
        // The splitter reports sizes once a drag ends, since UpdatePositionWhileDragging is false;
        // the handler stores the clamped composer height.
        __builder.AddComponentParameter(249, "PanelSizesChanged", EventCallback.Factory.Create<SxSplitterPanelSizesChangedEventArgs>(this, HandleComposerSplitterPanelSizesChanged));
        __builder.AddComponentParameter(250, "Panel1", new RenderFragment(__builder2 =>
        {
            __builder2.OpenElement(251, "div");
            __builder2.AddAttribute(252, "class", "sx-agent-workspace__transcript-body");
            __builder2.AddAttribute(253, "brinorex-blazor");
            // The transcript body is the scroll container given to the JS autoscroll and jump
            // calls.
            __builder2.AddElementReferenceCapture(254, value => _transcriptScrollRoot = value);
            __builder2.OpenComponent<SxTabs>(255);
            // Returns "current" or "selected", matching the Id of one of the two tab panels below.
            __builder2.AddComponentParameter(256, "ActiveTabId", ActiveConversationTabId(m));
            __builder2.AddComponentParameter(257, "HeaderPrefix", RenderConversationHeaderPrefix(m));
            __builder2.AddComponentParameter(258, "HeaderSuffix", RenderConversationHeaderSuffix(m));
            __builder2.AddComponentParameter(259, "ContentClass", "sx-agent-workspace__conversation-tabs-content");
            __builder2.AddComponentParameter(260, "Adaptive", false);
            __builder2.AddComponentParameter(261, "Class", "sx-agent-workspace__conversation-tabs");
            __builder2.AddComponentParameter(262, "ChildContent", new RenderFragment(__builder3 =>
            {
                // The current-conversation tab is always rendered. Its content is the live
                // transcript from RenderRunView with a null run.
                __builder3.OpenComponent<SxTabPanel>(263);
                __builder3.AddComponentParameter(264, "Id", "current");
                __builder3.AddComponentParameter(265, "Label", CurrentTabLabel(m));
                __builder3.AddComponentParameter(266, "Icon", TabSignalIcon(currentItem));
                __builder3.AddComponentParameter(267, "IconStyle", IconStyle.Solid);
                // BoolAttr returns "true" or null, so a false flag is passed as null rather than
                // as the string "false".
                __builder3.AddComponentParameter(268, "data-sx-agent-unread", BoolAttr(currentItem?.HasUnreadActivity ?? false));
                __builder3.AddComponentParameter(269, "data-sx-agent-running", BoolAttr(IsActiveConversationStatus(currentItem?.Status)));
                __builder3.AddComponentParameter(270, "ChildContent", RenderRunView(m, null));
                __builder3.CloseComponent();
                // A second tab appears only while the model has a SelectedRun; its content is a
                // replay of that run's events.
                if (m.SelectedRun is { } selected)
                {
                    // The list item is matched by run id or by session key, so the tab's icon and
                    // flags match the sidebar row for the same conversation.
                    var selectedItem = ConversationItemForRun(m, selected);
                    __builder3.OpenComponent<SxTabPanel>(272);
                    __builder3.AddComponentParameter(273, "Id", "selected");
                    __builder3.AddComponentParameter(274, "Label", SelectedTabLabel(m, selected));
                    __builder3.AddComponentParameter(275, "Icon", TabSignalIcon(selectedItem));
                    __builder3.AddComponentParameter(276, "IconStyle", IconStyle.Solid);
                    __builder3.AddComponentParameter(277, "data-sx-agent-unread", BoolAttr(selectedItem?.HasUnreadActivity ?? false));
                    __builder3.AddComponentParameter(278, "data-sx-agent-running", BoolAttr(IsActiveConversationStatus(selectedItem?.Status)));
                    __builder3.AddComponentParameter(279, "ChildContent", RenderRunView(m, selected));
                    __builder3.CloseComponent();
                }
            }));
            __builder2.CloseComponent();

            // The two jump buttons are rendered with a fixed class string that includes
            // "sx-is-hidden"; their clicks go through ScrollTranscriptToAsync with "top" or
            // "bottom".
            __builder2.OpenComponent<SxButton>(282);
            __builder2.AddComponentParameter(283, "Appearance", ButtonAppearance.Neutral);
            __builder2.AddComponentParameter(284, "Shape", ButtonShape.Circular);
            __builder2.AddComponentParameter(285, "Size", ControlSize.Small);
            __builder2.AddComponentParameter(286, "IconStart", "arrow-up");
            __builder2.AddComponentParameter(287, "IconOnly", true);
            __builder2.AddComponentParameter(288, "AriaLabel", L["SxAgentWorkspace.ScrollToTop"]);
            __builder2.AddComponentParameter(289, "Class", "sx-agent-workspace__scroll-jump sx-agent-workspace__scroll-jump--top sx-is-hidden");
            __builder2.AddComponentParameter(290, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ScrollTranscriptToTopAsync));
            __builder2.CloseComponent();
            __builder2.OpenComponent<SxButton>(292);
            __builder2.AddComponentParameter(293, "Appearance", ButtonAppearance.Neutral);
            __builder2.AddComponentParameter(294, "Shape", ButtonShape.Circular);
            __builder2.AddComponentParameter(295, "Size", ControlSize.Small);
            __builder2.AddComponentParameter(296, "IconStart", "arrow-down");
            __builder2.AddComponentParameter(297, "IconOnly", true);
            __builder2.AddComponentParameter(298, "AriaLabel", L["SxAgentWorkspace.ScrollToBottom"]);
            __builder2.AddComponentParameter(299, "Class", "sx-agent-workspace__scroll-jump sx-agent-workspace__scroll-jump--bottom sx-is-hidden");
            __builder2.AddComponentParameter(300, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ScrollTranscriptToBottomAsync));
            __builder2.CloseComponent();
            __builder2.CloseElement();
        }));
        // The second splitter panel holds the footer: pending messages, the action bar and the
        // composer.
        __builder.AddComponentParameter(301, "Panel2", RenderConversationActions(m));
        __builder.CloseComponent();
        __builder.CloseElement();
    };

    /// <summary>
    /// For a null run it renders the live conversation with the model's events, running state,
    /// status, after-stream content and hidden choice-turn ids. For a selected run it renders a
    /// replay with that run's events and a running flag derived from its status, without
    /// after-stream content.
    /// </summary>
    private RenderFragment RenderRunView(SxAgentWorkspaceModel m, BrinoRexAgentRun? selected) => __builder =>
    {
        if (selected is null)
        {
            __builder.OpenComponent<SxAgentRunView>(303);
            __builder.AddComponentParameter(304, "Events", m.Events);
            __builder.AddComponentParameter(305, "IsRunning", m.IsRunning);
            __builder.AddComponentParameter(306, "Status", m.Status);
            __builder.AddComponentParameter(307, "EmptyText", L["SxAgentWorkspace.TranscriptEmpty"]);
            __builder.AddComponentParameter(308, "AfterStream", RenderRunAfterStream(m));
            __builder.AddComponentParameter(309, "HiddenMessageTurnIds", m.PanelizedChoiceMessageTurnIds);
            __builder.CloseComponent();
        }
        else
        {
            __builder.OpenComponent<SxAgentRunView>(310);
            __builder.AddComponentParameter(311, "Events", m.SelectedRunEvents);
            // In replay, running means only the Running status; elsewhere in this file Pending
            // also counts as active.
            __builder.AddComponentParameter(312, "IsRunning", selected.Status == BrinoRexAgentRunStatus.Running);
            __builder.AddComponentParameter(313, "Status", (BrinoRexAgentRunStatus?)selected.Status);
            __builder.AddComponentParameter(314, "EmptyText", L["SxAgentWorkspace.ReplayEmpty"]);
            __builder.CloseComponent();
        }
    };

    /// <summary>
    /// Returns null when there is neither history nor leading content, so the tabs header has no
    /// prefix. Otherwise it renders the optional leading slot, then the history buttons when
    /// ShowHistory is set.
    /// </summary>
    private RenderFragment? RenderConversationHeaderPrefix(SxAgentWorkspaceModel m)
    {
        if (!ShowHistory && TabHeaderLeading is null)
            return null;

        // Both the state and the label depend on the layout mode. For example, narrow with the
        // drawer closed gives shown false and the "open drawer" label; wide and not collapsed
        // gives shown true and the "collapse" label.
        var shown = _isNarrow ? _sidebarDrawerOpen : !_sidebarCollapsed;
        var label = _isNarrow
            ? (_sidebarDrawerOpen ? L["SxAgentWorkspace.SidebarDrawerClose"] : L["SxAgentWorkspace.SidebarDrawerOpen"])
            : (_sidebarCollapsed ? L["SxAgentWorkspace.SidebarExpand"] : L["SxAgentWorkspace.SidebarCollapse"]);
        return __builder =>
        {
            __builder.OpenElement(315, "div");
            __builder.AddAttribute(316, "class", "sx-agent-workspace__tab-prefix");
            __builder.AddAttribute(317, "brinorex-blazor");
            if (TabHeaderLeading is not null)
            {
                __builder.OpenElement(318, "span");
                __builder.AddAttribute(319, "class", "sx-agent-workspace__external-tab-leading");
                __builder.AddAttribute(320, "data-sx-agent-surface", "agent-workspace-tab-leading");
                __builder.AddAttribute(321, "brinorex-blazor");
                __builder.AddContent(322, TabHeaderLeading);
                __builder.CloseElement();
            }
            if (ShowHistory)
            {
                __builder.OpenComponent<SxButton>(323);
                __builder.AddComponentParameter(324, "Appearance", ButtonAppearance.Stealth);
                __builder.AddComponentParameter(325, "Shape", ButtonShape.Circular);
                __builder.AddComponentParameter(326, "Size", ControlSize.Small);
                __builder.AddComponentParameter(327, "IconStart", "table-columns");
                __builder.AddComponentParameter(328, "IconOnly", true);
                __builder.AddComponentParameter(329, "Class", shown ? "sx-agent-workspace__sidebar-toggle sx-is-active" : "sx-agent-workspace__sidebar-toggle");
                __builder.AddComponentParameter(330, "AriaLabel", label);
                __builder.AddComponentParameter(331, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleSidebar));
                __builder.CloseComponent();
                __builder.OpenComponent<SxButton>(333);
                __builder.AddComponentParameter(334, "Appearance", ButtonAppearance.Stealth);
                __builder.AddComponentParameter(335, "Shape", ButtonShape.Circular);
                __builder.AddComponentParameter(336, "Size", ControlSize.Small);
                __builder.AddComponentParameter(337, "IconStart", "plus");
                __builder.AddComponentParameter(338, "IconOnly", true);
                __builder.AddComponentParameter(339, "Class", "sx-agent-workspace__new-conversation");
                // Starting a new conversation is blocked while the model reports a run in
                // progress.
                __builder.AddComponentParameter(340, "Disabled", m.IsRunning);
                __builder.AddComponentParameter(341, "AriaLabel", L["SxAgentWorkspace.NewConversation"]);
                __builder.AddComponentParameter(342, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartNewConversationFromHeader(m)));
                __builder.CloseComponent();
            }
            __builder.CloseElement();
        };
    }

    /// <summary>
    /// Flips only the flag for the current layout, so the desktop collapse state survives a trip
    /// through narrow mode and back.
    /// </summary>
    private void ToggleSidebar()
    {
        if (_isNarrow)
            _sidebarDrawerOpen = !_sidebarDrawerOpen;
        else
            _sidebarCollapsed = !_sidebarCollapsed;
    }

    /// <summary>
    /// Starts a new conversation on the model, then closes the drawer in narrow mode so the new
    /// transcript is visible.
    /// </summary>
    private void StartNewConversationFromHeader(SxAgentWorkspaceModel m)
    {
        m.StartNewConversation();
        CloseSidebarDrawerIfNarrow();
    }

    /// <summary>
    /// Does nothing in wide mode, where the drawer is not rendered.
    /// </summary>
    private void CloseSidebarDrawerIfNarrow()
    {
        if (_isNarrow)
            _sidebarDrawerOpen = false;
    }

    /// <summary>
    /// Present only when the host supplies TabHeaderActions, wrapped in a span that carries its own
    /// surface marker.
    /// </summary>
    private RenderFragment? RenderConversationHeaderSuffix(SxAgentWorkspaceModel m)
    {
        if (TabHeaderActions is null)
            return null;

        return __builder =>
        {
            __builder.OpenElement(343, "div");
            __builder.AddAttribute(344, "class", "sx-agent-workspace__tab-actions");
            __builder.AddAttribute(345, "brinorex-blazor");
            __builder.OpenElement(346, "span");
            __builder.AddAttribute(347, "class", "sx-agent-workspace__external-tab-actions");
            __builder.AddAttribute(348, "data-sx-agent-surface", "agent-workspace-tab-actions");
            __builder.AddAttribute(349, "brinorex-blazor");
            __builder.AddContent(350, TabHeaderActions);
            __builder.CloseElement();
            __builder.CloseElement();
        };
    }

    /// <summary>
    /// Footer under the transcript. The target of each action depends on whether a selected run is
    /// shown: with SelectedRun set, lock, archive and rerun apply to that run; otherwise they apply
    /// to the current conversation.
    /// </summary>
    private RenderFragment RenderConversationActions(SxAgentWorkspaceModel m) => __builder =>
    {
        var activeRun = m.SelectedRun;
        // Rerun items use the selected run's id, or else the current run id. A null or blank id
        // disables both rerun items.
        var activeRunId = activeRun?.RunId ?? m.CurrentRunId;
        var selectedLocked = activeRun is not null && m.IsRunLocked(activeRun);
        var selectedArchived = activeRun is not null && m.IsRunArchived(activeRun.RunId);
        var currentLocked = m.CurrentConversationLocked;
        var currentArchived = m.CurrentConversationArchived;
        // The composer follows the current conversation's lock and archive state even while a
        // selected run's tab is active.
        var composerDisabled = currentLocked || currentArchived;

        __builder.OpenElement(351, "footer");
        __builder.AddAttribute(352, "class", "sx-agent-workspace__footer");
        __builder.AddAttribute(353, "brinorex-blazor");
        // Queued composer messages are listed only on the current conversation, never under a
        // selected run replay.
        if (activeRun is null && m.PendingComposerMessages.Count > 0)
        {
            __builder.AddContent(354, RenderPendingComposerMessages(m));
        }
        __builder.OpenElement(355, "div");
        __builder.AddAttribute(356, "class", "sx-agent-workspace__conversation-actions");
        __builder.AddAttribute(357, "brinorex-blazor");
        // An archived conversation is shown as locked. For example, locked false and archived true
        // still gives the "lock" icon, the sx-is-locked class and the Unlock label, and the click
        // still calls ToggleCurrentConversationLocked.
        if (activeRun is null)
        {
            __builder.OpenComponent<SxButton>(358);
            __builder.AddComponentParameter(359, "Appearance", ButtonAppearance.Stealth);
            __builder.AddComponentParameter(360, "Size", ControlSize.Small);
            __builder.AddComponentParameter(361, "IconStart", currentLocked || currentArchived ? "lock" : "lock-open");
            __builder.AddComponentParameter(362, "Class", currentLocked || currentArchived ? "sx-agent-workspace__lock-button sx-is-locked" : "sx-agent-workspace__lock-button");
            __builder.AddComponentParameter(363, "Disabled", m.IsRunning);
            __builder.AddComponentParameter(364, "AriaLabel", currentLocked || currentArchived ? L["SxAgentWorkspace.UnlockConversation"] : L["SxAgentWorkspace.LockConversation"]);
            __builder.AddComponentParameter(365, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => m.ToggleCurrentConversationLocked()));
            __builder.CloseComponent();
        }
        else
        {
            __builder.OpenComponent<SxButton>(366);
            __builder.AddComponentParameter(367, "Appearance", ButtonAppearance.Stealth);
            __builder.AddComponentParameter(368, "Size", ControlSize.Small);
            __builder.AddComponentParameter(369, "IconStart", selectedLocked || selectedArchived ? "lock" : "lock-open");
            __builder.AddComponentParameter(370, "Class", selectedLocked || selectedArchived ? "sx-agent-workspace__lock-button sx-is-locked" : "sx-agent-workspace__lock-button");
            __builder.AddComponentParameter(371, "Disabled", m.IsRunning);
            __builder.AddComponentParameter(372, "AriaLabel", selectedLocked || selectedArchived ? L["SxAgentWorkspace.UnlockConversation"] : L["SxAgentWorkspace.LockConversation"]);
            // The closure captures the run found at render time, so the click toggles that run's
            // lock even if the selection changes before it fires.
            __builder.AddComponentParameter(373, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => m.ToggleRunLocked(activeRun.RunId)));
            __builder.CloseComponent();
        }
        // The backend selector, the agent selector and the usage badge each return null when there
        // is nothing to show, which adds no content.
        __builder.AddContent(374, RenderBackendSelector(m));
        __builder.AddContent(376, RenderAgentSelector(m));
        __builder.AddContent(378, RenderUsageBadge(m));

        __builder.AddMarkupContent(379, "<span class=\"sx-agent-workspace__conversation-actions-spacer\" brinorex-blazor></span>");

        __builder.OpenComponent<SxMenuButton>(380);
        __builder.AddComponentParameter(381, "TriggerAppearance", ButtonAppearance.Stealth);
        __builder.AddComponentParameter(382, "TriggerShape", ButtonShape.Circular);
        __builder.AddComponentParameter(383, "TriggerSize", ControlSize.Small);
        __builder.AddComponentParameter(384, "TriggerIcon", "ellipsis-vertical");
        __builder.AddComponentParameter(385, "TriggerIconOnly", true);
        __builder.AddComponentParameter(386, "TriggerAriaLabel", L["SxAgentWorkspace.RunActions"]);
        __builder.AddComponentParameter(387, "StopPropagation", true);
        __builder.AddComponentParameter(388, "Placement", MenuPlacement.Top);
        __builder.AddComponentParameter(389, "Alignment", MenuAlignment.End);
        __builder.AddComponentParameter(390, "UseMenuService", true);
        __builder.AddComponentParameter(391, "Class", "sx-agent-workspace__conversation-menu");
        __builder.AddComponentParameter(392, "ChildContent", new RenderFragment(__builder2 =>
        {
            // "Close current" is offered only for a selected run, followed by a divider before the
            // rerun items.
            if (activeRun is not null)
            {
                __builder2.OpenComponent<SxMenuItem>(393);
                __builder2.AddComponentParameter(394, "Text", L["SxAgentWorkspace.CloseCurrent"]);
                __builder2.AddComponentParameter(395, "Icon", "xmark");
                __builder2.AddComponentParameter(396, "OnClick", EventCallback.Factory.Create(this, () => m.CloseSelectedRun()));
                __builder2.CloseComponent();
                __builder2.OpenComponent<SxDivider>(398);
                __builder2.CloseComponent();
            }
            __builder2.OpenComponent<SxMenuItem>(399);
            __builder2.AddComponentParameter(400, "Text", L["SxAgentWorkspace.RerunFresh"]);
            __builder2.AddComponentParameter(401, "Icon", "rotate-right");
            __builder2.AddComponentParameter(402, "Disabled", m.IsRunning || string.IsNullOrWhiteSpace(activeRunId));
            // Besides the Disabled check, the handler also guards a null id by returning a
            // completed task instead of calling the model.
            __builder2.AddComponentParameter(403, "OnClick", EventCallback.Factory.Create(this, () => activeRunId is null ? Task.CompletedTask : m.RerunFreshAsync(activeRunId)));
            __builder2.CloseComponent();
            __builder2.OpenComponent<SxMenuItem>(405);
            __builder2.AddComponentParameter(406, "Text", L["SxAgentWorkspace.RerunWithExperience"]);
            __builder2.AddComponentParameter(407, "Icon", "wand-magic-sparkles");
            __builder2.AddComponentParameter(408, "Disabled", m.IsRunning || string.IsNullOrWhiteSpace(activeRunId));
            __builder2.AddComponentParameter(409, "OnClick", EventCallback.Factory.Create(this, () => activeRunId is null ? Task.CompletedTask : m.RerunWithExperienceAsync(activeRunId)));
            __builder2.CloseComponent();
            __builder2.OpenComponent<SxDivider>(411);
            __builder2.CloseComponent();
            __builder2.OpenComponent<SxMenuItem>(413);
            // The archive label and icon reflect the same target as the click: the current
            // conversation when no run is selected, otherwise the selected run.
            __builder2.AddComponentParameter(414, "Text", activeRun is null
                ? (currentArchived ? L["SxAgentWorkspace.Unarchive"] : L["SxAgentWorkspace.Archive"])
                : (selectedArchived ? L["SxAgentWorkspace.Unarchive"] : L["SxAgentWorkspace.Archive"]));
            __builder2.AddComponentParameter(415, "Icon", activeRun is null
                ? (currentArchived ? "box-open" : "box-archive")
                : (selectedArchived ? "box-open" : "box-archive"));
            __builder2.AddComponentParameter(416, "Disabled", m.IsRunning);
            // Archive is routed by the run captured at render: no run means the
            // current-conversation toggle, otherwise ToggleRunArchived with that run's id.
            __builder2.AddComponentParameter(417, "OnClick", EventCallback.Factory.Create(this, () => { if (activeRun is null) m.ToggleCurrentConversationArchived(); else m.ToggleRunArchived(activeRun.RunId); }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
        __builder.CloseElement();

        __builder.OpenComponent<SxAgentComposer>(419);
        __builder.AddComponentParameter(420, "IsRunning", m.IsRunning);
        __builder.AddComponentParameter(421, "Rows", 2);
        __builder.AddComponentParameter(422, "SupportsMarkdown", true);
        __builder.AddComponentParameter(423, "ResizableEditor", false);
        // Disabled comes from composerDisabled, which only looks at the current conversation's
        // lock and archive flags.
        __builder.AddComponentParameter(424, "Disabled", composerDisabled);
        // Submissions go directly to the model's handler, which receives the composer's
        // SxAgentComposerSubmit payload.
        __builder.AddComponentParameter(425, "OnSubmit", EventCallback.Factory.Create<SxAgentComposerSubmit>(this, m.HandleComposerSubmitAsync));
        __builder.AddComponentParameter(426, "OnCancel", EventCallback.Factory.Create(this, () => m.CancelAsync()));
        __builder.CloseComponent();
        __builder.CloseElement();
    };

    /// <summary>
    /// With no backend choices the whole selector is omitted, including the auto, policy and
    /// default items.
    /// </summary>
    private RenderFragment? RenderBackendSelector(SxAgentWorkspaceModel m)
    {
        if (m.BackendChoices.Count == 0)
            return null;

        return __builder =>
        {
            __builder.OpenElement(427, "div");
            __builder.AddAttribute(428, "class", "sx-agent-workspace__backend");
            __builder.AddAttribute(429, "brinorex-blazor");
            __builder.OpenComponent<SxMenuButton>(430);
            __builder.AddComponentParameter(431, "TriggerAppearance", ButtonAppearance.Stealth);
            __builder.AddComponentParameter(432, "TriggerSize", ControlSize.Small);
            __builder.AddComponentParameter(433, "TriggerIcon", "microchip");
            // The trigger text is built by BackendTriggerLabel, which summarises auto with its
            // policy, the default backend, or the chosen backend.
            __builder.AddComponentParameter(434, "TriggerText", BackendTriggerLabel(m));
            __builder.AddComponentParameter(435, "TriggerAriaLabel", L["SxAgentWorkspace.Backend"]);
            __builder.AddComponentParameter(436, "TriggerClass", "sx-agent-workspace__backend-trigger");
            __builder.AddComponentParameter(437, "StopPropagation", true);
            __builder.AddComponentParameter(438, "Placement", MenuPlacement.Top);
            __builder.AddComponentParameter(439, "Alignment", MenuAlignment.Start);
            __builder.AddComponentParameter(440, "UseMenuService", true);
            __builder.AddComponentParameter(441, "Class", "sx-agent-workspace__backend-menu");
            __builder.AddComponentParameter(442, "ChildContent", new RenderFragment(__builder2 =>
            {
                __builder2.OpenComponent<SxMenuItem>(443);
                __builder2.AddComponentParameter(444, "Text", BackendAutoMenuLabel(m));
                __builder2.AddComponentParameter(445, "Icon", "wand-magic-sparkles");
                __builder2.AddComponentParameter(446, "Checked", m.IsAutoBackend);
                __builder2.AddComponentParameter(447, "CheckPlacement", SxMenuItemCheckPlacement.End);
                __builder2.AddComponentParameter(448, "CloseOnClick", true);
                // "auto" is passed to SelectBackend to choose automatic routing; the policy items
                // below select it too before setting a policy.
                __builder2.AddComponentParameter(449, "OnClick", EventCallback.Factory.Create(this, () => m.SelectBackend("auto")));
                __builder2.CloseComponent();
                // Each policy item uses seven sequence numbers starting at its base. Bases 8
                // apart, for example 451 using 451–457 with the next at 459, keep the four items
                // from overlapping.
                RenderPolicyItem(__builder2, 451, m, BrinoRexRoutePolicy.Balanced, L["SxAgentWorkspace.PolicyBalanced"]);
                RenderPolicyItem(__builder2, 459, m, BrinoRexRoutePolicy.CostAware, L["SxAgentWorkspace.PolicyCost"]);
                RenderPolicyItem(__builder2, 467, m, BrinoRexRoutePolicy.LatencyAware, L["SxAgentWorkspace.PolicySpeed"]);
                RenderPolicyItem(__builder2, 475, m, BrinoRexRoutePolicy.QualityFirst, L["SxAgentWorkspace.PolicyQuality"]);
                __builder2.OpenComponent<SxMenuItem>(483);
                __builder2.AddComponentParameter(484, "Text", L["SxAgentWorkspace.BackendDefault"]);
                __builder2.AddComponentParameter(485, "Icon", "gear");
                __builder2.AddComponentParameter(486, "Checked", m.IsDefaultBackend);
                __builder2.AddComponentParameter(487, "CheckPlacement", SxMenuItemCheckPlacement.End);
                __builder2.AddComponentParameter(488, "CloseOnClick", true);
                // Passing null selects the default backend, which IsDefaultBackend reports for the
                // check mark.
                __builder2.AddComponentParameter(489, "OnClick", EventCallback.Factory.Create(this, () => m.SelectBackend(null)));
                __builder2.CloseComponent();
                __builder2.OpenComponent<SxDivider>(491);
                __builder2.CloseComponent();
                // One item per concrete backend. Its check mark uses a case-insensitive id match
                // with PreferredProviderId, and SetKey on the id keeps item identity if the list
                // changes order.
                foreach (var choice in m.BackendChoices)
                {
                    __builder2.OpenComponent<SxMenuItem>(492);
                    __builder2.AddComponentParameter(493, "Text", choice.DisplayName);
                    __builder2.AddComponentParameter(494, "Icon", choice.IsAgent ? "terminal" : "microchip");
                    __builder2.AddComponentParameter(495, "Checked", IsSelectedBackend(m, choice));
                    __builder2.AddComponentParameter(496, "CheckPlacement", SxMenuItemCheckPlacement.End);
                    __builder2.AddComponentParameter(497, "CloseOnClick", true);
                    __builder2.AddComponentParameter(498, "OnClick", EventCallback.Factory.Create(this, () => m.SelectBackend(choice.Id)));
                    __builder2.SetKey(choice.Id);
                    __builder2.CloseComponent();
                }
            }));
            __builder.CloseComponent();
            __builder.CloseElement();
        };
    }

    /// <summary>
    /// Adds one routing-policy menu item at the caller's base sequence number, using offsets 0 to 6
    /// for the component and its parameters.
    /// </summary>
    private void RenderPolicyItem(
        RenderTreeBuilder __builder,
        int sequence,
        SxAgentWorkspaceModel m,
        BrinoRexRoutePolicy policy,
        string text)
    {
        __builder.OpenComponent<SxMenuItem>(sequence);
        __builder.AddComponentParameter(sequence + 1, "Text", text);
        // The filled check icon appears only when routing is automatic and this policy is the
        // active one.
        __builder.AddComponentParameter(sequence + 2, "Icon", PolicyMenuIcon(m, policy));
        // The shortcut column shows the policy's one-letter short label from PolicyShortLabel.
        __builder.AddComponentParameter(sequence + 3, "Shortcut", PolicyShortLabel(policy));
        __builder.AddComponentParameter(sequence + 4, "CloseOnClick", true);
        __builder.AddComponentParameter(sequence + 5, "Class", "sx-agent-workspace__backend-policy-item");
        // Choosing a policy also switches the backend to auto through SelectAutoPolicy.
        __builder.AddComponentParameter(sequence + 6, "OnClick", EventCallback.Factory.Create(this, () => SelectAutoPolicy(m, policy)));
        __builder.CloseComponent();
    }

    /// <summary>
    /// With no agent identities to choose from, the run-as selector is omitted.
    /// </summary>
    private RenderFragment? RenderAgentSelector(SxAgentWorkspaceModel m)
    {
        if (m.AgentChoices.Count == 0)
            return null;

        return __builder =>
        {
            __builder.OpenElement(499, "div");
            __builder.AddAttribute(500, "class", "sx-agent-workspace__run-as");
            __builder.AddAttribute(501, "brinorex-blazor");
            __builder.OpenComponent<SxMenuButton>(502);
            __builder.AddComponentParameter(503, "TriggerAppearance", ButtonAppearance.Stealth);
            __builder.AddComponentParameter(504, "TriggerSize", ControlSize.Small);
            __builder.AddComponentParameter(505, "TriggerIcon", "user-astronaut");
            __builder.AddComponentParameter(506, "TriggerText", AgentTriggerLabel(m));
            __builder.AddComponentParameter(507, "TriggerAriaLabel", L["SxAgentWorkspace.RunAsAgent"]);
            __builder.AddComponentParameter(508, "TriggerClass", "sx-agent-workspace__run-as-trigger");
            __builder.AddComponentParameter(509, "StopPropagation", true);
            __builder.AddComponentParameter(510, "Placement", MenuPlacement.Top);
            __builder.AddComponentParameter(511, "Alignment", MenuAlignment.Start);
            __builder.AddComponentParameter(512, "UseMenuService", false);
            __builder.AddComponentParameter(513, "Class", "sx-agent-workspace__run-as-menu");
            __builder.AddComponentParameter(514, "ChildContent", new RenderFragment(__builder2 =>
            {
                __builder2.OpenComponent<SxMenuItem>(515);
                __builder2.AddComponentParameter(516, "Text", L["SxAgentWorkspace.RunAsNone"]);
                __builder2.AddComponentParameter(517, "Icon", "user-slash");
                // "None" is checked exactly when no run-as agent is set; choosing it passes null
                // to the model.
                __builder2.AddComponentParameter(518, "Checked", m.RunAsAgent is null);
                __builder2.AddComponentParameter(519, "CheckPlacement", SxMenuItemCheckPlacement.End);
                __builder2.AddComponentParameter(520, "CloseOnClick", true);
                __builder2.AddComponentParameter(521, "OnClick", EventCallback.Factory.Create(this, () => m.SelectRunAsAgentAsync(null)));
                __builder2.CloseComponent();
                __builder2.OpenComponent<SxDivider>(523);
                __builder2.CloseComponent();
                foreach (var choice in m.AgentChoices)
                {
                    __builder2.OpenComponent<SxMenuItem>(524);
                    __builder2.AddComponentParameter(525, "Text", AgentChoiceLabel(choice));
                    // The generic icon is used only when the agent has no avatar emoji; otherwise
                    // the emoji is already part of the label.
                    __builder2.AddComponentParameter(526, "Icon", string.IsNullOrWhiteSpace(choice.AvatarEmoji) ? "user-astronaut" : null);
                    // The check mark compares agent ids ordinally and case-sensitively, unlike the
                    // backend ids.
                    __builder2.AddComponentParameter(527, "Checked", string.Equals(m.RunAsAgentId, choice.AgentId, StringComparison.Ordinal));
                    __builder2.AddComponentParameter(528, "CheckPlacement", SxMenuItemCheckPlacement.End);
                    __builder2.AddComponentParameter(529, "CloseOnClick", true);
                    __builder2.AddComponentParameter(530, "OnClick", EventCallback.Factory.Create(this, () => m.SelectRunAsAgentAsync(choice.AgentId)));
                    __builder2.SetKey(choice.AgentId);
                    __builder2.CloseComponent();
                }
            }));
            __builder.CloseComponent();
            __builder.CloseElement();
        };
    }

    /// <summary>
    /// The trigger shows the chosen agent's label, or the generic "run as agent" text when none is
    /// chosen.
    /// </summary>
    private string AgentTriggerLabel(SxAgentWorkspaceModel m) =>
        m.RunAsAgent is { } agent ? AgentChoiceLabel(agent) : L["SxAgentWorkspace.RunAsAgent"];

    /// <summary>
    /// Prefixes the name with the avatar emoji and a space when an emoji is set. For example, an
    /// agent named "Scout" with no emoji is labelled "Scout".
    /// </summary>
    private static string AgentChoiceLabel(SxAgentIdentityChoice choice)
    {
        return string.IsNullOrWhiteSpace(choice.AvatarEmoji)
            ? choice.Name
            : $"{choice.AvatarEmoji} {choice.Name}";
    }

    /// <summary>
    /// Omitted only when SessionUsageText is null; an empty string still renders an empty badge.
    /// The badge is a polite live region, so changes are announced.
    /// </summary>
    private RenderFragment? RenderUsageBadge(SxAgentWorkspaceModel m)
    {
        var usageText = m.SessionUsageText;
        if (usageText is null)
            return null;

        return __builder =>
        {
            __builder.OpenElement(531, "span");
            __builder.AddAttribute(532, "class", "sx-agent-workspace__usage");
            __builder.AddAttribute(533, "role", "status");
            __builder.AddAttribute(534, "aria-live", "polite");
            // Screen readers get the label and the value together, while the visible text shows
            // only the value.
            __builder.AddAttribute(535, "aria-label", $"{L["SxAgentWorkspace.SessionUsage"]}: {usageText}");
            __builder.AddAttribute(536, "title", L["SxAgentWorkspace.SessionUsage"]);
            __builder.AddAttribute(537, "brinorex-blazor");
            __builder.AddContent(538, usageText);
            __builder.CloseElement();
        };
    }

    /// <summary>
    /// Auto backend gives the auto label plus the policy's one-letter short form; the default
    /// backend gives the default label. Otherwise it uses the matching choice's display name,
    /// falling back to the raw PreferredProviderId. For example, with a cost policy labelled
    /// "Cost", the trigger reads "&lt;auto label&gt; (C)".
    /// </summary>
    private string BackendTriggerLabel(SxAgentWorkspaceModel m)
    {
        if (m.IsAutoBackend)
            return $"{L["SxAgentWorkspace.BackendAuto"]} ({PolicyShortLabel(m.RoutePolicy)})";
        if (m.IsDefaultBackend)
            return L["SxAgentWorkspace.BackendDefault"];
        return m.BackendChoices.FirstOrDefault(choice => IsSelectedBackend(m, choice))?.DisplayName
            ?? m.PreferredProviderId;
    }

    /// <summary>
    /// The open menu spells out the full policy label, while the trigger uses only its first
    /// letter.
    /// </summary>
    private string BackendAutoMenuLabel(SxAgentWorkspaceModel m) =>
        $"{L["SxAgentWorkspace.BackendAuto"]} ({PolicyLabel(m.RoutePolicy)})";

    /// <summary>
    /// The backend is set to auto before the policy is applied.
    /// </summary>
    private void SelectAutoPolicy(SxAgentWorkspaceModel m, BrinoRexRoutePolicy policy)
    {
        m.SelectBackend("auto");
        m.SetRoutePolicy(policy);
    }

    private string PolicyMenuIcon(SxAgentWorkspaceModel m, BrinoRexRoutePolicy policy) =>
        m.IsAutoBackend && m.RoutePolicy == policy ? "circle-check" : "circle";

    /// <summary>
    /// Balanced and any other policy value fall back to the balanced label.
    /// </summary>
    private string PolicyLabel(BrinoRexRoutePolicy policy) =>
        policy switch
        {
            BrinoRexRoutePolicy.CostAware => L["SxAgentWorkspace.PolicyCost"],
            BrinoRexRoutePolicy.LatencyAware => L["SxAgentWorkspace.PolicySpeed"],
            BrinoRexRoutePolicy.QualityFirst => L["SxAgentWorkspace.PolicyQuality"],
            _ => L["SxAgentWorkspace.PolicyBalanced"],
        };

    /// <summary>
    /// Takes the first UTF-16 character of the trimmed localized label and upper-cases it
    /// invariantly. For example, "speed" gives "S", and an empty or all-space label gives an empty
    /// string.
    /// </summary>
    private string PolicyShortLabel(BrinoRexRoutePolicy policy)
    {
        var label = PolicyLabel(policy).Trim();
        return label.Length == 0 ? string.Empty : label[..1].ToUpperInvariant();
    }

    /// <summary>
    /// Backend ids are compared with OrdinalIgnoreCase, so "OpenAI" and "openai" count as the same
    /// selected backend.
    /// </summary>
    private static bool IsSelectedBackend(
        SxAgentWorkspaceModel m,
        SxAgentBackendChoice choice)
    {
        return string.Equals(choice.Id, m.PreferredProviderId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// After-stream content exists only when there is an active prompt, a dismissed prompt, or a
    /// current run id. Otherwise it returns null, so the run view gets no fragment.
    /// </summary>
    private RenderFragment? RenderRunAfterStream(SxAgentWorkspaceModel m)
    {
        if (m.ActiveChoicePrompt is null && m.DismissedChoicePrompt is null && string.IsNullOrWhiteSpace(m.CurrentRunId))
            return null;

        return __builder =>
        {
            if (!string.IsNullOrWhiteSpace(m.CurrentRunId))
            {
                // A compact review queue without workboard or empty state is shown below the
                // stream whenever there is a current run.
                __builder.OpenComponent<SxAgentReviewQueue>(539);
                // A pending approval carries the session id of the conversation whose turn asked for it.
                __builder.AddComponentParameter(540, "RunIdFilter", m.SessionId);
                __builder.AddComponentParameter(541, "ShowWorkboard", false);
                __builder.AddComponentParameter(542, "ShowEmptyState", false);
                __builder.AddComponentParameter(543, "Compact", true);
                __builder.CloseComponent();
            }

            // An active prompt takes precedence. Only when there is none does a dismissed prompt
            // produce the restore button.
            var choicePrompt = m.ActiveChoicePrompt;
            if (choicePrompt is not null)
            {
                __builder.AddContent(544, RenderChoicePrompt(m, choicePrompt));
            }
            else if (m.DismissedChoicePrompt is not null)
            {
                __builder.AddContent(545, RenderChoicePromptRestore(m));
            }
        };
    }

    /// <summary>
    /// Renders a choice prompt as an inline panel. Multiple-choice prompts become a listbox of
    /// option cards with optional key badges; other kinds become a list of outline buttons. Both
    /// share the header with a close button and a free-text "other" row.
    /// </summary>
    private RenderFragment RenderChoicePrompt(
        SxAgentWorkspaceModel m,
        SxAgentChoicePrompt prompt) => __builder =>
    {
        var isMultiple = prompt.Kind == SxAgentChoicePromptKind.MultipleChoice;
        __builder.OpenElement(546, "div");
        __builder.AddAttribute(547, "class", isMultiple ? "sx-agent-workspace__choice-panel sx-agent-workspace__choice-panel--inline sx-agent-workspace__choice-panel--multiple" : "sx-agent-workspace__choice-panel sx-agent-workspace__choice-panel--inline sx-agent-workspace__choice-panel--quick");
        __builder.AddAttribute(548, "role", "group");
        __builder.AddAttribute(549, "aria-label", L["SxAgentWorkspace.ChoicePanelAriaLabel"]);
        __builder.AddAttribute(550, "brinorex-blazor");
        __builder.OpenElement(551, "div");
        __builder.AddAttribute(552, "class", "sx-agent-workspace__choice-header");
        __builder.AddAttribute(553, "brinorex-blazor");
        if (!string.IsNullOrWhiteSpace(prompt.Prompt))
        {
            __builder.OpenElement(554, "div");
            __builder.AddAttribute(555, "class", "sx-agent-workspace__choice-prompt");
            __builder.AddAttribute(556, "brinorex-blazor");
            __builder.AddContent(557, prompt.Prompt);
            __builder.CloseElement();
        }
        __builder.OpenComponent<SxButton>(558);
        __builder.AddComponentParameter(559, "Appearance", ButtonAppearance.Stealth);
        __builder.AddComponentParameter(560, "Shape", ButtonShape.Circular);
        __builder.AddComponentParameter(561, "Size", ControlSize.Small);
        __builder.AddComponentParameter(562, "IconStart", "xmark");
        __builder.AddComponentParameter(563, "IconOnly", true);
        __builder.AddComponentParameter(564, "AriaLabel", L["SxAgentWorkspace.ChoiceClose"]);
        __builder.AddComponentParameter(565, "Class", "sx-agent-workspace__choice-close");
        // Closing goes through CloseChoicePrompt, which also empties the free-text field.
        __builder.AddComponentParameter(566, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CloseChoicePrompt(m)));
        __builder.CloseComponent();
        __builder.CloseElement();
        if (isMultiple)
        {
            __builder.OpenElement(567, "div");
            __builder.AddAttribute(568, "class", "sx-agent-workspace__choice-options");
            __builder.AddAttribute(569, "role", "listbox");
            __builder.AddAttribute(570, "aria-label", L["SxAgentWorkspace.ChoiceListAriaLabel"]);
            __builder.AddAttribute(571, "brinorex-blazor");
            foreach (var option in prompt.Options)
            {
                __builder.OpenElement(572, "button");
                __builder.AddAttribute(573, "type", "button");
                __builder.AddAttribute(574, "class", "sx-agent-workspace__choice-card");
                __builder.AddAttribute(575, "role", "option");
                // Each card's click goes through HandleChoiceClickAsync, which may dismiss the
                // prompt instead of submitting.
                __builder.AddAttribute(576, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleChoiceClickAsync(m, option)));
                __builder.AddAttribute(577, "brinorex-blazor");
                // The key badge is rendered only for a non-blank key; the label is always rendered
                // and the description only when non-blank.
                if (!string.IsNullOrWhiteSpace(option.Key))
                {
                    __builder.OpenElement(578, "span");
                    __builder.AddAttribute(579, "class", "sx-agent-workspace__choice-key");
                    __builder.AddAttribute(580, "brinorex-blazor");
                    __builder.AddContent(581, option.Key);
                    __builder.CloseElement();
                }
                __builder.OpenElement(582, "span");
                __builder.AddAttribute(583, "class", "sx-agent-workspace__choice-card-copy");
                __builder.AddAttribute(584, "brinorex-blazor");
                __builder.OpenElement(585, "span");
                __builder.AddAttribute(586, "class", "sx-agent-workspace__choice-option-label");
                __builder.AddAttribute(587, "brinorex-blazor");
                __builder.AddContent(588, option.Label);
                __builder.CloseElement();
                if (!string.IsNullOrWhiteSpace(option.Description))
                {
                    __builder.OpenElement(589, "span");
                    __builder.AddAttribute(590, "class", "sx-agent-workspace__choice-option-description");
                    __builder.AddAttribute(591, "brinorex-blazor");
                    __builder.AddContent(592, option.Description);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(593, "div");
            __builder.AddAttribute(594, "class", "sx-agent-workspace__choice-list");
            __builder.AddAttribute(595, "brinorex-blazor");
            foreach (var option in prompt.Options)
            {
                // In the quick layout each option is an outline button whose content repeats the
                // label and optional description markup of the cards.
                __builder.OpenComponent<SxButton>(596);
                __builder.AddComponentParameter(597, "Appearance", ButtonAppearance.Outline);
                __builder.AddComponentParameter(598, "Size", ControlSize.Small);
                __builder.AddComponentParameter(599, "Class", "sx-agent-workspace__choice-option");
                __builder.AddComponentParameter(600, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleChoiceClickAsync(m, option)));
                __builder.AddComponentParameter(601, "ChildContent", new RenderFragment(__builder2 =>
                {
                    __builder2.OpenElement(602, "span");
                    __builder2.AddAttribute(603, "class", "sx-agent-workspace__choice-option-label");
                    __builder2.AddAttribute(604, "brinorex-blazor");
                    __builder2.AddContent(605, option.Label);
                    __builder2.CloseElement();
                    if (!string.IsNullOrWhiteSpace(option.Description))
                    {
                        __builder2.OpenElement(606, "span");
                        __builder2.AddAttribute(607, "class", "sx-agent-workspace__choice-option-description");
                        __builder2.AddAttribute(608, "brinorex-blazor");
                        __builder2.AddContent(609, option.Description);
                        __builder2.CloseElement();
                    }
                }));
                __builder.CloseComponent();
            }
            __builder.CloseElement();
        }
        __builder.OpenElement(610, "div");
        __builder.AddAttribute(611, "class", "sx-agent-workspace__choice-other");
        __builder.AddAttribute(612, "brinorex-blazor");
        __builder.OpenElement(613, "span");
        __builder.AddAttribute(614, "class", "sx-agent-workspace__choice-other-label");
        __builder.AddAttribute(615, "brinorex-blazor");
        __builder.AddContent(616, L["SxAgentWorkspace.ChoiceOther"]);
        __builder.CloseElement();
        __builder.OpenComponent<SxTextArea>(618);
        // The textarea writes every change into _choiceCustomText with Immediate set, and the send
        // button's Disabled state is computed from that same field.
        __builder.AddComponentParameter(619, "Value", _choiceCustomText);
        __builder.AddComponentParameter(620, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _choiceCustomText = value));
        __builder.AddComponentParameter(621, "Immediate", true);
        __builder.AddComponentParameter(622, "Rows", 1);
        __builder.AddComponentParameter(623, "Resize", TextAreaResize.Vertical);
        __builder.AddComponentParameter(624, "AriaLabel", L["SxAgentWorkspace.ChoiceOtherAriaLabel"]);
        __builder.AddComponentParameter(625, "Placeholder", L["SxAgentWorkspace.ChoiceOtherPlaceholder"]);
        __builder.AddComponentParameter(626, "Class", "sx-agent-workspace__choice-other-input");
        __builder.CloseComponent();
        __builder.OpenComponent<SxButton>(628);
        __builder.AddComponentParameter(629, "Appearance", ButtonAppearance.Accent);
        __builder.AddComponentParameter(630, "Shape", ButtonShape.Circular);
        __builder.AddComponentParameter(631, "Size", ControlSize.Small);
        __builder.AddComponentParameter(632, "IconStart", "paper-plane");
        __builder.AddComponentParameter(633, "IconOnly", true);
        __builder.AddComponentParameter(634, "AriaLabel", L["SxAgentWorkspace.ChoiceOtherSend"]);
        // Send stays disabled while the field is null, empty or whitespace.
        __builder.AddComponentParameter(635, "Disabled", string.IsNullOrWhiteSpace(_choiceCustomText));
        __builder.AddComponentParameter(636, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SubmitCustomChoiceAsync(m)));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
    };

    /// <summary>
    /// Shown in place of a dismissed prompt; clicking it asks the model to restore the prompt.
    /// </summary>
    private RenderFragment RenderChoicePromptRestore(SxAgentWorkspaceModel m) => __builder =>
    {
        __builder.OpenElement(637, "div");
        __builder.AddAttribute(638, "class", "sx-agent-workspace__choice-restore");
        __builder.AddAttribute(639, "brinorex-blazor");
        __builder.OpenComponent<SxButton>(640);
        __builder.AddComponentParameter(641, "Appearance", ButtonAppearance.Stealth);
        __builder.AddComponentParameter(642, "Size", ControlSize.Small);
        __builder.AddComponentParameter(643, "IconStart", "list-check");
        __builder.AddComponentParameter(644, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => m.RestoreChoicePrompt()));
        __builder.AddComponentParameter(645, "ChildContent", new RenderFragment(__builder2 =>
            __builder2.AddContent(646, L["SxAgentWorkspace.ChoiceShow"])));
        __builder.CloseComponent();
        __builder.CloseElement();
    };

    /// <summary>
    /// True when the trimmed label equals one of three fixed labels, one of which is "Other",
    /// ignoring case. For example, "  other " matches, while "Others" and null do not.
    /// </summary>
    private static bool IsOtherChoice(string? choice) =>
        string.Equals(choice?.Trim(), "其他", StringComparison.OrdinalIgnoreCase)
        || string.Equals(choice?.Trim(), "其它", StringComparison.OrdinalIgnoreCase)
        || string.Equals(choice?.Trim(), "Other", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An option that IsOtherChoice recognises is not submitted; the prompt is dismissed instead.
    /// Any other option submits its SubmitText, which may differ from the visible label.
    /// </summary>
    private static Task HandleChoiceClickAsync(SxAgentWorkspaceModel m, SxAgentChoiceOption option)
    {
        if (IsOtherChoice(option.Label))
        {
            m.DismissChoicePrompt();
            return Task.CompletedTask;
        }
        return m.SubmitChoiceAsync(option.SubmitText);
    }

    /// <summary>
    /// Trims the typed text, does nothing if it is blank, and clears the field before handing the
    /// text to the model. For example, "  yes " is submitted as "yes".
    /// </summary>
    private Task SubmitCustomChoiceAsync(SxAgentWorkspaceModel m)
    {
        var text = _choiceCustomText?.Trim();
        if (string.IsNullOrWhiteSpace(text))
            return Task.CompletedTask;
        _choiceCustomText = string.Empty;
        return m.SubmitChoiceAsync(text);
    }

    /// <summary>
    /// Clears the typed text before closing, so a later prompt starts with an empty field.
    /// </summary>
    private void CloseChoicePrompt(SxAgentWorkspaceModel m)
    {
        _choiceCustomText = string.Empty;
        m.CloseChoicePrompt();
    }

    /// <summary>
    /// Stack of queued composer messages, each keyed by its Id. Clicking the text toggles its
    /// expanded class, "insert" is enabled only when the model allows it, and the close button
    /// removes the entry.
    /// </summary>
    private RenderFragment RenderPendingComposerMessages(SxAgentWorkspaceModel m) => __builder =>
    {
        __builder.OpenElement(647, "div");
        __builder.AddAttribute(648, "class", "sx-agent-workspace__pending-stack");
        __builder.AddAttribute(649, "aria-label", L["SxAgentWorkspace.PendingAriaLabel"]);
        __builder.AddAttribute(650, "brinorex-blazor");
        foreach (var pending in m.PendingComposerMessages)
        {
            __builder.OpenElement(651, "div");
            __builder.AddAttribute(652, "class", "sx-agent-workspace__pending-card");
            __builder.AddAttribute(653, "brinorex-blazor");
            __builder.SetKey(pending.Id);
            __builder.OpenElement(654, "button");
            __builder.AddAttribute(655, "type", "button");
            __builder.AddAttribute(656, "class", "sx-agent-workspace__pending-text");
            __builder.AddAttribute(657, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => m.TogglePendingComposerMessage(pending.Id)));
            // The full text is also set as the tooltip, so it stays readable while the card is
            // collapsed.
            __builder.AddAttribute(658, "title", pending.Text);
            __builder.AddAttribute(659, "brinorex-blazor");
            __builder.OpenElement(660, "span");
            __builder.AddAttribute(661, "class", pending.Expanded ? "sx-agent-workspace__pending-copy sx-is-expanded" : "sx-agent-workspace__pending-copy");
            __builder.AddAttribute(662, "brinorex-blazor");
            __builder.AddContent(663, pending.Text);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.OpenElement(665, "div");
            __builder.AddAttribute(666, "class", "sx-agent-workspace__pending-actions");
            __builder.AddAttribute(667, "brinorex-blazor");
            __builder.OpenComponent<SxButton>(668);
            __builder.AddComponentParameter(669, "Appearance", ButtonAppearance.Stealth);
            __builder.AddComponentParameter(670, "Size", ControlSize.Small);
            __builder.AddComponentParameter(671, "IconStart", "turn-down");
            __builder.AddComponentParameter(672, "Disabled", !m.CanInsertPendingComposerMessage);
            __builder.AddComponentParameter(673, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => m.InsertPendingComposerMessageAsync(pending.Id)));
            __builder.AddComponentParameter(674, "ChildContent", new RenderFragment(__builder2 =>
                __builder2.AddContent(675, L["SxAgentWorkspace.PendingInsert"])));
            __builder.CloseComponent();
            __builder.OpenComponent<SxButton>(677);
            __builder.AddComponentParameter(678, "Appearance", ButtonAppearance.Stealth);
            __builder.AddComponentParameter(679, "Shape", ButtonShape.Circular);
            __builder.AddComponentParameter(680, "Size", ControlSize.Small);
            __builder.AddComponentParameter(681, "IconStart", "xmark");
            __builder.AddComponentParameter(682, "IconOnly", true);
            __builder.AddComponentParameter(683, "AriaLabel", L["SxAgentWorkspace.PendingRemove"]);
            __builder.AddComponentParameter(684, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => m.RemovePendingComposerMessage(pending.Id)));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
    };

    /// <summary>
    /// History area with mouseup and mouseleave ending any sweep, so releasing or leaving the list
    /// stops selection. It shows an empty message only when both the pinned and regular lists are
    /// empty.
    /// </summary>
    private RenderFragment RenderHistory(SxAgentWorkspaceModel m) => __builder =>
    {
        __builder.OpenElement(685, "div");
        __builder.AddAttribute(686, "class", "sx-agent-workspace__history");
        // A sweep can end outside a row, for example when the button is released in a gap between
        // rows.
        __builder.AddAttribute(687, "onmouseup", EventCallback.Factory.Create<MouseEventArgs>(this, EndConversationSweepSelection));
        __builder.AddAttribute(688, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, EndConversationSweepSelection));
        __builder.AddAttribute(689, "brinorex-blazor");
        if (m.PinnedConversations.Count == 0 && m.Conversations.Count == 0)
        {
            __builder.OpenElement(690, "div");
            __builder.AddAttribute(691, "class", "sx-agent-workspace__history-empty");
            __builder.AddAttribute(692, "brinorex-blazor");
            __builder.OpenComponent<SxTypography>(693);
            __builder.AddComponentParameter(694, "Variant", TypographyVariant.Caption);
            __builder.AddComponentParameter(695, "ChildContent", new RenderFragment(__builder2 =>
                __builder2.AddContent(696, L["SxAgentWorkspace.HistoryEmpty"])));
            __builder.CloseComponent();
            __builder.CloseElement();
        }
        else
        {
            // The pinned group is shown while it has items, or while a drag is in progress. For
            // example, with no pinned items and a drag under way, an empty pinned list with a drop
            // target appears.
            var hasPinnedGroup = m.PinnedConversations.Count > 0
                || !string.IsNullOrWhiteSpace(_draggingConversationKey);
            if (hasPinnedGroup)
            {
                __builder.AddContent(697, RenderConversationList(m, m.PinnedConversations, pinned: true));
            }
            // The divider appears only when both the pinned group and a non-empty regular list are
            // shown.
            if (hasPinnedGroup && m.Conversations.Count > 0)
            {
                __builder.AddMarkupContent(698, "<div class=\"sx-agent-workspace__history-group-divider\" aria-hidden=\"true\" brinorex-blazor></div>");
            }
            // The regular list is always rendered here, so it can also accept drops while empty.
            __builder.AddContent(699, RenderConversationList(m, m.Conversations, pinned: false));
        }
        __builder.CloseElement();
    };

    /// <summary>
    /// One history group (pinned or regular) that accepts drops on its background and renders its
    /// rows either through Virtualize or in a plain loop, depending on size.
    /// </summary>
    private RenderFragment RenderConversationList(
        SxAgentWorkspaceModel m,
        IReadOnlyList<SxAgentConversationListItem> items,
        bool pinned) => __builder =>
    {
        // The decision and the collection that Virtualize needs are computed once per render of
        // the group.
        var virtualizeConversationList = ShouldVirtualizeConversationList(items);
        var virtualItems = virtualizeConversationList
            ? MaterializeConversationItems(items)
            : null;
        __builder.OpenElement(700, "div");
        __builder.AddAttribute(701, "class", ConversationListClass(pinned));
        // Preventing the default dragover is what allows the browser to fire drop on this element.
        __builder.AddEventPreventDefaultAttribute(702, "ondragover", true);
        // A drop on the list background passes a null beforeKey, telling MoveConversation the
        // position within this group without naming a row to insert before.
        __builder.AddAttribute(703, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, () => DropConversation(m, beforeKey: null, pinned)));
        __builder.AddAttribute(704, "brinorex-blazor");
        // An empty group shows a drop target only while a row is being dragged; otherwise the list
        // is empty markup.
        if (items.Count == 0)
        {
            if (!string.IsNullOrWhiteSpace(_draggingConversationKey))
            {
                __builder.OpenElement(705, "div");
                __builder.AddAttribute(706, "class", "sx-agent-workspace__history-drop-target");
                __builder.AddAttribute(707, "aria-label", L["SxAgentWorkspace.HistoryDropAriaLabel"]);
                __builder.AddAttribute(708, "brinorex-blazor");
                __builder.CloseElement();
            }
        }
        else if (virtualizeConversationList && virtualItems is not null)
        {
            __builder.OpenComponent<Virtualize<SxAgentConversationListItem>>(709);
            __builder.AddComponentParameter(710, "Items", virtualItems);
            __builder.AddComponentParameter(711, "ItemSize", HistoryVirtualItemSize);
            __builder.AddComponentParameter(712, "OverscanCount", HistoryVirtualOverscanCount);
            // Virtualize gives only the item, so each visible row's 1-based index is found by a
            // linear search in ConversationIndex. For example, the 50th row scans 50 entries.
            __builder.AddComponentParameter(713, "ChildContent", new RenderFragment<SxAgentConversationListItem>(item => __builder2 =>
                __builder2.AddContent(714, RenderConversationRow(m, item, ConversationIndex(m, item), pinned))));
            __builder.CloseComponent();
        }
        else
        {
            // The plain loop already knows the position, so the index is i + 1 without a search.
            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i];
                __builder.AddContent(715, RenderConversationRow(m, item, i + 1, pinned));
            }
        }
        __builder.CloseElement();
    };

    /// <summary>
    /// For example, 40 items are virtualized and 39 are not.
    /// </summary>
    private static bool ShouldVirtualizeConversationList(IReadOnlyList<SxAgentConversationListItem> items) =>
        items.Count >= HistoryVirtualizationThreshold;

    /// <summary>
    /// Virtualize's Items parameter is an ICollection. A list that already implements it is reused,
    /// and any other sequence is copied into an array.
    /// </summary>
    private static ICollection<SxAgentConversationListItem> MaterializeConversationItems(
        IReadOnlyList<SxAgentConversationListItem> items) =>
        items as ICollection<SxAgentConversationListItem> ?? items.ToArray();

    private string GetHistorySplitterClass()
    {
        // The orientation picks the modifier class; the position and minimum sizes below also
        // follow it.
        return HistoryOrientation == StackOrientation.Vertical
            ? "sx-agent-workspace__history-splitter sx-agent-workspace__history-splitter--vertical"
            : "sx-agent-workspace__history-splitter sx-agent-workspace__history-splitter--horizontal";
    }

    private double GetHistorySplitterPosition()
    {
        // Initial history pane position: 34 for vertical and 28 otherwise.
        return HistoryOrientation == StackOrientation.Vertical ? 34 : 28;
    }

    private string GetHistoryPanelMinSize()
    {
        return HistoryOrientation == StackOrientation.Vertical ? "5rem" : "8rem";
    }

    private string GetConversationPanelMinSize()
    {
        return HistoryOrientation == StackOrientation.Vertical ? "10rem" : "22rem";
    }

    /// <summary>
    /// The id is created on first use with the "N" GUID format (32 hex digits, no hyphens) and
    /// reused afterwards.
    /// </summary>
    private string GetComposerSplitterId() =>
        _composerSplitterId ??= $"sx-agent-workspace-composer-{Guid.NewGuid():N}";

    /// <summary>
    /// For example, the default 148 becomes "148px".
    /// </summary>
    private string GetComposerPanelSize() => CssPx(_composerPaneSize);

    /// <summary>
    /// Stores the composer height the splitter reports. Because the callback is created with this
    /// component as receiver, Blazor re-renders afterwards and the stored size becomes the next
    /// Panel2Size.
    /// </summary>
    private void HandleComposerSplitterPanelSizesChanged(
        SxSplitterPanelSizesChangedEventArgs args)
    {
        // After disposal, late splitter events are ignored.
        if (_disposed)
            return;

        // The composer is the second panel, so track that pixel value.
        if (double.IsNaN(args.Panel2Size)
            || double.IsInfinity(args.Panel2Size)
            || args.Panel2Size <= 0)
            return;

        // For example, a report of 400 is stored as 320 and 90 as 112. NaN, infinities and values
        // of 0 or less are rejected earlier and leave the previous size unchanged.
        _composerPaneSize = Math.Clamp(
            args.Panel2Size,
            ComposerPaneMinSizePx,
            ComposerPaneMaxSizePx);
    }

    /// <summary>
    /// Formats with at most three decimals and the invariant culture, so the CSS value never gets a
    /// comma decimal separator. For example, 147.25 gives "147.25px" and 148.0 gives "148px".
    /// </summary>
    private static string CssPx(double value) => $"{value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}px";

    /// <summary>
    /// One history row: a div that acts as a checkbox in selection mode and hosts click, sweep and
    /// drop handlers. Inside are a draggable index, the title (a button outside selection mode), a
    /// status icon or placeholder, and a per-row menu.
    /// </summary>
    private RenderFragment RenderConversationRow(
        SxAgentWorkspaceModel m,
        SxAgentConversationListItem item,
        int index,
        bool pinned) => __builder =>
    {
        __builder.OpenElement(716, "div");
        __builder.AddAttribute(717, "class", ConversationItemClass(item));
        // Outside selection mode both role and aria-checked are null, and Blazor omits null-valued
        // attributes, so the row is not announced as a checkbox.
        __builder.AddAttribute(718, "role", m.SelectionMode ? "checkbox" : null);
        __builder.AddAttribute(719, "aria-checked", m.SelectionMode ? (m.IsConversationSelected(item.Key) ? "true" : "false") : null);
        // Row clicks act only in selection mode, and the click right after a sweep-starting
        // mousedown is swallowed.
        __builder.AddAttribute(720, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, args => HandleConversationRowClick(m, item, args)));
        // Mousedown starts a sweep, entering other rows with the button held extends it, and
        // mouseup ends it.
        __builder.AddAttribute(721, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, args => BeginConversationSweepSelection(m, item, args)));
        __builder.AddAttribute(722, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, () => ContinueConversationSweepSelection(m, item)));
        __builder.AddAttribute(723, "onmouseup", EventCallback.Factory.Create<MouseEventArgs>(this, EndConversationSweepSelection));
        __builder.AddEventPreventDefaultAttribute(724, "ondragover", true);
        // Dropping on a row moves the dragged conversation before this row within this row's
        // group.
        __builder.AddAttribute(725, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, () => DropConversation(m, item.Key, pinned)));
        // Stopping propagation keeps the list's background drop handler from also running for the
        // same drop.
        __builder.AddEventStopPropagationAttribute(726, "ondrop", true);
        __builder.AddAttribute(727, "brinorex-blazor");
        // Rows are keyed by conversation key, so reordering, pinning or filtering reuses the right
        // DOM elements.
        __builder.SetKey(item.Key);
        __builder.OpenElement(728, "span");
        __builder.AddAttribute(729, "class", "sx-agent-workspace__history-index");
        // In selection mode the index is not draggable, so press-and-move becomes a sweep instead
        // of a drag.
        __builder.AddAttribute(730, "draggable", m.SelectionMode ? "false" : "true");
        __builder.AddAttribute(731, "title", L["SxAgentWorkspace.DragToReorder"]);
        __builder.AddAttribute(732, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, args => HandleConversationIndexClick(m, item, args)));
        // The index click is not propagated, so the row's own click handler does not also run for
        // it.
        __builder.AddEventStopPropagationAttribute(733, "onclick", true);
        __builder.AddAttribute(734, "ondragstart", EventCallback.Factory.Create<DragEventArgs>(this, () => BeginConversationDrag(item.Key)));
        // The drag starts from the index only, and stopping propagation keeps the event from
        // reaching outer handlers.
        __builder.AddEventStopPropagationAttribute(735, "ondragstart", true);
        // Dragend clears the drag key whether or not a drop happened, which also hides the empty
        // pinned drop target.
        __builder.AddAttribute(736, "ondragend", EventCallback.Factory.Create<DragEventArgs>(this, EndConversationDrag));
        __builder.AddAttribute(737, "brinorex-blazor");
        // Zero-padded to at least three digits. For example, 7 becomes "007"; 1234 keeps all four
        // digits.
        __builder.AddContent(738, index.ToString("000"));
        __builder.CloseElement();
        // In selection mode the title is plain text, and selection is handled by the row's click.
        if (m.SelectionMode)
        {
            __builder.OpenElement(739, "span");
            __builder.AddAttribute(740, "class", "sx-agent-workspace__history-item-main sx-agent-workspace__history-item-main--selectable");
            __builder.AddAttribute(741, "brinorex-blazor");
            __builder.OpenElement(742, "span");
            __builder.AddAttribute(743, "class", "sx-agent-workspace__history-item-title");
            __builder.AddAttribute(744, "brinorex-blazor");
            __builder.AddContent(745, item.Title);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenComponent<SxButton>(746);
            __builder.AddComponentParameter(747, "Appearance", ButtonAppearance.Lightweight);
            __builder.AddComponentParameter(748, "Class", "sx-agent-workspace__history-item-main");
            // The title button stops propagation, so opening a conversation does not also trigger
            // the row click.
            __builder.AddComponentParameter(749, "StopPropagation", true);
            __builder.AddComponentParameter(750, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectConversationAsync(m, item)));
            __builder.AddComponentParameter(751, "ChildContent", new RenderFragment(__builder2 =>
            {
                __builder2.OpenElement(752, "span");
                __builder2.AddAttribute(753, "class", "sx-agent-workspace__history-item-title");
                __builder2.AddAttribute(754, "brinorex-blazor");
                __builder2.AddContent(755, item.Title);
                __builder2.CloseElement();
            }));
            __builder.CloseComponent();
        }
        // Rows without a signal still get an empty span carrying the status icon classes,
        // including "sx-is-empty".
        if (ShouldRenderStatusSignal(item))
        {
            __builder.OpenComponent<SxIcon>(756);
            __builder.AddComponentParameter(757, "Name", StatusIcon(item));
            __builder.AddComponentParameter(758, "Size", IconSize.Size12);
            __builder.AddComponentParameter(759, "IconStyle", StatusIconStyle(item));
            __builder.AddComponentParameter(760, "Class", StatusIconClass(item));
            __builder.CloseComponent();
        }
        else
        {
            __builder.OpenElement(761, "span");
            __builder.AddAttribute(762, "class", StatusIconClass(item));
            __builder.AddAttribute(763, "aria-hidden", "true");
            __builder.AddAttribute(764, "brinorex-blazor");
            __builder.CloseElement();
        }
        __builder.OpenElement(765, "span");
        __builder.AddAttribute(766, "class", "sx-agent-workspace__history-menu");
        // The menu wrapper stops mousedown and click, so using the menu neither starts a sweep nor
        // counts as a row click.
        __builder.AddEventStopPropagationAttribute(767, "onmousedown", true);
        __builder.AddEventStopPropagationAttribute(768, "onclick", true);
        __builder.AddAttribute(769, "brinorex-blazor");
        __builder.OpenComponent<SxMenuButton>(770);
        __builder.AddComponentParameter(771, "TriggerAppearance", ButtonAppearance.Stealth);
        __builder.AddComponentParameter(772, "TriggerShape", ButtonShape.Circular);
        __builder.AddComponentParameter(773, "TriggerSize", ControlSize.Small);
        __builder.AddComponentParameter(774, "TriggerIcon", "ellipsis-vertical");
        __builder.AddComponentParameter(775, "TriggerIconOnly", true);
        __builder.AddComponentParameter(776, "TriggerAriaLabel", L["SxAgentWorkspace.RunActions"]);
        __builder.AddComponentParameter(777, "StopPropagation", true);
        __builder.AddComponentParameter(778, "Placement", MenuPlacement.Bottom);
        __builder.AddComponentParameter(779, "Alignment", MenuAlignment.End);
        __builder.AddComponentParameter(780, "UseMenuService", false);
        __builder.AddComponentParameter(781, "ChildContent", new RenderFragment(__builder2 =>
        {
            __builder2.OpenComponent<SxMenuItem>(782);
            __builder2.AddComponentParameter(783, "Text", item.IsPinned ? L["SxAgentWorkspace.Unpin"] : L["SxAgentWorkspace.Pin"]);
            __builder2.AddComponentParameter(784, "Icon", item.IsPinned ? "thumbtack-slash" : "thumbtack");
            __builder2.AddComponentParameter(785, "OnClick", EventCallback.Factory.Create(this, () => m.ToggleConversationPinned(item.Key)));
            __builder2.CloseComponent();
            __builder2.OpenComponent<SxMenuItem>(787);
            __builder2.AddComponentParameter(788, "Text", item.IsLocked ? L["SxAgentWorkspace.UnlockConversation"] : L["SxAgentWorkspace.LockConversation"]);
            __builder2.AddComponentParameter(789, "Icon", item.IsLocked ? "lock-open" : "lock");
            // Locking goes through ToggleConversationLock, which treats the current conversation
            // differently from other rows.
            __builder2.AddComponentParameter(790, "OnClick", EventCallback.Factory.Create(this, () => ToggleConversationLock(m, item)));
            __builder2.CloseComponent();
            __builder2.OpenComponent<SxMenuItem>(792);
            __builder2.AddComponentParameter(793, "Text", L["SxAgentWorkspace.RerunFresh"]);
            __builder2.AddComponentParameter(794, "Icon", "rotate-right");
            // Reruns need a persistent run and are blocked while any run is in progress.
            __builder2.AddComponentParameter(795, "Disabled", !item.HasPersistentRun || m.IsRunning);
            __builder2.AddComponentParameter(796, "OnClick", EventCallback.Factory.Create(this, () => m.RerunFreshAsync(item.RunId)));
            __builder2.CloseComponent();
            __builder2.OpenComponent<SxMenuItem>(798);
            __builder2.AddComponentParameter(799, "Text", L["SxAgentWorkspace.RerunWithExperience"]);
            __builder2.AddComponentParameter(800, "Icon", "wand-magic-sparkles");
            __builder2.AddComponentParameter(801, "Disabled", !item.HasPersistentRun || m.IsRunning);
            __builder2.AddComponentParameter(802, "OnClick", EventCallback.Factory.Create(this, () => m.RerunWithExperienceAsync(item.RunId)));
            __builder2.CloseComponent();
            __builder2.OpenComponent<SxMenuItem>(804);
            __builder2.AddComponentParameter(805, "Text", L["SxAgentWorkspace.RawLog"]);
            __builder2.AddComponentParameter(806, "Icon", "list");
            // The raw log needs only a persistent run and remains available while a run is in
            // progress.
            __builder2.AddComponentParameter(807, "Disabled", !item.HasPersistentRun);
            __builder2.AddComponentParameter(808, "OnClick", EventCallback.Factory.Create(this, () => m.OpenRunRawLogAsync(item.RunId)));
            __builder2.CloseComponent();
            __builder2.OpenComponent<SxDivider>(810);
            __builder2.CloseComponent();
            __builder2.OpenComponent<SxMenuItem>(812);
            __builder2.AddComponentParameter(813, "Text", item.IsArchived ? L["SxAgentWorkspace.Unarchive"] : L["SxAgentWorkspace.Archive"]);
            __builder2.AddComponentParameter(814, "Icon", item.IsArchived ? "box-open" : "box-archive");
            // Archiving goes through ToggleConversationArchive, which picks the
            // current-conversation toggle or the run toggle.
            __builder2.AddComponentParameter(815, "OnClick", EventCallback.Factory.Create(this, () => ToggleConversationArchive(m, item)));
            __builder2.CloseComponent();
            __builder2.OpenComponent<SxMenuItem>(817);
            __builder2.AddComponentParameter(818, "Text", L["SxAgentWorkspace.Delete"]);
            __builder2.AddComponentParameter(819, "Icon", "trash");
            // Deletion is only requested here; the delete dialog confirms or cancels it.
            __builder2.AddComponentParameter(820, "OnClick", EventCallback.Factory.Create(this, () => m.RequestDeleteConversation(item.Key)));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
    };

    private void BeginConversationDrag(string key)
    {
        // Recorded so drop handlers know which conversation to move and the row can show the
        // dragging class.
        _draggingConversationKey = key;
    }

    private void EndConversationDrag()
    {
        _draggingConversationKey = null;
    }

    /// <summary>
    /// Starts a sweep only in selection mode and only for the primary button (Button 0). It clears
    /// the swept set, toggles this row, and marks this row's next click to be swallowed.
    /// </summary>
    private void BeginConversationSweepSelection(
        SxAgentWorkspaceModel m,
        SxAgentConversationListItem item,
        MouseEventArgs args)
    {
        if (!m.SelectionMode || args.Button != 0)
            return;

        _conversationSweepSelectionActive = true;
        _sweptConversationKeys.Clear();
        ToggleSweptConversation(m, item);
        _suppressNextConversationClickKey = item.Key;
    }

    /// <summary>
    /// Each row the pointer enters during an active sweep is toggled, unless selection mode was
    /// turned off mid-sweep.
    /// </summary>
    private void ContinueConversationSweepSelection(
        SxAgentWorkspaceModel m,
        SxAgentConversationListItem item)
    {
        if (!_conversationSweepSelectionActive || !m.SelectionMode)
            return;

        ToggleSweptConversation(m, item);
    }

    /// <summary>
    /// HashSet.Add returns false for a key already swept, so each row flips once per sweep. For
    /// example, sweeping A, B and back to A leaves A toggled once.
    /// </summary>
    private void ToggleSweptConversation(SxAgentWorkspaceModel m, SxAgentConversationListItem item)
    {
        if (_sweptConversationKeys.Add(item.Key))
            m.ToggleConversationSelected(item.Key);
    }

    /// <summary>
    /// Clearing the set here means the next sweep can toggle the same rows again.
    /// </summary>
    private void EndConversationSweepSelection()
    {
        _conversationSweepSelectionActive = false;
        _sweptConversationKeys.Clear();
    }

    /// <summary>
    /// Returns true only for the marked key, and clears the mark when it does. A click on a
    /// different row leaves the mark in place.
    /// </summary>
    private bool ConsumeSuppressedConversationClick(string key)
    {
        if (!string.Equals(_suppressNextConversationClickKey, key, StringComparison.Ordinal))
            return false;

        _suppressNextConversationClickKey = null;
        return true;
    }

    /// <summary>
    /// Ignores drops when no drag is recorded. Otherwise it asks the model to move the dragged key
    /// before beforeKey in the pinned or regular group, then clears the drag key.
    /// </summary>
    private void DropConversation(SxAgentWorkspaceModel m, string? beforeKey, bool pinned)
    {
        if (string.IsNullOrWhiteSpace(_draggingConversationKey))
            return;

        m.MoveConversation(_draggingConversationKey, beforeKey, pinned);
        _draggingConversationKey = null;
    }

    /// <summary>
    /// Three cases: the current conversation without a persistent run closes any selected run and
    /// returns to the current tab; another row without a persistent run does nothing and leaves the
    /// drawer open; a persistent run closes the drawer and asks the model to select that run.
    /// </summary>
    private Task SelectConversationAsync(
        SxAgentWorkspaceModel m,
        SxAgentConversationListItem item)
    {
        if (item.IsCurrent && !item.HasPersistentRun)
        {
            m.CloseSelectedRun();
            CloseSidebarDrawerIfNarrow();
            return Task.CompletedTask;
        }
        if (!item.HasPersistentRun)
            return Task.CompletedTask;
        CloseSidebarDrawerIfNarrow();
        return m.SelectRunAsync(item.RunId);
    }

    /// <summary>
    /// Acts only in selection mode, where a click selects the row and Shift passes an extend flag
    /// to the model.
    /// </summary>
    private Task HandleConversationRowClick(
        SxAgentWorkspaceModel m,
        SxAgentConversationListItem item,
        MouseEventArgs args)
    {
        if (!m.SelectionMode || ConsumeSuppressedConversationClick(item.Key))
            return Task.CompletedTask;

        m.SelectConversationFromRow(item.Key, args.ShiftKey);
        return Task.CompletedTask;
    }

    /// <summary>
    /// After checking for a swallowed click, the index behaves like a row click in selection mode.
    /// Outside it, the index selects with Shift and with Ctrl or Meta, so Command on macOS acts
    /// like Ctrl.
    /// </summary>
    private Task HandleConversationIndexClick(
        SxAgentWorkspaceModel m,
        SxAgentConversationListItem item,
        MouseEventArgs args)
    {
        if (ConsumeSuppressedConversationClick(item.Key))
            return Task.CompletedTask;

        if (m.SelectionMode)
        {
            m.SelectConversationFromRow(item.Key, args.ShiftKey);
            return Task.CompletedTask;
        }

        m.SelectConversationFromIndex(item.Key, args.ShiftKey, args.CtrlKey || args.MetaKey);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Other rows pass their RunId straight to ToggleRunLocked, with no HasPersistentRun check
    /// here.
    /// </summary>
    private static void ToggleConversationLock(SxAgentWorkspaceModel m, SxAgentConversationListItem item)
    {
        // The current conversation's row and the composer read its own lock flag, so its lock goes
        // through the current-conversation toggle, as archive does while it has no RunId to act on.
        if (item.IsCurrent)
            m.ToggleCurrentConversationLocked();
        else
            m.ToggleRunLocked(item.RunId);
    }

    /// <summary>
    /// Only the current conversation without a persistent run uses the current-conversation toggle;
    /// a current conversation that has a run is archived by its RunId like any other row.
    /// </summary>
    private static void ToggleConversationArchive(SxAgentWorkspaceModel m, SxAgentConversationListItem item)
    {
        if (item.IsCurrent && !item.HasPersistentRun)
            m.ToggleCurrentConversationArchived();
        else
            m.ToggleRunArchived(item.RunId);
    }

    private static string ConversationListClass(bool pinned) =>
        pinned
            ? "sx-agent-workspace__history-list sx-agent-workspace__history-list--pinned"
            : "sx-agent-workspace__history-list sx-agent-workspace__history-list--regular";

    private static string RunningFilterButtonClass(SxAgentWorkspaceModel m) =>
        m.ShowRunningOnly
            ? "sx-agent-workspace__running-filter sx-is-active"
            : "sx-agent-workspace__running-filter";

    /// <summary>
    /// Builds the row class from item flags plus the selection state of the last rendered model,
    /// then drops null entries. For example, a current, pinned, pending row gives
    /// "sx-agent-workspace__history-row sx-is-current sx-is-pinned sx-is-running".
    /// </summary>
    private string ConversationItemClass(SxAgentConversationListItem item)
    {
        var current = item.IsCurrent ? "sx-is-current" : null;
        var archived = item.IsArchived ? "sx-is-archived" : null;
        var locked = item.IsLocked ? "sx-is-locked" : null;
        var pinned = item.IsPinned ? "sx-is-pinned" : null;
        var unread = item.HasUnreadActivity ? "sx-has-unread" : null;
        // Selection state is read from _renderedModel because this helper receives only the item.
        var selectionMode = _renderedModel?.SelectionMode == true ? "sx-is-selection-mode" : null;
        var selected = _renderedModel?.IsConversationSelected(item.Key) == true ? "sx-is-selected" : null;
        var running = item.Status is BrinoRexAgentRunStatus.Running or BrinoRexAgentRunStatus.Pending ? "sx-is-running" : null;
        var dragging = string.Equals(_draggingConversationKey, item.Key, StringComparison.Ordinal)
            ? "sx-is-dragging"
            : null;
        return string.Join(" ", new[]
        {
            "sx-agent-workspace__history-row",
            current,
            archived,
            locked,
            pinned,
            unread,
            selectionMode,
            selected,
            running,
            dragging,
        }.Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    /// <summary>
    /// Uses the first item flagged current, searching pinned then regular; with none,
    /// LabelWithIndex returns the new-session label.
    /// </summary>
    private string CurrentTabLabel(SxAgentWorkspaceModel m)
        => LabelWithIndex(m, (m.PinnedConversations.Concat(m.Conversations)).FirstOrDefault(x => x.IsCurrent));

    /// <summary>
    /// A selected run that matches no listed item is labelled with HistoryTitle instead of an
    /// indexed title.
    /// </summary>
    private string SelectedTabLabel(SxAgentWorkspaceModel m, BrinoRexAgentRun selected)
    {
        var item = ConversationItemForRun(m, selected);
        return item is null
            ? HistoryTitle(selected)
            : LabelWithIndex(m, item);
    }

    private static SxAgentConversationListItem? CurrentConversationItem(SxAgentWorkspaceModel m)
        => (m.PinnedConversations.Concat(m.Conversations)).FirstOrDefault(x => x.IsCurrent);

    /// <summary>
    /// Matches a listed item by identical run id, or by an item key equal to the run's session id,
    /// both ordinal. The first match in pinned-then-regular order wins.
    /// </summary>
    private static SxAgentConversationListItem? ConversationItemForRun(
        SxAgentWorkspaceModel m,
        BrinoRexAgentRun selected)
        => (m.PinnedConversations.Concat(m.Conversations)).FirstOrDefault(candidate =>
            string.Equals(candidate.RunId, selected.RunId, StringComparison.Ordinal)
            || string.Equals(candidate.Key, selected.SessionId, StringComparison.Ordinal));

    /// <summary>
    /// For example, the third regular item titled "Plan" becomes "3. Plan". An item not found in
    /// its group has index 0 and shows only its title.
    /// </summary>
    private string LabelWithIndex(
        SxAgentWorkspaceModel m,
        SxAgentConversationListItem? item)
    {
        if (item is null)
            return L["SxAgentWorkspace.NewSession"];
        var index = ConversationIndex(m, item);
        return index <= 0 ? item.Title : $"{index}. {item.Title}";
    }

    /// <summary>
    /// Positions are counted within the item's own group, so pinned and regular numbering both
    /// start at 1. An item missing from its group returns 0.
    /// </summary>
    private static int ConversationIndex(SxAgentWorkspaceModel m, SxAgentConversationListItem item)
    {
        var items = item.IsPinned ? m.PinnedConversations : m.Conversations;
        for (var i = 0; i < items.Count; i++)
        {
            if (string.Equals(items[i].Key, item.Key, StringComparison.Ordinal))
                return i + 1;
        }
        return 0;
    }

    /// <summary>
    /// These ids match the Id values of the two tab panels in RenderConversation.
    /// </summary>
    private static string ActiveConversationTabId(SxAgentWorkspaceModel m) =>
        m.SelectedRun is null ? "current" : "selected";

    /// <summary>
    /// Prefers the run's Name, then its Title, then the first eight characters of RunId. For
    /// example, "a1b2c3d4e5f6" gives "a1b2c3d4", and a shorter id is used whole.
    /// </summary>
    private static string HistoryTitle(BrinoRexAgentRun run)
    {
        if (!string.IsNullOrWhiteSpace(run.Name))
            return run.Name;
        return string.IsNullOrWhiteSpace(run.Title) ? run.RunId[..Math.Min(8, run.RunId.Length)] : run.Title;
    }

    /// <summary>
    /// Pending and Running share the default "circle"; failed gets a warning triangle, and
    /// cancelled and interrupted a pause glyph. The status modifier class is what tells circles
    /// apart.
    /// </summary>
    private static string StatusIcon(SxAgentConversationListItem item) =>
        item.Status switch
        {
            BrinoRexAgentRunStatus.Pending or BrinoRexAgentRunStatus.Running => "circle",
            BrinoRexAgentRunStatus.Failed => "triangle-exclamation",
            BrinoRexAgentRunStatus.Cancelled or BrinoRexAgentRunStatus.Interrupted => "circle-pause",
            _ => "circle"
        };

    /// <summary>
    /// Every status icon uses the solid style.
    /// </summary>
    private static IconStyle StatusIconStyle(SxAgentConversationListItem item) => IconStyle.Solid;

    /// <summary>
    /// Tabs show an icon only when the matching item exists and has a signal; otherwise null leaves
    /// the tab without one.
    /// </summary>
    private static string? TabSignalIcon(SxAgentConversationListItem? item) =>
        item is not null && ShouldRenderStatusSignal(item)
            ? StatusIcon(item)
            : null;

    /// <summary>
    /// Joins the base class, a status modifier made from the lower-cased enum name (Interrupted
    /// gives "--interrupted"), read or unread, and "sx-is-empty" when no signal is shown.
    /// </summary>
    private static string StatusIconClass(SxAgentConversationListItem item)
    {
        return string.Join(" ",
        [
            "sx-agent-workspace__history-status-icon",
            $"sx-agent-workspace__history-status-icon--{item.Status.ToString().ToLowerInvariant()}",
            item.HasUnreadActivity ? "sx-has-unread" : "sx-is-read",
            ShouldRenderStatusSignal(item) ? null : "sx-is-empty",
        ]);
    }

    /// <summary>
    /// Pending counts as active alongside Running; a null status is not active.
    /// </summary>
    private static bool IsActiveConversationStatus(BrinoRexAgentRunStatus? status) =>
        status is BrinoRexAgentRunStatus.Running or BrinoRexAgentRunStatus.Pending;

    /// <summary>
    /// A signal is shown for unread activity, for running or pending, and for failed, cancelled or
    /// interrupted. A read row in any other status shows none.
    /// </summary>
    private static bool ShouldRenderStatusSignal(SxAgentConversationListItem item) =>
        item.HasUnreadActivity
        || IsActiveConversationStatus(item.Status)
        || item.Status is BrinoRexAgentRunStatus.Failed
            or BrinoRexAgentRunStatus.Cancelled
            or BrinoRexAgentRunStatus.Interrupted;

    /// <summary>
    /// Maps false to null, so the attribute value is left out instead of being "false".
    /// </summary>
    private static string? BoolAttr(bool value) => value ? "true" : null;

    /// <summary>
    /// The key identifying the conversation in view: the selected run's session id, or its run id
    /// when the session id is blank, or else the current list item's key. It is null when there is
    /// no selected run and no current item.
    /// </summary>
    private static string? ActiveConversationReadKey(SxAgentWorkspaceModel m)
    {
        if (m.SelectedRun is { } selectedRun)
        {
            return string.IsNullOrWhiteSpace(selectedRun.SessionId)
                ? selectedRun.RunId
                : selectedRun.SessionId;
        }

        return CurrentConversationItem(m)?.Key;
    }

    /// <summary>
    /// Delete gets the delete title; every other bulk action value gets the archive wording.
    /// </summary>
    private string BulkActionDialogTitle(SxAgentWorkspaceModel m) =>
        m.PendingBulkAction == SxAgentConversationBulkAction.Delete
            ? L["SxAgentWorkspace.BulkDeleteDialogTitle"]
            : L["SxAgentWorkspace.BulkArchiveDialogTitle"];

    /// <summary>
    /// The pending count is passed as the format argument, so the body can state how many
    /// conversations are affected.
    /// </summary>
    private string BulkActionDialogBody(SxAgentWorkspaceModel m) =>
        m.PendingBulkAction == SxAgentConversationBulkAction.Delete
            ? L["SxAgentWorkspace.BulkDeleteDialogBody", m.PendingBulkActionCount]
            : L["SxAgentWorkspace.BulkArchiveDialogBody", m.PendingBulkActionCount];

    private string BulkActionDialogConfirmText(SxAgentWorkspaceModel m) =>
        m.PendingBulkAction == SxAgentConversationBulkAction.Delete
            ? L["SxAgentWorkspace.BulkDeleteConfirm", m.PendingBulkActionCount]
            : L["SxAgentWorkspace.BulkArchiveConfirm", m.PendingBulkActionCount];

    /// <summary>
    /// The confirm button icon follows the same Delete-versus-archive split as the texts.
    /// </summary>
    private static string BulkActionDialogIcon(SxAgentWorkspaceModel m) =>
        m.PendingBulkAction == SxAgentConversationBulkAction.Delete ? "trash" : "box-archive";

    /// <summary>
    /// Called from JS when the width crosses the threshold. Repeat or post-dispose calls are
    /// ignored, and leaving narrow mode closes the drawer. The re-render is queued through
    /// InvokeAsync because the call arrives from interop rather than from a UI event.
    /// </summary>
    [JSInvokable]
    public void SetNarrow(bool narrow)
    {
        if (_disposed || _isNarrow == narrow)
            return;

        _isNarrow = narrow;
        if (!narrow)
            _sidebarDrawerOpen = false;
        // The returned task is discarded; the callback does not wait for the re-render.
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Called from JS to mark a conversation read. It acts only for a non-blank key equal to the
    /// key recorded at the last render, and only through the last rendered model.
    /// </summary>
    [JSInvokable]
    public void MarkActiveConversationRead(string? key)
    {
        if (_disposed || string.IsNullOrWhiteSpace(key))
            return;
        if (!string.Equals(key, _activeReadConversationKey, StringComparison.Ordinal))
            return;
        _renderedModel?.MarkConversationRead(key);
    }

    /// <summary>
    /// After each render it imports the JS module once, registers width observation once, and then
    /// syncs transcript autoscroll, except on non-first renders where the transcript signature is
    /// unchanged.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_disposed)
            return;

        try
        {
            // The ??= means a failed import leaves the field null, so the import is tried again
            // after the next render.
            _workspaceModule ??= await JS.InvokeAsync<IJSObjectReference>(
                "import",
                "./_content/BrinoRex.Blazor/js/sx-agent-workspace.js");

            // Width observation is checked before the signature test, so a failed registration is
            // retried on later renders even if the transcript has not changed.
            if (!_widthObserved)
            {
                _selfRef ??= DotNetObjectReference.Create(this);
                await _workspaceModule.InvokeVoidAsync(
                    "observeWidth",
                    _workspaceRoot,
                    _selfRef,
                    NarrowThreshold);
                _widthObserved = true;
            }

            // A later render with the same signature, such as one caused only by typing, makes no
            // autoscroll interop call at all.
            if (!firstRender
                && string.Equals(
                    _transcriptScrollSignature,
                    _lastSyncedTranscriptScrollSignature,
                    StringComparison.Ordinal))
                return;

            // Autoscroll is initialized once with the scroll root, the callback reference and the
            // current read key before the first sync.
            if (!_transcriptAutoScrollInitialized)
            {
                await _workspaceModule.InvokeVoidAsync(
                    "initTranscriptAutoScroll",
                    _transcriptScrollRoot,
                    _selfRef,
                    _activeReadConversationKey);
                _transcriptAutoScrollInitialized = true;
            }

            // Each sync passes the current read key, which MarkActiveConversationRead later
            // compares against.
            await _workspaceModule.InvokeVoidAsync(
                "syncTranscriptAutoScroll",
                _transcriptScrollRoot,
                _selfRef,
                _activeReadConversationKey);
            // Recorded only after the sync succeeds, so an exception leaves the old value and the
            // next render tries again.
            _lastSyncedTranscriptScrollSignature = _transcriptScrollSignature;
        }
        catch (Exception ex) when (
            ex is InvalidOperationException
            or JSException
            or JSDisconnectedException)
        {
            // Layout recovery is best-effort. The workspace should remain usable if browser interop is
            // unavailable, such as in bUnit or during prerender.
        }
    }

    /// <summary>
    /// Tracks the structural facts that imply a new/changed entry in the rendered transcript.
    /// Avoids full-content hashing so streaming refreshes stay cheap.
    /// </summary>
    private static string BuildTranscriptScrollSignature(SxAgentWorkspaceModel m)
    {
        // The replay tab counts SelectedRunEvents and the live tab counts Events; this choice
        // follows whether a run is selected.
        var activeRun = m.SelectedRun;
        // "current" stands for the live conversation, so switching tabs changes the signature.
        var activeRunId = activeRun?.RunId ?? "current";
        var renderedEvents = activeRun is null ? m.Events.Count : m.SelectedRunEvents.Count;
        // The status comes from the selected run, else the model, else "none".
        var status = activeRun?.Status.ToString()
            ?? m.Status?.ToString()
            ?? "none";

        // For example, the live tab on key "k1" with 12 events, running, status Running and no
        // error gives "current:k1:12:True:Running:". The error message is included, so showing or
        // clearing an error also triggers a sync.
        return $"{activeRunId}:{ActiveConversationReadKey(m)}:{renderedEvents}:{m.IsRunning}:{status}:{m.ErrorMessage}";
    }

    /// <summary>
    /// Scroll-jump buttons pass an edge name to ScrollTranscriptToAsync, which forwards it to JS.
    /// </summary>
    private Task ScrollTranscriptToTopAsync() => ScrollTranscriptToAsync("top");

    private Task ScrollTranscriptToBottomAsync() => ScrollTranscriptToAsync("bottom");

    /// <summary>
    /// Does nothing before the module is imported or after disposal; interop failures are
    /// swallowed, just like the after-render errors.
    /// </summary>
    private async Task ScrollTranscriptToAsync(string edge)
    {
        if (_workspaceModule is null || _disposed)
            return;

        try
        {
            await _workspaceModule.InvokeVoidAsync(
                "scrollTranscriptTo",
                _transcriptScrollRoot,
                edge);
        }
        catch (Exception ex) when (
            ex is InvalidOperationException
            or JSException
            or JSDisconnectedException)
        {
        }
    }

    /// <summary>
    /// Marks the component disposed first, so callbacks arriving during teardown return early. If
    /// the module was never imported, only the callback reference is released. Otherwise it
    /// disconnects width observation when it was registered, disposes autoscroll and the module,
    /// and always releases the callback reference in finally.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _disposed = true;

        if (_workspaceModule is null)
        {
            _selfRef?.Dispose();
            return;
        }
        try
        {
            if (_widthObserved)
                await _workspaceModule.InvokeVoidAsync("disconnectWidth", _workspaceRoot);
            await _workspaceModule.InvokeVoidAsync("disposeTranscriptAutoScroll", _transcriptScrollRoot);
            await _workspaceModule.DisposeAsync();
        }
        catch (Exception ex) when (
            ex is InvalidOperationException
            or JSException
            or JSDisconnectedException)
        {
            // Circuit or page teardown may have already closed the interop channel.
        }
        finally
        {
            // The callback reference is released even when a teardown interop call throws, so JS
            // can no longer invoke this instance.
            _selfRef?.Dispose();
        }
    }
}
