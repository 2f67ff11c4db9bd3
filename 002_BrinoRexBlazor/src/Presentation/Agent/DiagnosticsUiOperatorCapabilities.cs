/*
 * Gathers page and agent-object context for an agent that operates the app's own UI, and refreshes
 * that agent's plans against the live page. Interaction-map reads return either the current page's
 * controls or a route catalog. Registered agent objects are cut down to a bounded planning payload
 * of low-risk actions and state snapshots. Plans can be completed from freshly read current-page
 * controls, and live component property schemas are read with short retries. Interaction map and
 * navigation fall back to null-object services, while the other optional services stay null and
 * every use site checks them. Failures from the agent-object service become empty results rather
 * than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Services;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// Generic BrinoRex Blazor capabilities for safely operating the app-owned UI.
/// </summary>
[SxAgentObject(
    "Diagnostics UI Operator",
    Name = "diagnosticsUiOperator",
    Description = "Generic diagnostics-backed UI operation runner for the app-owned UI.")]
public sealed partial class DiagnosticsUiOperatorCapabilities
{
    internal const string DiagnosticsUiOperatorDomain = "diagnostics-ui-operator";
    private const int DefaultVisualDurationMs = 800;
    private const int AssistantDismissSettleDelayMs = 180;
    /// <summary>
    /// Caps how many route candidates a routeless agent object is tested against, so an object that
    /// matches only the fifth candidate route is not offered for planning.
    /// </summary>
    private const int RoutelessAgentObjectRouteCandidateLimit = 4;

    private readonly IVirtualInputService _virtualInput;
    private readonly IInteractionMapService _interactionMap;
    private readonly IDiagnosticsNavigationService _navigation;
    private readonly ISxAssistantController _assistant;
    private readonly IDiagnosticsOperationAuditService _operationAudit;
    private readonly ISxComponentPropertyMutationSurface _componentPropertyMutations;
    private readonly IDiagnosticsUiPlanCompleter _planCompleter;
    private readonly IDiagnosticsAdvisoryLogService _advisoryLog;
    private readonly IDiagnosticsAgentObjectService _agentObjects;

    /// <summary>
    /// Forwards null for the plan completer and advisory log, so an instance built here always
    /// returns plans unchanged from CompletePlanFromCurrentPageIfNeededAsync.
    /// </summary>
    public DiagnosticsUiOperatorCapabilities(
        IVirtualInputService virtualInput,
        IInteractionMapService interactionMap = null,
        IDiagnosticsNavigationService navigation = null,
        ISxAssistantController assistant = null,
        IDiagnosticsOperationAuditService operationAudit = null,
        ISxComponentPropertyMutationSurface componentPropertyMutations = null,
        IDiagnosticsAgentObjectService agentObjects = null)
        : this(
            virtualInput,
            interactionMap,
            navigation,
            assistant,
            operationAudit,
            componentPropertyMutations,
            null,
            null,
            agentObjects)
    {
    }

    internal DiagnosticsUiOperatorCapabilities(
        IVirtualInputService virtualInput,
        IInteractionMapService interactionMap,
        IDiagnosticsNavigationService navigation,
        ISxAssistantController assistant,
        IDiagnosticsOperationAuditService operationAudit,
        ISxComponentPropertyMutationSurface componentPropertyMutations,
        IDiagnosticsUiPlanCompleter planCompleter = null,
        IDiagnosticsAdvisoryLogService advisoryLog = null,
        IDiagnosticsAgentObjectService agentObjects = null)
    {
        // Virtual input is the only required dependency; interaction map and navigation get
        // null-object services so later calls need no null checks.
        _virtualInput = virtualInput ?? throw new ArgumentNullException(nameof(virtualInput));
        _interactionMap = interactionMap ?? new NullInteractionMapService();
        _navigation = navigation ?? new NullDiagnosticsNavigationService();
        // These stay null when not supplied, and each method that uses one returns its fallback
        // result instead.
        _assistant = assistant;
        _operationAudit = operationAudit;
        _componentPropertyMutations = componentPropertyMutations;
        _planCompleter = planCompleter;
        _advisoryLog = advisoryLog;
        _agentObjects = agentObjects;
    }

    private async Task<InteractionMapResult> ReadInteractionMapAsync(
        string targetRoute,
        bool includeControls,
        int maxControls,
        string query,
        CancellationToken cancellationToken)
    {
        string detailPolicy = includeControls ? "currentPageControls" : "routeCatalog";
        // With controls, maxControls is clamped to 24..500 (10 becomes 24, 900 becomes 500), the
        // query is dropped and up to 12 route pages are read. Without controls, MaxControls is 0,
        // the normalized query is kept and the query control budget widens from 40 to 160.
        var request = new InteractionMapRequest(
            MaxControls: includeControls ? Math.Clamp(maxControls, 24, 500) : 0,
            IncludeNavigation: true,
            TargetRoute: NormalizeRoute(targetRoute),
            Query: includeControls ? null : NormalizeBlank(query),
            QueryMaxControls: includeControls ? 40 : 160,
            QueryMaxDepth: includeControls || string.IsNullOrWhiteSpace(query) ? AssistantDismissSettleDelayMs : 48,
            MaxRoutePages: includeControls ? 12 : 0,
            MapDetailPolicy: detailPolicy);
        return await _interactionMap.GetMapAsync(request, cancellationToken).ConfigureAwait(false);
    }

    private async Task<InteractionMapResult> ReadRouteIndexMapAsync(
        string targetRoute,
        int maxControls,
        InteractionMapResult fallback,
        CancellationToken cancellationToken)
    {
        // Reads a route catalog rather than page controls; a failed read hands back the caller's
        // fallback map, so the caller always gets a map.
        var routeMap = await ReadInteractionMapAsync(targetRoute, includeControls: false, maxControls, query: null, cancellationToken).ConfigureAwait(false);
        return routeMap.Succeeded ? routeMap : fallback;
    }

    private async Task<object[]> BuildAgentObjectsForPlanningAsync(
        string route,
        CancellationToken cancellationToken,
        IReadOnlyList<InteractionStaticPageInfo> routeCandidates = null)
    {
        var objects = await ListAgentObjectsForPlanningAsync(cancellationToken).ConfigureAwait(false);
        // Yields an empty array when the service is absent, fails or throws, since
        // ListAgentObjectsForPlanningAsync absorbs all three.
        if (objects.Count == 0)
        {
            return Array.Empty<object>();
        }

        // A null normalized route switches the filter to routeless objects checked against the
        // candidate pages; otherwise objects must apply to that route.
        string normalizedRoute = NormalizeRoute(route);
        var compact = new List<object>();
        // Keeps at most 16 objects with up to 20 action members each, and awaits each object's
        // state snapshot one after another inside the loop.
        foreach (var agentObject in objects
                     .Where(candidate => normalizedRoute is null
                         ? IsRoutelessPlanningObject(candidate, routeCandidates)
                         : AgentObjectAppliesToRoute(candidate, normalizedRoute))
                     .Take(16))
        {
            compact.Add(new
            {
                name = agentObject.Name,
                displayName = agentObject.DisplayName,
                description = agentObject.Description,
                typeName = agentObject.TypeName,
                route = agentObject.Route,
                scopeKey = agentObject.ScopeKey,
                members = agentObject.Members
                    .Where(member => string.Equals(member.Kind, "action", StringComparison.Ordinal))
                    .Take(20)
                    .Select(member => new
                    {
                        name = member.Name,
                        description = member.Description,
                        domain = member.Domain,
                        risk = member.Risk,
                        requiresPermission = member.RequiresPermission,
                        isReadOnly = member.IsReadOnly,
                        parametersSchema = member.ParametersSchema
                    })
                    .ToArray(),
                states = await CompactAgentObjectStatesForPlanningAsync(agentObject, cancellationToken).ConfigureAwait(false)
            });
        }

        return compact.ToArray();
    }

    private static bool IsRoutelessPlanningObject(
        BrinoRexAgentObjectDescriptor agentObject,
        IReadOnlyList<InteractionStaticPageInfo> routeCandidates)
    {
        // Objects bound to a route are excluded here; they can be chosen only through the
        // route-specific filter.
        if (NormalizeRoute(agentObject.Route) is not null)
        {
            return false;
        }

        // Risk is compared by its enum name, so only a member whose Risk prints exactly "Low", and
        // which needs no permission, counts.
        bool hasLowRiskAction = agentObject.Members.Any(member =>
            string.Equals(member.Kind, "action", StringComparison.Ordinal) &&
            string.Equals(member.Risk.ToString(), "Low", StringComparison.Ordinal) &&
            !member.RequiresPermission);

        // A null candidate list is treated as empty, which makes the result false.
        return hasLowRiskAction &&
               (routeCandidates ?? Array.Empty<InteractionStaticPageInfo>())
               .Take(RoutelessAgentObjectRouteCandidateLimit)
               .Any(page => AgentObjectAppliesToRoute(agentObject, page.Route));
    }

    private async Task<object[]> CompactAgentObjectStatesForPlanningAsync(
        BrinoRexAgentObjectDescriptor agentObject,
        CancellationToken cancellationToken)
    {
        var states = new List<object>();
        // Takes up to 12 state members, ordered by StatePlanningPriority and then by name ignoring
        // case.
        foreach (var member in agentObject.Members
                     .Where(member => string.Equals(member.Kind, "state", StringComparison.Ordinal))
                     .OrderBy(StatePlanningPriority)
                     .ThenBy(member => member.Name, StringComparer.OrdinalIgnoreCase)
                     .Take(12))
        {
            string summary = null;
            JsonNode data = null;
            // Only read-only, permission-free, Low-risk states are actually invoked; the others
            // are still listed but with null summary and data.
            if (_agentObjects is not null &&
                member.IsReadOnly &&
                !member.RequiresPermission &&
                string.Equals(member.Risk.ToString(), "Low", StringComparison.Ordinal))
            {
                try
                {
                    var result = await _agentObjects.InvokeAsync(
                        new DiagnosticsAgentObjectInvokeRequest(agentObject.Name, member.Name),
                        cancellationToken).ConfigureAwait(false);
                    if (result.Succeeded)
                    {
                        // The summary is capped at 1200 characters, and the data is trimmed by
                        // CompactAgentStateData.
                        summary = Truncate(result.Result?.Summary, 1200);
                        data = CompactAgentStateData(result.Result?.Data);
                    }
                }
                catch (Exception)
                {
                    // Any exception, cancellation included, leaves this entry without summary and
                    // data instead of failing the whole planning payload.
                    summary = null;
                    data = null;
                }
            }

            states.Add(new
            {
                member.Name,
                member.Description,
                member.Domain,
                summary,
                data
            });
        }

        return states.ToArray();
    }

    /// <summary>
    /// Lower values sort first. For example, "availableModes" gets 0 because catalog terms win over
    /// "mode", "selectedProfile" gets 1, "itemCount" gets 3, and any other name gets 2.
    /// </summary>
    private static int StatePlanningPriority(BrinoRexAgentObjectMemberDescriptor member)
    {
        // Null names and descriptions become empty strings so the Contains checks below cannot
        // throw.
        string name = member.Name ?? string.Empty;
        string description = member.Description ?? string.Empty;
        if (ContainsPlanningCatalogTerm(name) || ContainsPlanningCatalogTerm(description))
        {
            return 0;
        }

        if (name.Contains("mode", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("profile", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("selected", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("current", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("active", StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }

        if (name.Contains("count", StringComparison.OrdinalIgnoreCase))
        {
            return 3;
        }

        return 2;
    }

    private static bool ContainsPlanningCatalogTerm(string value)
    {
        // Matched case-insensitively against both name and description, so a catalog-like
        // description alone lifts a state to the top priority.
        return value.Contains("available", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("catalog", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("options", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("supported", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("capabilities", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("definitions", StringComparison.OrdinalIgnoreCase);
    }

    private static JsonNode CompactAgentStateData(JsonNode data)
    {
        // Arrays keep their first 24 items. Each node is cloned because a JsonNode can belong to
        // only one parent, and reusing an original would throw when it is added to the new
        // container.
        if (data is JsonArray array)
        {
            return new JsonArray(array
                .Take(24)
                .Select(item => item?.DeepClone())
                .ToArray());
        }

        if (data is JsonObject properties)
        {
            // Objects keep their first 40 properties in source order, with each value cloned for
            // the same single-parent reason.
            return new JsonObject(properties
                .Take(40)
                .Select(property => KeyValuePair.Create(property.Key, property.Value?.DeepClone())));
        }

        // Scalars are cloned whole, and null stays null.
        return data?.DeepClone();
    }

    private async Task<IReadOnlyList<BrinoRexAgentObjectDescriptor>> ListAgentObjectsForPlanningAsync(CancellationToken cancellationToken)
    {
        // Every path out of this method yields a list, so callers only need to check Count.
        if (_agentObjects is null)
        {
            return Array.Empty<BrinoRexAgentObjectDescriptor>();
        }

        try
        {
            var result = await _agentObjects.ListObjectsAsync(cancellationToken).ConfigureAwait(false);
            return result.Succeeded ? result.Objects : Array.Empty<BrinoRexAgentObjectDescriptor>();
        }
        catch (Exception)
        {
            return Array.Empty<BrinoRexAgentObjectDescriptor>();
        }
    }

    private async Task<OperatorPlanArguments> CompletePlanFromCurrentPageIfNeededAsync(
        string task,
        string route,
        OperatorPlanArguments plan,
        int maxControls,
        CancellationToken cancellationToken,
        bool allowPropertyMutation = false,
        bool forceRefresh = false)
    {
        // A missing completer always leaves the plan as is. forceRefresh skips the check that
        // decides whether a post-navigation refresh is needed.
        if (_planCompleter is null ||
            (!forceRefresh && !NeedsPostNavigationExecutablePlanRefresh(plan, route, allowPropertyMutation)))
        {
            return plan;
        }

        // The web view is prepared before controls are read, so the map reflects a page ready for
        // input.
        await PrepareWebViewForInputAsync(cancellationToken).ConfigureAwait(false);
        var currentMap = await ReadCurrentControlsForPlanAsync(route, maxControls, cancellationToken).ConfigureAwait(false);
        // A failed read is traced with its error, or with a default message, and the original plan
        // is returned.
        if (!currentMap.Succeeded)
        {
            AppendPostNavigationPlanRefreshTrace(task, route, false, currentMap.Error ?? "Could not read current-page diagnostics controls.");
            return plan;
        }

        return await CompletePlanFromCurrentControlsAsync(task, route, currentMap, plan, cancellationToken).ConfigureAwait(false);
    }

    private async Task<SxComponentPropertyMutationResult> ReadLiveComponentPropertySchemaAsync(
        string task,
        string route,
        SxComponentPropertyMutationResult schemaHint,
        CancellationToken cancellationToken)
    {
        // Without a mutation surface or a usable route there is nothing to query, and the hint is
        // returned as is, even if it is null.
        if (_componentPropertyMutations is null)
        {
            return schemaHint;
        }

        string normalizedRoute = NormalizeRoute(route);
        if (normalizedRoute is null)
        {
            return schemaHint;
        }

        long schemaReadStarted = Stopwatch.GetTimestamp();
        int schemaAttempts = 0;
        // A hint is reused only when it has properties, and it then skips the retry loop entirely.
        var schema = schemaHint?.Properties.Count > 0 ? schemaHint : null;
        for (int attempt = 0; schema is null && attempt < 3; attempt++)
        {
            schemaAttempts = attempt + 1;
            // Applying an empty property dictionary changes nothing; the call is used for the
            // schema its result carries.
            var attemptSchema = await _componentPropertyMutations.ApplyAsync(
                new SxComponentPropertyMutationRequest(
                    ParseComponentName(normalizedRoute),
                    normalizedRoute,
                    task,
                    new Dictionary<string, string>()),
                cancellationToken).ConfigureAwait(false);
            // Only the "no live component playground" error counts as transient and is retried;
            // properties or any other error end the loop at once.
            if (attemptSchema.Properties.Count > 0 ||
                !string.Equals(attemptSchema.Error, "No live component playground matched the requested component or route.", StringComparison.Ordinal))
            {
                schema = attemptSchema;
                break;
            }

            // Waits 80, 160 and then 240 ms after attempts 0, 1 and 2, so three misses cost about
            // 480 ms before the loop gives up.
            await Task.Delay(80 + attempt * 80, cancellationToken).ConfigureAwait(false);
        }

        // After three misses a failure result is built with the same message, component name and
        // route, so callers never receive null here.
        schema ??= SxComponentPropertyMutationResult.Failed(
            "No live component playground matched the requested component or route.",
            ParseComponentName(normalizedRoute),
            normalizedRoute,
            null);

        // The attempt count is 0 when the hint was reused, and elapsed time covers the retries and
        // delays.
        AppendPropertySchemaTrace(task, normalizedRoute, schema, schemaAttempts, ElapsedMilliseconds(schemaReadStarted));
        return schema;
    }
}
