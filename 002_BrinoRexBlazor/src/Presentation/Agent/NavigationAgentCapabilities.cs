/*
 * Exposes navigation to the agent as one state property that lists reachable pages, plus two
 * actions: open a page and go back. EnumeratePages merges four sources in a fixed order: page
 * registrations, the optional navigable-page catalog, global pages other than "main", and
 * parameterless routes found by reflection on route assemblies. It drops repeats by page id and
 * route. ResolvePage scans that list twice, first for an exact id, route or label match and then
 * for a substring match, so earlier sources win ties. NavigateToPageAsync then switches to an
 * already-present global page, opens a defined one, or falls back to plain route navigation.
 */
using System.ComponentModel;
using System.Reflection;
using Microsoft.AspNetCore.Components;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Services;
using BrinoRex.Core.Discovery;

namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// Global navigation capability bundle: exposes navigation as SxAgent state and actions.
/// Resolves fuzzy page references against the static route catalog, loaded runtime SxC routes,
/// and managed-tray global pages.
/// </summary>
[SxAgentObject("Navigation", Name = "navigation",
    Description = "Global navigation capability bundle.")]
public sealed class NavigationAgentCapabilities
{
    /// <summary>
    /// Shared domain tag for the state property and both actions below.
    /// </summary>
    internal const string NavigationDomain = "navigation";

    private readonly ISxAgentPageCatalog _catalog;
    private readonly ISxNavigationService _navigation;
    private readonly ISxAgentNavigablePageCatalog? _navigablePages;
    private readonly IGlobalPageService? _globalPages;
    private readonly IReadOnlyList<IBrinoRexRouteAssemblyDescriptor> _routeAssemblies;

    public NavigationAgentCapabilities(
        ISxAgentPageCatalog catalog,
        ISxNavigationService navigation,
        ISxAgentNavigablePageCatalog? navigablePages = null,
        IGlobalPageService? globalPages = null,
        IEnumerable<IBrinoRexRouteAssemblyDescriptor>? routeAssemblies = null)
    {
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _navigation = navigation ?? throw new ArgumentNullException(nameof(navigation));
        _navigablePages = navigablePages;
        _globalPages = globalPages;
        // Copied to an array at construction, so later changes to the caller's sequence are not
        // seen; it is empty when none is supplied.
        _routeAssemblies = (routeAssemblies?.ToArray()) ?? Array.Empty<IBrinoRexRouteAssemblyDescriptor>();
    }

    [SxAgentState("List of pages currently available to navigate to, including friendly names, routes, and global page ids",
        Name = "available-pages", Domain = NavigationDomain)]
    public string AvailablePages =>
        string.Join(Environment.NewLine, EnumeratePages().Select(static p => p.Format()));

    [SxAgentAction("Navigate to (open) a page", Name = "navigate-to-page",
        Domain = NavigationDomain, Risk = BrinoRexToolRiskLevel.ReadOnly,
        ReadOnly = true)]
    public async Task NavigateToPageAsync(string page)
    {
        // Blank or unmatched input ends the action silently, with no navigation and no error.
        NavigableTarget? target = ResolvePage(page);
        if (target is null)
            return;

        // The global-page path is taken only when the target carries a page id and the global page
        // service was supplied.
        if (!string.IsNullOrEmpty(target.PageId) && _globalPages is not null)
        {
            // A page already in the service's page list is switched to rather than opened a second
            // time.
            if (_globalPages.Pages.Any(p =>
                    string.Equals(p.Id, target.PageId, StringComparison.OrdinalIgnoreCase)))
            {
                await _globalPages.RequestSwitchToAsync(target.PageId).ConfigureAwait(false);
                return;
            }

            GlobalPageDefinition? definition = _globalPages.GetDefinition(target.PageId);
            if (definition is not null)
            {
                // The resolved target's route takes precedence over the definition's initial
                // route.
                _globalPages.Open(new GlobalPageOpenRequest(
                    target.PageId,
                    definition.Title,
                    definition.IconName,
                    target.Route ?? definition.InitialRoute));
                return;
            }
        }

        // Also reached when the page id is unknown to the global page service, so an id-bearing
        // target with a route still navigates.
        if (!string.IsNullOrEmpty(target.Route))
            await _navigation.NavigateToAsync(target.Route).ConfigureAwait(false);
    }

    [SxAgentAction("Go back to the previous page", Name = "navigate-back",
        Domain = NavigationDomain, Risk = BrinoRexToolRiskLevel.ReadOnly,
        ReadOnly = true)]
    public Task NavigateBackAsync() => _navigation.GoBackAsync();

    private NavigableTarget? ResolvePage(string? page)
    {
        if (string.IsNullOrWhiteSpace(page))
            return null;

        string query = page.Trim();
        // Route comparison uses the normalized query, while page id and label comparisons use the
        // trimmed text.
        string? routeQuery = SxAgentNavigablePageCatalog.NormalizeRoute(query);
        // Materialized once because both passes scan the same list, and EnumeratePages re-queries
        // every source each time it is enumerated.
        NavigableTarget[] targets = EnumeratePages().ToArray();
        foreach (NavigableTarget target in targets)
        {
            if (target.MatchesExact(query, routeQuery))
                return target;
        }

        // The fuzzy pass runs only after no exact match exists anywhere, so an exact hit in a
        // later source beats a substring hit in an earlier one.
        foreach (NavigableTarget target in targets)
        {
            if (target.MatchesFuzzy(query))
                return target;
        }

        return null;
    }

