/*
 * Adapts diagnostics navigation requests to the app's navigation service. A blank route is
 * rejected with a failed result. Any other route is trimmed and given a leading slash, then
 * navigated with the request's replace and browser-sync flags. The result reports the route used
 * and the navigator's current URI, read after navigation completes.
 */
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor.Services;

public sealed class SxDiagnosticsNavigationService : IDiagnosticsNavigationService
{
    private readonly ISxNavigationService navigation;

    public SxDiagnosticsNavigationService(ISxNavigationService navigation)
    {
        this.navigation = navigation;
    }

    public async Task<DiagnosticsNavigationResult> NavigateAsync(DiagnosticsNavigationRequest request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.Route))
        {
            return DiagnosticsNavigationResult.Failed("route is required");
        }

        var route = NormalizeRoute(request.Route);
        await navigation.NavigateToAsync(route, new SxNavigateOptions
        {
            Replace = request.Replace,
            ForceBrowserSync = request.ForceBrowserSync,
        });
        return new DiagnosticsNavigationResult(true, route, navigation.CurrentUri);
    }

    /// <summary>
    /// Example: " settings " becomes "/settings", while "/home" is only trimmed.
    /// </summary>
    private static string NormalizeRoute(string route)
    {
        var normalized = route.Trim();
        return normalized.StartsWith("/", StringComparison.Ordinal) ? normalized : "/" + normalized;
    }
}
