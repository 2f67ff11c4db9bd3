using AngleSharp.Dom;
using BrinoRex.Core;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrinoRex.Blazor.Tests.MenusOverlays;

/// <summary>A bunit context with the services the menus/overlays controls inject; JS calls are answered loosely.</summary>
internal static class MenusOverlaysContext
{
    /// <summary>Upper bound for waits on renders the components finish in the background (a safety net, not a pace).</summary>
    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    public static BunitContext Create()
    {
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddScoped<IBrinoRexLocalizer>(_ => new BrinoRexLocalizer());
        return ctx;
    }

    /// <summary>
    /// Waits until the open menu has been placed (its last background render), so a click does not land on
    /// event handlers that a later render replaces.
    /// </summary>
    public static IReadOnlyList<IElement> WaitForPlacedMenuItems<T>(this IRenderedComponent<T> cut, int count) where T : IComponent
    {
        cut.WaitForAssertion(() =>
        {
            Assert.Contains("visibility: visible", cut.Find("[role=menu]").GetAttribute("style") ?? "");
            Assert.Equal(count, cut.FindAll("[role=menuitem]").Count);
        }, Wait);
        return cut.FindAll("[role=menuitem]");
    }
}
