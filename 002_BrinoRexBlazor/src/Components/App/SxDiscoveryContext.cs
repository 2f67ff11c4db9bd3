using BrinoRex.Core.Discovery;

namespace BrinoRex.Blazor.Components.App;

/// <summary>
/// Context for a discovery tile override cell.
/// </summary>
public sealed record SxDiscoveryTileContext(
    DiscoveryGroup Group,
    DiscoveryTile Tile,
    int GroupIndex,
    int TileIndex,
    string GroupKey,
    string TileKey);

/// <summary>
/// Context for a discovery group override cell.
/// </summary>
public sealed record SxDiscoveryGroupContext(
    DiscoveryGroup Group,
    int GroupIndex,
    string GroupKey);
