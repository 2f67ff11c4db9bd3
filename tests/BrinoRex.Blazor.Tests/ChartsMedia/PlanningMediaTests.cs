/*
 * Renders the planning and media components under bUnit and checks them through their markup,
 * their callbacks and the JS calls recorded by the shared ChartsMediaContext. Each test drives a
 * component the way a user or host would. It clicks grid cells, calls the public move methods
 * inside the renderer's dispatcher, fires drag, load and error events, or re-renders with new
 * parameters. The arguments captured from callbacks are the main evidence of what the component
 * decided, and a value left unchanged after an action shows that the action was refused.
 */
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Models;
using Bunit;
using Microsoft.AspNetCore.Components;
using Xunit;

namespace BrinoRex.Blazor.Tests.ChartsMedia;

public class PlanningMediaTests : ChartsMediaContext
{
    [Fact]
    public void Calendar_selects_a_day_and_refuses_one_outside_min_max()
    {
        // Stays null until ValueChanged fires, so it only ever holds a day the calendar accepted.
        DateTime? picked = null;
        var cut = Render<SxCalendar>(p => p
            .Add(c => c.Value, new DateTime(2026, 3, 10))
            .Add(c => c.Min, new DateTime(2026, 3, 5))
            .Add(c => c.Max, new DateTime(2026, 3, 20))
            .Add(c => c.ValueChanged, v => picked = v));

        // Cells are matched on their text and on having no aria-disabled, because the grid can
        // show neighbouring-month days with the same number. Only one 12 is enabled and inside
        // Min..Max.
        var cells = cut.FindAll("[role=gridcell]");
        cells.Single(c => c.GetAttribute("aria-disabled") == null && c.TextContent.Trim() == "12").Click();
        Assert.Equal(new DateTime(2026, 3, 12), picked);

        // Last picks the trailing 25, which lies after Max. The click must be refused, so picked
        // still holds the day chosen before.
        cut.FindAll("[role=gridcell]").Last(c => c.TextContent.Trim() == "25").Click();
        Assert.Equal(new DateTime(2026, 3, 12), picked);
    }

    [Fact]
    public async Task Gantt_lists_tasks_in_start_order_and_moves_one_keeping_its_length()
    {
        // The tasks are passed out of start order, so the rendered name order proves the component
        // sorts them by Start instead of keeping input order.
        var tasks = new[]
        {
            new SxGanttTask { Id = "b", Title = "Build", Start = new DateTime(2026, 1, 5), End = new DateTime(2026, 1, 8), Progress = 40 },
            new SxGanttTask { Id = "a", Title = "Plan", Start = new DateTime(2026, 1, 1), End = new DateTime(2026, 1, 3), Progress = 100 },
        };
        SxGanttTaskMoveEventArgs? moved = null;
        var cut = Render<SxGantt>(p => p.Add(c => c.Tasks, tasks).Add(c => c.OnTaskMove, e => moved = e));
        Assert.Equal(["Plan", "Build"], cut.FindAll(".sx-gantt__task-name").Select(e => e.TextContent.Trim()));

        // Runs on the renderer's dispatcher through InvokeAsync. Build keeps its three-day span
        // (End minus Start), so the reported NewEnd is the new start plus three days.
        await cut.InvokeAsync(() => cut.Instance.MoveTaskAsync("b", new DateTime(2026, 1, 10)));
        Assert.Equal(new DateTime(2026, 1, 13), moved!.NewEnd);
        // An id that matches no task raises ArgumentException instead of being ignored.
        await Assert.ThrowsAsync<ArgumentException>(() => cut.InvokeAsync(() => cut.Instance.MoveTaskAsync("nope", DateTime.Today)));
    }

    [Fact]
    public void Timeline_renders_an_item_per_entry_and_marks_the_current_one()
    {
        // CurrentIndex is zero-based, so index 1 marks the second child, Shipped.
        var cut = Render<SxTimeline>(p => p
            .Add(c => c.CurrentIndex, 1)
            .AddChildContent<SxTimelineItem>(i => i.Add(x => x.HeaderText, "Ordered"))
            .AddChildContent<SxTimelineItem>(i => i.Add(x => x.HeaderText, "Shipped"))
            .AddChildContent<SxTimelineItem>(i => i.Add(x => x.HeaderText, "Delivered")));
        Assert.Equal(3, cut.FindComponents<SxTimelineItem>().Count);
        // The current item is located by aria-current=step, and its text must contain the second
        // header.
        var current = cut.Find("[aria-current=step]");
        Assert.Contains("Shipped", current.TextContent);
    }

