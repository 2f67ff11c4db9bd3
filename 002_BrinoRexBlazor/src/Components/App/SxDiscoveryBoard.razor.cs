/*
 * Renders a discovery board of cards, one per discovery group, each holding a grid of tile
 * buttons. Groups come from the registered providers sorted by Order, then from the Groups
 * parameter, and app tiles are then merged into an "apps" group. Card, group, action and tile
 * slots are placed among these by index, and the whole layout is rebuilt on every render. Clicking
 * a tile runs a chain of navigation fallbacks that stops at the first one that handles the href.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Services;
using BrinoRex.Core.Discovery;
using BrinoRex.Core.Icons;

namespace BrinoRex.Blazor.Components.App;

/// <summary>
/// Discovery landing board for app shell pages.
/// </summary>
public class SxDiscoveryBoard : LocalizedComponentBase
{
    /// <summary>
    /// Gets or sets the service provider used to resolve optional app services.
    /// </summary>
    [Inject]
    private IServiceProvider ServiceProvider { get; set; } = default!;

    /// <summary>
    /// Gets or sets the Blazor navigation manager.
    /// </summary>
    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    /// <summary>
    /// Gets or sets the registered app tile providers.
    /// </summary>
    [Inject]
    private IEnumerable<IDiscoveryAppTileProvider> AppTileProviders { get; set; } = [];

    /// <summary>
    /// Gets or sets the registered room/dashboard discovery providers.
    /// </summary>
    [Inject]
    private IEnumerable<IDiscoveryGroupProvider> Providers { get; set; } = [];

    /// <summary>
    /// Gets or sets explicitly supplied discovery groups.
    /// </summary>
    [Parameter]
    public IReadOnlyList<DiscoveryGroup>? Groups { get; set; }

    /// <summary>
    /// Gets or sets index-aware card slots.
    /// </summary>
    [Parameter]
    public IReadOnlyList<SxDiscoveryCardSlot>? CardSlots { get; set; }

    /// <summary>
    /// Gets or sets index-aware group slots.
    /// </summary>
    [Parameter]
    public IReadOnlyList<SxDiscoveryGroupSlot>? GroupSlots { get; set; }

    /// <summary>
    /// Gets or sets index-aware action slots.
    /// </summary>
    [Parameter]
    public IReadOnlyList<SxDiscoveryActionSlot>? ActionSlots { get; set; }

    /// <summary>
    /// Gets or sets index-aware tile slots.
    /// </summary>
    [Parameter]
    public IReadOnlyList<SxDiscoveryTileSlot>? TileSlots { get; set; }

    /// <summary>
    /// Gets or sets header actions for each discovery card.
    /// </summary>
    [Parameter]
    public RenderFragment<SxDiscoveryGroupContext>? CardHeaderActions { get; set; }

    /// <summary>
    /// Gets or sets an explicit navigation callback.
    /// </summary>
    [Parameter]
    public EventCallback<string?> OnNavigate { get; set; }

    /// <summary>
    /// Gets or sets the app shell navigation context when one is available.
    /// </summary>
    [CascadingParameter]
    private SxAppShellNavigationContext? ShellNavigation { get; set; }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-discovery-board");
        builder.AddAttribute(2, "brinorex-blazor");

        // Card entries are rebuilt on every render, so providers' GetGroups and GetTiles run each
        // time the board renders.
        foreach (var entry in GetCardEntries())
        {
            if (entry.CardSlot is not null)
            {
                // A card slot's content stands in for a whole card; it gets no SxCard wrapper,
                // header or grid.
                builder.AddContent(3, entry.CardSlot.Content);
            }
            else if (entry.Group is not null && entry.GroupContext is not null)
            {
                builder.OpenComponent<SxCard>(4);
                builder.AddComponentParameter(5, "Header", RenderHeader(entry.GroupContext));
                builder.AddComponentParameter(6, "Class", "sx-discovery-card");
                builder.AddComponentParameter(7, "Width", "100%");
                // The grid lambda captures this loop's entry, so each card renders only the
                // actions of its own group context.
                builder.AddAttribute(8, "ChildContent", (RenderFragment)(gridBuilder =>
                {
                    gridBuilder.OpenElement(9, "div");
                    gridBuilder.AddAttribute(10, "class", "sx-discovery-grid");
                    gridBuilder.AddAttribute(11, "brinorex-blazor");

                    foreach (var item in GetActionEntries(entry.GroupContext))
                    {
                        if (item.ActionSlot is not null)
                        {
                            // Action slots receive the group context, not a tile context, because
                            // they have no tile of their own.
                            gridBuilder.AddContent(12, item.ActionSlot.Content(entry.GroupContext));
                        }
                        else if (item.Tile is not null && item.TileContext is not null)
                        {
                            gridBuilder.OpenComponent<SxTileButton>(13);
                            gridBuilder.AddComponentParameter(14, "Icon", item.Tile.Icon);
                            gridBuilder.AddComponentParameter(15, "Label", item.Tile.Label);
                            gridBuilder.AddComponentParameter(16, "LabelLines", 2);
                            gridBuilder.AddComponentParameter(17, "Size", TileButtonSize.Small);
                            gridBuilder.AddComponentParameter(18, "Variant", TileButtonVariant.Filled);
                            gridBuilder.AddComponentParameter(19, "IconVariant", IconStyle.Solid);
                            gridBuilder.AddComponentParameter(20, "Colorful", IconColorfulMode.Always);
                            // The tile key is the href when one is set, so tiles sharing an href
                            // also share a color seed.
                            gridBuilder.AddComponentParameter(21, "ColorSeed", item.TileContext.TileKey);
                            gridBuilder.AddComponentParameter(22, "Class", "sx-discovery-tile");
                            gridBuilder.AddComponentParameter(23, "OnClick",
                                EventCallback.Factory.Create<MouseEventArgs>(this, _ => Navigate(item.Tile)));
                            gridBuilder.CloseComponent();
                        }
                    }

                    gridBuilder.CloseElement();
                }));
                builder.CloseComponent();
            }
        }

        builder.CloseElement();
    }

    private RenderFragment RenderHeader(SxDiscoveryGroupContext context)
    {
        return builder =>
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "sx-discovery-card-header");
            builder.OpenElement(2, "span");
            builder.AddAttribute(3, "class", "sx-discovery-card-title");
            builder.AddContent(4, context.Group.Title);
            builder.CloseElement();

            // The actions container is emitted only when a header actions fragment is supplied, so
            // cards without it have no empty actions div.
            if (CardHeaderActions is not null)
            {
                builder.OpenElement(5, "div");
                builder.AddAttribute(6, "class", "sx-discovery-card-actions");
                builder.AddContent(7, CardHeaderActions(context));
                builder.CloseElement();
            }

            builder.CloseElement();
        };
    }

    /// <summary>
    /// Order matters: provider groups first (OrderBy is stable, so providers with equal Order keep
    /// registration order), then explicit Groups, then the app group merge, which searches this
    /// combined list.
    /// </summary>
    private IReadOnlyList<DiscoveryGroup> GetMergedGroups()
    {
        var fromProviders = Providers
            .OrderBy(p => p.Order)
            .SelectMany(p => p.GetGroups())
            .ToList();

        if (Groups is not null && Groups.Count > 0)
        {
            fromProviders.AddRange(Groups);
        }

        AddAppGroup(fromProviders);

        return fromProviders;
    }

    /// <summary>
    /// Merges all app tiles into the group keyed "apps", or adds such a group when none exists;
    /// when no provider yields a tile, the list is left unchanged.
    /// </summary>
    private void AddAppGroup(List<DiscoveryGroup> groups)
    {
        var appTiles = AppTileProviders
            .OrderBy(provider => provider.Order)
            .SelectMany(provider => provider.GetTiles())
            .ToArray();

        if (appTiles.Length == 0)
        {
            return;
        }

        // The "apps" match is ordinal and case-sensitive, and FindIndex takes the first match if
        // several groups share the key.
        var appsGroupIndex = groups.FindIndex(group =>
            string.Equals(group.Key, "apps", StringComparison.Ordinal));

        if (appsGroupIndex >= 0)
        {
            var group = groups[appsGroupIndex];
            // The record `with` copy replaces the list element; the app tiles are appended after
            // the group's existing items.
            groups[appsGroupIndex] = group with { Items = group.Items.Concat(appTiles).ToArray() };
            return;
        }

        var systemGroupIndex = groups.FindLastIndex(group => string.Equals(group.Key, "system", StringComparison.Ordinal));
        // The new group goes just before the last "system" group, or at the end when there is
        // none; for example, keys [rooms, system] become [rooms, apps, system].
        var insertIndex = systemGroupIndex >= 0 ? systemGroupIndex : groups.Count;
        // The created group uses a localized title, the "grip" icon and the key "apps".
        groups.Insert(insertIndex, new DiscoveryGroup(L["Discovery.Apps"], "grip", appTiles, "apps"));
    }

    /// <summary>
    /// Interleaves slotted cards with the merged groups by position; with three groups, a slot at
    /// index 1 and another at index 5 give [g0, slot, g1, g2, slot5].
    /// </summary>
    private IReadOnlyList<DiscoveryCardEntry> GetCardEntries()
    {
        var groups = GetMergedGroups();
        var slots = new List<SlottedCardEntry>();
        // Negative slot indices are clamped to 0 so those slots land before the first group.
        slots.AddRange((CardSlots ?? []).Select(slot =>
            new SlottedCardEntry(NormalizeIndex(slot.Index), slot.Order, new DiscoveryCardEntry(slot))));
        slots.AddRange((GroupSlots ?? []).Select(slot =>
        {
            // A group slot without a key gets "group-{index}" from its slot index, which can equal
            // the fallback key of a merged group at the same position, so keyed action and tile
            // slots would then match both cards.
            var groupKey = GetGroupKey(slot.Group, NormalizeIndex(slot.Index));
            return new SlottedCardEntry(NormalizeIndex(slot.Index), slot.Order,
                new DiscoveryCardEntry(slot.Group, new SxDiscoveryGroupContext(slot.Group, NormalizeIndex(slot.Index), groupKey)));
        }));

        // Slots sort by Index, then by Order; ties keep insertion order, so card slots precede
        // group slots with the same Index and Order.
        var slotsByIndex = slots
            .OrderBy(slot => slot.Index)
            .ThenBy(slot => slot.Order)
            .ToList();

        var entries = new List<DiscoveryCardEntry>();
        for (var groupIndex = 0; groupIndex < groups.Count; groupIndex++)
        {
            // Slots whose index equals a group's position are placed before that group.
            entries.AddRange(slotsByIndex.Where(slot => slot.Index == groupIndex).Select(slot => slot.Entry));

            var group = groups[groupIndex];
            var groupKey = GetGroupKey(group, groupIndex);
            entries.Add(new DiscoveryCardEntry(group, new SxDiscoveryGroupContext(group, groupIndex, groupKey)));
        }

        // Slots at or past the group count are appended after the last group, still in sorted
        // order; with no groups, every slot ends up here.
        entries.AddRange(slotsByIndex.Where(slot => slot.Index >= groups.Count).Select(slot => slot.Entry));

        return entries;
    }

    /// <summary>
    /// Builds a card's grid the same way as the cards: action and tile slots are kept only when
    /// their GroupKey equals this group's key (ordinal), then placed before the tile at their index
    /// or after the last tile.
    /// </summary>
    private IReadOnlyList<DiscoveryActionEntry> GetActionEntries(SxDiscoveryGroupContext groupContext)
    {
        var tiles = groupContext.Group.Items;
        var slots = new List<SlottedActionEntry>();
        slots.AddRange((ActionSlots ?? [])
            .Where(slot => string.Equals(slot.GroupKey, groupContext.GroupKey, StringComparison.Ordinal))
            .Select(slot => new SlottedActionEntry(NormalizeIndex(slot.Index), slot.Order, new DiscoveryActionEntry(slot))));
        slots.AddRange((TileSlots ?? [])
            .Where(slot => string.Equals(slot.GroupKey, groupContext.GroupKey, StringComparison.Ordinal))
            .Select(slot =>
            {
                var index = NormalizeIndex(slot.Index);
                // A slotted tile's context uses the clamped slot index as its tile index, not its
                // final position in the grid.
                var tileContext = new SxDiscoveryTileContext(
                    groupContext.Group,
                    slot.Tile,
                    groupContext.GroupIndex,
                    index,
                    groupContext.GroupKey,
                    GetTileKey(slot.Tile, index));
                return new SlottedActionEntry(index, slot.Order, new DiscoveryActionEntry(slot.Tile, tileContext));
            }));

        var slotsByIndex = slots
            .OrderBy(slot => slot.Index)
            .ThenBy(slot => slot.Order)
            .ToList();

        var entries = new List<DiscoveryActionEntry>();
        for (var tileIndex = 0; tileIndex < tiles.Count; tileIndex++)
        {
            entries.AddRange(slotsByIndex.Where(slot => slot.Index == tileIndex).Select(slot => slot.Entry));

            var tile = tiles[tileIndex];
            var context = new SxDiscoveryTileContext(
                groupContext.Group,
                tile,
                groupContext.GroupIndex,
                tileIndex,
                groupContext.GroupKey,
                GetTileKey(tile, tileIndex));
            entries.Add(new DiscoveryActionEntry(tile, context));
        }

        entries.AddRange(slotsByIndex.Where(slot => slot.Index >= tiles.Count).Select(slot => slot.Entry));

        return entries;
    }

    /// <summary>
    /// Blank hrefs do nothing; otherwise the first available handler wins: the OnNavigate callback,
    /// a primary shell route, the cascading shell navigation, then the NavigationManager.
    /// </summary>
    private async Task Navigate(DiscoveryTile tile)
    {
        var href = tile.Href;
        if (string.IsNullOrWhiteSpace(href))
        {
            return;
        }

        if (OnNavigate.HasDelegate)
        {
            await OnNavigate.InvokeAsync(href);
            return;
        }

        if (await TryNavigatePrimaryShellRouteAsync(href))
        {
            return;
        }

        if (ShellNavigation is not null)
        {
            await ShellNavigation.NavigateAsync(new SxAppShellNavigateRequest
            {
                Href = href
            });
            return;
        }

        Navigation.NavigateTo(href, forceLoad: false);
    }

    /// <summary>
    /// Returns false only when no route registry is registered or it has no primary route for the
    /// href, letting the caller fall back; a true result means the click is handled.
    /// </summary>
    private async Task<bool> TryNavigatePrimaryShellRouteAsync(string href)
    {
        if (ServiceProvider.GetService(typeof(ISxAppShellRouteRegistry)) is not ISxAppShellRouteRegistry routeRegistry ||
            !routeRegistry.TryGetPrimaryNavigationRoute(href, out var primaryNavigation) ||
            primaryNavigation is null)
        {
            return false;
        }

        // When global pages are open and refuse to close while the active page is not "main",
        // navigation stops but still reports handled; if the active page is "main", navigation
        // goes ahead.
        if (ServiceProvider.GetService(typeof(IGlobalPageService)) is IGlobalPageService globalPages &&
            globalPages.HasGlobalPages &&
            !await globalPages.RequestCloseAllAsync() &&
            !string.Equals(globalPages.ActivePageId, "main", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The href is also used as the tab key, and browser sync is forced for this route.
        await primaryNavigation.NavigateAsync(new SxAppShellNavigateRequest
        {
            Href = href,
            TabKey = href,
            ForceBrowserSync = true
        });
        return true;
    }

    /// <summary>
    /// Slot entries leave Group and GroupContext null, so rendering checks CardSlot first and only
    /// uses the group fields when no slot is set.
    /// </summary>
    private sealed record DiscoveryCardEntry(DiscoveryGroup Group, SxDiscoveryGroupContext GroupContext, SxDiscoveryCardSlot? CardSlot)
    {
        public DiscoveryCardEntry(DiscoveryGroup group, SxDiscoveryGroupContext context)
            : this(group, context, null)
        {
        }

        public DiscoveryCardEntry(SxDiscoveryCardSlot slot)
            : this(null!, null!, slot)
        {
        }
    }

    /// <summary>
    /// Same shape as the card entry: an action slot entry has null Tile and TileContext, and
    /// rendering checks ActionSlot first.
    /// </summary>
    private sealed record DiscoveryActionEntry(DiscoveryTile Tile, SxDiscoveryTileContext TileContext, SxDiscoveryActionSlot? ActionSlot)
    {
        public DiscoveryActionEntry(DiscoveryTile tile, SxDiscoveryTileContext context)
            : this(tile, context, null)
        {
        }

        public DiscoveryActionEntry(SxDiscoveryActionSlot slot)
            : this(null!, null!, slot)
        {
        }
    }

    /// <summary>
    /// Pairs an entry with its clamped index and Order so slots can be sorted before being placed.
    /// </summary>
    private sealed record SlottedCardEntry(int Index, int Order, DiscoveryCardEntry Entry);
    private sealed record SlottedActionEntry(int Index, int Order, DiscoveryActionEntry Entry);

    /// <summary>
    /// A blank group key falls back to its position, so the third group without a key gets
    /// "group-2".
    /// </summary>
    private static string GetGroupKey(DiscoveryGroup group, int groupIndex)
    {
        return string.IsNullOrWhiteSpace(group.Key) ? $"group-{groupIndex}" : group.Key!;
    }

    /// <summary>
    /// A tile's href takes priority over its key; with neither, the fallback is its position, such
    /// as "tile-0".
    /// </summary>
    private static string GetTileKey(DiscoveryTile tile, int tileIndex)
    {
        if (string.IsNullOrWhiteSpace(tile.Href))
        {
            return string.IsNullOrWhiteSpace(tile.Key) ? $"tile-{tileIndex}" : tile.Key!;
        }

        return tile.Href;
    }

    /// <summary>
    /// Clamps negative indices to zero, so -5 becomes 0, while large values pass through and are
    /// handled as past-the-end positions.
    /// </summary>
    private static int NormalizeIndex(int index) => Math.Max(0, index);
}
