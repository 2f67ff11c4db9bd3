/*
 * Tests cover two components. SxTreeSelect renders only expanded children and ignores clicks on
 * disabled nodes. SxQueryBuilder adds a rule on its first field, clears it, reports both changes,
 * and disables Add rule when it has no fields.
 */
using BrinoRex.Blazor.Components;
using Bunit;
using Xunit;

namespace BrinoRex.Blazor.Tests.GridData;

public class TreeAndFilterEditorTests : GridDataTestContext
{
    [Fact]
    public void TreeSelect_selects_a_child_and_ignores_a_disabled_node()
    {
        var chosen = new List<string>();
        var cut = Render<SxTreeSelect>(p => p
            .Add(x => x.Open, true)
            .Add(x => x.CloseOnSelect, false)
            .Add(x => x.Items, new[]
            {
                new SxTreeSelectItem
                {
                    Id = "fruit", Text = "Fruit", Expanded = true,
                    Children = [new() { Id = "apple", Text = "Apple" }, new() { Id = "pear", Text = "Pear", Disabled = true }]
                },
                new SxTreeSelectItem { Id = "veg", Text = "Vegetables", Children = [new() { Id = "leek", Text = "Leek" }] },
            })
            .Add(x => x.SelectedIdChanged, id => chosen.Add(id)));

        var options = cut.FindAll(".sx-tree-select__option");
        Assert.Equal(4, options.Count); // Vegetables is collapsed, so Leek is not shown
        options.Single(o => o.TextContent.Contains("Apple")).Click();
        // The options are found again because the first click re-renders the list.
        cut.FindAll(".sx-tree-select__option").Single(o => o.TextContent.Contains("Pear")).Click();

        // The disabled Pear raised no SelectedIdChanged.
        Assert.Equal(new[] { "apple" }, chosen);
    }

    [Fact]
    public void QueryBuilder_adds_a_rule_on_the_first_field_and_clears_it()
    {
        var changes = new List<int>();
        SxDataFilterGroup? last = null;
        var cut = Render<SxQueryBuilder>(p => p
            .Add(x => x.Fields, new[]
            {
                new SxDataFilterField { Key = "Price", Label = "Price", Type = SxDataFilterFieldType.Number },
                new SxDataFilterField { Key = "Name", Label = "Name", Type = SxDataFilterFieldType.Text },
            })
            .Add(x => x.OnFilterChanged, g => { last = g; changes.Add(g!.Rules.Count); }));

        cut.FindAll("button").Single(b => b.TextContent.Contains("Add rule")).Click();
        // The new rule targets Price, the first field listed.
        Assert.Equal("Price", Assert.Single(last!.Rules).FieldKey);
        cut.FindAll("button").Single(b => b.TextContent.Contains("Clear")).Click();
        // OnFilterChanged reports the rule count after each change: 1 after adding, 0 after
        // clearing.
        Assert.Equal(new[] { 1, 0 }, changes);

        // Without fields there is nothing a rule could target, so Add rule stays disabled.
        var noFields = Render<SxQueryBuilder>();
        Assert.True(noFields.FindAll("button").Single(b => b.TextContent.Contains("Add rule")).HasAttribute("disabled"));
    }
}
