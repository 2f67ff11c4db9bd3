/*
 * Holds the state and logic of a responsive navigation bar with title, left, center, right and
 * bottom slots, back and home controls, global-page actions and an assistant toggle, and
 * coordinates with a JavaScript module named sx_navbar that measures layout. Each parameter pass
 * builds a layout key. When the key changes, the collapsed quick-action state is reset and a flag
 * is set so the next after-render asks the script to measure again. The script reports back
 * through OnLayoutUpdated, which decides which legacy quick-action icons collapse. Navigation and
 * assistant events trigger re-renders, and DisposeAsync detaches every handler and releases the
 * script reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using BrinoRex.Blazor.Services;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components
{
    /// <summary>
    /// 响应式自适应导航栏控件.
    /// </summary>
    public partial class SxNavBar : SxComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// One entry of BackHistory. Only the Route of the first entry is read here, to build the
        /// back icon's color key.
        /// </summary>
        public class NavBarBackHistoryItem
        {
            public int Index { get; init; }
            public string Title { get; init; } = "";
            public string Route { get; init; } = "";
        }

        public enum NavBarAlignment
        {
            Start = 0,
            Center = 1,
            End = 2,
        }

        public enum NavBarAppearance
        {
            Solid = 0,
            Transparent = 1,
            Outline = 2,
        }

        [Parameter]
        public RenderFragment? TitleTemplate { get; set; }

        [Parameter]
        public RenderFragment? TitlePrefix { get; set; }

        [Parameter]
        public RenderFragment? TitleSuffix { get; set; }


        [Parameter]
        public RenderFragment? LeftContent { get; set; }

        [Parameter]
        public RenderFragment? LeftActions { get; set; }

        [Parameter]
        public RenderFragment? LeftSlot { get; set; }

        [Parameter]
        public IReadOnlyList<SxNavBarSlotGroup>? LeftSlotGroups { get; set; }

        [Parameter]
        public NavBarSlotGroupPriorityMode LeftSlotGroupPriorityMode { get; set; }

        [Parameter]
        public RenderFragment? CenterSlot { get; set; }

        [Parameter]
        public RenderFragment? RightSlot { get; set; }

        [Parameter]
        public IReadOnlyList<SxNavBarSlotGroup>? RightSlotGroups { get; set; }

        [Parameter]
        public NavBarSlotGroupPriorityMode RightSlotGroupPriorityMode { get; set; }

        [Parameter]
        public RenderFragment? BottomSlot { get; set; }

        [Parameter]
        public string? BackLabel { get; set; }

        [Parameter]
        public bool IsSidebarMode { get; set; } = false;

        [Parameter]
        public bool ShowHamburger { get; set; } = false;


        [Parameter] public string TitleText { get; set; } = "";
        [Parameter] public string SubtitleText { get; set; } = "";
        [Parameter] public string ToggleIcon { get; set; } = "bars";
        [Parameter]
        [Obsolete("QuickActionIcons is deprecated. Use SxNavBarSlot Zone=\"Right\" with SxNavActionGroup/SxNavAction instead. This API will be removed in a future release.")]
        public List<string>? QuickActionIcons { get; set; }
        [Parameter]
        [Obsolete("OnQuickActionClick is deprecated. Use SxNavBarSlot Zone=\"Right\" with SxNavActionGroup/SxNavAction instead. This API will be removed in a future release.")]
        public EventCallback<string> OnQuickActionClick { get; set; }
        [Parameter] public RenderFragment? FunctionalMenu { get; set; }
        [Parameter] public bool? ShowBackButton { get; set; }
        [Parameter] public bool AlwaysShowBackButton { get; set; }
        [Parameter] public bool? ShowHomeButton { get; set; }
        [Parameter] public bool ShowHomeButtonOnGlobalPage { get; set; }
        [Parameter] public bool ShowFunctionalMenu { get; set; } = true;
        [Parameter] public bool ShowAssistantTrigger { get; set; } = true;
        [Parameter] public string MenuTriggerIcon { get; set; } = "ellipsis-vertical";
        [Parameter] public bool EnableAppStack { get; set; } = true;
        [Parameter] public bool ShowCloseButtonOnGlobalPage { get; set; } = true;
        [Parameter] public bool ShowFloatButtonOnGlobalPage { get; set; } = true;
        [Parameter] public EventCallback OnBack { get; set; }
        [Parameter] public EventCallback OnNavigateHome { get; set; }
        [Parameter] public EventCallback OnToggleTheme { get; set; }
        [Parameter] public EventCallback OnChangeLanguage { get; set; }
        [Parameter] public EventCallback OnToggleSidebar { get; set; }
        [Parameter] public List<NavBarBackHistoryItem>? BackHistory { get; set; }
        [Parameter] public EventCallback<int> OnPopToHistory { get; set; }
        [Parameter] public NavBarAlignment Alignment { get; set; }
        [Parameter] public NavBarAppearance Appearance { get; set; } = NavBarAppearance.Solid;
        [Parameter] public ControlSize Size { get; set; }
        [Parameter] public NavBarControlSize SlotControlSize { get; set; }
        [Parameter] public ButtonShape SlotControlShape { get; set; } = ButtonShape.Circular;
        [Parameter] public bool SlotControlsAdaptive { get; set; } = true;
        [Parameter] public bool Sticky { get; set; } = false;
        [Parameter] public bool AllowTitleWrap { get; set; } = false;
        [Parameter] public int MaxTitleLines { get; set; } = 2;
        [Parameter] public int TitleFontWeight { get; set; } = 0;
        [Parameter] public string? TitleStyle { get; set; }
        [Parameter] public string? TitleClass { get; set; }
        [Parameter]
        [Obsolete("MinVisibleQuickActions is deprecated. Use SxNavBarSlot Zone=\"Right\" with SxNavActionGroup/SxNavAction instead. This API will be removed in a future release.")]
        public int MinVisibleQuickActions { get; set; }
        [Parameter] public bool DebugLayout { get; set; } = false;

        /// <summary>
        /// True only when there is no center slot, title template, prefix or suffix, and both the
        /// title and subtitle text are null or empty.
        /// </summary>
        private bool IsCenterEmpty => CenterSlot == null && TitleTemplate == null && TitlePrefix == null && TitleSuffix == null
            && string.IsNullOrEmpty(TitleText) && string.IsNullOrEmpty(SubtitleText);

        /// <summary>
        /// For Left and Right, the legacy LeftSlot or RightSlot comes first, followed by the
        /// content of the group whose Index is 0. Any other zone has no legacy slot, so only group
        /// content can appear. The result is null when neither exists.
        /// </summary>
        private RenderFragment? GetDefaultSlot(NavBarSlotZone zone)
        {
            var legacySlot = zone == NavBarSlotZone.Left ? LeftSlot : zone == NavBarSlotZone.Right ? RightSlot : null;
            var groupSlot = GetSlotGroups(zone).FirstOrDefault(group => group.Index == 0)?.Content;
            return CombineFragments(legacySlot, groupSlot);
        }

        /// <summary>
        /// Null group lists become an empty array, so callers can chain LINQ without null checks.
        /// Zones other than Left and Right never have groups.
        /// </summary>
        private IReadOnlyList<SxNavBarSlotGroup> GetSlotGroups(NavBarSlotZone zone) => zone switch
        {
            NavBarSlotZone.Left => LeftSlotGroups ?? Array.Empty<SxNavBarSlotGroup>(),
            NavBarSlotZone.Right => RightSlotGroups ?? Array.Empty<SxNavBarSlotGroup>(),
            _ => Array.Empty<SxNavBarSlotGroup>()
        };

        /// <summary>
        /// Leaves out the default group (Index 0) and groups without content. The right zone is
        /// ordered by descending index and the left by ascending index. For example, right indices
        /// 2, 1, 3 come out as 3, 2, 1.
        /// </summary>
        private IEnumerable<SxNavBarSlotGroup> GetAdditionalSlotGroups(NavBarSlotZone zone)
        {
            var groups = GetSlotGroups(zone).Where(group => group.Index != 0 && group.Content != null);
            return zone == NavBarSlotZone.Right
                ? groups.OrderByDescending(group => group.Index)
                : groups.OrderBy(group => group.Index);
        }

        /// <summary>
        /// Null when no group has this index or the group has no priority. With duplicate indices,
        /// the first group in list order wins.
        /// </summary>
        private int? GetSlotGroupPriority(NavBarSlotZone zone, int groupIndex)
            => GetSlotGroups(zone).FirstOrDefault(group => group.Index == groupIndex)?.Priority;

        /// <summary>
        /// Left uses LeftSlotGroupPriorityMode, and every other zone, not only Right, uses
        /// RightSlotGroupPriorityMode.
        /// </summary>
        private SxNavBarControlContext CreateControlContext(NavBarSlotZone zone, int groupIndex)
            => new(
                zone,
                groupIndex,
                SlotControlSize,
                SlotControlShape,
                SlotControlsAdaptive,
                GetSlotGroupPriority(zone, groupIndex),
                zone == NavBarSlotZone.Left ? LeftSlotGroupPriorityMode : RightSlotGroupPriorityMode);

        private string GetSlotGroupClass(NavBarSlotZone zone, int groupIndex)
            => CombineClass(
                "sx-navbar-island",
                "sx-navbar-slot-group",
                "sx-navbar-slot-group--" + GetSlotGroupZoneName(zone),
                groupIndex == 0 ? "sx-navbar-slot-group--default" : "sx-navbar-slot-group--additional");

        /// <summary>
        /// Any zone other than Right is named "left", which includes Center.
        /// </summary>
        private static string GetSlotGroupZoneName(NavBarSlotZone zone)
            => zone == NavBarSlotZone.Right ? "right" : "left";

        /// <summary>
        /// When both fragments exist, the combined fragment writes first and then second into the
        /// same builder, so legacy content precedes group content.
        /// </summary>
        private static RenderFragment? CombineFragments(RenderFragment? first, RenderFragment? second)
        {
            if (first == null)
                return second;
            if (second == null)
                return first;
            return builder =>
            {
                first(builder);
                second(builder);
            };
        }

        /// <summary>
        /// These forward the obsolete quick-action parameters, so the key and collapse logic read
        /// them in one place.
        /// </summary>
        private List<string>? EffectiveQuickActionIcons => QuickActionIcons;
        private EventCallback<string> EffectiveQuickActionClick => OnQuickActionClick;
        private int EffectiveMinVisibleQuickActions => MinVisibleQuickActions;
        /// <summary>
        /// The back-region state is updated before the key check. A key change clears the collapsed
        /// icons and resets the visible count to the full icon count, so every icon shows until the
        /// script reports. It also sets the flag that makes the next after-render request a
        /// measurement.
        /// </summary>
        protected override void OnParametersSet()
        {
            UpdateBackRegionMountState();

            var key = BuildLayoutKey();
            if (!string.Equals(_layoutKey, key, StringComparison.Ordinal))
            {
                _layoutKey = key;
                _collapsedIcons = new List<string>();
                _lastVisibleCount = EffectiveQuickActionIcons?.Count ?? 0;
                _triggerUpdate = true;
            }
        }
        /// <summary>
        /// The assistant controller is optional. When the service is not registered, _assistant
        /// stays null and the assistant handlers do nothing. Both subscriptions are removed in
        /// DisposeAsync.
        /// </summary>
        protected override void OnInitialized()
        {
            Navigator.Changed += OnNavigationStateChanged;
            _assistant = Services.GetService(typeof(ISxAssistantController)) as ISxAssistantController;
            if (_assistant != null)
                _assistant.Changed += OnAssistantChanged;
        }
        /// <summary>
        /// InvokeAsync marshals the re-render onto the renderer's context, because the event may be
        /// raised from elsewhere.
        /// </summary>
        private void OnAssistantChanged() => InvokeAsync(StateHasChanged);

        /// <summary>
        /// An open toggle docks the assistant and a closed one closes it.
        /// </summary>
        private void HandleAssistantToggleChanged(bool isOpen)
        {
            if (_assistant == null)
                return;

            if (isOpen)
                _assistant.Dock();
            else
                _assistant.Close();
        }

        private string AssistantHostClass() => CombineClass(
            "sx-navbar-assistant-host",
            _assistant?.IsOpen == true ? "sx-is-open" : null,
            _assistant?.HasRunningWork == true ? "sx-has-running-work" : null);
        /// <summary>
        /// A navigation change can change back-button visibility, so the mount state is recomputed
        /// and a measurement is requested after the re-render.
        /// </summary>
        private void OnNavigationStateChanged()
        {
            UpdateBackRegionMountState();
            _triggerUpdate = true;
            InvokeAsync(StateHasChanged);
        }

        private string BuildLayoutKey()
        {
            return string.Join('\u001F',
                TitleText ?? string.Empty,
                SubtitleText ?? string.Empty,
                EffectiveMinVisibleQuickActions.ToString(),
                AllowTitleWrap.ToString(),
                MaxTitleLines.ToString(),
                Alignment.ToString(),
                Appearance.ToString(),
                Size.ToString(),
                SlotControlSize.ToString(),
                SlotControlShape.ToString(),
                SlotControlsAdaptive.ToString(),
                ShowHamburger.ToString(),
                ShowFunctionalMenu.ToString(),
                ShouldShowBackButton.ToString(),
                AlwaysShowBackButton.ToString(),
                ShowBackButton?.ToString() ?? string.Empty,
                BackLabel ?? string.Empty,
                ShouldShowHomeButton.ToString(),
                ShowHomeButton?.ToString() ?? string.Empty,
                ShowHomeButtonOnGlobalPage.ToString(),
                ShowCloseButtonOnGlobalPage.ToString(),
                ShowFloatButtonOnGlobalPage.ToString(),
                CanFloatActiveGlobalPage.ToString(),
                IsGlobalPage.ToString(),
                EffectiveQuickActionIcons == null ? string.Empty : string.Join('\u001F', EffectiveQuickActionIcons),
                GetFragmentKey(LeftActions),
                GetFragmentKey(LeftContent),
                GetFragmentKey(LeftSlot),
                LeftSlotGroupPriorityMode.ToString(),
                GetSlotGroupsKey(LeftSlotGroups),
                GetFragmentKey(CenterSlot),
                GetFragmentKey(RightSlot),
                RightSlotGroupPriorityMode.ToString(),
                GetSlotGroupsKey(RightSlotGroups),
                GetFragmentKey(BottomSlot),
                GetFragmentKey(TitleTemplate),
                GetFragmentKey(TitlePrefix),
                GetFragmentKey(TitleSuffix));
        }

        private static string GetFragmentKey(RenderFragment? fragment)
            => fragment == null ? string.Empty : fragment.GetHashCode().ToString("X");

        private static string GetSlotGroupsKey(IReadOnlyList<SxNavBarSlotGroup>? groups)
        {
            if (groups == null || groups.Count == 0)
                return string.Empty;
            return string.Join('\u001E', groups.OrderBy(group => group.Index).Select(group => string.Join('\u001D',
                group.Index.ToString(),
                group.Priority?.ToString() ?? string.Empty,
                GetFragmentKey(group.Content))));
        }
        /// <summary>
        /// On the first render, the object reference lets the script call OnLayoutUpdated on this
        /// instance. Later renders call the script only when a measurement was requested.
        /// InvalidOperationException is swallowed, so rendering continues when JS interop is not
        /// available.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                try
                {
                    _objRef = DotNetObjectReference.Create(this);
                    await JSRuntime.InvokeVoidAsync("sx_navbar.init", _rootEl, _objRef);
                }
                catch (InvalidOperationException) { }
            }
            else if (_triggerUpdate)
            {
                // The flag is cleared before the await, so a request raised during the call stays
                // set for the next render.
                _triggerUpdate = false;
                try
                {
                    await JSRuntime.InvokeVoidAsync("sx_navbar.triggerUpdate", _rootEl, true);
                }
                catch (InvalidOperationException) { }
            }
        }

        /// <summary>
        /// The count is clamped to between 0 and the icon count, and the first icons in the list
        /// collapse. With 5 icons, visibleCount 3 collapses the first 2, 7 collapses none and -1
        /// collapses all 5. A re-render happens only when the count or the collapsed list actually
        /// changed.
        /// </summary>
        [JSInvokable]
        public void OnLayoutUpdated(double leftWidth, double rightWidth, double totalWidth,
            int visibleCount, int totalCount)
        {
            if (EffectiveQuickActionIcons == null || EffectiveQuickActionIcons.Count == 0)
            {
                _collapsedIcons = new List<string>();
                return;
            }

            var total = EffectiveQuickActionIcons.Count;
            var visible = Math.Clamp(visibleCount, 0, total);
            _lastTotalWidth = totalWidth;
            var collapsed = EffectiveQuickActionIcons.Take(total - visible).ToList();

            if (_lastVisibleCount != visible || !_collapsedIcons.SequenceEqual(collapsed))
            {
                _lastVisibleCount = visible;
                _collapsedIcons = collapsed;
                InvokeAsync(StateHasChanged);
            }
        }
        /// <summary>
        /// Icons currently collapsed out of view. The list is replaced as a whole, never edited in
        /// place.
        /// </summary>
        private List<string> _collapsedIcons = new();
        /// <summary>
        /// -1 until a parameter pass or a script report sets a real count.
        /// </summary>
        private int _lastVisibleCount = -1;
        /// <summary>
        /// Kept so the reference can be disposed in DisposeAsync.
        /// </summary>
        private DotNetObjectReference<SxNavBar>? _objRef;
        private double _lastTotalWidth;
        /// <summary>
        /// Starts empty. A built key always contains separators, so the first parameter pass always
        /// counts as a change.
        /// </summary>
        private string _layoutKey = string.Empty;
        private ElementReference _rootEl;
        /// <summary>
        /// Set by key changes, navigation and back-region changes, and consumed by
        /// OnAfterRenderAsync.
        /// </summary>
        private bool _triggerUpdate;
        /// <summary>
        /// Stays true while the region is hiding, so the CSS transition can run before removal.
        /// </summary>
        private bool _isBackRegionMounted;
        /// <summary>
        /// Non-null only while an unmount is pending. Cancelling it keeps the region mounted.
        /// </summary>
        private CancellationTokenSource? _backRegionUnmountCts;
        private static readonly TimeSpan BackRegionTransitionDelay = TimeSpan.FromMilliseconds(180);

        [Inject] private IServiceProvider Services { get; set; } = default!;
        [Inject] private IGlobalPageService GlobalPages { get; set; } = default!;
        [Inject] private IBrinoRexLocalizer L { get; set; } = default!;
        [Inject] private INavStackService Navigator { get; set; } = default!;
        [Inject] private IJSRuntime JSRuntime { get; set; } = default!;
        private ISxAssistantController? _assistant;

        /// <summary>
        /// Any active page id other than "main" counts as a global page.
        /// </summary>
        private bool IsGlobalPage => GlobalPages.ActivePageId != "main";
        /// <summary>
        /// Matches the active page case-insensitively and requires its presentation to be Page.
        /// </summary>
        private bool CanFloatActiveGlobalPage => GlobalPages.Pages.Any(page =>
            string.Equals(page.Id, GlobalPages.ActivePageId, StringComparison.OrdinalIgnoreCase) &&
            page.Presentation == GlobalPagePresentation.Page);
        /// <summary>
        /// On a global page the home button needs an explicit opt-in; otherwise an explicit
        /// ShowHomeButton wins, else the app stack shows it anywhere except the root path.
        /// </summary>
        private bool ShouldShowHomeButton => IsGlobalPage
            ? ShowHomeButton == true || ShowHomeButtonOnGlobalPage
            : ShowHomeButton ?? (EnableAppStack && !string.Equals(Navigator.CurrentPath, "/", StringComparison.Ordinal));

        /// <summary>
        /// An explicit ShowBackButton wins. Otherwise, the app stack decides through
        /// Navigator.CanGoBack, and without the app stack the button shows only when OnBack has a
        /// handler.
        /// </summary>
        private bool ShouldShowBackButton => ShowBackButton ?? (EnableAppStack ? Navigator.CanGoBack : OnBack.HasDelegate);
        /// <summary>
        /// AlwaysShowBackButton keeps the region mounted even when the button itself is hidden.
        /// </summary>
        private bool ShouldMountBackRegion => ShouldShowBackButton || AlwaysShowBackButton;

        /// <summary>
        /// The visible or hidden class follows the desired state at once, while
        /// _isBackRegionMounted lags behind to let the hide transition play.
        /// </summary>
        private string BackRegionClass => CombineClass(
            "sx-navbar-back-region",
            ShouldMountBackRegion ? "sx-navbar-back-region--visible" : "sx-navbar-back-region--hidden");

        /// <summary>
        /// When the region is needed, any pending unmount is cancelled and the region mounts at
        /// once, with a measurement requested only if it was not already mounted. When it is not
        /// needed and is still mounted, a delayed unmount is scheduled.
        /// </summary>
        private void UpdateBackRegionMountState()
        {
            if (ShouldMountBackRegion)
            {
                _backRegionUnmountCts?.Cancel();
                _backRegionUnmountCts?.Dispose();
                _backRegionUnmountCts = null;

                if (!_isBackRegionMounted)
                {
                    _isBackRegionMounted = true;
                    _triggerUpdate = true;
                }
                return;
            }

            if (!_isBackRegionMounted)
                return;

            ScheduleBackRegionUnmount();
        }

        /// <summary>
        /// At most one unmount is pending. Further calls return early, so the delay counts from the
        /// first hide.
        /// </summary>
        private void ScheduleBackRegionUnmount()
        {
            if (_backRegionUnmountCts != null)
                return;

            var cts = new CancellationTokenSource();
            _backRegionUnmountCts = cts;
            _ = UnmountBackRegionAfterTransitionAsync(cts.Token);
        }

        /// <summary>
        /// A cancelled delay just returns. After the 180 ms, the check runs on the renderer context
        /// and unmounts only if the region is still unwanted and this task's token still belongs to
        /// the current source, which guards against a show that arrived after the delay ended.
        /// </summary>
        private async Task UnmountBackRegionAfterTransitionAsync(CancellationToken cancellationToken)
        {
            try
            {
                await Task.Delay(BackRegionTransitionDelay, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            await InvokeAsync(() =>
            {
                if (!ShouldMountBackRegion && _backRegionUnmountCts?.Token == cancellationToken)
                {
                    _isBackRegionMounted = false;
                    _backRegionUnmountCts.Dispose();
                    _backRegionUnmountCts = null;
                    _triggerUpdate = true;
                    StateHasChanged();
                }
            });
        }

        /// <summary>
        /// On a global page, this switches to "main". Otherwise, a consumer handler takes
        /// precedence over the app stack's GoHome. With neither, nothing happens.
        /// </summary>
        private async Task HandleGoHome()
        {
            if (IsGlobalPage)
            {
                await GlobalPages.RequestSwitchToAsync("main");
            }
            else if (OnNavigateHome.HasDelegate)
            {
                await OnNavigateHome.InvokeAsync();
            }
            else if (EnableAppStack)
            {
                Navigator.GoHome();
            }
        }

        /// <summary>
        /// Closes whichever global page is currently active.
        /// </summary>
        private async Task HandleCloseGlobalPage()
        {
            await GlobalPages.RequestCloseAsync(GlobalPages.ActivePageId);
        }

        /// <summary>
        /// The work is synchronous, so a completed task is returned to fit the async handler shape.
        /// </summary>
        private Task HandleFloatGlobalPage()
        {
            GlobalPages.FloatActivePage();
            return Task.CompletedTask;
        }

        /// <summary>
        /// A consumer OnBack handler overrides the navigator. Without either, the click does
        /// nothing.
        /// </summary>
        private async Task HandleBack()
        {
            if (OnBack.HasDelegate)
            {
                await OnBack.InvokeAsync();
            }
            else if (EnableAppStack)
            {
                Navigator.GoBack();
            }
        }

        /// <summary>
        /// Passes the first history route, the back label, the title and the fixed key
        /// "navbar.back" to SxIconColorKey.From. The route is null when there is no history.
        /// </summary>
        private string? GetBackIconColorKey()
        {
            return SxIconColorKey.From(BackHistory?.FirstOrDefault()?.Route, BackLabel, TitleText, "navbar.back");
        }

        /// <summary>
        /// Event handlers are detached first so no late callback re-renders this instance. The
        /// script is disposed only if the reference was created on the first render, and failures
        /// are ignored because the script side may already be gone. The reference is released
        /// afterward.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            Navigator.Changed -= OnNavigationStateChanged;
            if (_assistant != null)
                _assistant.Changed -= OnAssistantChanged;
            _backRegionUnmountCts?.Cancel();
            _backRegionUnmountCts?.Dispose();
            if (_objRef != null)
            {
                try { await JSRuntime.InvokeVoidAsync("sx_navbar.dispose", _rootEl); } catch { }
                _objRef.Dispose();
            }
        }
    }
}
