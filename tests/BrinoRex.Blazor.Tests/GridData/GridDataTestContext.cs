using BrinoRex.Core;
using Bunit;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.Blazor.Tests.GridData;

/// <summary>
/// bunit context for the grid, list and tree controls: the library's localizer and loose JS
/// interop (their JS modules only measure the viewport and track drags).
/// </summary>
public abstract class GridDataTestContext : BunitContext
{
    protected GridDataTestContext()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddScoped<IBrinoRexLocalizer>(_ => new BrinoRexLocalizer());
        BlazorLocaleExtensions.PreloadBlazorLocalesAsync("en").GetAwaiter().GetResult();
    }

    public sealed record Product(string Name, int Price, bool InStock);

    protected static readonly Product[] Products =
    [
        new("Kettle", 120, true),
        new("Kite", 40, false),
        new("Lamp", 250, true),
        new("Ladder", 90, true),
    ];
}
