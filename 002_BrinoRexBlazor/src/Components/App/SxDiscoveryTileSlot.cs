/*
 * Places a discovery tile at an index, in an optional group.
 */
using BrinoRex.Core.Discovery;

namespace BrinoRex.Blazor.Components.App;

public sealed record SxDiscoveryTileSlot(
    string? GroupKey,
    int Index,
    DiscoveryTile Tile,
    int Order = 0,
    string? Key = null);
