/*
 * Renders a toolbar that fits its items to the available space, using layout assignments computed
 * from measured geometry by a JavaScript module. The bar cascades itself to its content, and the
 * Register methods keep adaptive items and separators in registration order. After each render,
 * OnAfterRenderAsync imports the module, initializes it with the current configuration and a
 * generation number, and tears it down or reinitializes it when the configuration key changes. The
 * module calls back into GetItemInfo, then ApplyAdaptiveLayout or UpdateOverflowState, which set
 * each item's presentation and visibility, rebuild the overflow menu projections, raise the
 * callbacks and rerender when something changed. Generation and request numbers discard stale
 * callbacks, and one semaphore serializes JS setup against DisposeAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components
{
    /// <summary>
    /// A command bar component that displays command items with optional overflow menu.
    /// </summary>
    public class SxCommandBar : SxComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Used only to resolve the accessible label of the overflow trigger.
        /// </summary>
        [Inject] private IBrinoRexLocalizer L { get; set; } = null!;
        /// <summary>
        /// Used to import the command bar module, which then receives every init and dispose call.
        /// </summary>
        [Inject] private IJSRuntime JS { get; set; } = null!;

        /// <summary>Controls which overflow mechanism is active when components drift.</summary>
        [Parameter] public OverflowBehavior OverflowBehavior { get; set; } = OverflowBehavior.Both;
        /// <summary>Minimum number of items to keep visible in the bar during adaptive collapse.</summary>
        [Parameter] public int MinVisibleItems { get; set; } = 1;
        /// <summary>
        /// Fallback size, used when the ambient nav bar context is disabled or absent.
        /// </summary>
        [Parameter] public ControlSize Size { get; set; } = ControlSize.Small;
        /// <summary>
        /// When true and a SxNavBarControlContext cascades in, that context's size and shape
        /// replace Size and Shape in classes, the trigger and the JS configuration key.
        /// </summary>
        [Parameter] public bool UseAmbientControlContext { get; set; } = true;
        /// <summary>
        /// Not read by any code in this class; buttons here use their own appearance, and the
        /// trigger is always Stealth.
        /// </summary>
        [Parameter] public ButtonAppearance Appearance { get; set; } = ButtonAppearance.Stealth;
        /// <summary>
        /// Emitted as the --sx-commandbar-min-item-width CSS variable, but only when LayoutMode is
        /// Wrap.
        /// </summary>
        [Parameter] public string WrapMinItemWidth { get; set; } = "120px";

        /// <summary>
        /// Rendered inside the items container, under a cascading value of this bar.
        /// </summary>
        [Parameter]
        public RenderFragment? ChildContent { get; set; }

        /// <summary>
        /// Drives aria-orientation (vertical or horizontal), a lowercase modifier class, and the
        /// lowercase orientation option sent to JS.
        /// </summary>
        [Parameter]
        public Orientation Orientation { get; set; }

        /// <summary>Icon for the overflow menu button.</summary>
        [Parameter] public string? MoreIcon { get; set; }
        /// <summary>
        /// Shown as plain text at the top of the overflow menu when it is non-empty.
        /// </summary>
        [Parameter] public string? MoreLabel { get; set; }
        /// <summary>
        /// When false, the More trigger is never rendered, but the flag is still sent to JS and
        /// included in the configuration key.
        /// </summary>
        [Parameter] public bool ShowOverflowTrigger { get; set; } = true;
        /// <summary>
        /// Auto shows the trigger only once something overflows; MoreMenuContent forces the
        /// effective mode to Always.
        /// </summary>
        [Parameter] public CommandBarMoreButtonMode MoreButtonMode { get; set; } = CommandBarMoreButtonMode.Auto;
        /// <summary>
        /// Emitted as a data attribute and a modifier class, and sent to JS.
        /// </summary>
        [Parameter] public CommandBarGroupAppearance GroupAppearance { get; set; } = CommandBarGroupAppearance.Separator;
        /// <summary>Additional content inside the overflow popover below the overflow items.</summary>
        [Parameter] public RenderFragment? MoreMenuContent { get; set; }
        /// <summary>Callback invoked when the overflow state changes.</summary>
        [Parameter] public EventCallback<CommandBarOverflowState> OnOverflowChanged { get; set; }
        /// <summary>Single dynamic translation contract for items currently behind overflow.</summary>
        [Parameter] public EventCallback<IReadOnlyList<CommandBarOverflowItem>> OnOverflowItemsChanged { get; set; }

        // ===== Command Bar-specific Parameters (not in design) =====

        /// <summary>Shape of command buttons (passed to child buttons via cascading context).</summary>
        [Parameter] public ButtonShape Shape { get; set; }
        /// <summary>Label mode for command buttons.</summary>
        [Parameter] public LabelMode LabelMode { get; set; }

        /// <summary>Justification of items within the bar.</summary>
        [Parameter] public CommandBarJustify Justify { get; set; }

        /// <summary>How the command bar responds when its own bounds are constrained by a parent.</summary>
        [Parameter] public CommandBarLayoutMode LayoutMode { get; set; }

        /// <summary>
        /// Optional ambient size and shape source; it is only honoured when
        /// UseAmbientControlContext is true.
        /// </summary>
        [CascadingParameter] private SxNavBarControlContext? NavBarControlContext { get; set; }

        /// <summary>
        /// Unique per instance, since the N format gives 32 hex digits and no hyphens; JS init and
        /// dispose use it to find this bar's element.
        /// </summary>
        private string _containerId = $"sx-commandbar-{Guid.NewGuid():N}";
        /// <summary>
        /// Cached cascading context for overflow items, reused across renders while its size and
        /// shape stay the same, so consumers are not handed a new instance on every render.
        /// </summary>
        private SxCommandBarControlContext? _overflowControlContext;
        /// <summary>
        /// Size and shape the cached context was built with, compared on each render to decide
        /// whether to rebuild it.
        /// </summary>
        private ControlSize? _overflowControlSize;
        private ButtonShape? _overflowControlShape;
        /// <summary>
        /// One shared tooltip context, cascaded as fixed so it never triggers updates in
        /// descendants.
        /// </summary>
        private readonly SxTooltipContext _tooltipContext = new(TooltipPosition.Auto, 300, 150, true);
        /// <summary>
        /// Data attributes need the lowercase string form, not the C# bool text.
        /// </summary>
        private string ShowOverflowTriggerData => ShowOverflowTrigger ? "true" : "false";
        /// <summary>
        /// Fixed menu content makes the trigger permanent, because the menu always has something to
        /// show.
        /// </summary>
        private bool HasFixedMoreMenuContent => MoreMenuContent != null;
        /// <summary>
        /// Collapses MoreButtonMode to two cases: Always when requested or when fixed content
        /// exists, otherwise Auto.
        /// </summary>
        private CommandBarMoreButtonMode EffectiveMoreButtonMode =>
            MoreButtonMode == CommandBarMoreButtonMode.Always || HasFixedMoreMenuContent
                ? CommandBarMoreButtonMode.Always
                : CommandBarMoreButtonMode.Auto;
        /// <summary>
        /// Serializes JS import, init and dispose between OnAfterRenderAsync and DisposeAsync, so a
        /// teardown cannot interleave with a setup half-way through.
        /// </summary>
        private readonly SemaphoreSlim _jsLifecycleGate = new(1, 1);
        /// <summary>
        /// Registration order matters: GetItemInfo reports these indices, UpdateOverflowState
        /// interprets indices against them, and unlisted items are ordered by them.
        /// </summary>
        private readonly List<ISxCommandBarAdaptiveItem> _items = [];
        /// <summary>
        /// Items hidden from the bar by the latest accepted layout, in layout order; overflow-only
        /// items are always included.
        /// </summary>
        private readonly List<ISxCommandBarAdaptiveItem> _overflowedItems = [];
        /// <summary>
        /// Menu projections of _overflowedItems; an overflowed item whose projection is null is
        /// hidden but gets no menu entry, and _hasOverflow follows this list's count.
        /// </summary>
        private readonly List<CommandBarOverflowItem> _overflowMenuItems = [];
        /// <summary>
        /// Expansion state of overflow sections keyed by group render key; a missing key reads as
        /// expanded.
        /// </summary>
        private readonly Dictionary<string, bool> _overflowSectionExpandedStates = new(StringComparer.Ordinal);
        private List<SxCommandBarSeparator> _separators = new();
        private IJSObjectReference? _jsModule;
        private DotNetObjectReference<SxCommandBar>? _dotNetRef;
        /// <summary>
        /// True when at least one overflow menu entry exists; it shows the trigger in Auto mode.
        /// </summary>
        private bool _hasOverflow;
        private bool _disposed;
        /// <summary>
        /// Coalesces repeated refresh requests into a single deferred flush.
        /// </summary>
        private bool _overflowPresentationRefreshScheduled;
        /// <summary>
        /// Highest request number accepted in the current generation; it is reset to 0 whenever the
        /// generation advances.
        /// </summary>
        private int _latestOverflowRequestId;
        /// <summary>
        /// Bumped on every JS init or dispose, so callbacks tagged with an older generation are
        /// ignored.
        /// </summary>
        private int _overflowGeneration;
        /// <summary>
        /// Configuration the JS module was last initialized with; null means JS is not currently
        /// initialized.
        /// </summary>
        private string? _jsConfigurationKey;
        /// <summary>
        /// A run of consecutive overflow projections rendered together as a plain block, an inline
        /// control, or a labelled menu section.
        /// </summary>
        private sealed class OverflowRenderGroup
        {
            public OverflowRenderGroup(CommandBarOverflowItem item)
            {
                // Sections are keyed by their own Id; other groups use GroupId and fall back to
                // the first item's Id. For example, GroupId "g" gives "group:g" and a section item
                // with Id "s" gives "section:s".
                RenderKey = item.IsSection ? $"section:{item.Id}" : $"group:{item.GroupId ?? item.Id}";
                GroupId = item.GroupId;
                // Blank labels and icons become null, so a whitespace-only section label does not
                // produce a menu section.
                SectionLabel = string.IsNullOrWhiteSpace(item.SectionLabel) ? null : item.SectionLabel;
                SectionIcon = string.IsNullOrWhiteSpace(item.SectionIcon) ? null : item.SectionIcon;
                SectionIconStyle = item.SectionIconStyle;
                GroupAlignment = item.GroupAlignment;
                // A section item forms its own group and never absorbs following items.
                IsIndependent = item.IsSection;
                Items.Add(item);
            }

            public string RenderKey { get; }
            public string? GroupId { get; }
            public string? SectionLabel { get; }
            public string? SectionIcon { get; }
            public IconStyle SectionIconStyle { get; }
            public CommandBarGroupAlignment GroupAlignment { get; }
            public bool IsIndependent { get; }
            /// <summary>
            /// A non-null label is what turns the group into an SxMenuSection wrapper.
            /// </summary>
            public bool UsesMenuSection => SectionLabel != null;
            /// <summary>
            /// Only a group holding exactly one item whose presentation is InlineControl is
            /// rendered as an inline control.
            /// </summary>
            public bool IsInlineControl =>
                Items.Count == 1
                && Items[0].OverflowPresentation == CommandBarOverflowPresentation.InlineControl;

            public List<CommandBarOverflowItem> Items { get; } = [];

            /// <summary>
            /// A following item joins this group only if neither is a section and every grouping
            /// attribute matches ordinally, so any difference starts a new group.
            /// </summary>
            public bool CanAppend(CommandBarOverflowItem item) =>
                !IsIndependent
                && !item.IsSection
                && string.Equals(GroupId, item.GroupId, StringComparison.Ordinal)
                && string.Equals(SectionLabel, item.SectionLabel, StringComparison.Ordinal)
                && string.Equals(SectionIcon, item.SectionIcon, StringComparison.Ordinal)
                && SectionIconStyle == item.SectionIconStyle
                && GroupAlignment == item.GroupAlignment;
        }

        /// <summary>
        /// Root toolbar element; the JS module reads the data attributes for behaviour, count and
        /// trigger settings, and addresses the element by _containerId.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "id", _containerId);
            builder.AddAttribute(2, "class", GetClass());
            builder.AddAttribute(3, "style", GetStyle());
            builder.AddAttribute(4, "role", "toolbar");
            builder.AddAttribute(5, "aria-orientation", Orientation == Orientation.Vertical ? "vertical" : "horizontal");
            builder.AddAttribute(6, "data-sx-commandbar-overflow-behavior", OverflowBehavior);
            builder.AddAttribute(7, "data-sx-commandbar-min-visible-items", MinVisibleItems);
            builder.AddAttribute(8, "data-sx-commandbar-more-button-mode", MoreButtonMode);
            builder.AddAttribute(9, "data-sx-commandbar-effective-more-button-mode", EffectiveMoreButtonMode);
            builder.AddAttribute(10, "data-sx-commandbar-group-appearance", GroupAppearance);
            builder.AddAttribute(11, "data-sx-commandbar-show-overflow-trigger", ShowOverflowTriggerData);
            // Consumer attributes are added after the fixed ones, excluding the native title
            // attribute.
            builder.AddMultipleAttributes(12, GetAdditionalAttributesWithoutNativeTitle());
            // Valueless marker attribute placed on every element this component emits.
            builder.AddAttribute(13, "brinorex-blazor");
            // The tooltip context wraps all bar content, so items and the overflow menu share the
            // same tooltip timing.
            builder.OpenComponent<CascadingValue<SxTooltipContext>>(14);
            builder.AddComponentParameter(15, nameof(CascadingValue<SxTooltipContext>.Value), _tooltipContext);
            builder.AddComponentParameter(16, nameof(CascadingValue<SxTooltipContext>.IsFixed), true);
            builder.AddComponentParameter(17, nameof(CascadingValue<SxTooltipContext>.ChildContent),
                (RenderFragment)RenderBarContent);
            builder.CloseComponent();
            builder.CloseElement();
        }

        /// <summary>
        /// Emits the items container, then, if allowed, the overflow trigger and its menu.
        /// </summary>
        private void RenderBarContent(RenderTreeBuilder builder)
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "sx-command-bar__items");
            // Marker attribute on the items container, alongside its class.
            builder.AddAttribute(20, "data-commandbar-items", "1");
            builder.AddAttribute(21, "brinorex-blazor");
            builder.OpenComponent<CascadingValue<SxCommandBar>>(22);
            builder.AddComponentParameter(23, nameof(CascadingValue<SxCommandBar>.Value), this);
            builder.AddComponentParameter(24, nameof(CascadingValue<SxCommandBar>.ChildContent),
                (RenderFragment)(content => content.AddContent(25, ChildContent)));
            builder.CloseComponent();
            builder.CloseElement();

            // Without the trigger there is no overflow menu at all, so projections are not
            // rendered.
            if (!ShouldRenderMoreButton)
                return;

            // Groups are computed once per render and captured by the menu content lambda.
            var overflowGroups = BuildOverflowRenderGroups();
            // Overflow items get a Medium-sized context marked as an overflow surface, whatever
            // the bar's own size.
            var controlContext = GetOverflowControlContext();
            builder.OpenElement(26, "div");
            // In Auto mode, before any overflow exists, the trigger stays mounted with a measure
            // modifier and aria-hidden, so it can be measured without being announced.
            builder.AddAttribute(27, "class", GetMoreButtonClass());
            builder.AddAttribute(28, "aria-hidden", GetMoreButtonAriaHidden());
            builder.AddAttribute(29, "brinorex-blazor");
            builder.OpenComponent<CascadingValue<SxCommandBarControlContext>>(30);
            builder.AddComponentParameter(31, nameof(CascadingValue<SxCommandBarControlContext>.Value), controlContext);
            // Not fixed, so a new context instance (after a shape change) reaches the overflow
            // items.
            builder.AddComponentParameter(32, nameof(CascadingValue<SxCommandBarControlContext>.IsFixed), false);
            builder.AddComponentParameter(33, nameof(CascadingValue<SxCommandBarControlContext>.ChildContent),
                (RenderFragment)(menu =>
                {
                    // The trigger takes its size and shape explicitly from this bar and has
                    // ambient context turned off.
                    menu.OpenComponent<SxMenuButton>(34);
                    menu.AddComponentParameter(35, nameof(SxMenuButton.TriggerIcon), EffectiveMoreIcon);
                    menu.AddComponentParameter(36, nameof(SxMenuButton.TriggerAppearance), ButtonAppearance.Stealth);
                    menu.AddComponentParameter(37, nameof(SxMenuButton.TriggerShape), GetEffectiveMoreButtonShape());
                    menu.AddComponentParameter(38, nameof(SxMenuButton.TriggerSize), GetEffectiveSize());
                    menu.AddComponentParameter(39, nameof(SxMenuButton.TriggerUseAmbientControlContext), false);
                    menu.AddComponentParameter(40, nameof(SxMenuButton.TriggerAriaLabel), OverflowTriggerAriaLabel);
                    menu.AddComponentParameter(41, nameof(SxMenuButton.UseMenuService), false);
                    menu.AddComponentParameter(42, nameof(SxMenuButton.CloseOnSelectionReselect), true);
                    menu.AddComponentParameter(43, nameof(SxMenuButton.LazyMenu), true);
                    menu.AddComponentParameter(44, nameof(SxMenuButton.Placement), MenuPlacement.Bottom);
                    menu.AddComponentParameter(45, nameof(SxMenuButton.Alignment), MenuAlignment.End);
                    menu.AddComponentParameter(46, nameof(SxMenuButton.ChildContent),
                        (RenderFragment)(items => RenderOverflowMenuContent(items, overflowGroups)));
                    menu.CloseComponent();
                }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        /// <summary>
        /// Order of the menu: optional label, grouped projections with separators between plain
        /// groups, an optional separator, then MoreMenuContent.
        /// </summary>
        private void RenderOverflowMenuContent(RenderTreeBuilder builder, IReadOnlyList<OverflowRenderGroup> overflowGroups)
        {
            if (!string.IsNullOrEmpty(MoreLabel))
                builder.AddContent(47, MoreLabel);

            for (var index = 0; index < overflowGroups.Count; index++)
            {
                var group = overflowGroups[index];
                // A separator appears only between two adjacent groups that are both non-section.
                if (ShouldRenderOverflowSeparator(index, overflowGroups))
                {
                    builder.AddMarkupContent(48,
                        "<div class=\"sx-command-bar__overflow-separator\" role=\"separator\" aria-hidden=\"true\" brinorex-blazor></div>");
                }

                // Labelled groups become collapsible sections whose expansion is remembered per
                // render key.
                if (group.UsesMenuSection)
                {
                    builder.OpenComponent<SxMenuSection>(49);
                    builder.AddComponentParameter(50, nameof(SxMenuSection.Label), group.SectionLabel);
                    builder.AddComponentParameter(51, nameof(SxMenuSection.Icon), group.SectionIcon);
                    builder.AddComponentParameter(52, nameof(SxMenuSection.IconStyle), group.SectionIconStyle);
                    builder.AddComponentParameter(53, nameof(SxMenuSection.Expanded), GetOverflowSectionExpanded(group.RenderKey));
                    builder.AddComponentParameter(54, nameof(SxMenuSection.ExpandedChanged),
                        EventCallback.Factory.Create<bool>(this, expanded => SetOverflowSectionExpanded(group.RenderKey, expanded)));
                    builder.AddComponentParameter(55, nameof(SxMenuSection.ChildContent),
                        (RenderFragment)(section =>
                        {
                            section.OpenElement(56, "div");
                            section.AddAttribute(57, "class", GetOverflowGroupContentClass(group));
                            section.AddAttribute(58, "data-sx-commandbar-overflow-group-id", group.GroupId);
                            section.AddAttribute(59, "data-sx-commandbar-overflow-presentation", GetOverflowPresentationAttribute(group));
                            section.AddAttribute(60, "brinorex-blazor");
                            foreach (var item in group.Items)
                                section.AddContent(61, RenderOverflowItem(item));
                            section.CloseElement();
                        }));
                    // The key lets each section component instance follow its group as the
                    // overflow list shifts.
                    builder.SetKey(group.RenderKey);
                    builder.CloseComponent();
                }
                else if (group.IsInlineControl)
                {
                    builder.OpenElement(62, "div");
                    builder.AddAttribute(63, "class", GetOverflowGroupContentClass(group));
                    builder.AddAttribute(64, "role", "group");
                    builder.AddAttribute(65, "data-sx-commandbar-overflow-group-id", group.GroupId);
                    builder.AddAttribute(66, "data-sx-commandbar-overflow-presentation", GetOverflowPresentationAttribute(group));
                    builder.AddAttribute(67, "brinorex-blazor");
                    foreach (var item in group.Items)
                        builder.AddContent(68, RenderOverflowItem(item));
                    builder.CloseElement();
                }
                else
                {
                    // Plain groups put their items straight into the menu, with no wrapper.
                    foreach (var item in group.Items)
                        builder.AddContent(69, RenderOverflowItem(item));
                }
            }

            // Separates the last plain group from the fixed content; after a section no separator
            // is added.
            if (ShouldRenderOverflowSeparatorBeforeFixedContent(overflowGroups))
            {
                builder.AddMarkupContent(70,
                    "<div class=\"sx-command-bar__overflow-separator\" role=\"separator\" aria-hidden=\"true\" brinorex-blazor></div>");
            }

            // Appended last; a null fragment adds nothing.
            builder.AddContent(71, MoreMenuContent);
        }

        /// <summary>
        /// Missing entries default to expanded; for example, a key never toggled returns true, and
        /// one set to false returns false.
        /// </summary>
        private bool GetOverflowSectionExpanded(string renderKey) =>
            !_overflowSectionExpandedStates.TryGetValue(renderKey, out var expanded) || expanded;

        private void SetOverflowSectionExpanded(string renderKey, bool expanded)
        {
            _overflowSectionExpandedStates[renderKey] = expanded;
        }

        /// <summary>Shows the More button before geometry has proven that it is necessary.</summary>
        private bool IsMoreButtonVisible =>
            EffectiveMoreButtonMode == CommandBarMoreButtonMode.Always || _hasOverflow;

        /// <summary>
        /// The real trigger remains mounted for measurement, but auto mode keeps it
        /// hidden until JavaScript moves at least one item into overflow.
        /// </summary>
        private bool ShouldRenderMoreButton =>
            ShowOverflowTrigger
            && (EffectiveMoreButtonMode == CommandBarMoreButtonMode.Always
                || LayoutMode == CommandBarLayoutMode.Overflow);

        /// <summary>
        /// Explicit MoreIcon wins; otherwise Always mode uses a vertical ellipsis and Auto mode a
        /// horizontal one.
        /// </summary>
        private string EffectiveMoreIcon => MoreIcon ?? (EffectiveMoreButtonMode == CommandBarMoreButtonMode.Always
            ? "ellipsis-vertical"
            : "ellipsis");

        private string OverflowTriggerAriaLabel => L["CommandBar.More"];

        /// <summary>
        /// JS is needed for measured overflow or for any resizable separator; otherwise an existing
        /// JS setup is torn down.
        /// </summary>
        private bool ShouldInitializeJs =>
            LayoutMode == CommandBarLayoutMode.Overflow || _separators.Any(separator => separator.Resizable);

        /// <summary>
        /// Duplicate registrations are ignored, so each item keeps its first registration index.
        /// </summary>
        internal void RegisterAdaptiveItem(ISxCommandBarAdaptiveItem item)
        {
            if (!_items.Contains(item))
                _items.Add(item);
        }

        /// <summary>Keeps overflow presentations synchronized after an item layout-structure update.</summary>
        internal void RefreshOverflowPresentation(ISxCommandBarAdaptiveItem item)
        {
            if (_disposed || !_overflowedItems.Contains(item))
                return;

            RefreshOverflowPresentationSnapshot();
        }

        /// <summary>
        /// Ignored for blank group ids or ids that no current projection carries.
        /// </summary>
        internal void RefreshOverflowGroupPresentation(string groupId)
        {
            if (_disposed
                || string.IsNullOrWhiteSpace(groupId)
                || !_overflowMenuItems.Any(item => string.Equals(item.GroupId, groupId, StringComparison.Ordinal)))
            {
                return;
            }

            RefreshOverflowPresentationSnapshot();
        }

        /// <summary>
        /// Rebuilds projections and queues a refresh only when overflow presence or any compared
        /// projection field actually changed.
        /// </summary>
        private void RefreshOverflowPresentationSnapshot()
        {
            var previousOverflowMenuItems = _overflowMenuItems.ToArray();
            var hadOverflow = _hasOverflow;
            RebuildOverflowMenuItems();
            _hasOverflow = _overflowMenuItems.Count > 0;

            if (hadOverflow == _hasOverflow
                && OverflowMenuItemsEquivalent(previousOverflowMenuItems, _overflowMenuItems))
            {
                return;
            }

            QueueOverflowPresentationRefresh();
        }

        /// <summary>
        /// Reconciles dynamic menu projections outside the finalizing parent item's render frame.
        /// </summary>
        private void QueueOverflowPresentationRefresh()
        {
            if (_overflowPresentationRefreshScheduled || _disposed)
                return;

            _overflowPresentationRefreshScheduled = true;
            _ = InvokeAsync(async () =>
            {
                await Task.Yield();
                await FlushOverflowPresentationRefreshAsync();
            });
        }

        /// <summary>
        /// The flag is cleared first, so changes made while the callback runs can queue another
        /// flush.
        /// </summary>
        private async Task FlushOverflowPresentationRefreshAsync()
        {
            _overflowPresentationRefreshScheduled = false;
            if (_disposed)
                return;

            if (OnOverflowItemsChanged.HasDelegate)
            {
                // Hands a snapshot array, so later rebuilds do not alter what the handler
                // received.
                await OnOverflowItemsChanged.InvokeAsync(_overflowMenuItems.ToArray());
            }

            if (!_disposed)
                StateHasChanged();
        }

        /// <summary>
        /// A rerender happens only if the removed item was overflowed; removing a visible item
        /// leaves the menu unchanged.
        /// </summary>
        internal void UnregisterAdaptiveItem(ISxCommandBarAdaptiveItem item)
        {
            _items.Remove(item);
            if (_overflowedItems.Remove(item) && !_disposed)
            {
                RebuildOverflowMenuItems();
                _hasOverflow = _overflowMenuItems.Count > 0;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Duplicate registrations are ignored; resizable separators alone are enough to require
        /// JS.
        /// </summary>
        internal void RegisterSeparator(SxCommandBarSeparator separator)
        {
            if (!_separators.Contains(separator))
                _separators.Add(separator);
        }

        internal void UnregisterSeparator(SxCommandBarSeparator separator)
        {
            _separators.Remove(separator);
        }

        /// <summary>
        /// First clears leftover adaptive state when not in Overflow mode, then under the gate
        /// initializes, reinitializes or disposes the JS side to match the current configuration.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (_disposed) return;

            // Leaving Overflow mode must restore items: every item gets its full presentation and
            // stays visible unless it is overflow-only.
            if (LayoutMode != CommandBarLayoutMode.Overflow && HasAdaptiveOverflowState())
            {
                BeginOverflowGeneration();
                // Passes the just-bumped generation, so the reset passes the generation check.
                await ApplyAdaptiveLayout(
                    _items.Select(item => new AdaptiveLayoutResult
                    {
                        ItemId = item.ItemId,
                        PresentationIndex = 0,
                        IsOverflowed = item.OverflowOnly
                    }).ToArray(),
                    generation: _overflowGeneration);
            }

            // Shared with DisposeAsync; the _disposed checks after each await catch a disposal
            // that started meanwhile.
            await _jsLifecycleGate.WaitAsync();
            try
            {
                if (_disposed) return;

                if (!ShouldInitializeJs)
                {
                    // A dispose call is made only if JS was actually initialized.
                    if (_jsModule is not null && _jsConfigurationKey is not null)
                    {
                        // Advancing the generation drops any callback still in flight from the old
                        // observers.
                        BeginOverflowGeneration();
                        await _jsModule.InvokeVoidAsync("dispose", _containerId);
                        _jsConfigurationKey = null;
                    }

                    return;
                }

                var configurationKey = GetJsConfigurationKey();
                if (_jsModule is null)
                {
                    // The .NET reference is created once and reused across reinitializations.
                    _dotNetRef ??= DotNetObjectReference.Create(this);
                    _jsModule = await JS.InvokeAsync<IJSObjectReference>(
                        "import", "./_content/BrinoRex.Blazor/js/sx-commandbar.js");
                    // Disposal may have begun during the import; the module stays referenced so
                    // DisposeAsync can still release it.
                    if (_disposed) return;
                    // Recomputed after the await, so the recorded key matches the parameters init
                    // actually sends.
                    configurationKey = GetJsConfigurationKey();
                    await InitializeJsAsync();
                    _jsConfigurationKey = configurationKey;
                }
                else if (!string.Equals(_jsConfigurationKey, configurationKey, StringComparison.Ordinal))
                {
                    // Without a new generation, results from the old configuration could still be
                    // applied.
                    BeginOverflowGeneration();
                    // Configuration changes must not leave the old observers alive.
                    await _jsModule.InvokeVoidAsync("dispose", _containerId);
                    // The generation was already advanced just above, so it is not bumped a second
                    // time.
                    await InitializeJsAsync(beginNewGeneration: false);
                    _jsConfigurationKey = configurationKey;
                }
            }
            catch (ObjectDisposedException)
            {
                // Prerendering and async component disposal can share the lifecycle gate.
            }
            catch (JSDisconnectedException)
            {
                // The circuit disappeared while we waited for the gate. No JS cleanup is possible.
            }
            finally
            {
                // Released on every path, including the early returns inside the try.
                _jsLifecycleGate.Release();
            }
        }

        /// <summary>
        /// Resetting the request counter lets the first request of the new generation be accepted
        /// whatever its number.
        /// </summary>
        private void BeginOverflowGeneration()
        {
            _overflowGeneration++;
            _latestOverflowRequestId = 0;
        }

        /// <summary>
        /// True when any item is collapsed, or a regular item is hidden, or a non-overflow-only
        /// item sits in overflow.
        /// </summary>
        private bool HasAdaptiveOverflowState() =>
            _items.Any(item => item.CurrentPresentationIndex > 0 || (!item.OverflowOnly && !item.Visible))
            || _overflowedItems.Any(item => !item.OverflowOnly);

        /// <summary>
        /// Sends the options object with enums as names and orientation in lowercase; the
        /// generation captured here tags every later callback.
        /// </summary>
        private Task InitializeJsAsync(bool beginNewGeneration = true)
        {
            if (beginNewGeneration)
                BeginOverflowGeneration();
            var generation = _overflowGeneration;

            return _jsModule!.InvokeVoidAsync("init", _containerId, _dotNetRef, new
            {
                overflowBehavior = OverflowBehavior.ToString(),
                minVisibleItems = MinVisibleItems,
                orientation = Orientation.ToString().ToLower(),
                layoutMode = LayoutMode.ToString(),
                moreButtonMode = EffectiveMoreButtonMode.ToString(),
                groupAppearance = GroupAppearance.ToString(),
                showOverflowTrigger = ShowOverflowTrigger,
                generation
            }).AsTask();
        }

        /// <summary>
        /// Any change in these values forces a dispose and init. Size, shape and label mode are not
        /// sent to init but still trigger one; for example, MinVisibleItems going from 1 to 2
        /// changes the second segment.
        /// </summary>
        private string GetJsConfigurationKey() =>
            string.Join(
                '|',
                OverflowBehavior,
                MinVisibleItems,
                Orientation,
                LayoutMode,
                GetEffectiveSize(),
                GetEffectiveShape(),
                LabelMode,
                EffectiveMoreButtonMode,
                GroupAppearance,
                ShowOverflowTrigger);

        /// <summary>
        /// Called from JS with adaptive layout assignments computed by measured geometry.
        /// </summary>
        [JSInvokable]
        public async Task ApplyAdaptiveLayout(
            AdaptiveLayoutResult[] layouts,
            int requestId = 0,
            int generation = 0)
        {
            if (_disposed)
                return;

            if (generation > 0 && generation != _overflowGeneration)
                return;

            if (requestId > 0)
            {
                if (requestId < _latestOverflowRequestId)
                    return;

                _latestOverflowRequestId = requestId;
            }

            // Entries without an id are ignored; for a duplicated id the last entry supplies the
            // state.
            var layoutById = layouts
                .Where(layout => !string.IsNullOrWhiteSpace(layout.ItemId))
                .GroupBy(layout => layout.ItemId, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.Last(), StringComparer.Ordinal);
            // For a duplicated id, the first occurrence fixes the item's position.
            var layoutOrder = layouts
                .Select((layout, index) => new { layout.ItemId, index })
                .Where(layout => !string.IsNullOrWhiteSpace(layout.ItemId))
                .GroupBy(layout => layout.ItemId, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First().index, StringComparer.Ordinal);
            // Items named by the layout follow its order; others come after, in registration
            // order. With 3 layouts, an unnamed item at registration index 1 sorts at 4, and the
            // stable sort keeps ties in place.
            var orderedItems = _items
                .Select((item, registrationIndex) => new { item, registrationIndex })
                .OrderBy(entry => layoutOrder.TryGetValue(entry.item.ItemId, out var order)
                    ? order
                    : layouts.Length + entry.registrationIndex)
                .Select(entry => entry.item)
                .ToArray();
            var previousOverflowed = _overflowedItems.ToArray();
            var previousOverflowMenuItems = _overflowMenuItems.ToArray();
            var hadOverflow = _hasOverflow;
            var anyItemChanged = false;

            _overflowedItems.Clear();
            foreach (var item in orderedItems)
            {
                // An item missing from the layout resets to presentation 0 and is visible unless
                // it is overflow-only.
                layoutById.TryGetValue(item.ItemId, out var layout);
                var presentationIndex = layout?.PresentationIndex ?? 0;
                var visible = !(item.OverflowOnly || (layout?.IsOverflowed ?? false));
                // Accumulates whether any item reported a state change, one of the conditions for
                // rerendering.
                anyItemChanged |= item.ApplyAdaptiveState(presentationIndex, visible);

                if (!visible)
                    _overflowedItems.Add(item);
            }

            RebuildOverflowMenuItems();
            _hasOverflow = _overflowMenuItems.Count > 0;

            // The same count of items not on their first presentation fills both the adapted and
            // collapsed-label fields.
            var collapsedCount = _items.Count(item => item.CurrentPresentationIndex > 0);
            if (OnOverflowChanged.HasDelegate)
            {
                var state = new CommandBarOverflowState
                {
                    AdaptedItemCount = collapsedCount,
                    CollapsedLabelCount = collapsedCount,
                    OverflowedItemCount = _overflowMenuItems.Count,
                    TotalItemCount = _items.Count
                };
                // Raised on every accepted layout, even when nothing changed.
                await OnOverflowChanged.InvokeAsync(state);
            }

            if (OnOverflowItemsChanged.HasDelegate)
                await OnOverflowItemsChanged.InvokeAsync(_overflowMenuItems.AsReadOnly());

            // Rerenders only when item state, overflow presence, the overflowed set or its order,
            // or any compared projection field differs.
            if (anyItemChanged
                || hadOverflow != _hasOverflow
                || !previousOverflowed.SequenceEqual(_overflowedItems)
                || !OverflowMenuItemsEquivalent(previousOverflowMenuItems, _overflowMenuItems))
            {
                StateHasChanged();
            }

        }

        /// <summary>
        /// Legacy callback retained for the CommandBar JavaScript bridge.
        /// </summary>
        [JSInvokable]
        public Task UpdateOverflowState(
            int[] collapsedLabelIndices,
            int[] overflowedIndices,
            int requestId = 0,
            int generation = 0)
        {
            var collapsed = new HashSet<int>(collapsedLabelIndices);
            var overflowed = new HashSet<int>(overflowedIndices);
            var layouts = _items.Select((item, index) => new AdaptiveLayoutResult
            {
                ItemId = item.ItemId,
                PresentationIndex = collapsed.Contains(index) ? Math.Max(0, item.Presentations.Count - 1) : 0,
                IsOverflowed = overflowed.Contains(index) || item.OverflowOnly
            }).ToArray();

            return ApplyAdaptiveLayout(layouts, requestId, generation);
        }

        /// <summary>
        /// Projection order follows _overflowedItems, which is layout order; a null projection is
        /// skipped.
        /// </summary>
        private void RebuildOverflowMenuItems()
        {
            _overflowMenuItems.Clear();
            foreach (var item in _overflowedItems)
            {
                var overflowItem = item.ToOverflowItem();
                if (overflowItem != null)
                    _overflowMenuItems.Add(overflowItem);
            }
        }

        /// <summary>
        /// Updates the projection's Checked state, forwards the change to the item's handler, then
        /// queues a refresh so consumers and the menu pick up the new state.
        /// </summary>
        private async Task HandleOverflowCheckedChanged(CommandBarOverflowItem item, bool? value)
        {
            item.Checked = value;
            await item.CheckedChanged.InvokeAsync(value);
            QueueOverflowPresentationRefresh();
        }

        /// <summary>
        /// Positional, field-by-field comparison; render fragments count only by presence, and
        /// click and checked callbacks are not compared.
        /// </summary>
        private static bool OverflowMenuItemsEquivalent(
            IReadOnlyList<CommandBarOverflowItem> previous,
            IReadOnlyList<CommandBarOverflowItem> current)
        {
            if (previous.Count != current.Count)
                return false;

            for (var index = 0; index < previous.Count; index++)
            {
                var first = previous[index];
                var second = current[index];
                if (!string.Equals(first.Id, second.Id, StringComparison.Ordinal)
                    || !string.Equals(first.Icon, second.Icon, StringComparison.Ordinal)
                    || first.IconStyle != second.IconStyle
                    || !string.Equals(first.Text, second.Text, StringComparison.Ordinal)
                    || first.IsDisabled != second.IsDisabled
                    || first.Checked != second.Checked
                    || first.CheckPlacement != second.CheckPlacement
                    || first.CloseOnClick != second.CloseOnClick
                    || !Equals(first.PresentationKey, second.PresentationKey)
                    || (first.OverflowContent == null) != (second.OverflowContent == null)
                    || (first.EndContent == null) != (second.EndContent == null)
                    || !string.Equals(first.GroupId, second.GroupId, StringComparison.Ordinal)
                    || !string.Equals(first.SectionLabel, second.SectionLabel, StringComparison.Ordinal)
                    || !string.Equals(first.SectionIcon, second.SectionIcon, StringComparison.Ordinal)
                    || first.SectionIconStyle != second.SectionIconStyle
                    || first.GroupAlignment != second.GroupAlignment
                    || first.IsSection != second.IsSection
                    || first.OverflowPresentation != second.OverflowPresentation)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Called from JS to get information about registered command bar items.
        /// Used for Probe-and-Observe pattern to calculate overflow.
        /// </summary>
        [JSInvokable]
        public ItemInfo[] GetItemInfo()
        {
            var result = _items.Select((item, index) =>
            {
                return new ItemInfo
                {
                    ItemId = item.ItemId,
                    Index = index,
                    Priority = item.Priority,
                    Collapsible = item.CanOverflow,
                    CanCollapseLabel = item.CanAdapt && item.Presentations.Count > 1,
                    PresentationCount = item.Presentations.Count,
                    CanOverflow = item.CanOverflow,
                    HasLabel = item is SxCommandItem cmdItem && !string.IsNullOrEmpty(cmdItem.Label),
                    HasIcon = item is SxCommandItem iconItem && !string.IsNullOrEmpty(iconItem.Icon),
                    OverflowOnly = item.OverflowOnly
                };
            });

            return result.ToArray();
        }

        /// <summary>
        /// Per-item measurement hints returned to the JS module.
        /// </summary>
        public class ItemInfo
        {
            public string ItemId { get; set; } = string.Empty;
            public int Index { get; set; }
            public int Priority { get; set; }
            public bool Collapsible { get; set; }
            public bool CanCollapseLabel { get; set; }
            public int PresentationCount { get; set; }
            public bool CanOverflow { get; set; }
            public bool HasLabel { get; set; }
            public bool HasIcon { get; set; }
            public bool OverflowOnly { get; set; }
        }

        /// <summary>
        /// One id-keyed assignment from JS; an empty ItemId makes the entry ignored.
        /// </summary>
        public sealed class AdaptiveLayoutResult
        {
            public string ItemId { get; set; } = string.Empty;
            public int PresentationIndex { get; set; }
            public bool IsOverflowed { get; set; }
        }

        /// <summary>
        /// Modifier classes use lowercased enum names; the wrap and disabled classes are added only
        /// when they apply.
        /// </summary>
        private string GetClass()
        {
            return CombineClass(
                "sx-command-bar",
                "sx-command-bar--" + Orientation.ToString().ToLower(),
                "sx-command-bar--size-" + GetEffectiveSize().ToString().ToLowerInvariant(),
                "sx-command-bar--shape-" + GetEffectiveShape().ToString().ToLowerInvariant(),
                "sx-command-bar--group-appearance-" + GroupAppearance.ToString().ToLowerInvariant(),
                "sx-command-bar--justify-" + Justify.ToString().ToLower(),
                LayoutMode == CommandBarLayoutMode.Wrap ? "sx-command-bar--wrap" : null,
                IsDisabled ? "sx-is-disabled" : null
            );
        }

        /// <summary>
        /// The wrap width variable is combined into the style only in Wrap mode.
        /// </summary>
        private string? GetStyle()
        {
            return LayoutMode == CommandBarLayoutMode.Wrap
                ? CombineStyle($"--sx-commandbar-min-item-width: {WrapMinItemWidth}")
                : CombineStyle();
        }

        internal ControlSize GetEffectiveSize()
        {
            return UseAmbientControlContext && NavBarControlContext != null
                ? NavBarControlContext.ControlSize
                : Size;
        }

        internal ButtonShape GetEffectiveShape()
        {
            return UseAmbientControlContext && NavBarControlContext != null
                ? NavBarControlContext.ControlShape
                : Shape;
        }

        /// <summary>
        /// Size is always Medium, so in practice only a shape change rebuilds the cached context.
        /// </summary>
        private SxCommandBarControlContext GetOverflowControlContext()
        {
            var size = ControlSize.Medium;
            var shape = GetEffectiveShape();
            if (_overflowControlContext is not null
                && _overflowControlSize == size
                && _overflowControlShape == shape)
            {
                return _overflowControlContext;
            }

            _overflowControlContext = new SxCommandBarControlContext(size, shape, isOverflowSurface: true);
            _overflowControlSize = size;
            _overflowControlShape = shape;
            return _overflowControlContext;
        }

        private ButtonShape GetEffectiveMoreButtonShape()
        {
            return GetEffectiveShape();
        }

        /// <summary>
        /// The measure modifier keeps the trigger in the layout for measurement while there is
        /// nothing to show.
        /// </summary>
        private string GetMoreButtonClass()
        {
            return IsMoreButtonVisible
                ? "sx-command-bar__overflow"
                : "sx-command-bar__overflow sx-command-bar__overflow--measure";
        }

        private string GetMoreButtonAriaHidden() => IsMoreButtonVisible ? "false" : "true";

        /// <summary>
        /// Only consecutive compatible projections merge. With GroupIds g1, g1, g2, g1 this gives
        /// three groups, and the last g1 stays separate.
        /// </summary>
        private IReadOnlyList<OverflowRenderGroup> BuildOverflowRenderGroups()
        {
            var groups = new List<OverflowRenderGroup>();
            for (var index = 0; index < _overflowMenuItems.Count; index++)
            {
                var item = _overflowMenuItems[index];
                if (groups.Count > 0 && groups[^1].CanAppend(item))
                    groups[^1].Items.Add(item);
                else
                    groups.Add(new OverflowRenderGroup(item));
            }

            return groups;
        }

        /// <summary>
        /// With groups [plain, plain, section], only index 1 gets a separator; index 0 and
        /// out-of-range indexes never do.
        /// </summary>
        private static bool ShouldRenderOverflowSeparator(
            int index,
            IReadOnlyList<OverflowRenderGroup> groups)
        {
            if (index <= 0 || index >= groups.Count)
                return false;

            return !groups[index - 1].UsesMenuSection && !groups[index].UsesMenuSection;
        }

        /// <summary>
        /// Needs fixed content, at least one group, and a last group that is not a section.
        /// </summary>
        private bool ShouldRenderOverflowSeparatorBeforeFixedContent(
            IReadOnlyList<OverflowRenderGroup> groups)
        {
            return MoreMenuContent != null
                && groups.Count > 0
                && !groups[^1].UsesMenuSection;
        }

        /// <summary>
        /// Custom OverflowContent replaces the menu item entirely; otherwise an SxMenuItem mirrors
        /// the projection's fields and forwards clicks and check changes.
        /// </summary>
        private RenderFragment RenderOverflowItem(CommandBarOverflowItem item)
        {
            return builder =>
            {
                if (item.OverflowContent != null)
                {
                    builder.AddContent(0, item.OverflowContent);
                    return;
                }

                builder.OpenComponent<SxMenuItem>(0);
                builder.AddComponentParameter(1, nameof(SxMenuItem.Icon), item.Icon);
                builder.AddComponentParameter(2, nameof(SxMenuItem.IconStyle), item.IconStyle);
                builder.AddComponentParameter(3, nameof(SxMenuItem.Text), item.Text);
                builder.AddComponentParameter(4, nameof(SxMenuItem.Disabled), item.IsDisabled);
                builder.AddComponentParameter(5, nameof(SxMenuItem.Checked), item.Checked);
                builder.AddComponentParameter(6, nameof(SxMenuItem.CheckedChanged),
                    EventCallback.Factory.Create<bool?>(this, value => HandleOverflowCheckedChanged(item, value)));
                builder.AddComponentParameter(7, nameof(SxMenuItem.CheckPlacement), item.CheckPlacement);
                builder.AddComponentParameter(8, nameof(SxMenuItem.CloseOnClick), item.CloseOnClick);
                builder.AddComponentParameter(9, nameof(SxMenuItem.EndContent), item.EndContent);
                builder.AddComponentParameter(10, nameof(SxMenuItem.OnClick),
                    EventCallback.Factory.Create(this, async () => await item.OnClick.InvokeAsync()));
                builder.CloseComponent();
            };
        }

        /// <summary>
        /// Inline controls get an extra modifier class on the shared content class.
        /// </summary>
        private static string GetOverflowGroupContentClass(OverflowRenderGroup group) =>
            group.IsInlineControl
                ? "sx-command-bar__overflow-group-content sx-command-bar__overflow-group-content--inline-control"
                : "sx-command-bar__overflow-group-content";

        /// <summary>
        /// Written to the group's data attribute, so markup can tell inline controls from menu
        /// items.
        /// </summary>
        private static string GetOverflowPresentationAttribute(OverflowRenderGroup group) =>
            group.IsInlineControl ? "inline-control" : "menu-items";

        /// <summary>
        /// Sets _disposed before waiting, so a pending OnAfterRenderAsync stops at its checks; then
        /// JS cleanup runs under the gate, with errors ignored, and the .NET reference is released.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            _disposed = true;
            await _jsLifecycleGate.WaitAsync();
            try
            {
                if (_jsModule is not null)
                {
                    try
                    {
                        await _jsModule.InvokeVoidAsync("dispose", _containerId);
                        await _jsModule.DisposeAsync();
                    }
                    catch
                    {
                        // Ignore disposal errors during circuit teardown.
                    }
                    _jsModule = null;
                }

                _dotNetRef?.Dispose();
                _dotNetRef = null;
            }
            finally
            {
                _jsLifecycleGate.Release();
            }
        }
    }
}