    private IEnumerable<NavigableTarget> EnumeratePages()
    {
        // One set spans all four sources, so the first occurrence of a page id and route pair
        // wins; keys compare case-insensitively.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);

        foreach (SxAgentPageRegistration registration in _catalog.GetPageRegistrations())
        {
            // The display name is read only from an attribute declared directly on the model type,
            // not from base types.
            SxAgentRouteAttribute? route = registration.ModelType.GetCustomAttribute<SxAgentRouteAttribute>(inherit: false);
            string? effectiveRoute = registration.GetEffectiveRoute();
            if (string.IsNullOrEmpty(effectiveRoute))
                continue;

            foreach (NavigableTarget target in AddTarget(seen, new NavigableTarget(
                         effectiveRoute,
                         route?.DisplayName,
                         null,
                         Array.Empty<string>())))
            {
                yield return target;
            }
        }

        foreach (SxAgentNavigablePage page in _navigablePages?.Pages ?? Array.Empty<SxAgentNavigablePage>())
        {
            foreach (NavigableTarget target in AddTarget(seen, new NavigableTarget(
                         page.Route,
                         page.DisplayName,
                         page.PageId,
                         page.Aliases ?? Array.Empty<string>())))
            {
                yield return target;
            }
        }

        if (_globalPages is not null)
        {
            // The "main" page is never offered as a navigation target.
            foreach (GlobalPageInfo page in _globalPages.Pages.Where(static page =>
                         !string.Equals(page.Id, "main", StringComparison.OrdinalIgnoreCase)))
            {
                GlobalPageDefinition? definition = _globalPages.GetDefinition(page.Id);
                // The id and the definition title become aliases so either can be matched; an
                // empty title is later filtered out by Labels.
                foreach (NavigableTarget target in AddTarget(seen, new NavigableTarget(
                             SxAgentNavigablePageCatalog.NormalizeRoute(definition?.InitialRoute),
                             page.Title,
                             page.Id,
                             [page.Id, definition?.Title ?? string.Empty])))
                {
                    yield return target;
                }
            }
        }

        // Distinct avoids reflecting over the same assembly twice when several descriptors point
        // to it.
        foreach (Assembly assembly in _routeAssemblies.Select(static descriptor => descriptor.Assembly).Distinct())
        {
            foreach (string route in EnumerateAssemblyRoutes(assembly))
            {
                foreach (NavigableTarget target in AddTarget(seen, new NavigableTarget(route, route, null, Array.Empty<string>())))
                    yield return target;
            }
        }
    }

    private static IEnumerable<NavigableTarget> AddTarget(HashSet<string> seen, NavigableTarget target)
    {
        // A target with neither a route nor a page id cannot be navigated to, so it is dropped.
        if (target.Route is null && string.IsNullOrWhiteSpace(target.PageId))
            yield break;

        // For example, id "reports" with route "/reports" gives "reports|/reports", while a
        // route-only target gives "|/reports", so the same route can appear once with an id and
        // once without.
        string key = $"{target.PageId}|{target.Route}";
        if (seen.Add(key))
            yield return target;
    }

    private static IEnumerable<string> EnumerateAssemblyRoutes(Assembly assembly)
    {
        foreach (Type type in assembly.GetExportedTypes())
        {
            foreach (RouteAttribute route in type.GetCustomAttributes<RouteAttribute>(inherit: false))
            {
                string? normalized = SxAgentNavigablePageCatalog.NormalizeRoute(route.Template);
                // Templates containing a parameter segment are skipped because they cannot be
                // navigated without argument values.
                if (string.IsNullOrEmpty(normalized) || normalized.Contains('{', StringComparison.Ordinal))
                    continue;

                yield return normalized;
            }
        }
    }

    private sealed record NavigableTarget(
        string? Route,
        string? DisplayName,
        string? PageId,
        IReadOnlyList<string> Aliases)
    {
        public string Format()
        {
            // Label falls back from display name to route to page id.
            string label = !string.IsNullOrWhiteSpace(DisplayName) ? DisplayName! : Route ?? PageId ?? string.Empty;
            List<string> details = [];
            // The route is listed only when it differs from the label, so a reflected route-only
            // target prints as just its route.
            if (!string.IsNullOrWhiteSpace(Route) && !string.Equals(label, Route, StringComparison.OrdinalIgnoreCase))
                details.Add(Route);
            if (!string.IsNullOrWhiteSpace(PageId))
                details.Add($"pageId:{PageId}");

            return details.Count == 0 ? label : $"{label} ({string.Join(", ", details)})";
        }

        public bool MatchesExact(string query, string? routeQuery)
        {
            // Page ids match the trimmed query, while routes match its normalized form.
            if (!string.IsNullOrWhiteSpace(PageId) && string.Equals(PageId, query, StringComparison.OrdinalIgnoreCase))
                return true;
            if (!string.IsNullOrWhiteSpace(Route) && string.Equals(Route, routeQuery, StringComparison.OrdinalIgnoreCase))
                return true;

            return Labels().Any(label => string.Equals(label, query, StringComparison.OrdinalIgnoreCase));
        }

        public bool MatchesFuzzy(string query)
        {
            // Single-character queries are rejected because they would substring-match almost any
            // label.
            if (query.Length < 2)
                return false;

            // Containment is checked both ways: "orders" matches label "Open orders", and "orders
            // page" matches label "orders".
            return Labels().Any(label =>
                label.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                query.Contains(label, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Route and page id are not labels, so fuzzy matching sees only the display name and
        /// non-blank aliases.
        /// </summary>
        private IEnumerable<string> Labels()
        {
            if (!string.IsNullOrWhiteSpace(DisplayName))
                yield return DisplayName!;
            foreach (string alias in Aliases)
            {
                if (!string.IsNullOrWhiteSpace(alias))
                    yield return alias;
            }
        }
    }
}
