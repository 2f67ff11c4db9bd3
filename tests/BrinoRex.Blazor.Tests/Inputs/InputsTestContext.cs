using BrinoRex.Core;
using Bunit;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.Blazor.Tests.Inputs;

/// <summary>
/// bunit context for the input controls: the library's localizer and loose JS interop (the
/// controls' JS modules only position popups and move focus).
/// </summary>
public abstract class InputsTestContext : BunitContext
{
    protected InputsTestContext()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddScoped<IBrinoRexLocalizer>(_ => new BrinoRexLocalizer());
        // The library's English texts, registered process-wide as the host's registration does.
        BlazorLocaleExtensions.AddBlazorLocales();
    }
}
