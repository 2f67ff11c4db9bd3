using BrinoRex.Blazor.AspNetCore;
using Bunit;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrinoRex.Blazor.Tests.Start;

/// <summary>
/// bunit context with the services the example host registers (AddNextDesignSystemWithAspNetCore)
/// and a request carrying the given cookies; JS calls are recorded, not run.
/// </summary>
public abstract class StartTestContext : BunitContext, IAsyncLifetime
{
    protected StartTestContext(string? cookieHeader = null)
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddNextDesignSystemWithAspNetCore();
        var http = new DefaultHttpContext();
        if (cookieHeader is not null)
            http.Request.Headers.Cookie = cookieHeader;
        Services.AddSingleton<IHttpContextAccessor>(new HttpContextAccessor { HttpContext = http });
    }

    public Task InitializeAsync() => Task.CompletedTask;

    // Some registered services only implement IAsyncDisposable, so the container is disposed
    // asynchronously.
    Task IAsyncLifetime.DisposeAsync() => base.DisposeAsync().AsTask();
}
