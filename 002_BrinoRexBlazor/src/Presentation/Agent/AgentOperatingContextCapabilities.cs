/*
 * Builds a JSON snapshot an agent can read before acting: the current route, pages ranked against
 * the task, optionally visible controls, capabilities and live objects, and a short list of
 * suggested next tools. The task text is split into terms once, and every ranking uses Score,
 * which counts how many terms appear in a candidate's text, ignoring case. Every collaborator is
 * optional; a missing one gives an empty section or the root route rather than an error. The
 * result is built synchronously and returned as an already completed task.
 */
using System.Text.Json.Nodes;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using Microsoft.AspNetCore.Components;

namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// The agent's first look at the app: the current route, the pages it can open, the controls it
/// can press and the capabilities and live objects that match the task, with the next tools to
/// call. It only reads; it never navigates or runs anything.
/// </summary>
[SxAgentObject("Operating context", Name = "agentContext", Description = "Current route, page, control and capability candidates for a task.")]
public sealed class AgentOperatingContextCapabilities
{
    /// <summary>
    /// Internal, so the same domain name is visible across the assembly as well as in the action
    /// attribute below.
    /// </summary>
    internal const string ContextDomain = "agent-context";

    /// <summary>
    /// Each collaborator defaults to null in the constructor, and every use below checks for null
    /// before calling it.
    /// </summary>
    private readonly NavigationManager? _navigation;
    private readonly ISxAgentPageCatalog? _pages;
    private readonly ISxAgentNavigablePageCatalog? _navigablePages;
    private readonly IBrinoRexAgentCapabilityRegistry? _capabilities;
    private readonly IBrinoRexAgentObjectRegistry? _objects;
    private readonly ISxAgentInteractiveSurface? _controls;

    public AgentOperatingContextCapabilities(
        NavigationManager? navigation = null,
        ISxAgentPageCatalog? pages = null,
        ISxAgentNavigablePageCatalog? navigablePages = null,
        IBrinoRexAgentCapabilityRegistry? capabilities = null,
        IBrinoRexAgentObjectRegistry? objects = null,
        ISxAgentInteractiveSurface? controls = null)
    {
        _navigation = navigation;
        _pages = pages;
        _navigablePages = navigablePages;
        _capabilities = capabilities;
        _objects = objects;
        _controls = controls;
    }

    [SxAgentAction("Get a minimal current UI discovery context before acting. It returns current route, page candidates, visible-control candidates, and primitive next-tool hints. It does not execute, route, or complete a plan. Ask for capabilities/live objects only when you need more detail, or use list-agent-tools to search exact callable tools.",
        Name = "get-agent-operating-context", Domain = ContextDomain, ReadOnly = true)]
    public Task<JsonObject> GetAgentOperatingContextAsync(
        string? task = null,
        string? rootSelector = null,
        string? targetRoute = null,
        bool includeInteractionMap = true,
        bool includeCapabilities = false,
        bool includeLiveObjects = false,
        bool includeControls = false,
        int maxControls = 32,
        int maxCapabilities = 24,
        CancellationToken cancellationToken = default)
    {
        // The token is checked only here; after this the method runs synchronously and never looks
        // at it again.
        cancellationToken.ThrowIfCancellationRequested();
        // Zero is allowed and makes Take return no controls or capabilities, which also leaves
        // nextTools without capability suggestions.
        if (maxControls < 0 || maxCapabilities < 0)
            throw new ArgumentOutOfRangeException(maxControls < 0 ? nameof(maxControls) : nameof(maxCapabilities), "Limits cannot be negative.");

        // For the task "open the user list, now" the terms are open, the, user, list and now. A
        // blank task gives no terms, which turns off ranking and all but the fallback next-tool
        // suggestion.
        var terms = Terms(task);
        var route = CurrentRoute();
        var context = new JsonObject
        {
            ["route"] = route,
            ["task"] = string.IsNullOrWhiteSpace(task) ? null : task.Trim(),
            ["rootSelector"] = string.IsNullOrWhiteSpace(rootSelector) ? null : rootSelector.Trim(),
        };

        // Pages are always included, whatever the include flags say.
        var pages = PageCandidates(terms, targetRoute);
        context["pages"] = pages;

        var controls = _controls?.Current() ?? Array.Empty<SxAgentInteractiveEntry>();
        // includeInteractionMap defaults to true, so controls are listed by default even though
        // includeControls defaults to false.
        if (includeControls || includeInteractionMap)
        {
            var matching = new JsonArray();
            foreach (var entry in Rank(controls, e => $"{e.Id} {e.Label} {e.Description}", terms).Take(maxControls))
            {
                // The suggested tool is "press-" plus the entry id, or the kebab-cased label when
                // the id is blank; id "save" gives press-save.
                matching.Add(new JsonObject
                {
                    ["tool"] = "press-" + (string.IsNullOrWhiteSpace(entry.Id) ? BrinoRexAgentCapabilityNaming.ToKebab(entry.Label) : entry.Id),
                    ["label"] = entry.Label,
                    ["risk"] = entry.Risk.ToString(),
                });
            }

            context["controls"] = matching;
        }

        // Capabilities are ranked even when they are not listed, because the top matches also feed
        // nextTools below.
        var capabilities = _capabilities?.All() ?? Array.Empty<BrinoRexAgentCapabilityDescriptor>();
        var rankedCapabilities = Rank(capabilities, c => $"{c.Name} {c.Description} {c.Domain}", terms).Take(maxCapabilities).ToList();
        if (includeCapabilities)
        {
            var list = new JsonArray();
            foreach (var capability in rankedCapabilities)
            {
                // The route is null for always-available capabilities; otherwise it is the route
                // the capability requires.
                list.Add(new JsonObject
                {
                    ["name"] = capability.Name,
                    ["kind"] = capability.Kind.ToString(),
                    ["description"] = capability.Description,
                    ["readOnly"] = capability.IsReadOnly,
                    ["route"] = capability.Activation.AlwaysAvailable ? null : capability.Activation.RequiresRoute,
                });
            }

            context["capabilities"] = list;
        }

        // Live objects are listed in registry order, with no ranking and no count limit.
        if (includeLiveObjects && _objects is not null)
        {
            var list = new JsonArray();
            foreach (var agentObject in _objects.ListObjects())
            {
                list.Add(new JsonObject
                {
                    ["name"] = agentObject.Name,
                    ["displayName"] = agentObject.DisplayName,
                    ["route"] = agentObject.Route,
                    ["members"] = new JsonArray(agentObject.Members.Select(m => (JsonNode?)JsonValue.Create(m.Name)).ToArray()),
                });
            }

            context["liveObjects"] = list;
        }

        var next = new JsonArray();
        // Navigation is suggested only when there are task terms and the top page differs from the
        // current route, compared ignoring case and trailing slashes: a top page "/users/" at
        // current route "/users" gives no suggestion. The top page can be the targetRoute match,
        // because that sort key comes first.
        if (pages.Count > 0 && pages[0]?["route"]?.GetValue<string>() is { } bestRoute
            && !string.Equals(bestRoute.TrimEnd('/'), route.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)
            && terms.Count > 0)
        {
            next.Add(new JsonObject { ["tool"] = "navigate-to-page", ["arguments"] = new JsonObject { ["page"] = bestRoute } });
        }

        // Up to three ranked capabilities are suggested if their name or description contains a
        // term. A capability that ranked high only through its domain does not qualify here.
        foreach (var capability in rankedCapabilities.Where(c => terms.Count > 0 && Score(c.Name + " " + c.Description, terms) > 0).Take(3))
            next.Add(new JsonObject { ["tool"] = capability.Name });
        // When nothing else applies, the agent is pointed at the tool search.
        if (next.Count == 0)
            next.Add(new JsonObject { ["tool"] = "list-agent-tools" });
        context["nextTools"] = next;

        return Task.FromResult(context);
    }

