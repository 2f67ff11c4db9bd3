using System.Collections.Generic;
using System.Linq;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Services;
using BrinoRex.Core.Discovery;

namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// Global capability bundle exposing every app / entry-point reachable from
/// the discovery page.
///
/// Adapters read this list when narrating "the available apps" so the model
/// can advertise them with <c>list-discovered-apps</c> /
/// <c>available-discovered-apps</c>.
///
/// The provider tree under <see cref="IDiscoveryGroupProvider"/> /
/// <see cref="IDiscoveryAppTileProvider"/> is the single source of truth, so
/// new feature areas only need to register a tile provider to show up here.
/// </summary>
[SxAgentObject("App Discovery", Name = "appDiscovery", Description = "Global app and entry-point discovery capability bundle.")]
public sealed class DiscoveryAgentCapabilities
{
    /// <summary>
    /// Shared by the state and the action below so both are grouped under one capability domain.
    /// </summary>
    internal const string DiscoveryDomain = "discovery";

    private readonly IEnumerable<IDiscoveryGroupProvider> _groupProviders;
    private readonly IEnumerable<IDiscoveryAppTileProvider> _appTileProviders;

    public DiscoveryAgentCapabilities(
        IEnumerable<IDiscoveryGroupProvider> groupProviders,
        IEnumerable<IDiscoveryAppTileProvider> appTileProviders)
    {
        _groupProviders = groupProviders ?? throw new System.ArgumentNullException(nameof(groupProviders));
        _appTileProviders = appTileProviders ?? throw new System.ArgumentNullException(nameof(appTileProviders));
    }

    /// <summary>
    /// Recomputed on every read, so tiles from providers registered later appear without a restart;
    /// an empty provider set yields an empty string.
    /// </summary>
    [SxAgentState("List of currently discovered app / entry-point names",
        Name = "available-discovered-apps", Domain = DiscoveryDomain)]
    public string AvailableDiscoveredApps =>
        string.Join(", ", EnumerateTiles().Select(t => t.Label));

    /// <summary>
    /// Returns a materialized list, so callers get a snapshot rather than re-running the providers
    /// on each enumeration.
    /// </summary>
    [SxAgentAction("List the apps / entry points registered on the discovery page (read-only)",
        Name = "list-discovered-apps", Domain = DiscoveryDomain, ReadOnly = true)]
    public IReadOnlyList<DiscoveredAppSummary> ListDiscoveredApps() =>
        EnumerateTiles().Select(t => new DiscoveredAppSummary(t.Label, t.Href, t.GroupTitle, t.Key)).ToList();

    /// <summary>
    /// Walks every <see cref="IDiscoveryGroupProvider"/> and then every
    /// <see cref="IDiscoveryAppTileProvider"/>, each ordered by its provider order.
    /// </summary>
    private IEnumerable<(string Label, string Href, string? GroupTitle, string Key)> EnumerateTiles()
    {
        // Grouped tiles always come before ungrouped ones, regardless of provider Order values;
        // equal Order values keep registration order because OrderBy is stable.
        foreach (var group in _groupProviders.OrderBy(p => p.Order).SelectMany(p => p.GetGroups()))
        {
            foreach (var tile in group.Items)
            {
                yield return (tile.Label, tile.Href, group.Title, tile.Key);
            }
        }

        // Tiles from app-tile providers carry no group, so GroupTitle is null for them.
        foreach (var tile in _appTileProviders.OrderBy(p => p.Order).SelectMany(p => p.GetTiles()))
        {
            yield return (tile.Label, tile.Href, null, tile.Key);
        }
    }

    public sealed record DiscoveredAppSummary(string Label, string Href, string? GroupTitle, string Key);
}
