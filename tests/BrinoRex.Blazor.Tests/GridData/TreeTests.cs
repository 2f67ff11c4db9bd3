/*
 * Renders the SxTree component through bUnit and drives it by role attributes and CSS classes. The
 * tests check that a chevron click expands a node, that a click or Enter reports selection through
 * OnSelectedChange, that a disabled item raises nothing, and that item actions render once per
 * item. Each test collects callback ids in a local list and compares the whole sequence, so an
 * extra or repeated event fails the test.
 */
using BrinoRex.Blazor.Components;
using Bunit;
using Xunit;
using static BrinoRex.Blazor.Components.SxTree;

namespace BrinoRex.Blazor.Tests.GridData;

public class TreeTests : GridDataTestContext
{
    [Fact]
    public void Tree_expands_a_node_and_selects_a_child_but_not_a_disabled_one()
    {
        // Records every id passed to OnSelectedChange, in order.
        var selected = new List<string>();
        var items = new[]
        {
            new SxTreeItemData
            {
                Id = "fruit", Text = "Fruit",
                Children = [new() { Id = "apple", Text = "Apple" }, new() { Id = "pear", Text = "Pear", Disabled = true }]
            },
            new SxTreeItemData { Id = "veg", Text = "Vegetables" },
        };
        var cut = Render<SxTree>(p => p
            .Add(x => x.Items, items)
            .Add(x => x.OnSelectedChange, i => selected.Add(i.Id)));

        // Only the two top-level items render before expansion, because children stay out of the
        // DOM until their parent is expanded.
        Assert.Equal(2, cut.FindAll("[role=treeitem]").Count);
        // Find returns the first match, so this clicks the chevron of the first top-level item,
        // "fruit".
        cut.Find("[role=treeitem] .sx-tree-item__chevron").Click();

        // Two top-level items plus two children gives 4. WaitForAssertion retries because the
        // re-render may land after the click.
        cut.WaitForAssertion(() => Assert.Equal(4, cut.FindAll("[role=treeitem]").Count));
        Assert.Equal("true", cut.Find("[role=treeitem]").GetAttribute("aria-expanded"));
        cut.FindAll("[role=treeitem]").Single(e => e.QuerySelector(".sx-tree-item__text")!.TextContent.Contains("Apple")).Click();
        // Clicking the disabled child must not raise OnSelectedChange, which the next assertion
        // checks.
        cut.FindAll("[role=treeitem]").Single(e => e.QuerySelector(".sx-tree-item__text")!.TextContent.Contains("Pear")).Click();

        Assert.Equal(new[] { "apple" }, selected);
        // The chosen item becomes the tree's one tab stop.
        cut.WaitForAssertion(() => Assert.Equal("0",
            cut.FindAll("[role=treeitem]").Single(e => e.QuerySelector(".sx-tree-item__text")!.TextContent.Contains("Apple")).GetAttribute("tabindex")));
    }

    [Fact]
    public void Enter_on_a_child_selects_that_child_and_not_its_parents()
    {
        var selected = new List<string>();
        var items = new[]
        {
            new SxTreeItemData
            {
                Id = "docs", Text = "Documents", IsExpanded = true,
                Children = [new() { Id = "pics", Text = "Pictures", IsExpanded = true, Children = [new() { Id = "cat", Text = "cat.png" }] }]
            },
        };
        var cut = Render<SxTree>(p => p
            .Add(x => x.Items, items)
            .Add(x => x.OnSelectedChange, i => selected.Add(i.Id)));

        // Both ancestors are expanded up front, so the grandchild is already rendered and the
        // Enter key reaches it directly.
        cut.FindAll("[role=treeitem]").Single(e => e.QuerySelector(".sx-tree-item__text")!.TextContent == "cat.png").KeyDown("Enter");

        // A single entry shows that the key event did not also select the parents.
        Assert.Equal(new[] { "cat" }, selected);
    }

    [Fact]
    public void Tree_shows_item_actions_after_the_icon_by_default()
    {
        var cut = Render<SxTree>(p => p
            .Add(x => x.Items, new[] { new SxTreeItemData { Id = "docs", Text = "Documents", Icon = "folder" }, new SxTreeItemData { Id = "pics", Text = "Pictures" } })
            .Add(x => x.ItemActions, i => b => b.AddContent(0, "Share " + i.Text)));

        // Both items get the after-icon actions class, including the one with no Icon, so this
        // placement is the default either way.
        Assert.Equal(new[] { "Share Documents", "Share Pictures" }, cut.FindAll(".sx-tree-item__actions--after-icon").Select(a => a.TextContent));
    }
}
