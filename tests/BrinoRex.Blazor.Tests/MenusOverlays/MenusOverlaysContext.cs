using BrinoRex.Core;
using Bunit;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.Blazor.Tests.MenusOverlays;

/// <summary>A bunit context with the services the menus/overlays controls inject; JS calls are answered loosely.</summary>
internal static class MenusOverlaysContext
{
    public static BunitContext Create()
    {
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddScoped<IBrinoRexLocalizer>(_ => new BrinoRexLocalizer());
        return ctx;
    }
}
