/*
 * Classifies planning coverage JSON items and drives the live UI through the injected interaction
 * map, virtual input, navigation, advisory log and component mutation services. Coverage data goes
 * through ExtractCoverageItems, which splits it into item objects, and then through the
 * Read/CoverageItem* helpers, which decide whether an item names a concrete target, is a
 * verification step or only needs a route. Navigation first tries a visible click on a matching
 * navigation link and falls back to the diagnostics navigation service. The polling helpers
 * re-read the page map with growing delays until the expected route appears. Component property
 * mutations are retried the same way.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor.Presentation.Agent;

public sealed partial class DiagnosticsUiOperatorCapabilities
{
    /// <summary>
    /// Lazily yields candidate target strings in a fixed order: flat keys first, then the nested
    /// "target" object, then the array-valued keys. Values that NormalizeBlank turns into null are
    /// skipped, and duplicates are not removed, so the same selector can be yielded several times.
    /// </summary>
    private static IEnumerable<string> ReadCoverageTargetValues(JsonObject item)
    {
        foreach (var key in new[] { "objectId", "targetObjectId", "selector", "targetSelector", "value", "schemaValue", "optionValue" })
        {
            var value = NormalizeBlank(ReadString(item, key));
            if (value is not null)
                yield return value;
        }
        // The nested object is read with a shorter key set, so for example target.optionValue or
        // target.targetSelector are never read.
        if (item["target"] is JsonObject target)
        {
            foreach (var key in new[] { "objectId", "selector", "value", "schemaValue" })
            {
                var value = NormalizeBlank(ReadString(target, key));
                if (value is not null)
                    yield return value;
            }
        }
        foreach (var key in new[] { "objectIds", "targetObjectIds", "selectors", "targetSelectors" })
        {
            if (item[key] is JsonArray array)
            {
                foreach (var node in array)
                {
                    // Null array entries are skipped. GetValue<string?> throws for a non-string
                    // element, so an array such as [1] fails while the sequence is being
                    // enumerated, not when this method is called.
                    if (node is null)
                        continue;
                    var value = NormalizeBlank(node.GetValue<string?>());
                    if (value is not null)
                        yield return value;
                }
            }
        }
    }

    /// <summary>
    /// The first of coverageKind, kind and phase that has a non-blank value decides, and later keys
    /// are ignored. For example {kind:"route", phase:"verification"} resolves to "route", so the
    /// result is false.
    /// </summary>
    private static bool CoverageItemIsVerificationOnly(JsonObject item)
    {
        var coverageKind = NormalizeBlank(ReadString(item, "coverageKind"))
            ?? NormalizeBlank(ReadString(item, "kind"))
            ?? NormalizeBlank(ReadString(item, "phase"));
        return string.Equals(coverageKind, "verification", StringComparison.OrdinalIgnoreCase)
            || string.Equals(coverageKind, "postcondition", StringComparison.OrdinalIgnoreCase)
            || string.Equals(coverageKind, "post-condition", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any reference to a concrete target makes the item not route-only, even if its kind says
    /// route or navigation. Only after that do the kind and then the route-like keys decide.
    /// </summary>
    private static bool CoverageItemIsRouteOnly(JsonObject item)
    {
        if (CoverageItemReferencesPotentialTarget(item))
            return false;

        var coverageKind = NormalizeBlank(ReadString(item, "coverageKind"))
            ?? NormalizeBlank(ReadString(item, "kind"))
            ?? NormalizeBlank(ReadString(item, "phase"));
        if (string.Equals(coverageKind, "route", StringComparison.OrdinalIgnoreCase)
            || string.Equals(coverageKind, "navigation", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Any of these keys whose value NormalizeRoute accepts makes the item route-only.
        // schemaValue and value can only reach this point when they already equal their own route
        // form, because the target check above would otherwise have returned false.
        foreach (var key in new[] { "route", "targetRoute", "href", "schemaValue", "value" })
        {
            var value = NormalizeRoute(ReadString(item, key));
            if (value is not null)
                return true;
        }
        return false;
    }

    /// <summary>
    /// A value counts as a target when NormalizeRoute changes it (ignoring case) or returns null
    /// for it. A value that NormalizeRoute leaves as it is counts as a route, not a target.
    /// </summary>
    private static bool CoverageItemReferencesPotentialTarget(JsonObject item)
    {
        return ReadCoverageTargetValues(item)
            .Any(value => !string.Equals(value, NormalizeRoute(value), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Accepts three shapes: an array, from which only object entries are yielded; an object with
    /// an "items" array, from which only object entries are yielded; or any other object, which is
    /// yielded as one item. A wrapper whose "items" is not an array is yielded whole, and scalar
    /// nodes yield nothing.
    /// </summary>
    private static IEnumerable<JsonObject> ExtractCoverageItems(JsonNode coverageNode)
    {
        if (coverageNode is JsonArray array)
        {
            foreach (var item in array)
            {
                if (item is JsonObject obj)
                    yield return obj;
            }

            yield break;
        }

        if (coverageNode is not JsonObject wrapper)
            yield break;

        if (wrapper.TryGetPropertyValue("items", out var itemsNode) && itemsNode is JsonArray itemsArray)
        {
            foreach (var item in itemsArray)
            {
                if (item is JsonObject obj)
                    yield return obj;
            }

            yield break;
        }

        yield return wrapper;
    }

    /// <summary>
    /// Blank input gives null. Text that is not valid JSON is returned as a string JsonValue
    /// through the implicit string conversion, so callers always get a node for non-blank input.
    /// </summary>
    private static JsonNode? TryParseJsonNode(string? json)
    {
        var normalized = NormalizeBlank(json);
        if (normalized is null)
            return null;
        try
        {
            return JsonNode.Parse(normalized);
        }
        catch (JsonException)
        {
            return normalized;
        }
    }

    /// <summary>
    /// Only a real JSON boolean is accepted; a string "true" or the number 1 gives null, and so
    /// does a missing key.
    /// </summary>
    private static bool? ReadBool(JsonObject obj, string key)
    {
        if (obj.TryGetPropertyValue(key, out var node)
            && node is JsonValue value
            && value.TryGetValue<bool>(out var result))
        {
            return result;
        }
        return null;
    }

    /// <summary>
    /// Only JSON strings are read, so numbers and booleans give null. The result is passed through
    /// NormalizeBlank, so callers that normalize again see the same value.
    /// </summary>
    private static string? ReadString(JsonObject obj, string key)
    {
        if (obj.TryGetPropertyValue(key, out var node)
            && node is JsonValue value
            && value.TryGetValue<string>(out var result))
        {
            return NormalizeBlank(result);
        }
        return null;
    }

    /// <summary>
    /// Polls the interaction map up to five times until the page reports the target route. A failed
    /// read is returned at once. The delays of 80, 160, 240, 320 and 400 ms follow every unmatched
    /// attempt, including the last, so the worst case waits 1200 ms and then returns the last map
    /// even though its route still differs.
    /// </summary>
    private async Task<InteractionMapResult> ReadCurrentControlsForPlanAsync(
        string? targetRoute,
        int maxControls,
        CancellationToken cancellationToken)
    {
        InteractionMapResult? latest = null;
        for (var attempt = 0; attempt < 5; attempt++)
        {
            latest = await ReadInteractionMapAsync(
                targetRoute,
                includeControls: true,
                maxControls: maxControls,
                query: null,
                cancellationToken: cancellationToken).ConfigureAwait(false);
            if (!latest.Succeeded)
                return latest;
            // A null targetRoute accepts whatever page is current on the first successful read.
            if (targetRoute is null || RoutesEqual(targetRoute, latest.Page?.Route))
                return latest;
            await Task.Delay(80 + attempt * 80, cancellationToken).ConfigureAwait(false);
        }
        return latest ?? InteractionMapResult.Failed("Could not read current-page diagnostics controls.");
    }

    /// <summary>
    /// Does nothing and reports success when no route is needed or the page is already on it.
    /// Visual mode tries a visible click first. Any failure of that attempt, whatever the reason,
    /// falls back to the diagnostics navigation service, with the fixed reason
    /// "visible-navigation-target-unavailable".
    /// </summary>
    private async Task<OperatorNavigationResult> NavigateIfNeededAsync(
        string? route,
        InteractionMapResult map,
        bool visual,
        int visualDurationMs,
        int defaultDelayMs,
        DiagnosticsOperationRequestMetadata? operation,
        CancellationToken cancellationToken)
    {
        if (route is null || RoutesEqual(route, map.Page?.Route))
            return new OperatorNavigationResult(true, route, map.Page?.Route, null, true, "already-current-or-route-not-needed", "none", false);

        if (visual)
        {
            var visualNavigation = await TryNavigateWithVisibleInputAsync(route, visualDurationMs, defaultDelayMs, operation, cancellationToken).ConfigureAwait(false);
            if (visualNavigation.Succeeded)
                return visualNavigation;
        }

        var result = await _navigation.NavigateAsync(new DiagnosticsNavigationRequest(route, false, true), cancellationToken).ConfigureAwait(false);
        return new OperatorNavigationResult(result.Succeeded, result.Route, result.CurrentRoute, result.Error, false, visual ? "visible-navigation-target-unavailable" : null, "diagnostics-navigation", false);
    }

    private async Task<OperatorNavigationResult> TryNavigateWithVisibleInputAsync(
        string route,
        int visualDurationMs,
        int defaultDelayMs,
        DiagnosticsOperationRequestMetadata? operation,
        CancellationToken cancellationToken)
    {
        // Unsupported virtual input returns a failure without scanning the page, so
        // NavigateIfNeededAsync falls back to plain navigation.
        var capabilities = await _virtualInput.GetCapabilitiesAsync(cancellationToken).ConfigureAwait(false);
        if (!capabilities.IsSupported)
            return new OperatorNavigationResult(false, route, null, capabilities.Reason ?? "Virtual input diagnostics are not available.", false, "virtual-input-unavailable", "virtual-input", true);

        // Scans only navigation entries (up to 80), with no controls, dialogs or static pages, and
        // caps the scan at 1800 elements to keep it cheap.
        var navigationMap = await _interactionMap.GetMapAsync(new InteractionMapRequest(
            RootSelector: null,
            IncludeHidden: false,
            MaxControls: 0,
            IncludeStaticPages: false,
            TargetRoute: route,
            Query: null,
            MaxNavigation: 80,
            MaxDialogs: 0,
            MaxStaticPages: 0,
            Projection: null,
            MaxScanElements: 1800), cancellationToken).ConfigureAwait(false);
        // The descriptor is null both when no visible link matches the route and when the match
        // has neither a selector nor an objectId.
        var target = FindVisibleNavigationTarget(route, navigationMap);
        var descriptor = target is null ? null : NavigationTarget(target);
        if (descriptor is null)
            return new OperatorNavigationResult(false, route, navigationMap.Page?.Route, "No visible navigation target with selector or objectId matched the requested route.", false, "navigation-target-descriptor-missing", "virtual-input", true);

        // The visual duration is clamped to 80–3000 ms, so 5000 becomes 3000 and 10 becomes 80.
        // The cooldown below is clamped to 0–2000 ms in the same way.
        var visualDuration = Math.Clamp(visualDurationMs, 80, 3000);
        var result = await _virtualInput.ExecuteSequenceAsync(new VirtualInputSequenceRequest(
            [
                new VirtualInputActionRequest(
                    "click",
                    descriptor,
                    Visual: true,
                    VisualDurationMs: visualDuration,
                    ExecutionProfile: "fast",
                    Operation: operation)
            ],
            CooldownMs: Math.Clamp(defaultDelayMs, 0, 2000),
            StopOnFailure: true,
            Visual: true,
            VisualDurationMs: visualDuration,
            ExecutionProfile: "fast",
            Operation: operation), cancellationToken).ConfigureAwait(false);

        if (!result.Succeeded)
            return new OperatorNavigationResult(false, route, navigationMap.Page?.Route, result.Error ?? "Visible navigation click failed.", false, "visible-navigation-click-failed", "virtual-input", true);

        // A successful click is not enough on its own. The route change must be observed through
        // polling before success is reported.
        var currentRoute = await WaitForRouteAsync(route, cancellationToken).ConfigureAwait(false);
        if (!RoutesEqual(route, currentRoute))
            return new OperatorNavigationResult(false, route, currentRoute, "Visible navigation click completed but the requested route was not observed.", false, "visible-navigation-route-not-observed", "virtual-input", true);

        return new OperatorNavigationResult(true, route, currentRoute, null, false, "visible-navigation-click", "virtual-input", true);
    }

    /// <summary>
    /// Shows a visible cue for a direct state change by sending a pointermove with a visual cue to
    /// a clickable control on the current page, not a click. Every exit path writes an advisory
    /// trace with its own code before returning.
    /// </summary>
    private async Task<VirtualInputSequenceResult> ShowVisibleStateChangeCueAsync(
        string route,
        int visualDurationMs,
        int defaultDelayMs,
        DiagnosticsOperationRequestMetadata? operation,
        CancellationToken cancellationToken)
    {
        var capabilities = await _virtualInput.GetCapabilitiesAsync(cancellationToken).ConfigureAwait(false);
        if (!capabilities.IsSupported)
        {
            AppendVisibleFeedbackTrace(route, false, capabilities.Reason ?? "Virtual input diagnostics are not available.", "virtual-input-unavailable");
            return VirtualInputSequenceResult.Failed(capabilities.Reason ?? "Virtual input diagnostics are not available.");
        }

        await PrepareWebViewForInputAsync(cancellationToken).ConfigureAwait(false);
        // Reads up to 96 controls and waits for the page to report the route, so the cue lands on
        // the intended page rather than on a stale one.
        var map = await ReadCurrentControlsForPlanAsync(route, 96, cancellationToken).ConfigureAwait(false);
        if (!map.Succeeded)
        {
            AppendVisibleFeedbackTrace(route, false, map.Error ?? "Could not read current-page diagnostics controls.", "current-controls-unavailable");
            return VirtualInputSequenceResult.Failed(map.Error ?? "Could not read current-page diagnostics controls.");
        }

        var descriptor = FindVisibleStateChangeCueTarget(map);
        if (descriptor is null)
        {
            AppendVisibleFeedbackTrace(route, false, "No safe visible diagnostics target was available for state-change feedback.", "visible-feedback-target-missing");
            return VirtualInputSequenceResult.Failed("No safe visible diagnostics target was available for state-change feedback.");
        }

        var visualDuration = Math.Clamp(visualDurationMs, 80, 3000);
        var result = await _virtualInput.ExecuteSequenceAsync(new VirtualInputSequenceRequest(
            [
                new VirtualInputActionRequest(
                    "pointer",
                    descriptor,
                    Data: new Dictionary<string, object?>
                    {
                        ["event"] = "pointermove",
                        ["visualCue"] = true
                    },
                    Visual: true,
                    VisualDurationMs: visualDuration,
                    ExecutionProfile: "fast",
                    Operation: operation)
            ],
            CooldownMs: Math.Clamp(defaultDelayMs, 0, 2000),
            StopOnFailure: true,
            Visual: true,
            VisualDurationMs: visualDuration,
            ExecutionProfile: "fast",
            Operation: operation), cancellationToken).ConfigureAwait(false);

        AppendVisibleFeedbackTrace(route, result.Succeeded, result.Error, result.Succeeded ? "visible-feedback-cue" : "visible-feedback-failed");
        return result;
    }

    /// <summary>
    /// Keeps visible, enabled, non-global controls that have a selector or objectId. They are
    /// sorted with page-scoped controls first, then those with a positive size, then by quality
    /// score (missing counts as 0). The click filter runs after sorting, so the best control that
    /// supports click wins.
    /// </summary>
    private static VirtualInputTarget? FindVisibleStateChangeCueTarget(InteractionMapResult map)
    {
        var target = FlattenControls(map)
            .Where(item => item.Visible
                && !item.Disabled
                && !IsGlobalScope(item.Scope)
                && (!string.IsNullOrWhiteSpace(item.Selector) || !string.IsNullOrWhiteSpace(item.ObjectId)))
            .OrderByDescending(item => IsPageScope(item.Scope))
            .ThenByDescending(item => item.Rect is { Width: > 0, Height: > 0 })
            .ThenByDescending(item => item.QualityScore ?? 0)
            .FirstOrDefault(item => item.Actions?.Contains("click") == true);
        if (target is null)
            return null;

        // Selector is preferred over objectId, matching NavigationTarget.
        if (!string.IsNullOrWhiteSpace(target.Selector))
            return new VirtualInputTarget("selector", target.Selector);
        if (!string.IsNullOrWhiteSpace(target.ObjectId))
            return new VirtualInputTarget("object", ObjectId: target.ObjectId);
        return null;
    }

    /// <summary>
    /// Does nothing when no advisory log is registered. The error text is truncated to 400
    /// characters. The route is normalized for both the fact data and the advisory entry.
    /// </summary>
    private void AppendVisibleFeedbackTrace(string route, bool succeeded, string? error, string code)
    {
        if (_advisoryLog is null)
            return;

        try
        {
            _advisoryLog.Append(new DiagnosticsAdvisoryAppendRequest(RunId: null,
                AppId: DiagnosticsUiOperatorDomain,
                Source: "visible-feedback",
                FactData: new JsonObject
                {
                    ["route"] = NormalizeRoute(route),
                    ["succeeded"] = succeeded,
                    ["code"] = code
                },
                Advisories:
                [
                    new DiagnosticsAdvisoryEntry(
                        null,
                        null,
                        $"diagnostics-visible-feedback.{code}",
                        succeeded ? "info" : "warning",
                        "diagnostics-execution",
                        "assistant-submit",
                        null,
                        null,
                        NormalizeRoute(route),
                        "visibleFeedback",
                        "state-change-cue",
                        succeeded ? "Diagnostics UI operator showed visible feedback for a direct state change" : "Diagnostics UI operator could not show visible feedback for a direct state change",
                        "Direct diagnostics state changes still need visible operator feedback so users can watch AI-driven UI automation.",
                        succeeded ? "Keep state-change operations on diagnostics-controlled visible feedback paths." : "Expose a stable visible diagnostics target or selector for the current page instead of adding operation-specific visual hacks.",
                        null,
                        new JsonObject
                        {
                            ["route"] = NormalizeRoute(route),
                            ["error"] = Truncate(error, 400),
                            ["code"] = code
                        },
                        new Dictionary<string, string>
                        {
                            ["operator"] = "diagnostics-ui",
                            ["feedback"] = "visible"
                        })
                ]));
        }
        catch (Exception)
        {
            // Advisory logging is best-effort and must not alter the diagnostics operation result.
        }
    }

    /// <summary>
    /// Polls the route six times with delays of 60, 110, 160, 210, 260 and 310 ms, up to 1110 ms in
    /// total, waiting even after the last miss. It returns the last observed route, which may be
    /// null or a different route, and leaves the comparison to the caller.
    /// </summary>
    private async Task<string?> WaitForRouteAsync(string route, CancellationToken cancellationToken)
    {
        string? currentRoute = null;
        for (var attempt = 0; attempt < 6; attempt++)
        {
            var current = await _interactionMap.GetMapAsync(new InteractionMapRequest(
                IncludeHidden: false,
                MaxControls: 0,
                MaxDomTargets: 0,
                MaxInterestingElements: 0), cancellationToken).ConfigureAwait(false);
            // The route is normalized before it is compared and returned, so callers receive the
            // normalized form.
            currentRoute = NormalizeRoute(current.Page?.Route);
            if (RoutesEqual(route, currentRoute))
                return currentRoute;
            await Task.Delay(60 + attempt * 50, cancellationToken).ConfigureAwait(false);
        }
        return currentRoute;
    }

    /// <summary>
    /// Href is used only when Route is null. Among visible matches, entries with a selector come
    /// first, then those with an objectId; otherwise the stable sort keeps map order.
    /// </summary>
    private static InteractionNavigationItem? FindVisibleNavigationTarget(string route, InteractionMapResult map)
    {
        return (map.Navigation ?? [])
            .Where(item => item.Visible && RoutesEqual(route, item.Route ?? item.Href))
            .OrderByDescending(item => !string.IsNullOrWhiteSpace(item.Selector))
            .ThenByDescending(item => !string.IsNullOrWhiteSpace(item.ObjectId))
            .FirstOrDefault();
    }

    /// <summary>
    /// Returns null when neither identifier is present, and TryNavigateWithVisibleInputAsync treats
    /// that as a missing descriptor.
    /// </summary>
    private static VirtualInputTarget? NavigationTarget(InteractionNavigationItem item)
    {
        if (!string.IsNullOrWhiteSpace(item.Selector))
            return new VirtualInputTarget("selector", item.Selector);
        if (!string.IsNullOrWhiteSpace(item.ObjectId))
            return new VirtualInputTarget("object", ObjectId: item.ObjectId);
        return null;
    }

    /// <summary>
    /// Applies property values to a live component playground found from the route's component
    /// name. Without a registered mutation surface it fails at once, still reporting the parsed
    /// component name and the route.
    /// </summary>
    private async Task<SxComponentPropertyMutationResult> ApplyComponentPropertyMutationAsync(
        string task,
        string? route,
        IReadOnlyDictionary<string, string?> propertyValues,
        CancellationToken cancellationToken)
    {
        if (_componentPropertyMutations is null)
        {
            return SxComponentPropertyMutationResult.Failed(
                "No live component playground property mutation surface is available. Register ISxComponentPropertyMutationSurface in the app diagnostics scope.",
                ParseComponentName(route),
                route);
        }

        var componentName = ParseComponentName(route);
        SxComponentPropertyMutationResult? latest = null;
        // Up to six attempts with delays of 80 to 480 ms, rising by 80 ms each time, to give the
        // playground time to appear after navigation.
        for (var attempt = 0; attempt < 6; attempt++)
        {
            latest = await _componentPropertyMutations.ApplyAsync(new SxComponentPropertyMutationRequest(
                componentName,
                route,
                task,
                propertyValues), cancellationToken).ConfigureAwait(false);
            // Retries only on this exact no-match message, compared ordinally; any other error or
            // a success returns at once. If that message text changes anywhere, retries stop.
            if (latest.Succeeded || !string.Equals(latest.Error, "No live component playground matched the requested component or route.", StringComparison.Ordinal))
                return latest;
            await Task.Delay(80 + attempt * 80, cancellationToken).ConfigureAwait(false);
        }

        return latest ?? SxComponentPropertyMutationResult.Failed(
            "No live component playground matched the requested component or route.",
            componentName,
            route);
    }

}
