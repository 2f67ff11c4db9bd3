/*
 * Tests use SxFilterParser, SxFilterState and SxFilterApplier without rendering anything. They
 * check that typed text turns into filters that narrow Products, and that unparsable text yields
 * no filter or falls back to a text filter. They also check that unknown properties and null
 * values are skipped, and that a disabled filter stays stored but matches everything.
 */
using BrinoRex.Blazor.Components;
using Xunit;

namespace BrinoRex.Blazor.Tests.GridData;

public class FilterTests : GridDataTestContext
{
    [Fact]
    public void Typed_filter_text_narrows_the_rows()
    {
        var state = new SxFilterState();
        state.SetFilter("Price", SxFilterParser.Parse(">100", typeof(int), "Price"));
        state.SetFilter("Name", SxFilterParser.Parse("k*", typeof(string), "Name"));

        // Both filters must hold. Only Kettle starts with "k" and costs over 100; Kite costs 40.
        var rows = SxFilterApplier.ApplyTo(Products.AsEnumerable(), state.ToList()).Select(p => p.Name);
        Assert.Equal(new[] { "Kettle" }, rows);

        var ranged = SxFilterApplier.ApplyTo(Products.AsQueryable(), [SxFilterParser.Parse("90-120", typeof(int), "Price")!]);
        // The range includes both ends: Kettle at 120 and Ladder at 90.
        Assert.Equal(new[] { "Kettle", "Ladder" }, ranged.Select(p => p.Name));
    }

    [Fact]
    public void Bad_filter_text_sets_no_filter_or_falls_back_to_text()
    {
        // Text that can't be a bool, or blank text, yields no filter at all.
        Assert.Null(SxFilterParser.Parse("maybe", typeof(bool), "InStock"));
        Assert.Null(SxFilterParser.Parse("   ", typeof(string), "Name"));

        // "12abc" isn't an int, so the parser falls back to a string filter. No price contains
        // that text, so no product matches.
        var fallback = SxFilterParser.Parse("12abc", typeof(int), "Price");
        Assert.IsType<SxStringFilterDescriptor>(fallback);
        Assert.Empty(SxFilterApplier.ApplyTo(Products.AsEnumerable(), [fallback!]));

        // An unknown property adds no clause rather than failing.
        var unknown = new SxStringFilterDescriptor { PropertyName = "Colour", Value = "red" };
        Assert.Equal(4, SxFilterApplier.ApplyTo(Products.AsEnumerable(), [unknown]).Count());
    }

    [Fact]
    public void Text_filter_on_an_object_column_skips_rows_without_a_value()
    {
        var rows = new[] { new Owned("Kettle", new Uri("https://ada.example/")), new Owned("Kite", null), new Owned("Lamp", new Uri("https://bob.example/")) };
        // The text filter matches against the Uri's text. Kite's null Home is skipped instead of
        // failing.
        var filter = new SxStringFilterDescriptor { PropertyName = "Home", Value = "ada" };
        Assert.Equal(new[] { "Kettle" }, SxFilterApplier.ApplyTo(rows, [filter]).Select(r => r.Name));
    }

    private sealed record Owned(string Name, Uri? Home);

    [Fact]
    public void A_disabled_filter_stays_stored_but_matches_everything()
    {
        var state = new SxFilterState();
        state.SetFilter("InStock", SxFilterParser.Parse("no", typeof(bool), "InStock"));
        // "no" parses as false, leaving Kite, the only product not in stock.
        Assert.Single(SxFilterApplier.ApplyTo(Products.AsEnumerable(), state.ToList()));

        // Toggling returns the filter's new enabled state, false here.
        Assert.False(state.ToggleFilter("InStock"));
        Assert.Equal(4, SxFilterApplier.ApplyTo(Products.AsEnumerable(), state.ToList()).Count());
        // Toggling a property with no stored filter returns null.
        Assert.Null(state.ToggleFilter("Price"));
    }
}
