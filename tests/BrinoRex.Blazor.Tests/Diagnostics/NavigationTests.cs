/*
 * Tests SxDiagnosticsNavigationService over a hand-written ISxNavigationService that records every
 * navigation and builds CurrentUri from a fixed origin. The test covers route normalisation,
 * passing the Replace flag through, and reporting the resulting URI. It also checks that a blank
 * route is refused with an error message and never navigated.
 */
using Xunit;
using BrinoRex.Blazor.Services;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor.Tests.Diagnostics;

public class NavigationTests
{
    private sealed class Navigator : ISxNavigationService
    {
        /// <summary>
        /// Each navigation is recorded with the Replace flag it received, which is false when no
        /// options are given.
        /// </summary>
        public List<(string Href, bool Replace)> Calls { get; } = [];
        public bool HasShellNavigation => true;
        /// <summary>
        /// Back navigation is possible only after more than one recorded navigation.
        /// </summary>
        public bool CanGoBack => Calls.Count > 1;
        public string? CurrentUri { get; private set; }

        public Task NavigateToAsync(string href, SxNavigateOptions? options = null)
        {
            Calls.Add((href, options?.Replace ?? false));
            CurrentUri = "http://127.0.0.1" + href;
            return Task.CompletedTask;
        }

        public Task GoBackAsync() => Task.CompletedTask;
        public Task GoHomeAsync() => NavigateToAsync("/");
    }

    [Fact]
    public async Task Routes_are_normalised_and_navigated_and_a_blank_route_is_refused()
    {
        var navigator = new Navigator();
        var service = new SxDiagnosticsNavigationService(navigator);

        // " orders " is trimmed and gets a leading slash, giving "/orders".
        var orders = await service.NavigateAsync(new DiagnosticsNavigationRequest(" orders "));
        var customers = await service.NavigateAsync(new DiagnosticsNavigationRequest("/customers", Replace: true));
        var blank = await service.NavigateAsync(new DiagnosticsNavigationRequest("  "));

        Assert.Equal("/orders", orders.Route);
        // CurrentRoute is the navigator's CurrentUri, the full URI rather than the bare route.
        Assert.Equal("http://127.0.0.1/customers", customers.CurrentRoute);
        // Replace is passed through per call, and the blank route never reached the navigator.
        Assert.Equal([("/orders", false), ("/customers", true)], navigator.Calls);
        Assert.False(blank.Succeeded);
        Assert.Equal("route is required", blank.Error);
    }
}
