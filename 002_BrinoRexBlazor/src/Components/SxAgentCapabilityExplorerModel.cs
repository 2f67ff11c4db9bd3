using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Presentation;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Browseable catalog of every capability the agent can currently reach, grouped by page. A
/// capability's group is an <b>emergent origin route</b>: the <see cref="GlobalKey"/> group is
/// the shell-wide surface (theme, navigation, telemetry, docs) and every other group is a page,
/// each carrying both its route (the join key) and a display label. Its authority is explicit—the
/// component <b>is</b> the registry's presentation model, built sealed from the abstraction, and
/// live rather than a snapshot: it subscribes <c>registry.Changed</c> and re-reads <c>All()</c>, so
/// a page component's add/retire at the <c>/admin/brinorex</c> canary converges without any extra
/// wiring. Filtering is presentation state over the shape, group disclosure is
/// <c>CollapsedGroups</c> reduced into a re-render. The
/// registry is optional: when no <see cref="IBrinoRexAgentCapabilityRegistry"/> is registered the
/// view renders its honest empty state rather than failing.
/// </summary>
[SxAgentIgnore(
    "Capability catalog browser — a meta view of the agent's own capabilities. Driving it via the "
    + "agent would be recursive, and the data it shows is the capability registry the agent already "
    + "reads directly. Deliberately not an agent target.")]
public sealed class SxAgentCapabilityExplorerModel : SxComponentModel
{
    /// <summary>The group key the &quot;Global&quot; group is filed under; pages carry their route.</summary>
    public const string GlobalKey = "__global__";

    private static readonly ConcurrentDictionary<Type, OwningPage> OwningPageCache = new();

    // The agent registry (optional). A plain field, not a tracked aspect: it names the SOURCE
    // subscribed in OnInitializeAsync (Changed += ⇒ Rebuild). The BuildGroups cost only runs
    // after init and on a registry Changed.
    private IBrinoRexAgentCapabilityRegistry? _registry;

    /// <summary>
    /// Keys persist across rebuilds, so a retired page stays collapsed if it returns.
    /// </summary>
    public HashSet<string> CollapsedGroups { get; } = new(StringComparer.Ordinal);

    /// <summary>Whether the shell registered an agent capability registry in this scope.</summary>
    public bool HasRegistry => _registry is not null;

    public string Query => _query;
    public string? ActiveGroupKey { get; private set; }

    // The unfiltered groups: the source the filtered projection and the total count both read.
    private IReadOnlyList<CapabilityGroupVm> _allGroups = Array.Empty<CapabilityGroupVm>();

    // The filter projection is a pure derived cache over the two fields it actually reads (the
    // roster and the query), memoized and cleared in SetQuery's change path
    // and the registry's change path. The total capability count stays an eager re-sum per read.
    private string _query = string.Empty;
    private IReadOnlyList<CapabilityGroupVm>? _filteredCache;

    /// <summary>Catalogued capabilities across every group (the unfiltered roster size).</summary>
    public int TotalCapabilityCount => _allGroups.Sum(static g => g.Capabilities.Count);

    /// <summary>Groups with their member capabilities after the filter (empty results omitted).</summary>
    public IReadOnlyList<CapabilityGroupVm> Groups => _filteredCache ??= Filter(_allGroups, _query);

    protected override ValueTask OnInitializeAsync(SxPresentationModelContext context, CancellationToken cancellationToken)
    {
        // The optional capability surface comes from DI by type and is null
        // when nothing registered it, so the view renders its honest empty state.
        _registry = context.Services.GetService<IBrinoRexAgentCapabilityRegistry>();
        if (_registry is not null)
        {
            // Live convergence: the registry notifies on every add/retire.
            _registry.Changed += HandleRegistryChanged;
            // Unsubscribing on dispose stops the registry from calling back into a disposed model
            // and keeping it reachable.
            OnDispose(() => _registry.Changed -= HandleRegistryChanged);
        }

        // This runs even without a registry, so the roster is an empty array rather than stale.
        Rebuild();
        return ValueTask.CompletedTask;
    }

    // The agent changed its own surface: re-derive the catalog, then republish.
    private void HandleRegistryChanged()
    {
        // Rebuild must come first so the re-render reads the new roster and the cleared filter
        // cache.
        Rebuild();
        NotifyChanged();
    }

    /// <summary>Rebuild the unfiltered groups from the registry (after init and on a registry change).</summary>
    private void Rebuild()
    {
        _allGroups = _registry is null ? Array.Empty<CapabilityGroupVm>() : BuildGroups(_registry.All());
        _filteredCache = null; // pure derived cache: the roster just changed
    }

    public void SetQuery(string query)
    {
        var next = query ?? string.Empty;
        // An unchanged query neither clears the cache nor re-renders.
        if (string.Equals(next, _query, StringComparison.Ordinal))
        {
            return;
        }

        _query = next;
        _filteredCache = null; // pure derived cache: the query just changed
        NotifyChanged();
    }

    public void ToggleGroup(string key)
    {
        // Add returns false when the key is already present, which makes this a toggle; any key is
        // accepted.
        if (!CollapsedGroups.Add(key))
        {
            CollapsedGroups.Remove(key);
        }

        NotifyChanged();
    }

