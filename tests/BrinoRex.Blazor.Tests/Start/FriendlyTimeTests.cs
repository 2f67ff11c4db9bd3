/*
 * Checks that SxFriendlyTime shows a time three hours back as a localized "hours ago" text and a
 * time from 2020 as an absolute yyyy-MM-dd HH:mm stamp, with both read in UTC.
 */
using BrinoRex.Blazor.Components;
using BrinoRex.Core;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrinoRex.Blazor.Tests.Start;

public class FriendlyTimeTests : StartTestContext
{
    [Fact]
    public void Recent_times_read_relative_and_times_past_the_window_read_absolute()
    {
        BlazorLocaleExtensions.AddBlazorLocales();
        var L = Services.GetRequiredService<IBrinoRexLocalizer>();
        var utc = TimeZoneInfo.Utc;

        var recent = Render<SxFriendlyTime>(p => p.Add(x => x.Value, DateTime.UtcNow.AddHours(-3)).Add(x => x.TimeZone, utc));
        // The expected text is built from the same localizer key, so the check does not depend on
        // the current language.
        Assert.Equal(string.Format(L["Time.HoursAgo"], 3), recent.Find("span").TextContent);

        var old = new DateTime(2020, 3, 4, 5, 6, 0, DateTimeKind.Utc);
        var past = Render<SxFriendlyTime>(p => p.Add(x => x.Value, old).Add(x => x.TimeZone, utc));
        // A March 2020 value is past the relative window, so it prints as an absolute stamp.
        Assert.Equal("2020-03-04 05:06", past.Find("span").TextContent);
    }
}