    /// <summary>
    /// Gives the base-relative path with a leading slash and without query or fragment;
    /// "users/5?tab=2" becomes "/users/5". Without a navigation manager it gives "/".
    /// </summary>
    private string CurrentRoute()
    {
        if (_navigation is null)
            return "/";
        try
        {
            var relative = _navigation.ToBaseRelativePath(_navigation.Uri);
            var cut = relative.IndexOfAny(['?', '#']);
            return "/" + (cut < 0 ? relative : relative[..cut]);
        }
        catch (InvalidOperationException)
        {
            // The navigation manager is not initialized outside a rendered circuit.
            return "/";
        }
    }

    /// <summary>
    /// Navigable pages are named by display name plus aliases, registered pages by model type name.
    /// Duplicates are removed by route, ignoring case, and DistinctBy keeps the first one seen, so
    /// a navigable page wins over a registration with the same route.
    /// </summary>
    private JsonArray PageCandidates(IReadOnlyList<string> terms, string? targetRoute)
    {
        var pages = new List<(string Route, string Name)>();
        if (_navigablePages is not null)
            pages.AddRange(_navigablePages.Pages.Select(p => (p.Route, p.DisplayName + " " + string.Join(' ', p.Aliases ?? Array.Empty<string>()))));
        if (_pages is not null)
        {
            foreach (var registration in _pages.GetPageRegistrations())
            {
                // Registrations with no effective route are skipped.
                if (registration.GetEffectiveRoute() is { Length: > 0 } route)
                    pages.Add((route, registration.ModelType.Name));
            }
        }

        var result = new JsonArray();
        var wanted = string.IsNullOrWhiteSpace(targetRoute) ? null : targetRoute.Trim().TrimEnd('/');
        // A page equal to targetRoute (trailing slash and case ignored) comes first, then pages by
        // term score. The sort is stable, so ties keep catalog order, and every page is returned.
        foreach (var page in pages
                     .DistinctBy(p => p.Route, StringComparer.OrdinalIgnoreCase)
                     .OrderByDescending(p => wanted is not null && string.Equals(p.Route.TrimEnd('/'), wanted, StringComparison.OrdinalIgnoreCase))
                     .ThenByDescending(p => Score(p.Route + " " + p.Name, terms)))
        {
            result.Add(new JsonObject { ["route"] = page.Route, ["name"] = page.Name.Trim() });
        }

        return result;
    }

    /// <summary>
    /// With no terms, items keep their source order; otherwise they are stably sorted by descending
    /// score.
    /// </summary>
    private static IEnumerable<T> Rank<T>(IEnumerable<T> items, Func<T, string> text, IReadOnlyList<string> terms) =>
        terms.Count == 0 ? items : items.OrderByDescending(item => Score(text(item), terms));

    /// <summary>
    /// Counts terms found as substrings, ignoring case: terms user and list against "UserList page"
    /// score 2.
    /// </summary>
    private static int Score(string text, IReadOnlyList<string> terms) =>
        terms.Count(term => text.Contains(term, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Splits on spaces and common punctuation, keeps words longer than two characters, and removes
    /// duplicates ignoring case.
    /// </summary>
    private static IReadOnlyList<string> Terms(string? task) =>
        string.IsNullOrWhiteSpace(task)
            ? Array.Empty<string>()
            : task.Split([' ', ',', '.', ';', ':', '-', '/', '?', '!'], StringSplitOptions.RemoveEmptyEntries)
                .Where(word => word.Length > 2)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
}