    /// <summary>Mark the group whose capability just opened its panel (the explorer-local "open" set).</summary>
    public void ActivateGroup(string key)
    {
        ActiveGroupKey = key;
        // Activating a group also expands it so the opened panel is visible.
        CollapsedGroups.Remove(key);
        NotifyChanged();
    }

    internal static IReadOnlyList<CapabilityGroupVm> BuildGroups(
        IReadOnlyList<BrinoRexAgentCapabilityDescriptor> all)
    {
        if (all.Count == 0)
        {
            return Array.Empty<CapabilityGroupVm>();
        }

        var groups = new List<CapabilityGroupVm>();

        var global = all
            .Where(static c => GroupKeyFor(c).Route is null)
            .OrderBy(static c => c.Name, StringComparer.Ordinal)
            .ToList();

        // Global is only emitted when it has members, and it always precedes every page group.
        if (global.Count > 0)
        {
            groups.Add(new CapabilityGroupVm(GlobalKey, Route: null, "Global", IsGlobal: true, global));
        }

        // Pages sort by label in the current culture, while capabilities sort by name ordinally.
        // Example: x and y owned by types routed to "/orders" and z with no owner type yield
        // [Global: z] followed by ["/orders": x, y].
        var pages = all
            .Select(c => (Capability: c, Page: GroupKeyFor(c)))
            .Where(static x => x.Page.Route is not null)
            .GroupBy(static x => x.Page.Route!, StringComparer.Ordinal)
            .Select(static g =>
            {
                // Several owner types can share one route; the label is taken from the first
                // capability in registry order, so a differing DisplayName on a later type is
                // ignored.
                var first = g.First();
                return new CapabilityGroupVm(
                    g.Key,
                    g.Key,
                    first.Page.Label,
                    IsGlobal: false,
                    g.Select(static x => x.Capability).OrderBy(static c => c.Name, StringComparer.Ordinal).ToList());
            })
            .OrderBy(static g => g.Label, StringComparer.CurrentCulture);

        groups.AddRange(pages);
        return groups;
    }

    /// <summary>Applies the case-insensitive substring filter, keeping only groups with a match.</summary>
    internal static IReadOnlyList<CapabilityGroupVm> Filter(
        IReadOnlyList<CapabilityGroupVm> groups,
        string query)
    {
        // A whitespace-only query returns the unfiltered list instance itself. SetQuery compares
        // untrimmed text, so "a" and " a" still count as a change and re-notify.
        var trimmed = query?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return groups;
        }

        var filtered = new List<CapabilityGroupVm>();
        foreach (var group in groups)
        {
            var matches = group.Capabilities
                .Where(c => Matches(c, trimmed))
                .ToList();

            if (matches.Count > 0)
            {
                // The copy keeps Key, Route and Label but swaps in the matched subset; the
                // unfiltered group is left untouched.
                filtered.Add(group with { Capabilities = matches });
            }
        }

        return filtered;
    }

    /// <summary>
    /// Kind is matched by its enum name, and a null Description or Domain never matches.
    /// </summary>
    private static bool Matches(BrinoRexAgentCapabilityDescriptor capability, string query) =>
        capability.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
        || (capability.Description?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)
        || capability.Kind.ToString().Contains(query, StringComparison.OrdinalIgnoreCase)
        || (capability.Domain?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false);

    // The owner type names the page when the capability came from a route-bound shell page.
    // Resolution is memoized per type.
    // Both fields are the SAME origin, route-or-global: the key IS the route, the label its display.
    private static OwningPage GroupKeyFor(BrinoRexAgentCapabilityDescriptor descriptor)
    {
        var ownerType = descriptor.Activation.OwnerType;
        if (ownerType is null)
        {
            return new OwningPage(null, "Global");
        }

        // The cache is static, so each owner type's attributes are read once per process and
        // shared by every instance. The route comes from the page model named by SxAgentOwner when
        // present, otherwise from the owner type itself.
        return OwningPageCache.GetOrAdd(ownerType, static type =>
        {
            var route =
                (type.GetCustomAttribute<SxAgentOwnerAttribute>(inherit: false)?.OwnerPageModel
                    ?? type)
                .GetCustomAttribute<SxAgentRouteAttribute>(inherit: false);
            var r = route?.Route;
            // An empty route string is treated like a missing one, so the capability files under
            // Global rather than under a blank page key.
            return r is null or { Length: 0 }
                ? new OwningPage(null, "Global")
                : new OwningPage(r, route!.DisplayName ?? r);
        });
    }

    /// <summary>
    /// One origin group and its capabilities. <paramref name="Capabilities"/> is the immutable
    /// descriptor list of the group. <paramref name="Key"/> is the group
    /// discriminator: the origin's route join key, or <see cref="GlobalKey"/> for the global group.
    /// Both origins carry a display <paramref name="Label"/> — a page group's is its route's presentation label, the global
    /// group's is &quot;Global&quot;.
    /// </summary>
    public sealed record CapabilityGroupVm(
        string Key,
        string? Route,
        string Label,
        bool IsGlobal,
        IReadOnlyList<BrinoRexAgentCapabilityDescriptor> Capabilities);

    // The resolved origin of a capability: its page route (null for the global group) and display label.
    private readonly record struct OwningPage(string? Route, string Label);
}
