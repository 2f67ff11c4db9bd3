using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Components.App;
using BrinoRex.Core.Discovery;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrinoRex.Blazor.Tests.DesktopApp;

public class DiscoveryAndGalleryTests : DesktopAppTestContext
{
    private sealed class Groups(int order, params DiscoveryGroup[] groups) : IDiscoveryGroupProvider
    {
        public int Order => order;
        public IReadOnlyList<DiscoveryGroup> GetGroups() => groups;
    }

    private sealed class Apps(params DiscoveryTile[] tiles) : IDiscoveryAppTileProvider
    {
        public int Order => 0;
        public IReadOnlyList<DiscoveryTile> GetTiles() => tiles;
    }

    private static DiscoveryGroup Group(string key, params DiscoveryTile[] tiles) => new(key.ToUpperInvariant(), "folder", tiles, key);

    [Fact]
    public void Discovery_board_orders_provider_groups_absorbs_app_tiles_and_navigates_from_a_tile()
    {
        Services.AddSingleton<IDiscoveryGroupProvider>(new Groups(2, Group("tools", new DiscoveryTile("/tools/grep", "magnifying-glass", "Grep", "grep"))));
        Services.AddSingleton<IDiscoveryGroupProvider>(new Groups(1, Group("apps", new DiscoveryTile("/mail", "envelope", "Mail", "mail"))));
        Services.AddSingleton<IDiscoveryAppTileProvider>(new Apps(new DiscoveryTile("/notes", "note-sticky", "Notes", "notes")));
        string? navigated = null;

        var cut = Render<SxDiscoveryBoard>(p => p
            .Add(x => x.Groups, [Group("extra", new DiscoveryTile("", "ban", "Inert", "inert"))])
            .Add(x => x.OnNavigate, href => navigated = href));

        Assert.Equal(["APPS", "TOOLS", "EXTRA"], cut.FindAll(".sx-discovery-card-title").Select(t => t.TextContent.Trim()));
        Assert.Equal(4, cut.FindAll(".sx-discovery-tile").Count);

        cut.FindAll(".sx-discovery-tile").Last().Click();
        Assert.Null(navigated);
        cut.FindAll(".sx-discovery-tile")[1].Click();
        Assert.Equal("/notes", navigated);
    }
}
