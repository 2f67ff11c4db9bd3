/*
 * Covers the device emulation host, the global page service and the theme editor, all on the
 * shared desktop services. The emulation tests act through ISxDeviceEmulationController.View,
 * which the host exposes once it has rendered. One of them restores its state from a stubbed
 * localStorage entry. The page tests check open order, which page is active and the permanent main
 * page. The theme test clicks a palette swatch and probes nearest-colour naming.
 */
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Components.App;
using BrinoRex.Blazor.Desktop;
using BrinoRex.Blazor.Services;
using BrinoRex.Core;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrinoRex.Blazor.Tests.DesktopApp;

public class DeviceAndAppTests : DesktopAppTestContext
{
    [Fact]
    public void Emulation_host_switches_device_and_orientation()
    {
        // The controller is resolved as a service, but its View is used only after the host has
        // rendered.
        var controller = Services.GetRequiredService<ISxDeviceEmulationController>();
        var cut = Render<SxDeviceEmulationHost>(p => p.AddChildContent("<p id='app'>app</p>"));
        // With emulation off, no toolbar renders and the child content stands alone.
        Assert.Empty(cut.FindAll(".sx-device-toolbar"));

        Assert.True(cut.InvokeAsync(() => controller.View!.EmulateDevice("iphone-16")).Result);
        cut.WaitForAssertion(() => Assert.NotEmpty(cut.FindAll(".sx-device-toolbar")));
        Assert.NotNull(cut.Find("#app"));
        // A newly emulated device opens in portrait, and Rotate flips it to landscape.
        Assert.Equal(SxDesktopOrientation.Portrait, controller.View!.Orientation);

        Assert.True(cut.InvokeAsync(() => controller.View.Rotate()).Result);
        Assert.Equal(SxDesktopOrientation.Landscape, controller.View.Orientation);
        // An unknown device id returns false and keeps the previously active profile.
        Assert.False(cut.InvokeAsync(() => controller.View.EmulateDevice("no-such-phone")).Result);
        Assert.Equal("iphone-16", controller.View.ActiveProfile.Id);
    }

    [Fact]
    public void Emulation_host_restores_emulation_kept_only_in_local_storage()
    {
        // The stored JSON is the only source of the enabled flag, the device and the window frame,
        // so the host must read and apply it when it renders.
        JSInterop.Setup<string?>("localStorage.getItem", "sx.device-emulation")
            .SetResult("""{"Enabled":true,"DeviceId":"pixel-9","WindowX":10,"WindowY":20,"WindowWidth":500,"WindowHeight":400}""");
        var controller = Services.GetRequiredService<ISxDeviceEmulationController>();
        var cut = Render<SxDeviceEmulationHost>(p => p.AddChildContent("<p id='app'>app</p>"));

        cut.WaitForAssertion(() => Assert.NotEmpty(cut.FindAll(".sx-device-toolbar")));
        Assert.Equal("pixel-9", controller.View.ActiveProfile.Id);
        Assert.Equal((10d, 20d, 500d, 400d), (controller.View.WindowX, controller.View.WindowY, controller.View.WindowWidth, controller.View.WindowHeight));
    }

    [Fact]
    public void Global_page_service_opens_and_closes_pages_but_keeps_main()
    {
        var pages = Services.GetRequiredService<IGlobalPageService>();

        // Open returns the new page's id, which is used later to check which page becomes active.
        var docs = pages.Open(new GlobalPageOpenRequest("docs", "Docs", "book", "/docs"));
        pages.Open(new GlobalPageOpenRequest("mail", "Mail", "envelope", "/mail"));
        Assert.Equal(["main", "docs", "mail"], pages.Pages.Select(p => p.Id));
        Assert.Equal("mail", pages.ActivePageId);

        // Closing the active mail page activates docs. Closing main is refused, so main stays
        // listed and docs stays active.
        pages.Close("mail");
        Assert.Equal("docs", pages.ActivePageId);
        pages.Close("main");
        Assert.Contains(pages.Pages, p => p.Id == "main");
        Assert.Equal(docs, pages.ActivePageId);
    }

    [Fact]
    public void Theme_editor_sets_the_picked_palette_colour_and_names_near_colours()
    {
        var theme = Services.GetRequiredService<IThemeState>();
        var cut = Render<SxThemeEditor>(p => p
            .Add(x => x.Theme, theme)
            .Add(x => x.L, Services.GetRequiredService<IBrinoRexLocalizer>()));
        var green = SxPalettes.Basic.Single(c => c.NameKey == "Color_Name_Green");

        // The swatch is found by its hex inside a style attribute, and clicking it sets the
        // theme's primary seed.
        cut.Find($"[style*='{green.Hex}']").Click();
        Assert.Equal(green.Hex, theme.PrimarySeedHex, ignoreCase: true);

        // An exact palette hex is named without approximation, while a nearby hex is named
        // approximately. A colour beyond the given distance limit, and a string that is not a hex
        // value, both return null.
        Assert.False(SxPalettes.FindColorName(green.Hex)!.IsApproximate);
        Assert.True(SxPalettes.FindColorName("#44A148")!.IsApproximate);
        Assert.Null(SxPalettes.FindColorName("#123456", SxPalettes.Basic, 5));
        Assert.Null(SxPalettes.FindColorName("green"));
    }
}
