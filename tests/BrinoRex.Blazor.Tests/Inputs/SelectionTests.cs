/*
 * Tests SxSelect<string> over three fruits: opening and picking an option, filtering as text is
 * typed, toggling options in multiple mode, and reordering with the keyboard. Several tests pass
 * Open set to true so the listbox renders without a click.
 */
using BrinoRex.Blazor.Components;
using Bunit;
using Microsoft.AspNetCore.Components.Web;
using Xunit;

namespace BrinoRex.Blazor.Tests.Inputs;

public class SelectionTests : InputsTestContext
{
    private static readonly string[] Fruits = { "Apple", "Banana", "Cherry" };

    [Fact]
    public async Task Select_opens_and_binds_the_clicked_option()
    {
        string? chosen = null;
        var cut = Render<SxSelect<string>>(p => p
            .Add(x => x.Label, "Fruit")
            .Add(x => x.Items, Fruits)
            .Add(x => x.ValueChanged, v => chosen = v));

        // The click on the container opens the listbox, so the options can be found.
        cut.Find(".sx-select-container").Click();
        await cut.FindAll("[role=option]")[1].ClickAsync(new MouseEventArgs());

        Assert.Equal("Banana", chosen);
        Assert.Equal("Banana", cut.Find(".sx-select-value-text").TextContent);
        // Picking an option in single-select mode closes the listbox.
        Assert.Empty(cut.FindAll("[role=listbox]"));
    }

    [Fact]
    public void Select_filters_options_as_typed_and_shows_the_empty_text_when_none_match()
    {
        var cut = Render<SxSelect<string>>(p => p
            .Add(x => x.Items, Fruits)
            .Add(x => x.Filterable, true)
            .Add(x => x.Open, true));

        // "an" occurs only in "Banana", so that is the one option left.
        cut.Find("input.sx-select-filter-input").Input("an");
        Assert.Equal(new[] { "Banana" }, cut.FindAll("[role=option]").Select(o => o.TextContent.Trim()));

        cut.Find("input.sx-select-filter-input").Input("zz");
        // "zz" matches nothing, so .sx-select-empty shows instead of options.
        Assert.Empty(cut.FindAll("[role=option]"));
        Assert.Single(cut.FindAll(".sx-select-empty"));
    }

    [Fact]
    public void Select_multiple_toggles_each_clicked_option()
    {
        IEnumerable<string>? selected = null;
        var cut = Render<SxSelect<string>>(p => p
            .Add(x => x.Items, Fruits)
            .Add(x => x.Multiple, true)
            .Add(x => x.Open, true)
            .Add(x => x.SelectedValuesChanged, v => selected = v));

        cut.FindAll("[role=option]")[0].Click();
        cut.FindAll("[role=option]")[2].Click();
        // Each click adds an option, and the callback receives the whole selection.
        Assert.Equal(new[] { "Apple", "Cherry" }, selected);

        // Clicking an option that is already selected removes it from the selection.
        cut.FindAll("[role=option]")[0].Click();
        Assert.Equal(new[] { "Cherry" }, selected);
    }

    [Fact]
    public void Select_reorders_the_active_option_with_alt_arrow_and_refuses_a_move_past_the_end()
    {
        SxSelectItemsReorderedEventArgs<string>? reordered = null;
        var cut = Render<SxSelect<string>>(p => p
            .Add(x => x.Items, Fruits)
            .Add(x => x.Reorderable, true)
            .Add(x => x.Open, true)
            .Add(x => x.ItemsReordered, e => reordered = e));

        // Alt+ArrowDown moves the active option down one place; with no prior navigation Apple at
        // index 0 is active, so it moves to index 1.
        cut.Find(".sx-select-container").KeyDown(new KeyboardEventArgs { Key = "ArrowDown", AltKey = true });

        Assert.NotNull(reordered);
        Assert.Equal(new[] { "Banana", "Apple", "Cherry" }, reordered!.Items);
        Assert.Equal(1, reordered.NewIndex);

        // Apple stays active after the move, so a second Alt+ArrowDown moves it to index 2.
        cut.Find(".sx-select-container").KeyDown(new KeyboardEventArgs { Key = "ArrowDown", AltKey = true });
        Assert.Equal(new[] { "Banana", "Cherry", "Apple" }, reordered!.Items);
        // The event args are reset so the next assert can tell whether a further event was raised.
        reordered = null;
        // Apple is now last, so a move down is refused and ItemsReordered is not raised.
        cut.Find(".sx-select-container").KeyDown(new KeyboardEventArgs { Key = "ArrowDown", AltKey = true });
        Assert.Null(reordered);
    }
}
