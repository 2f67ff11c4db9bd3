/*
 * Builds a picture of what an agent can interact with on the current page, or a catalog of routes
 * only, and ranks it against the caller's query and target route. A "routeCatalog" request is
 * answered on the server from registered page catalogs and routed assemblies. Any other request is
 * sent to a JavaScript module that scans the DOM, and the result is then given the app shell's
 * current route, merged with the server-known pages, scored, filtered and truncated. Scoring
 * matches lowercased words, camel-case tokens and CJK n-grams, and gives lower weight to filler
 * words and single CJK characters. The JS module is imported on first use, reused, and released in
 * DisposeAsync.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.AI.Providers;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Presentation.Agent;
using BrinoRex.Core.Discovery;
using BrinoRex.Core.Services.Diagnostics;
using Microsoft.JSInterop;
using System.Reflection;

namespace BrinoRex.Blazor.Services;

public sealed class SxInteractionMapService : IInteractionMapService, IAsyncDisposable
{
    /// <summary>
    /// Loaded through the browser's dynamic "import"; the module must export a getInteractionMap
    /// function.
    /// </summary>
    private const string ModulePath = "./_content/BrinoRex.Blazor/js/sx-virtual-input.js";
    /// <summary>
    /// Prefix that marks single CJK characters as weak terms: they score 6 instead of 20, get no
    /// exact-match bonus and take no part in fuzzy CJK matching.
    /// </summary>
    private const string WeakCjkTermPrefix = "\u001F";
    private readonly IJSRuntime jsRuntime;
    private readonly IServiceProvider services;
    /// <summary>
    /// Null until the first browser capture; routeCatalog requests never set it.
    /// </summary>
    private IJSObjectReference? _module;

    public SxInteractionMapService(IJSRuntime jsRuntime, IServiceProvider services)
    {
        this.jsRuntime = jsRuntime;
        this.services = services;
    }

    /// <summary>
    /// Route catalog requests return before any JS work. Other requests are captured in the browser
    /// and then projected with the request's own limits, so the caller sees ranked and truncated
    /// lists.
    /// </summary>
    public async Task<InteractionMapResult> GetMapAsync(InteractionMapRequest request, CancellationToken cancellationToken = default)
    {
        if (string.Equals(request.Projection, "routeCatalog", StringComparison.OrdinalIgnoreCase))
            return CreateRouteCatalogResult(request);

        var module = await GetModuleAsync(cancellationToken);
        // For "currentPageControls", unset limits get defaults and static pages are switched off;
        // MaxControls falls back to 80 with no query and to 32 with one.
        var browserRequest = string.Equals(request.Projection, "currentPageControls", StringComparison.OrdinalIgnoreCase)
            ? request with
            {
                RootSelector = string.IsNullOrWhiteSpace(request.RootSelector) ? "body" : request.RootSelector,
                IncludeStaticPages = false,
                MaxNavigation = request.MaxNavigation ?? 0,
                MaxStaticPages = request.MaxStaticPages ?? 0,
                MaxDialogs = request.MaxDialogs ?? 4,
                MaxControls = request.MaxControls ?? (string.IsNullOrWhiteSpace(request.Query) ? 80 : 32),
                MaxScanElements = request.MaxScanElements ?? 1800
            }
            : request;
        // The capture request may ask the browser for more controls than the caller will get, so
        // ranking can choose from a wider pool before browserRequest's limit cuts it back.
        var captureRequest = browserRequest;
        if (HasProjectionRequest(browserRequest))
        {
            // Example: query "save" with MaxControls 32 gives a capture budget of 160, and
            // ApplyScopedProjection later keeps the best 32.
            var controlBudget = CaptureControlBudget(browserRequest);
            if (controlBudget != browserRequest.MaxControls)
                captureRequest = browserRequest with { MaxControls = controlBudget };
        }

        // The payload cap is set only when the caller left it null and the resolver returns a
        // value.
        captureRequest = captureRequest.MaxPayloadBytes is null && SxJsInteropPayloadBudget.Resolve(
            jsRuntime,
            services.GetService<SxJsInteropPayloadOptions>()) is { } payloadBudget
            ? captureRequest with { MaxPayloadBytes = payloadBudget }
            : captureRequest;

        var result = await module.InvokeAsync<InteractionMapResult>(
            "getInteractionMap",
            cancellationToken,
            captureRequest);
        // The shell route is applied before projection, so the route check that keeps or drops
        // controls uses the shell's view of the current page.
        result = ApplyShellPageContext(result);
        // Server-known pages are merged in only when static pages were requested and the capture
        // succeeded.
        return browserRequest.IncludeStaticPages && result.Succeeded
            ? ApplyScopedProjection(result with { StaticPages = MergeStaticPages(result.StaticPages) }, browserRequest)
            : ApplyScopedProjection(result, browserRequest);
    }

    /// <summary>
    /// Replaces the browser-reported route with the shell's primary navigation route when one
    /// exists, creating an empty page info if the capture returned none.
    /// </summary>
    private InteractionMapResult ApplyShellPageContext(InteractionMapResult result)
    {
        if (!result.Succeeded)
            return result;

        var route = GetCurrentShellRoute();
        if (string.IsNullOrWhiteSpace(route))
            return result;

        var page = result.Page ?? new InteractionPageInfo();
        return result with { Page = page with { Route = route } };
    }

    /// <summary>
    /// Reports success with empty navigation, dialogs, forms and controls, so only the merged
    /// static pages can carry results.
    /// </summary>
    private InteractionMapResult CreateRouteCatalogResult(InteractionMapRequest request)
    {
        var result = new InteractionMapResult(
            true,
            new InteractionPageInfo(Route: GetCurrentShellRoute()),
            Array.Empty<InteractionNavigationItem>(),
            Array.Empty<InteractionDialogInfo>(),
            Array.Empty<InteractionFormInfo>(),
            Array.Empty<InteractionControlInfo>(),
            MergeStaticPages(Array.Empty<InteractionStaticPageInfo>()));
        // With a query or a target route the page list defaults to 32 entries; a bare catalog
        // request defaults to 300.
        var hasExplicitQuery = !string.IsNullOrWhiteSpace(request.Query) || !string.IsNullOrWhiteSpace(request.TargetRoute);
        var scoped = request with
        {
            IncludeStaticPages = true,
            MaxNavigation = request.MaxNavigation ?? 300,
            MaxStaticPages = request.MaxStaticPages ?? (hasExplicitQuery ? 32 : 300),
            MaxDialogs = request.MaxDialogs ?? 0,
            MaxControls = request.MaxControls ?? 0
        };
        // Projection is "routeCatalog" here, so HasProjectionRequest is true and the ranking
        // always runs.
        return ApplyScopedProjection(result, scoped);
    }

    /// <summary>
    /// Gives null when no registry is registered, when it has no primary navigation, or when that
    /// navigation has a blank current route.
    /// </summary>
    private string? GetCurrentShellRoute()
    {
        var shellRegistry = services.GetService<ISxAppShellRouteRegistry>();
        return shellRegistry?.TryGetPrimaryNavigation(out var navigation) == true && !string.IsNullOrWhiteSpace(navigation?.CurrentRoute)
            ? NormalizeRoute(navigation.CurrentRoute)
            : null;
    }

    /// <summary>
    /// Pages are added in this order: pages from the capture, agent-route registrations, named
    /// navigable pages, then routes found by reflection. A page whose key matches one already added
    /// is skipped, so the earliest source wins.
    /// </summary>
    private IReadOnlyList<InteractionStaticPageInfo> MergeStaticPages(IReadOnlyList<InteractionStaticPageInfo>? dynamicPages)
    {
        var pages = new List<InteractionStaticPageInfo>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Add(InteractionStaticPageInfo page)
        {
            // The key compares PageId, normalized route and display name without case. Two entries
            // with the same route but different display names are both kept.
            var key = $"{page.PageId ?? ""}|{NormalizeRoute(page.Route) ?? ""}|{page.DisplayName ?? ""}";
            if (!seen.Add(key))
                return;

            // The stored route is the normalized form, so later comparisons see a leading slash
            // and no fragment.
            pages.Add(page with { Route = NormalizeRoute(page.Route) ?? page.Route });
        }

        foreach (var page in dynamicPages ?? Array.Empty<InteractionStaticPageInfo>())
            Add(page);

        var contributedRoutes = services.GetService<ISxAgentPageCatalog>()?.GetPageRegistrations()
            ?? Array.Empty<SxAgentPageRegistration>();
        foreach (var registration in contributedRoutes)
        {
            var modelType = registration.ModelType;
            // The attribute is optional; without a display name on it, the model type's short name
            // is used.
            var attribute = modelType.GetCustomAttribute<SxAgentRouteAttribute>(false);
            var route = registration.GetEffectiveRoute();
            // Registrations with no effective route cannot be navigated to and are skipped.
            if (string.IsNullOrEmpty(route))
                continue;

            Add(new InteractionStaticPageInfo(
                route,
                string.IsNullOrWhiteSpace(attribute?.DisplayName) ? modelType.Name : attribute!.DisplayName,
                "sx-agent-route",
                modelType.FullName));
        }

        var namedPages = services.GetService<ISxAgentNavigablePageCatalog>()?.Pages
            ?? Array.Empty<SxAgentNavigablePage>();
        foreach (var page in namedPages)
        {
            Add(new InteractionStaticPageInfo(
                page.Route,
                page.DisplayName,
                "sx-agent-navigable-page",
                PageId: page.PageId,
                Aliases: page.Aliases));
        }

        // Distinct assemblies mean an assembly named by several descriptors is scanned once; each
        // route doubles as its own display name.
        foreach (var assembly in services.GetServices<IBrinoRexRouteAssemblyDescriptor>().Select(descriptor => descriptor.Assembly).Distinct())
        {
            foreach (var route in EnumerateAssemblyRoutes(assembly))
            {
                Add(new InteractionStaticPageInfo(route, route, "route-assembly"));
            }
        }

        return pages;
    }

    /// <summary>
    /// Scores each list against the normalized target route and the query terms, then drops
    /// non-matching items and truncates. Unfiltered requests keep every item and only reorder them.
    /// </summary>
    private static InteractionMapResult ApplyScopedProjection(InteractionMapResult result, InteractionMapRequest request)
    {
        // A failed capture, or a request with no scoping fields at all, is returned untouched.
        if (!result.Succeeded || !HasProjectionRequest(request))
            return result;

        var targetRoute = NormalizeRoute(request.TargetRoute);
        var terms = SplitTerms(request.Query);
        var componentPageIntent = HasComponentPageIntent(request.Query);
        // True when the query has no component wording and at least one ordinary page already
        // matches. Component pages are then pushed down hard and ordinary pages lifted.
        var demoteComponentPagesForPlainPageQuery = !componentPageIntent
            && (result.StaticPages ?? Array.Empty<InteractionStaticPageInfo>())
                .Any(page => !IsComponentPage(page) && ScoreStaticPageBase(page, targetRoute, terms) > 0);
        var ordinaryPageKeys = BuildOrdinaryPageKeys(result.StaticPages);
        var currentRoute = NormalizeRoute(result.Page?.Route);
        // Controls, forms and dialogs belong to the page being shown. When a target route names a
        // different page they are emptied; if either route is unknown they are kept.
        var controlScopeMatchesRoute = targetRoute is null || currentRoute is null || RoutesMatch(currentRoute, targetRoute);
        // With a target route or terms, navigation and page lists default to 12 entries and items
        // scoring zero or less are dropped. Without either, unlimited lists are kept in ranked
        // order.
        return result with
        {
            Navigation = RankAndLimit(
                result.Navigation,
                item => ScoreNavigation(item, targetRoute, terms),
                request.MaxNavigation ?? (targetRoute is not null || terms.Count > 0 ? 12 : null),
                includeUnmatched: targetRoute is null && terms.Count == 0),
            StaticPages = request.IncludeStaticPages
                ? RankAndLimit(
                    result.StaticPages,
                    item => ScoreStaticPage(item, targetRoute, terms, componentPageIntent, demoteComponentPagesForPlainPageQuery, ordinaryPageKeys),
                    request.MaxStaticPages ?? (targetRoute is not null || terms.Count > 0 ? 12 : null),
                    includeUnmatched: targetRoute is null && terms.Count == 0)
                : Array.Empty<InteractionStaticPageInfo>(),
            Controls = controlScopeMatchesRoute
                ? RankAndLimit(
                    result.Controls,
                    item => ScoreControl(item, terms),
                    request.MaxControls ?? (terms.Count > 0 ? 32 : null),
                    includeUnmatched: terms.Count == 0)
                : Array.Empty<InteractionControlInfo>(),
            Forms = controlScopeMatchesRoute
                ? RankAndLimit(result.Forms, item => ScoreForm(item, terms), null)
                : Array.Empty<InteractionFormInfo>(),
            Dialogs = controlScopeMatchesRoute
                ? RankAndLimit(result.Dialogs, item => ScoreDialog(item, terms), request.MaxDialogs ?? 4)
                : Array.Empty<InteractionDialogInfo>()
        };
    }

    /// <summary>
    /// Any set field, including Projection or RootSelector, or static pages being switched off,
    /// counts as a request to scope the result.
    /// </summary>
    private static bool HasProjectionRequest(InteractionMapRequest request)
        => !string.IsNullOrWhiteSpace(request.TargetRoute)
           || !string.IsNullOrWhiteSpace(request.Query)
           || !string.IsNullOrWhiteSpace(request.RootSelector)
           || !string.IsNullOrWhiteSpace(request.Projection)
           || request.MaxNavigation.HasValue
           || request.MaxStaticPages.HasValue
           || request.MaxControls.HasValue
           || request.MaxDialogs.HasValue
           || request.MaxScanElements.HasValue
           || !request.IncludeStaticPages;

    /// <summary>
    /// Sorts by score, highest first, and keeps the original order on ties. Items scoring zero or
    /// less are dropped unless includeUnmatched is set. A null list stays null, and a negative
    /// limit yields an empty array.
    /// </summary>
    private static IReadOnlyList<T>? RankAndLimit<T>(
        IReadOnlyList<T>? items,
        Func<T, int> score,
        int? limit,
        bool includeUnmatched = false)
    {
        if (items is null)
            return null;

        var ranked = items
            .Select((item, index) => (Item: item, Index: index, Score: score(item)))
            .Where(x => x.Score > 0 || includeUnmatched)
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Index);

        return (limit is null
            ? ranked
            : ranked.Take(Math.Max(0, limit.Value)))
            .Select(x => x.Item)
            .ToArray();
    }

    /// <summary>
    /// The current-item bonus of 8 applies only without a target route, and the visibility bonus of
    /// 2 only when there is no target and no terms.
    /// </summary>
    private static int ScoreNavigation(InteractionNavigationItem item, string? targetRoute, IReadOnlyList<string> terms)
    {
        var score = ScoreRoute(item.Route ?? item.Href, targetRoute);
        score += ScoreText(terms, item.Name, item.Text, item.Group, item.Route, item.Href);
        if (item.Current && targetRoute is null)
            score += 8;
        if (item.Visible && targetRoute is null && terms.Count == 0)
            score += 2;
        return score;
    }

    /// <summary>
    /// Example: a component page with base 20 from a navigable-page source (+16) scores 36; under
    /// demotion it loses 72 and ends at -36, so it is dropped. If an ordinary page shares its
    /// descriptor key, it is dropped at once.
    /// </summary>
    private static int ScoreStaticPage(
        InteractionStaticPageInfo page,
        string? targetRoute,
        IReadOnlyList<string> terms,
        bool componentPageIntent,
        bool demoteComponentPagesForPlainPageQuery,
        HashSet<string> ordinaryPageKeys)
    {
        var score = ScoreStaticPageBase(page, targetRoute, terms);
        // A page with no base match keeps its non-positive score, so source bonuses cannot revive
        // it.
        if (score <= 0)
            return score;

        score += ScoreStaticPageSource(page);
        if (IsComponentPage(page) && !componentPageIntent)
        {
            if (HasOrdinaryPagePeer(page, ordinaryPageKeys))
                return 0;

            score -= demoteComponentPagesForPlainPageQuery ? 72 : 18;
        }
        else if (!componentPageIntent && demoteComponentPagesForPlainPageQuery)
        {
            score += 24;
        }

        return score;
    }

    /// <summary>
    /// Sums the route closeness, substring matches over names and aliases, and 36 per term that
    /// equals a display name, page id or alias exactly.
    /// </summary>
    private static int ScoreStaticPageBase(
        InteractionStaticPageInfo page,
        string? targetRoute,
        IReadOnlyList<string> terms)
    {
        return ScoreRoute(page.Route, targetRoute)
               + ScoreText(terms, page.DisplayName, page.Route, page.PageId, page.ModelType, page.Source)
               + ScoreText(terms, page.Aliases?.ToArray() ?? Array.Empty<string>())
               + ScoreExactText(terms, page.DisplayName, page.PageId)
               + ScoreExactText(terms, page.Aliases?.ToArray() ?? Array.Empty<string>());
    }

    /// <summary>
    /// Catalog sources outrank the DOM, and reflection-only routes get a penalty. A route-assembly
    /// page with a base score of 6 ends at -6 and is dropped.
    /// </summary>
    private static int ScoreStaticPageSource(InteractionStaticPageInfo page)
        => page.Source?.ToLowerInvariant() switch
        {
            "sx-agent-navigable-page" => 16,
            "sx-agent-route" => 12,
            "dom-navigation" => 8,
            "route-assembly" => -12,
            _ => 0
        };

    /// <summary>
    /// Case-insensitive: a route under /components/ or a PageId beginning with "Sx" marks a
    /// component page.
    /// </summary>
    private static bool IsComponentPage(InteractionStaticPageInfo page)
        => NormalizeRoute(page.Route)?.StartsWith("/components/", StringComparison.OrdinalIgnoreCase) == true
           || page.PageId?.StartsWith("Sx", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Keys come from non-component pages only and keep any "Sx" prefix, because only component
    /// pages are stripped when looking for peers.
    /// </summary>
    private static HashSet<string> BuildOrdinaryPageKeys(IReadOnlyList<InteractionStaticPageInfo>? pages)
    {
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var page in pages ?? Array.Empty<InteractionStaticPageInfo>())
        {
            if (IsComponentPage(page))
                continue;

            foreach (var key in PageDescriptorKeys(page, stripSxPrefix: false))
                keys.Add(key);
        }

        return keys;
    }

    /// <summary>
    /// Example: PageId "SxButton" yields the key "button", which matches an ordinary page whose
    /// route ends in "/button".
    /// </summary>
    private static bool HasOrdinaryPagePeer(InteractionStaticPageInfo page, HashSet<string> ordinaryPageKeys)
        => PageDescriptorKeys(page, stripSxPrefix: true).Any(ordinaryPageKeys.Contains);

    private static IEnumerable<string> PageDescriptorKeys(InteractionStaticPageInfo page, bool stripSxPrefix)
    {
        foreach (var value in new[] { LastRouteSegment(page.Route), page.PageId, page.DisplayName })
        {
            var key = NormalizePageDescriptorKey(value, stripSxPrefix);
            if (!string.IsNullOrWhiteSpace(key))
                yield return key!;
        }
    }

    /// <summary>
    /// "/a/b" gives "b"; "/" gives an empty string, which the key normalizer then turns into null.
    /// </summary>
    private static string? LastRouteSegment(string? route)
    {
        var normalized = NormalizeRoute(route);
        if (string.IsNullOrWhiteSpace(normalized))
            return null;

        var index = normalized.LastIndexOf('/');
        return index < 0 ? normalized : normalized[(index + 1)..];
    }

    /// <summary>
    /// "Sx" is removed only when the next letter is upper case, so "Sxtra" stays whole. What is
    /// left keeps only letters and digits, lowercased: "SxButton-Demo" becomes "buttondemo".
    /// </summary>
    private static string? NormalizePageDescriptorKey(string? value, bool stripSxPrefix)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var text = value.Trim();
        if (stripSxPrefix && text.Length > 2 && text.StartsWith("Sx", StringComparison.Ordinal) && char.IsUpper(text[2]))
            text = text[2..];

        var normalized = new string(text.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        return normalized.Length == 0 ? null : normalized;
    }

    private static bool HasComponentPageIntent(string? query)
    {
        if (string.IsNullOrWhiteSpace(query))
            return false;

        var text = query.Trim().ToLowerInvariant();
        // Plain substring checks on the lowercased query, so a keyword also counts when it is part
        // of a longer word.
        return text.Contains("component", StringComparison.Ordinal)
               || text.Contains("playground", StringComparison.Ordinal)
               || text.Contains("showcase", StringComparison.Ordinal)
               || text.Contains("lab", StringComparison.Ordinal)
               || text.Contains("组件", StringComparison.Ordinal)
               || text.Contains("实验室", StringComparison.Ordinal);
    }

    /// <summary>
    /// Without terms, a visible control gets 2 and a disabled one loses 4. Unmatched items are kept
    /// then, so a disabled control is ranked last instead of removed.
    /// </summary>
    private static int ScoreControl(InteractionControlInfo control, IReadOnlyList<string> terms)
    {
        var score = terms.Count == 0 && control.Visible ? 2 : 0;
        if (control.Disabled)
            score -= 4;
        score += ScoreText(terms, control.Name, control.Text, control.Role, control.Kind, control.Intent, control.ContainerId, control.Scope, control.TargetKind, MetadataText(control.Metadata));
        score += ScoreText(terms, control.Actions?.ToArray() ?? Array.Empty<string>());
        return score;
    }

    /// <summary>
    /// Without a query the caller's budget, or 80, is used as is. With a query the budget is raised
    /// to at least 160 and capped at 500: an explicit 600 becomes 500.
    /// </summary>
    private static int CaptureControlBudget(InteractionMapRequest request)
    {
        var explicitBudget = request.MaxControls ?? (string.IsNullOrWhiteSpace(request.Query) ? 80 : 32);
        return string.IsNullOrWhiteSpace(request.Query)
            ? explicitBudget
            : Math.Min(500, Math.Max(explicitBudget, 160));
    }

    /// <summary>
    /// Flattens each entry to "key value" so metadata keys and values can both be matched.
    /// </summary>
    private static string? MetadataText(IReadOnlyDictionary<string, string>? metadata)
        => metadata is null || metadata.Count == 0
            ? null
            : string.Join(" ", metadata.Select(item => $"{item.Key} {item.Value}"));

    /// <summary>
    /// Nested control scores are floored at zero, so a disabled field cannot pull down its form.
    /// </summary>
    private static int ScoreForm(InteractionFormInfo form, IReadOnlyList<string> terms)
        => (form.Visible ? 2 : 0)
           + ScoreText(terms, form.Name, form.ObjectId)
           + ScoreNestedControls(form.Fields, terms)
           + ScoreNestedControls(form.Actions, terms);

    /// <summary>
    /// Visible and modal dialogs each get 4 even without terms, so open modals lead the list.
    /// </summary>
    private static int ScoreDialog(InteractionDialogInfo dialog, IReadOnlyList<string> terms)
    {
        var score = dialog.Visible ? 4 : 0;
        if (dialog.Modal)
            score += 4;
        score += ScoreText(terms, dialog.Title, dialog.ObjectId);
        score += ScoreNestedControls(dialog.Fields, terms);
        score += ScoreNestedControls(dialog.Actions, terms);
        return score;
    }

    private static int ScoreNestedControls(IReadOnlyList<InteractionControlInfo>? controls, IReadOnlyList<string> terms)
        => controls?.Sum(control => Math.Max(0, ScoreControl(control, terms))) ?? 0;

    /// <summary>
    /// targetRoute must already be normalized. Example with target "/settings": "/settings" scores
    /// 100, "/settings/profile" 70, and "/admin/settings" 40.
    /// </summary>
    private static int ScoreRoute(string? route, string? targetRoute)
    {
        var normalizedRoute = NormalizeRoute(route);
        if (normalizedRoute is null || targetRoute is null)
            return 0;
        if (string.Equals(normalizedRoute, targetRoute, StringComparison.OrdinalIgnoreCase))
            return 100;
        if (normalizedRoute.StartsWith(targetRoute + "/", StringComparison.OrdinalIgnoreCase) || targetRoute.StartsWith(normalizedRoute + "/", StringComparison.OrdinalIgnoreCase))
            return 70;
        return normalizedRoute.Contains(targetRoute, StringComparison.OrdinalIgnoreCase) ? 40 : 0;
    }

    /// <summary>
    /// Long terms are matched as substrings of the lowercased, space-joined values. Short ASCII
    /// terms are matched against the tokens produced by SplitSearchTokens.
    /// </summary>
    private static int ScoreText(IReadOnlyList<string> terms, params string?[] values)
    {
        if (terms.Count == 0)
            return 0;

        var haystack = string.Join(" ", values.Where(value => !string.IsNullOrWhiteSpace(value)))
            .ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(haystack))
            return 0;

        var tokens = SearchTokens(values).ToHashSet(StringComparer.Ordinal);
        return terms.Sum(term => ScoreSearchTerm(term, haystack, tokens));
    }

    /// <summary>
    /// A value must equal the term after trim and lowercasing; each such term adds 36. Weak
    /// single-character terms never qualify.
    /// </summary>
    private static int ScoreExactText(IReadOnlyList<string> terms, params string?[] values)
    {
        if (terms.Count == 0)
            return 0;

        var normalizedValues = values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value!.Trim().ToLowerInvariant())
            .Distinct(StringComparer.Ordinal)
            .ToHashSet(StringComparer.Ordinal);
        if (normalizedValues.Count == 0)
            return 0;

        return terms.Sum(term =>
        {
            var searchText = SearchTermText(term);
            return IsWeakSearchTerm(term) || !normalizedValues.Contains(searchText) ? 0 : 36;
        });
    }

    /// <summary>
    /// Terms of up to 4 lowercase letters or digits must equal a whole token, so "add" does not
    /// match "Address". A strong term scores 20 and a weak one 6; a strong CJK term of 3 to 4
    /// characters can still earn 8 from the fuzzy match.
    /// </summary>
    private static int ScoreSearchTerm(string term, string haystack, HashSet<string> tokens)
    {
        var searchText = SearchTermText(term);
        var strongScore = IsWeakSearchTerm(term) ? 6 : 20;
        var matches = IsShortAsciiTerm(searchText) ? tokens.Contains(searchText) : haystack.Contains(searchText, StringComparison.Ordinal);
        if (matches)
            return strongScore;

        return !IsWeakSearchTerm(term) && IsCjkSearchTerm(searchText) && CjkFuzzyTermMatches(searchText, haystack) ? 8 : 0;
    }

    private static string SearchTermText(string term)
        => IsWeakSearchTerm(term) ? term[WeakCjkTermPrefix.Length..] : term;

    private static bool IsWeakSearchTerm(string term)
        => term.StartsWith(WeakCjkTermPrefix, StringComparison.Ordinal);

    private static bool IsShortAsciiTerm(string term)
        => term.Length <= 4 && term.All(ch => ch is >= 'a' and <= 'z' or >= '0' and <= '9');

    /// <summary>
    /// The range U+3400 to U+9FFF is the same one used to build CJK n-grams.
    /// </summary>
    private static bool IsCjkSearchTerm(string term)
        => term.Length is >= 2 and <= 4 && term.All(ch => ch is >= '\u3400' and <= '\u9fff');

    /// <summary>
    /// Slides a window as long as the term over the haystack and counts window characters that
    /// occur anywhere in the term. All but one must be found, so a 3-character term needs 2 hits in
    /// some window. Repeated characters are counted each time.
    /// </summary>
    private static bool CjkFuzzyTermMatches(string term, string haystack)
    {
        if (term.Length < 3)
            return false;

        for (var start = 0; start <= haystack.Length - term.Length; start++)
        {
            var matched = 0;
            for (var offset = 0; offset < term.Length; offset++)
            {
                if (term.Contains(haystack[start + offset]))
                    matched++;
            }

            if (matched >= term.Length - 1)
                return true;
        }

        return false;
    }

    private static IEnumerable<string> SearchTokens(params string?[] values)
    {
        foreach (var value in values)
        {
            if (string.IsNullOrWhiteSpace(value))
                continue;

            foreach (var token in SplitSearchTokens(value))
                yield return token;
        }
    }

    /// <summary>
    /// Splits on every non-letter/digit and before an upper-case letter that follows a lower-case
    /// letter or a digit. "SaveButton2" gives "save" and "button2"; "HTMLEditor" stays one token.
    /// </summary>
    private static IEnumerable<string> SplitSearchTokens(string value)
    {
        var current = new List<char>();
        var previous = '\0';
        foreach (var ch in value)
        {
            if (char.IsLetterOrDigit(ch))
            {
                if (current.Count > 0 && char.IsUpper(ch) && (char.IsLower(previous) || char.IsDigit(previous)))
                {
                    yield return new string(current.ToArray()).ToLowerInvariant();
                    current.Clear();
                }

                current.Add(ch);
                previous = ch;
                continue;
            }

            if (current.Count > 0)
            {
                yield return new string(current.ToArray()).ToLowerInvariant();
                current.Clear();
            }

            // Resetting here stops a separator from being treated as the character before the next
            // token's first letter.
            previous = '\0';
        }

        if (current.Count > 0)
            yield return new string(current.ToArray()).ToLowerInvariant();
    }

    /// <summary>
    /// Produces the lowercased segments, CJK n-grams of 2 to 4 characters, and weak-prefixed single
    /// CJK characters. Terms shorter than 2 and filler words are dropped, duplicates removed, and
    /// at most 64 kept.
    /// </summary>
    private static IReadOnlyList<string> SplitTerms(string? query)
    {
        if (string.IsNullOrWhiteSpace(query))
            return Array.Empty<string>();

        var terms = new List<string>();
        var segments = query.Trim().ToLowerInvariant().Split(
            new[] { ' ', '\t', '\r', '\n', '/', '-', '_', '.', ':', ',', ';', '，', '。', '、', '：', '；', '！', '？', '(', ')', '（', '）' },
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        terms.AddRange(segments);
        foreach (var segment in segments)
        {
            terms.AddRange(CjkNgrams(segment));
            terms.AddRange(CjkUnigrams(segment).Select(value => WeakCjkTermPrefix + value));
        }

        // A prefixed single character has length 2 and a non-weak prefix character, so it passes
        // this filter.
        var normalized = terms
            .Where(term => term.Length >= 2 && !IsWeakRouteTerm(term))
            .Distinct(StringComparer.Ordinal)
            .Take(64)
            .ToArray();
        // If every term is filtered out, the whole query is used as one term: "go" alone is
        // searched as "go".
        return normalized.Length == 0 ? new[] { query.Trim().ToLowerInvariant() } : normalized;
    }

    /// <summary>
    /// N-grams never span non-CJK characters; each contiguous CJK run is expanded separately,
    /// including the run still open at the end.
    /// </summary>
    private static IEnumerable<string> CjkNgrams(string text)
    {
        var run = new List<char>();
        foreach (var ch in text)
        {
            if (ch is >= '\u3400' and <= '\u9fff')
            {
                run.Add(ch);
                continue;
            }

            foreach (var ngram in CjkNgramsFromRun(run))
                yield return ngram;
            run.Clear();
        }

        foreach (var ngram in CjkNgramsFromRun(run))
            yield return ngram;
    }

    private static IEnumerable<string> CjkUnigrams(string text)
    {
        foreach (var ch in text)
        {
            if (ch is >= '\u3400' and <= '\u9fff' && !IsWeakCjkRouteTerm(ch.ToString()))
                yield return ch.ToString();
        }
    }

    /// <summary>
    /// Emits every substring of length 2 to 4: a 5-character run yields 4 + 3 + 2 = 9 candidates
    /// before filtering.
    /// </summary>
    private static IEnumerable<string> CjkNgramsFromRun(IReadOnlyList<char> run)
    {
        for (var length = 2; length <= Math.Min(4, run.Count); length++)
        {
            for (var index = 0; index <= run.Count - length; index++)
            {
                var ngram = new string(run.Skip(index).Take(length).ToArray());
                if (!IsWeakCjkRouteTerm(ngram) && HasEnoughStrongCjkRouteChars(ngram))
                    yield return ngram;
            }
        }
    }

    /// <summary>
    /// Common command and filler words that would match almost any page are ignored as terms.
    /// </summary>
    private static bool IsWeakRouteTerm(string term)
    {
        return term is "page" or "view" or "open" or "goto" or "make" or "this" or "that"
                   or "pages" or "screen" or "change" or "go" or "navigate" or "set" or "the"
               || IsWeakCjkRouteTerm(term);
    }

    private static bool IsWeakCjkRouteTerm(string term)
        => term.All(IsWeakCjkRouteChar)
            || term is "打开" or "页面" or "页里" or "里面" or "这里" or "这个" or "那个"
            || term is "管理" or "交互" or "实验" or "验室" or "实验室";

    /// <summary>
    /// For the 2- to 4-character n-grams built here, at least two characters must not be weak.
    /// </summary>
    private static bool HasEnoughStrongCjkRouteChars(string term)
        => term.Count(c => !IsWeakCjkRouteChar(c)) >= Math.Min(2, term.Length);

    private static bool IsWeakCjkRouteChar(char ch)
        => ch.ToString() is "了" or "互" or "交" or "去" or "大" or "实" or "室" or "小" or "开" or "弄" or "成" or "把" or "搞" or "的" or "面" or "页" or "验";

    /// <summary>
    /// Routes match when equal, ignoring case, or when one lies below the other at a slash
    /// boundary, so "/a" matches "/a/b" but not "/ab".
    /// </summary>
    private static bool RoutesMatch(string currentRoute, string targetRoute)
    {
        return string.Equals(currentRoute, targetRoute, StringComparison.OrdinalIgnoreCase)
               || currentRoute.StartsWith(targetRoute + "/", StringComparison.OrdinalIgnoreCase)
               || targetRoute.StartsWith(currentRoute + "/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Looks only at route attributes declared directly on exported types, and skips templates with
    /// parameters because they cannot be opened without values.
    /// </summary>
    private static IEnumerable<string> EnumerateAssemblyRoutes(Assembly assembly)
    {
        foreach (var type in assembly.GetExportedTypes())
        {
            var routes = type.GetCustomAttributes<RouteAttribute>(false);
            foreach (var route in routes)
            {
                var normalized = NormalizeRoute(route.Template);
                if (!string.IsNullOrEmpty(normalized) && !normalized.Contains('{', StringComparison.Ordinal))
                    yield return normalized;
            }
        }
    }

    /// <summary>
    /// Trims, cuts at the first '#', and adds a leading slash: "settings#top" becomes "/settings".
    /// Case and trailing slashes are left alone; comparisons ignore case.
    /// </summary>
    private static string? NormalizeRoute(string? route)
    {
        if (string.IsNullOrWhiteSpace(route))
            return null;

        var normalized = route.Trim();
        var queryOrHash = normalized.IndexOf('#', StringComparison.Ordinal);
        if (queryOrHash >= 0)
            normalized = normalized[..queryOrHash];

        return normalized.StartsWith("/", StringComparison.Ordinal) ? normalized : "/" + normalized;
    }

    private async Task<IJSObjectReference> GetModuleAsync(CancellationToken cancellationToken)
    {
        _module ??= await jsRuntime.InvokeAsync<IJSObjectReference>("import", cancellationToken, ModulePath);
        return _module;
    }

    /// <summary>
    /// Nothing is released if the module was never imported.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_module is not null)
        {
            try
            {
                await _module.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
                // 浏览器或 Blazor 连接已经关闭时，JS module 引用无法继续访问；静态地图服务无需向调用方抛出清理异常。
            }
        }
    }
}