    [Fact]
    public async Task Scheduler_shows_its_events_and_moves_one_keeping_its_length()
    {
        // Review lasts one hour and Standup fifteen minutes. Both fall inside the week that
        // CurrentDate selects in the Week view, so both titles render in order.
        var review = new SxSchedulerEvent { Id = "r", Title = "Review", Start = new DateTime(2026, 2, 2, 9, 0, 0), End = new DateTime(2026, 2, 2, 10, 0, 0) };
        var standup = new SxSchedulerEvent { Id = "s", Title = "Standup", Start = new DateTime(2026, 2, 3, 8, 0, 0), End = new DateTime(2026, 2, 3, 8, 15, 0) };
        SxSchedulerEventMoveEventArgs? moved = null;
        var cut = Render<SxScheduler>(p => p
            .Add(c => c.Events, new[] { review, standup })
            .Add(c => c.CurrentDate, new DateTime(2026, 2, 2))
            .Add(c => c.View, SxSchedulerView.Week)
            .Add(c => c.OnEventMove, e => moved = e));
        Assert.Equal(["Review", "Standup"], cut.FindAll(".sx-scheduler__event-title").Select(e => e.TextContent.Trim()));

        // Review moves to start at 14:00 and keeps its one-hour length, so NewEnd is 15:00. Item
        // must be the very instance that was passed in.
        await cut.InvokeAsync(() => cut.Instance.MoveEventAsync("r", new DateTime(2026, 2, 4, 14, 0, 0)));
        Assert.Same(review, moved!.Item);
        Assert.Equal(new DateTime(2026, 2, 4, 15, 0, 0), moved.NewEnd);
        // An unknown id raises ArgumentException, just as in the Gantt move.
        await Assert.ThrowsAsync<ArgumentException>(() => cut.InvokeAsync(() => cut.Instance.MoveEventAsync("missing", DateTime.Today)));
    }

    [Fact]
    public void Scheduler_ignores_a_drop_of_an_event_the_host_removed_during_the_drag()
    {
        var review = new SxSchedulerEvent { Id = "r", Title = "Review", Start = new DateTime(2026, 2, 2, 9, 0, 0), End = new DateTime(2026, 2, 2, 10, 0, 0) };
        var standup = new SxSchedulerEvent { Id = "s", Title = "Standup", Start = new DateTime(2026, 2, 3, 8, 0, 0), End = new DateTime(2026, 2, 3, 8, 15, 0) };
        var moved = new List<string>();
        var cut = Render<SxScheduler>(p => p
            .Add(c => c.Events, new[] { review, standup })
            .Add(c => c.CurrentDate, new DateTime(2026, 2, 2))
            .Add(c => c.View, SxSchedulerView.Week)
            .Add(c => c.AllowEventDrag, true)
            .Add(c => c.OnEventMove, e => moved.Add(e.Item.Id)));

        // Starts a drag on Review and then re-renders without it, so the pending drag refers to an
        // event the host no longer supplies.
        cut.FindAll(".sx-scheduler__event")[0].DragStart();
        cut.Render(p => p.Add(c => c.Events, new[] { standup }));
        // The drop onto the fifth column must raise no OnEventMove for the removed event.
        cut.FindAll(".sx-scheduler__column")[4].Drop();
        Assert.Empty(moved);

        // Standup is now the first event, so a fresh drag and drop moves it and reports its id.
        // This shows the earlier stale drag left nothing behind.
        cut.FindAll(".sx-scheduler__event")[0].DragStart();
        cut.FindAll(".sx-scheduler__column")[4].Drop();
        Assert.Equal(["s"], moved);
    }

