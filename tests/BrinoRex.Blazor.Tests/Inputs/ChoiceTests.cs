/*
 * Tests the choice inputs: checkbox, radio group, switch, slider and rating. Each test binds
 * ValueChanged or StateChanged to a list or a variable and fires change or click events. The
 * read-only variants add to the same list as the editable ones, so an ignored change shows up as a
 * missing entry.
 */
using System.Globalization;
using BrinoRex.Blazor.Components;
using Bunit;
using Microsoft.AspNetCore.Components;
using Xunit;

namespace BrinoRex.Blazor.Tests.Inputs;

public class ChoiceTests : InputsTestContext
{
    [Fact]
    public void Checkbox_binds_its_value_and_a_read_only_box_ignores_the_change()
    {
        var values = new List<bool>();
        var cut = Render<SxCheckbox>(p => p
            .Add(x => x.Label, "Accept terms")
            .Add(x => x.ValueChanged, v => values.Add(v)));
        cut.Find("input[type=checkbox]").Change(true);

        var readOnly = Render<SxCheckbox>(p => p
            .Add(x => x.ReadOnly, true)
            .Add(x => x.ValueChanged, v => values.Add(v)));
        // The read-only box adds to the same list, so the assert below proves it reported nothing.
        readOnly.Find("input[type=checkbox]").Change(true);

        Assert.Equal(new[] { true }, values);
    }

    [Fact]
    public void RadioGroup_selects_the_value_of_the_changed_radio()
    {
        string? chosen = null;
        var cut = Render<SxRadioGroup<string>>(p => p
            .Add(x => x.Label, "Size")
            .Add(x => x.Value, "s")
            .Add(x => x.ValueChanged, v => chosen = v)
            .Add(x => x.ChildContent, (RenderFragment)(b =>
            {
                // The group's child content builds one SxRadio per size, each labelled with the
                // upper-cased value.
                foreach (var size in new[] { "s", "m", "l" })
                {
                    b.OpenComponent<SxRadio<string>>(0);
                    b.AddComponentParameter(1, nameof(SxRadio<string>.Value), size);
                    b.AddComponentParameter(2, nameof(SxRadio<string>.Label), size.ToUpperInvariant());
                    b.CloseComponent();
                }
            })));

        // The radio at index 1 carries the value "m".
        cut.FindAll("input[type=radio]")[1].Change(true);

        Assert.Equal("m", chosen);
        // Once the group takes the new value, the label of the checked radio gets sx-is-checked.
        Assert.Equal("M", cut.Find("label.sx-is-checked").TextContent);
    }

    [Fact]
    public void Switch_toggles_its_value_and_a_tri_state_switch_cycles_off_auto_on()
    {
        bool? on = null;
        var plain = Render<SxSwitch>(p => p.Add(x => x.ValueChanged, v => on = v));
        plain.Find("input").Change(true);
        Assert.True(on);

        var states = new List<SxSwitchState>();
        var tri = Render<SxSwitch>(p => p
            .Add(x => x.TriState, true)
            .Add(x => x.State, SxSwitchState.Off)
            .Add(x => x.StateChanged, s => states.Add(s)));
        // A tri-state switch ignores the value passed with the change and steps through Off, Auto
        // and On, so two changes starting from Off report Auto and then On.
        tri.Find("input").Change(false);
        tri.Find("input").Change(false);

        Assert.Equal(new[] { SxSwitchState.Auto, SxSwitchState.On }, states);
        // In the On state aria-checked reads "true".
        Assert.Equal("true", tri.Find("input").GetAttribute("aria-checked"));
    }

    [Fact]
    public void Slider_reads_the_range_value_in_any_culture_and_ignores_a_bad_value()
    {
        var previous = CultureInfo.CurrentCulture;
        // The German culture uses a comma as its decimal separator, so the slider only gets 2.5
        // from "2.5" if it parses the range value culture-independently.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var values = new List<double>();
            var cut = Render<SxSlider<double>>(p => p
                .Add(x => x.Min, 0)
                .Add(x => x.Max, 10)
                .Add(x => x.Step, 0.5)
                .Add(x => x.ValueChanged, v => values.Add(v)));

            // With Min 0, Max 10 and Step 0.5, the value 2.5 lies on a valid step.
            cut.Find("input[type=range]").Change("2.5");
            // "abc" does not parse, so no value is reported for it.
            cut.Find("input[type=range]").Change("abc");

            Assert.Equal(new[] { 2.5 }, values);
        }
        finally
        {
            // The previous culture is restored so that other tests on this thread are not
            // affected.
            CultureInfo.CurrentCulture = previous;
        }
    }

    [Fact]
    public void Rating_sets_the_clicked_star_and_a_read_only_rating_stays()
    {
        var values = new List<int>();
        var cut = Render<SxRating>(p => p
            .Add(x => x.Value, 2)
            .Add(x => x.ValueChanged, v => values.Add(v)));
        // Index 3 is the fourth star, so the value becomes 4 and four stars show as active.
        cut.FindAll(".sx-rating-star")[3].Click();
        Assert.Equal(4, cut.FindAll(".sx-rating-star.sx-is-active").Count);

        var readOnly = Render<SxRating>(p => p
            .Add(x => x.Value, 2)
            .Add(x => x.ReadOnly, true)
            .Add(x => x.ValueChanged, v => values.Add(v)));
        // Clicking a star on the read-only rating adds nothing to values.
        readOnly.FindAll(".sx-rating-star")[4].Click();

        Assert.Equal(new[] { 4 }, values);
    }
}
