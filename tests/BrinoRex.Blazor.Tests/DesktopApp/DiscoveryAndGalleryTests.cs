/*
 * Tests the discovery board and the task overview gallery, using in-test providers and task
 * builders. The board merges provider groups by Order, then the Groups parameter, and folds app
 * tiles from IDiscoveryAppTileProvider into those groups. Tile clicks are reported through
 * OnNavigate. The task overview renders one card per task and offers a stack button only when a
 * task has earlier entries. Enter and Escape on that button are routed separately from the card.
 */
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Components.App;
using BrinoRex.Core.Discovery;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrinoRex.Blazor.Tests.DesktopApp;

public class DiscoveryAndGalleryTests : DesktopAppTestContext
{
    /// <summary>
    /// A group provider with a fixed Order that returns the groups it was constructed with.
    /// </summary>
    private sealed class Groups(int order, params DiscoveryGroup[] groups) : IDiscoveryGroupProvider
    {
        public int Order => order;
        public IReadOnlyList<DiscoveryGroup> GetGroups() => groups;
    }

    /// <summary>
    /// An app tile provider with Order 0 that returns the tiles it was constructed with.
    /// </summary>
    private sealed class Apps(params DiscoveryTile[] tiles) : IDiscoveryAppTileProvider
    {
        public int Order => 0;
        public IReadOnlyList<DiscoveryTile> GetTiles() => tiles;
    }

    /// <summary>
    /// The title is the upper-cased key, so the rendered headings are easy to assert.
    /// </summary>
    private static DiscoveryGroup Group(string key, params DiscoveryTile[] tiles) => new(key.ToUpperInvariant(), "folder", tiles, key);

    [Fact]
    public void Discovery_board_orders_provider_groups_absorbs_app_tiles_and_navigates_from_a_tile()
    {
        // tools has Order 2 and apps Order 1, so apps is listed first, and the Groups parameter's
        // extra group follows both providers.
        Services.AddSingleton<IDiscoveryGroupProvider>(new Groups(2, Group("tools", new DiscoveryTile("/tools/grep", "magnifying-glass", "Grep", "grep"))));
        Services.AddSingleton<IDiscoveryGroupProvider>(new Groups(1, Group("apps", new DiscoveryTile("/mail", "envelope", "Mail", "mail"))));
        Services.AddSingleton<IDiscoveryAppTileProvider>(new Apps(new DiscoveryTile("/notes", "note-sticky", "Notes", "notes")));
        string? navigated = null;

        var cut = Render<SxDiscoveryBoard>(p => p
            .Add(x => x.Groups, [Group("extra", new DiscoveryTile("", "ban", "Inert", "inert"))])
            .Add(x => x.OnNavigate, href => navigated = href));

        // There are four tiles: grep, mail, the notes app tile and the inert one. Notes renders
        // second, next to mail.
        Assert.Equal(["APPS", "TOOLS", "EXTRA"], cut.FindAll(".sx-discovery-card-title").Select(t => t.TextContent.Trim()));
        Assert.Equal(4, cut.FindAll(".sx-discovery-tile").Count);

        // The last tile is the inert one with an empty href, so clicking it must not call
        // OnNavigate.
        cut.FindAll(".sx-discovery-tile").Last().Click();
        Assert.Null(navigated);
        cut.FindAll(".sx-discovery-tile")[1].Click();
        Assert.Equal("/notes", navigated);
    }

    /// <summary>
    /// Builds a task whose current route is the last one. Only the entry at the last index is
    /// flagged current, and the current index is routes.Length - 1, so three routes give index 2.
    /// </summary>
    private static SxTaskOverviewTask Task(string id, params string[] routes) => new(
        id, id.ToUpperInvariant(), null, "window", routes.LastOrDefault(), routes.Length - 1, DateTime.UtcNow,
        routes.Select((r, i) => new SxTaskOverviewEntry(id + i, i, r, r, "", "window", i == routes.Length - 1, false)).ToArray());

    [Fact]
    public void Task_overview_shows_a_card_per_task_and_activates_the_clicked_one()
    {
        string? activated = null;
        var cut = Render<SxTaskOverview>(p => p
            .Add(x => x.Tasks, [Task("mail", "/mail"), Task("docs", "/docs", "/docs/a", "/docs/b")])
            .Add(x => x.OnActivateTask, id => activated = id));

        Assert.Equal(2, cut.FindAll(".sx-task-card").Count);
        // Only a task with history beneath its current page offers its stack.
        Assert.Single(cut.FindAll(".sx-task-card__stack-button"));
        // Clicking the second card reports its id, docs.
        cut.FindAll(".sx-task-card")[1].Click();
        Assert.Equal("docs", activated);

        // With no Tasks, the overview shows its empty state once.
        var empty = Render<SxTaskOverview>();
        Assert.Single(empty.FindAll(".sx-task-overview__empty"));
    }

    [Fact]
    public void Task_overview_stack_button_keeps_enter_from_its_card_and_escape_still_closes_the_stack()
    {
        string? activated = null;
        var cut = Render<SxTaskOverview>(p => p
            .Add(x => x.Tasks, [Task("docs", "/docs", "/docs/a")])
            .Add(x => x.OnActivateTask, id => activated = id));

        // Enter on the stack button must not reach the card and activate the task.
        cut.Find(".sx-task-card__stack-button").KeyDown("Enter");
        Assert.Null(activated);

        // A click opens the stack, flagged by a class on the root, and Escape on the button closes
        // it again.
        cut.Find(".sx-task-card__stack-button").Click();
        Assert.Contains("sx-task-overview--stack-open", cut.Find(".sx-task-overview").ClassList);
        cut.Find(".sx-task-card__stack-button").KeyDown("Escape");
        Assert.DoesNotContain("sx-task-overview--stack-open", cut.Find(".sx-task-overview").ClassList);
    }
}
