using BrinoRex.Blazor.Components;
using BrinoRex.Core;
using BrinoRex.Core.Icons;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrinoRex.Blazor.Tests.Start;

public class IconStyleTests : StartTestContext
{
    [Fact]
    public async Task Icon_asking_for_no_style_draws_from_the_solid_set_and_the_themes_style_is_kept()
    {
        // The free Font Awesome package has "robot" only in its solid set.
        var icon = Render<SxIcon>(p => p.Add(x => x.Name, "robot"));
        Assert.Equal(["fa-solid", "fa-robot"], icon.Find("i").ClassList.Take(2));
        // A toggle button (the shell's assistant toggle) whose caller set no style passes none on.
        var toggle = Render<SxToggleButton>(p => p.Add(x => x.IconStart, "robot"));
        Assert.Equal(["fa-solid", "fa-robot"], toggle.Find("i").ClassList.Take(2));

        Services.GetRequiredService<IUserPreferences>().Set(IconThemeState.StyleKey, "regular");
        await Services.GetRequiredService<IIconThemeState>().ReloadAsync();
        Assert.Equal(["fa-regular", "fa-robot"], icon.Find("i").ClassList.Take(2));
    }
}
