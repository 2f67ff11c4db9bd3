/*
 * Tests the date and time pickers. The plain text inputs are driven with DOM change events. The
 * masked pickers are driven by calling HandleMaskValueChanged through cut.InvokeAsync, so the call
 * runs on the renderer's dispatcher. The range pickers are checked to pass each inner picker's
 * value out through separate start and end callbacks.
 */
using BrinoRex.Blazor.Components;
using Bunit;
using Xunit;

namespace BrinoRex.Blazor.Tests.Inputs;

public class DateTimeTests : InputsTestContext
{
    [Fact]
    public void DateTimePicker_parses_the_picked_value_and_clears_on_a_bad_one()
    {
        var values = new List<DateTime?>();
        var cut = Render<SxDateTimePicker>(p => p
            .Add(x => x.Id, "meeting")
            .Add(x => x.Label, "Meeting")
            .Add(x => x.ValueChanged, v => values.Add(v)));

        // The input id is the Id parameter with "-input" appended.
        cut.Find("input#meeting-input").Change("2026-05-01T14:30");
        // The typed value is written back to the input in the same format.
        Assert.Equal("2026-05-01T14:30", cut.Find("input#meeting-input").GetAttribute("value"));
        // Text that is not a date reports null rather than keeping the previous value.
        cut.Find("input#meeting-input").Change("not a date");

        Assert.Equal(new DateTime?[] { new DateTime(2026, 5, 1, 14, 30, 0), null }, values);
    }

    [Fact]
    public async Task TimePicker_binds_the_typed_time_and_pins_an_out_of_range_one()
    {
        var values = new List<DateTime?>();
        var cut = Render<SxTimePicker>(p => p
            .Add(x => x.TimeFormat, TimeFormat.TwentyFourHour)
            .Add(x => x.ValueChanged, v => values.Add(v)));

        // InvokeAsync is needed because the handler triggers a render, and rendering must happen
        // on the renderer's dispatcher.
        await cut.InvokeAsync(() => cut.Instance.HandleMaskValueChanged(9, 45));
        // Hour 25 and minute 70 are pinned to 23:59, the top of the 24-hour range.
        await cut.InvokeAsync(() => cut.Instance.HandleMaskValueChanged(25, 70));

        // Only the hour and minute are compared, as the date part is not under test.
        Assert.Equal(new[] { (9, 45), (23, 59) }, values.Select(v => (v!.Value.Hour, v.Value.Minute)));
    }

    [Fact]
    public void TimeWheelPicker_reports_a_twelve_hour_pick_as_a_24_hour_time()
    {
        (int Hour, int Minute)? picked = null;
        var cut = Render<SxTimeWheelPicker>(p => p
            .Add(x => x.TimeFormat, TimeFormat.TwelveHour)
            .Add(x => x.Hour, 15)
            .Add(x => x.Minute, 37)
            .Add(x => x.OnTimeSelected, t => picked = t));

        // In twelve-hour mode hour 15 shows as "03" in the hour column.
        Assert.Equal("03", cut.Find(".sx-wheel-item.sx-is-selected").TextContent);
        // Column 1 holds the minutes; picking its item at index 2 gives minute 10.
        cut.FindAll(".sx-wheel-column")[1].QuerySelectorAll(".sx-wheel-item")[2].Click();

        // The reported hour stays 15, so the afternoon half is kept when the time is converted
        // back to 24-hour form.
        Assert.Equal((15, 10), picked);
    }