    [Fact]
    public void Qr_code_is_drawn_for_its_text_and_skipped_when_empty()
    {
        // Both renders share one interop recorder, so Single proves that the empty Value made no
        // generateQRCode call. Arguments 1 and 2 carry the text and the Size.
        Render<SxQRCode>(p => p.Add(c => c.Value, "https://example.com").Add(c => c.Size, 64));
        Render<SxQRCode>(p => p.Add(c => c.Value, ""));
        var call = JSInterop.Invocations["sx_layout.generateQRCode"].Single();
        Assert.Equal("https://example.com", call.Arguments[1]);
        Assert.Equal(64, call.Arguments[2]);
    }

    [Fact]
    public void Barcode_encodes_different_text_as_different_bars()
    {
        // Different values must produce different SVG bar markup, and the figcaption shows the raw
        // value.
        var first = Render<SxBarcode>(p => p.Add(c => c.Value, "ABC-123"));
        var second = Render<SxBarcode>(p => p.Add(c => c.Value, "XYZ-999"));
        Assert.NotEmpty(first.FindAll("rect"));
        Assert.NotEqual(first.Find("svg").InnerHtml, second.Find("svg").InnerHtml);
        Assert.Equal("ABC-123", first.Find("figcaption").TextContent);
    }

    [Fact]
    public void Image_shows_after_load_and_reports_a_failed_load()
    {
        // The img carries sx-image-hidden until its onload event fires.
        var ok = Render<SxImage>(p => p.Add(c => c.Src, "/a.png").Add(c => c.Alt, "A"));
        Assert.Contains("sx-image-hidden", ok.Find("img").ClassName);
        ok.Find("img").TriggerEvent("onload", EventArgs.Empty);
        Assert.DoesNotContain("sx-image-hidden", ok.Find("img").ClassName);

        // An onerror event makes the component render an element with sx-image-error.
        var bad = Render<SxImage>(p => p.Add(c => c.Src, "/missing.png"));
        bad.Find("img").TriggerEvent("onerror", new Microsoft.AspNetCore.Components.Web.ErrorEventArgs());
        Assert.NotEmpty(bad.FindAll(".sx-image-error"));
    }

    [Fact]
    public void Image_shows_a_new_source_that_loads_after_the_last_one_failed()
    {
        // The failed load is left in place before Src changes, so the test proves that the error
        // state is cleared and the new image is shown once it loads.
        var cut = Render<SxImage>(p => p.Add(c => c.Src, "/missing.png"));
        cut.Find("img").TriggerEvent("onerror", new Microsoft.AspNetCore.Components.Web.ErrorEventArgs());

        cut.Render(p => p.Add(c => c.Src, "/a.png"));
        cut.Find("img").TriggerEvent("onload", EventArgs.Empty);

        Assert.Empty(cut.FindAll(".sx-image-error"));
        Assert.DoesNotContain("sx-image-hidden", cut.Find("img").ClassName);
    }

    [Fact]
    public void Viewer_and_players_place_their_media()
    {
        var viewer = Render<SxImageViewer>(p => p.Add(c => c.Source, "/b.jpg").Add(c => c.Alt, "B"));
        Assert.Equal("/b.jpg", viewer.Find("img").GetAttribute("src"));
        // With no Source, the viewer renders its Placeholder fragment and no img at all.
        var empty = Render<SxImageViewer>(p => p.Add(c => c.Placeholder, (RenderFragment)(b => b.AddContent(0, "none"))));
        Assert.Empty(empty.FindAll("img"));

        // Each player maps its parameters onto attributes of the native audio or video element.
        var audio = Render<SxAudioPlayer>(p => p.Add(c => c.Source, "/s.mp3").Add(c => c.Loop, true));
        Assert.Equal("/s.mp3", audio.Find("audio").GetAttribute("src"));
        var video = Render<SxVideoPlayer>(p => p.Add(c => c.Source, "/v.mp4").Add(c => c.Poster, "/p.jpg"));
        Assert.Equal("/p.jpg", video.Find("video").GetAttribute("poster"));
        // Name is rendered as the text of a span.
        var emoji = Render<SxEmoji>(p => p.Add(c => c.Name, "🎉"));
        Assert.Equal("🎉", emoji.Find("span").TextContent);
    }
}
