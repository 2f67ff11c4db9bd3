namespace BrinoRex.Core.Discovery;

/// <summary>One entry point on the discovery page: where it goes, its icon and label.</summary>
public sealed record DiscoveryTile(string Href, string Icon, string Label, string Key);

/// <summary>A titled group of discovery tiles.</summary>
public sealed record DiscoveryGroup(string Title, string Icon, IReadOnlyList<DiscoveryTile> Items, string Key);

/// <summary>Contributes groups to the discovery page; lower <see cref="Order"/> comes first.</summary>
public interface IDiscoveryGroupProvider
{
    int Order { get; }

    IReadOnlyList<DiscoveryGroup> GetGroups();
}

/// <summary>Contributes app tiles (gathered into the page's app group); lower <see cref="Order"/> comes first.</summary>
public interface IDiscoveryAppTileProvider
{
    int Order { get; }

    IReadOnlyList<DiscoveryTile> GetTiles();
}