    [Fact]
    public async Task TimeRangePicker_binds_start_and_end_from_its_two_pickers()
    {
        DateTime? start = null, end = null;
        var cut = Render<SxTimeRangePicker>(p => p
            .Add(x => x.TimeFormat, TimeFormat.TwentyFourHour)
            .Add(x => x.StartTimeChanged, v => start = v)
            .Add(x => x.EndTimeChanged, v => end = v));

        // The pickers come back in render order, start first and end second.
        var pickers = cut.FindComponents<SxTimePicker>();
        await cut.InvokeAsync(() => pickers[0].Instance.HandleMaskValueChanged(8, 0));
        await cut.InvokeAsync(() => pickers[1].Instance.HandleMaskValueChanged(17, 30));

        // Only TimeOfDay is compared, since the test sets no date.
        Assert.Equal(new TimeSpan(8, 0, 0), start!.Value.TimeOfDay);
        Assert.Equal(new TimeSpan(17, 30, 0), end!.Value.TimeOfDay);
    }

    [Fact]
    public void TimeSpanPicker_adds_up_its_parts_and_drops_a_bad_or_too_large_part()
    {
        var values = new List<TimeSpan?>();
        var cut = Render<SxTimeSpanPicker>(p => p
            .Add(x => x.Label, "Duration")
            .Add(x => x.ShowDays, true)
            .Add(x => x.ValueChanged, v => values.Add(v)));

        // With ShowDays the inputs are days, hours and minutes at indices 0, 1 and 2.
        var inputs = cut.FindAll("input.sx-timespan-picker__input");
        inputs[1].Change("2");
        // The inputs are looked up again after each change, because a render can replace the
        // elements.
        cut.FindAll("input.sx-timespan-picker__input")[2].Change("90");
        // "x" does not parse, so no value is reported and the last sum stays in place.
        cut.FindAll("input.sx-timespan-picker__input")[2].Change("x");
        // Two billion days is beyond what TimeSpan can hold, so this part is dropped and nothing
        // is reported.
        cut.FindAll("input.sx-timespan-picker__input")[0].Change("2000000000");

        // Two hours plus 90 minutes add up to 3 hours 30 minutes.
        Assert.Equal(new TimeSpan?[] { new TimeSpan(2, 0, 0), new TimeSpan(3, 30, 0) }, values);
    }

    [Fact]
    public async Task DatePicker_binds_a_typed_date_clamps_to_min_and_drops_an_impossible_one()
    {
        var values = new List<DateTime?>();
        var cut = Render<SxDatePicker>(p => p
            .Add(x => x.Label, "Start")
            .Add(x => x.Min, new DateTime(2026, 1, 1))
            .Add(x => x.ValueChanged, v => values.Add(v)));

        await cut.InvokeAsync(() => cut.Instance.HandleMaskValueChanged(2026, 5, 1));
        // February 30 does not exist, so nothing is reported for it.
        await cut.InvokeAsync(() => cut.Instance.HandleMaskValueChanged(2026, 2, 30));
        // December 24, 2025 lies before Min, so it is raised to January 1, 2026.
        await cut.InvokeAsync(() => cut.Instance.HandleMaskValueChanged(2025, 12, 24));

        Assert.Equal(new DateTime?[] { new DateTime(2026, 5, 1), new DateTime(2026, 1, 1) }, values);
    }

    [Fact]
    public async Task DateRangePicker_binds_start_and_end_from_its_two_date_pickers()
    {
        DateTime? start = null, end = null;
        var cut = Render<SxDateRangePicker>(p => p
            .Add(x => x.Label, "Trip")
            .Add(x => x.StartValueChanged, v => start = v)
            .Add(x => x.EndValueChanged, v => end = v));

        // The range label's for attribute must point at exactly one existing input.
        var labelFor = cut.Find("label.sx-range-picker-label").GetAttribute("for");
        Assert.Single(cut.FindAll($"input#{labelFor}"));

        var pickers = cut.FindComponents<SxDatePicker>();
        await cut.InvokeAsync(() => pickers[0].Instance.HandleMaskValueChanged(2026, 7, 1));
        await cut.InvokeAsync(() => pickers[1].Instance.HandleMaskValueChanged(2026, 7, 14));

        Assert.Equal(new DateTime(2026, 7, 1), start);
        Assert.Equal(new DateTime(2026, 7, 14), end);
    }
}
