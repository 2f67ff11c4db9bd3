/*
 * Builds the shared service set that the desktop tests render against. Loose JS mode returns
 * default values for interop calls without a setup instead of throwing. The two widget definitions
 * give the desktop something to place and a recognisable rendered text.
 */
using BrinoRex.Blazor.AspNetCore;
using BrinoRex.Blazor.Desktop;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrinoRex.Blazor.Tests.DesktopApp;

/// <summary>The services the example host registers (design system + AddBrinoRexDesktop) and two widgets; JS calls are recorded, not run.</summary>
public abstract class DesktopAppTestContext : BunitContext, IAsyncLifetime
{
    protected DesktopAppTestContext()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddNextDesignSystemWithAspNetCore();
        // An accessor holding a DefaultHttpContext gives request-reading services a non-null
        // context outside a real request.
        Services.AddSingleton<IHttpContextAccessor>(new HttpContextAccessor { HttpContext = new DefaultHttpContext() });
        Services.AddBrinoRexDesktop();
        Services.AddBrinoRexWidget(Widget("clock", "Clock"));
        Services.AddBrinoRexWidget(Widget("notes", "Notes"));
    }

    /// <summary>
    /// Each widget renders its display name and its instance id, for example Notes:w1, and tests
    /// search the markup for that text.
    /// </summary>
    private static SxWidgetDefinition Widget(string id, string name) => new()
    {
        Id = id,
        DisplayName = name,
        Render = context => builder => builder.AddContent(0, $"{name}:{context.InstanceId}"),
    };

    public Task InitializeAsync() => Task.CompletedTask;

    Task IAsyncLifetime.DisposeAsync() => base.DisposeAsync().AsTask();
}
