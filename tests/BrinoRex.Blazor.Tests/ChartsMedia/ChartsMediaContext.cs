using BrinoRex.Core;
using Bunit;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.Blazor.Tests.ChartsMedia;

/// <summary>bunit context for the charts, planning, document, file and media controls.</summary>
public abstract class ChartsMediaContext : BunitContext
{
    protected const string ChartModule = "./_content/BrinoRex.Blazor/js/sx-charts.js";

    protected ChartsMediaContext()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddScoped<IBrinoRexLocalizer>(_ => new BrinoRexLocalizer());
    }

    /// <summary>The option JSON of each renderChart call the chart made.</summary>
    protected IReadOnlyList<string> ChartDraws() =>
        JSInterop.Invocations["renderChart"].Select(i => (string)i.Arguments[1]!).ToList();
}
