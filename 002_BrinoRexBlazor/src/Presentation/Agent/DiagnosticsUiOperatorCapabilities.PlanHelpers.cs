/*
 * Helpers for the diagnostics UI operator. They turn a plan's diagnostic gaps into an operation
 * kind, merge planner completions into plan arguments, and decide whether a plan should be
 * completed from live controls or reviewed first. They also fill in execution defaults on virtual
 * input sequences, flatten and compact interaction maps for reporting, and compare routes and
 * strings in normalized form. Most helpers are pure static functions. Before comparing, they pass
 * strings through NormalizeBlank and NormalizeRoute, so blank means null and surrounding
 * whitespace does not matter. The two instance methods return early when the assistant is closed
 * or when auditing has no service or run.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Services;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor.Presentation.Agent;

public sealed partial class DiagnosticsUiOperatorCapabilities
{
    /// <summary>
    /// Web defaults produce camelCase property names. Turning indentation off keeps every payload
    /// from Serialize and Error on a single line.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false
    };

    /// <summary>
    /// ContainsDangerousTerm matches these as case-insensitive substrings, not whole words. So
    /// "resend" matches "send" and "payload" matches "pay". The English and Chinese entries are
    /// checked the same way.
    /// </summary>
    private static readonly string[] DangerousTerms =
    [
        "delete", "remove", "archive", "submit", "send", "pay", "purchase", "deploy", "grant", "authorize", "permission", "credential", "secret",
        "删除", "移除", "归档", "提交", "发送", "支付", "购买", "部署", "授权", "密钥", "密码", "凭据"
    ];

    /// <summary>
    /// Categories are checked in a fixed order: property metadata gaps, then typed action gaps,
    /// then current-controls gaps. For example, gaps [missing-selector, missing-option] yield
    /// "propertyMutation" even though the selector gap comes first. It returns false with an empty
    /// kind when no gap objects are found or none of their kinds match.
    /// </summary>
    private static bool TryClassifyDeferredScopedRefresh(
        OperatorPlanArguments plan,
        out string operationKind)
    {
        operationKind = string.Empty;
        // ToArray materializes the lazy iterator once, so the three Any scans below do not
        // enumerate the JSON repeatedly.
        var gaps = ExtractDiagnosticGapItems(TryParseJsonNode(plan.DiagnosticGapsJson))
            .ToArray();
        if (gaps.Length == 0)
        {
            return false;
        }

        if (gaps.Any(IsPropertyMetadataGap))
        {
            operationKind = "propertyMutation";
            return true;
        }

        if (gaps.Any(IsTypedActionGap))
        {
            operationKind = "agentObjectAction";
            return true;
        }

        if (gaps.Any(IsCurrentControlsGap))
        {
            operationKind = "virtualInput";
            return true;
        }

        return false;
    }

    /// <summary>
    /// Kind names are compared case-insensitively. A missing property descriptor and a missing
    /// option both mean the plan lacks property metadata.
    /// </summary>
    private static bool IsPropertyMetadataGap(JsonObject gap)
    {
        var kind = ReadString(gap, "kind");
        return string.Equals(kind, "missing-property-descriptor", StringComparison.OrdinalIgnoreCase)
               || string.Equals(kind, "missing-option", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any of these four kinds counts as missing page context that a fresh read of the current
    /// controls could supply.
    /// </summary>
    private static bool IsCurrentControlsGap(JsonObject gap)
    {
        var kind = ReadString(gap, "kind");
        return string.Equals(kind, "missing-current-controls", StringComparison.OrdinalIgnoreCase)
               || string.Equals(kind, "missing-target-object-id", StringComparison.OrdinalIgnoreCase)
               || string.Equals(kind, "missing-selector", StringComparison.OrdinalIgnoreCase)
               || string.Equals(kind, "missing-state", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsTypedActionGap(JsonObject gap)
    {
        var kind = ReadString(gap, "kind");
        return string.Equals(kind, "missing-typed-action", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Three input shapes are accepted: a bare array of gap objects, an object whose "items" array
    /// holds the gaps, or a single gap object. Array elements that are not objects are skipped. A
    /// null node or any other node type yields nothing.
    /// </summary>
    private static IEnumerable<JsonObject> ExtractDiagnosticGapItems(JsonNode? gapsNode)
    {
        if (gapsNode is JsonArray array)
        {
            foreach (var node in array)
            {
                if (node is JsonObject item)
                {
                    yield return item;
                }
            }

            yield break;
        }

        if (gapsNode is JsonObject gaps)
        {
            if (gaps.TryGetPropertyValue("items", out var itemsNode)
                && itemsNode is JsonArray itemsArray)
            {
                foreach (var node in itemsArray)
                {
                    if (node is JsonObject item)
                    {
                        yield return item;
                    }
                }

                // Without this break, the wrapper object would also be yielded as a gap after its
                // items.
                yield break;
            }

            // An object with no "items" array is itself treated as one gap.
            yield return gaps;
        }
    }

    /// <summary>
    /// Completing from current controls is allowed only when the plan brought no property values
    /// and no propertyJson, and it has an operation kind that is not explicit navigation only.
    /// </summary>
    private static bool ShouldCompleteMissingPlanFromCurrentControls(
        string operationKind,
        IReadOnlyDictionary<string, string> propertyValues,
        string? propertyJson)
    {
        return propertyValues.Count == 0
               && string.IsNullOrWhiteSpace(propertyJson)
               && !string.IsNullOrWhiteSpace(operationKind)
               && !IsExplicitNavigationOnly(operationKind);
    }

    private static bool ShouldReviewPropertyMutationPlanBeforeExecution(
        string operationKind,
        IReadOnlyDictionary<string, string> propertyValues,
        string? completionSource)
    {
        // Review is needed only for single-value property mutations whose completion source, after
        // trimming, begins with one of the two controls-based prefixes. Any suffix after the
        // prefix still matches. A null or blank source never triggers review.
        return IsPropertyMutation(operationKind)
               && propertyValues.Count == 1
               && (NormalizeBlank(completionSource)?.StartsWith(
                       "operator-current-controls",
                       StringComparison.OrdinalIgnoreCase) == true
                   || NormalizeBlank(completionSource)?.StartsWith(
                       "operator-property-schema-pre-controls",
                       StringComparison.OrdinalIgnoreCase) == true);
    }

    private static bool IsRouteCatalogCompletion(string? completionSource)
    {
        // Null or blank sources normalize to null, and the comparison with true then gives false.
        return NormalizeBlank(completionSource)?.StartsWith(
            "operator-route-catalog",
            StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// Merges field by field. Without overwrite, each non-blank plan value is kept and the
    /// completion fills only the empty ones. With overwrite, the completion wins and the plan
    /// becomes the fallback. For example, plan "propertyMutation" plus completion "virtualInput"
    /// gives "propertyMutation", or "virtualInput" with overwrite. Blank strings normalize to null,
    /// so they never displace a real value. Planner ids and CompletionSource are copied from the
    /// plan untouched.
    /// </summary>
    private static OperatorPlanArguments ApplyCompletion(
        OperatorPlanArguments plan,
        DiagnosticsUiPlanCompletion? completion,
        bool overwrite = false)
    {
        if (completion is null)
        {
            return plan;
        }

        return plan with
        {
            OperationKind = overwrite
                ? NormalizeBlank(completion.OperationKind) ?? NormalizeBlank(plan.OperationKind)
                : NormalizeBlank(plan.OperationKind) ?? NormalizeBlank(completion.OperationKind),
            TargetRoute = overwrite
                ? NormalizeRoute(completion.TargetRoute) ?? NormalizeRoute(plan.TargetRoute)
                : NormalizeRoute(plan.TargetRoute) ?? NormalizeRoute(completion.TargetRoute),
            PlanJson = overwrite
                ? NormalizeBlank(completion.PlanJson) ?? NormalizeBlank(plan.PlanJson)
                : NormalizeBlank(plan.PlanJson) ?? NormalizeBlank(completion.PlanJson),
            PropertyJson = overwrite
                ? NormalizeBlank(completion.PropertyJson) ?? NormalizeBlank(plan.PropertyJson)
                : NormalizeBlank(plan.PropertyJson) ?? NormalizeBlank(completion.PropertyJson),
            RequestCoverageJson = overwrite
                ? NormalizeBlank(completion.RequestCoverageJson) ?? NormalizeBlank(plan.RequestCoverageJson)
                : NormalizeBlank(plan.RequestCoverageJson) ?? NormalizeBlank(completion.RequestCoverageJson),
            Confidence = overwrite
                ? completion.Confidence ?? plan.Confidence
                : plan.Confidence ?? completion.Confidence,
            DiagnosticGapsJson = overwrite
                ? NormalizeBlank(completion.DiagnosticGapsJson) ?? NormalizeBlank(plan.DiagnosticGapsJson)
                : NormalizeBlank(plan.DiagnosticGapsJson) ?? NormalizeBlank(completion.DiagnosticGapsJson)
        };
    }

    private static string MissingStructuredPlanErrorCode(string? operationKind)
    {
        // Lower-casing folds camelCase and kebab-case aliases together. "PropertyMutation" becomes
        // "propertymutation" and maps to "missing-property-json". Null or unrecognized kinds give
        // the generic code.
        return NormalizeBlank(operationKind)?.ToLowerInvariant() switch
        {
            "propertymutation" or "property-mutation" => "missing-property-json",
            "virtualinput" or "virtual-input" => "missing-plan-json",
            "agentobjectaction" or "objectaction" or "object-action" or "agent-object-action" => "missing-agent-object-plan-json",
            _ => "missing-structured-plan"
        };
    }

    private static InteractionControlInfo? FindControlForTarget(
        VirtualInputTarget target,
        IReadOnlyList<InteractionControlInfo> controls)
    {
        // Matching is ordinal and case-sensitive, and the first matching control wins. A target
        // whose id or selector is blank matches nothing, and target kinds other than object and
        // selector return null.
        return target.KindOrDefault() switch
        {
            "object" => controls.FirstOrDefault(control => !string.IsNullOrWhiteSpace(target.ObjectId)
                                                 && string.Equals(control.ObjectId, target.ObjectId, StringComparison.Ordinal)),
            "selector" => controls.FirstOrDefault(control => !string.IsNullOrWhiteSpace(target.Selector)
                                                  && string.Equals(control.Selector, target.Selector, StringComparison.Ordinal)),
            _ => null
        };
    }

    private async Task CompleteNavigationOnlyAsync(
        DiagnosticsOperationRun? operationRun,
        OperatorNavigationResult navigation,
        string? resolvedRoute,
        CancellationToken cancellationToken)
    {
        // Auditing is optional. Without an audit service or a run, this returns without recording
        // anything.
        if (_operationAudit is null || operationRun is null)
        {
            return;
        }

        // The step's action type, target kind and endpoint depend on navigation.Visual: a visual
        // navigation is recorded as a click on an object via the input sequence endpoint,
        // otherwise as a route open. The summary distinguishes failure, success without a route,
        // and success with the opened route.
        await _operationAudit.CompleteAsync(
            operationRun,
            new DiagnosticsOperationCompleteRequest(
                Status: navigation.Succeeded ? "succeeded" : "failed",
                Summary: navigation.Succeeded
                    ? resolvedRoute is null
                        ? "Diagnostics UI task completed without virtual input."
                        : $"Opened diagnostics route '{resolvedRoute}'."
                    : "Diagnostics UI navigation failed.",
                Error: navigation.Error,
                Steps:
                [
                    new DiagnosticsOperationAuditStep(
                        StepId: "navigation-1",
                        OrderIndex: 0,
                        ActionType: navigation.Visual ? "click" : "navigate",
                        TargetKind: navigation.Visual ? "object" : "route",
                        Summary: resolvedRoute,
                        Succeeded: navigation.Succeeded,
                        Error: navigation.Error,
                        Observation: null,
                        Timing: null,
                        Endpoint: navigation.Visual ? "agent://diagnostics/input/sequence" : "agent://diagnostics/navigation/open")
                ]),
            cancellationToken).ConfigureAwait(false);
    }

    private static VirtualInputSequenceRequest ApplyExecutionDefaults(
        VirtualInputSequenceRequest request,
        bool visual,
        int visualDurationMs,
        int defaultDelayMs,
        DiagnosticsOperationRequestMetadata operation)
    {
        // Duration is clamped to 80–3000 ms, so a requested 5000 becomes 3000 and 10 becomes 80.
        var duration = Math.Clamp(visualDurationMs, 80, 3000);
        var mode = NormalizeBlank(request.Mode) ?? "fast";
        // Each action keeps its own setting first, then inherits the request-level value, then the
        // method argument. The mode fallback has already defaulted to "fast".
        var actions = request.Actions
            .Select(action => action with
            {
                Visual = action.Visual ?? request.Visual ?? visual,
                VisualDurationMs = action.VisualDurationMs ?? request.VisualDurationMs ?? duration,
                Mode = action.Mode ?? mode,
                Operation = action.Operation ?? request.Operation ?? operation
            })
            .ToArray();

        // The delay argument is clamped to 0–2000 ms only when the request has no DefaultDelayMs
        // of its own; a delay already on the request is kept unclamped.
        return request with
        {
            Actions = actions,
            DefaultDelayMs = request.DefaultDelayMs ?? Math.Clamp(defaultDelayMs, 0, 2000),
            Visual = request.Visual ?? visual,
            VisualDurationMs = request.VisualDurationMs ?? duration,
            Mode = mode,
            Operation = request.Operation ?? operation
        };
    }

    /// <summary>
    /// Closes the assistant panel before input so it is no longer open over the page. It then
    /// yields and waits the settle delay. A cancelled token makes Task.Delay throw.
    /// </summary>
    private async Task PrepareWebViewForInputAsync(CancellationToken cancellationToken)
    {
        if (_assistant?.IsOpen != true)
        {
            return;
        }

        _assistant.Close();
        await Task.Yield();
        await Task.Delay(AssistantDismissSettleDelayMs, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Collects dialog fields and actions first, then form fields and actions, then top-level
    /// controls, in that order. Null collections count as empty and duplicates are kept.
    /// </summary>
    private static IReadOnlyList<InteractionControlInfo> FlattenControls(InteractionMapResult map)
    {
        var controls = new List<InteractionControlInfo>();
        foreach (var dialog in map.Dialogs ?? [])
        {
            controls.AddRange(dialog.Fields ?? []);
            controls.AddRange(dialog.Actions ?? []);
        }

        foreach (var form in map.Forms ?? [])
        {
            controls.AddRange(form.Fields ?? []);
            controls.AddRange(form.Actions ?? []);
        }

        controls.AddRange(map.Controls ?? []);
        // Hidden controls are kept only when they carry an ObjectId, since those can still be
        // targeted by id.
        return controls
            .Where(control => control.Visible || !string.IsNullOrWhiteSpace(control.ObjectId))
            .ToArray();
    }

    /// <summary>
    /// Counts come from the raw map. The control list holds at most the first 12 flattened
    /// controls, with name and text cut to about 60 characters, which keeps the serialized summary
    /// small.
    /// </summary>
    private static object CompactMap(InteractionMapResult map)
    {
        return new
        {
            ok = map.Succeeded,
            error = map.Error,
            page = map.Page,
            navigationCount = map.Navigation?.Count ?? 0,
            dialogCount = map.Dialogs?.Count ?? 0,
            formCount = map.Forms?.Count ?? 0,
            controlCount = map.Controls?.Count ?? 0,
            staticPageCount = map.StaticPages?.Count ?? 0,
            controls = FlattenControls(map).Take(12).Select(control => new
            {
                objectId = control.ObjectId,
                role = control.Role,
                kind = control.Kind,
                name = Truncate(control.Name, 60),
                text = Truncate(control.Text, 60),
                intent = control.Intent,
                actions = control.Actions ?? []
            }).ToArray()
        };
    }

    private static object? CompactVirtualInputResult(VirtualInputSequenceResult? result)
    {
        // A null result stays null, so callers can serialize it without their own null check.
        return result is null
            ? null
            : new
            {
                ok = result.Succeeded,
                error = result.Error,
                actionCount = result.Results.Count,
                actionTypes = result.Results.Select(item => item.ActionType).ToArray()
            };
    }

    /// <summary>
    /// Returns the 1-based position of the first failed action. Results [ok, fail, fail] give 2. It
    /// returns null when every action succeeded or there were no results.
    /// </summary>
    private static int? FailedIndex(VirtualInputSequenceResult result)
    {
        var failed = result.Results
            .Select((item, index) => new { item, index })
            .FirstOrDefault(item => !item.item.Succeeded);
        return failed is null ? null : failed.index + 1;
    }

    /// <summary>
    /// Gathers "object:" and "selector:" references from each action's Target, From and To. A plan
    /// that does not resolve to a sequence yields an empty list.
    /// </summary>
    private static IReadOnlyList<string> CollectPlanTargetReferences(string? planJson)
    {
        if (!TryResolvePlanSequence(planJson, out var sequence, out _) || sequence is null)
        {
            return [];
        }

        var values = new List<string>();
        foreach (var action in sequence.Actions)
        {
            AddTargetReferences(action.Target, values);
            AddTargetReferences(action.From, values);
            AddTargetReferences(action.To, values);
        }

        // Duplicates are removed ordinally before the cap, so up to 80 distinct references
        // survive.
        return values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.Ordinal)
            .Take(80)
            .ToArray();
    }

    /// <summary>
    /// A target with both an id and a selector contributes two entries.
    /// </summary>
    private static void AddTargetReferences(VirtualInputTarget? target, List<string> values)
    {
        if (target is null)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(target.ObjectId))
        {
            values.Add($"object:{target.ObjectId}");
        }

        if (!string.IsNullOrWhiteSpace(target.Selector))
        {
            values.Add($"selector:{target.Selector}");
        }
    }

    private sealed partial record OperatorPlanArguments(
        string? OperationKind,
        string? TargetRoute,
        string? PlanJson,
        string? PropertyJson,
        string? RequestCoverageJson,
        double? Confidence,
        string? PlannerProviderId = null,
        string? PlannerModelId = null,
        string? PlannerRoutePolicy = null,
        string? PlannerRouteSessionId = null,
        string? DiagnosticGapsJson = null,
        string? CompletionSource = null);

    /// <summary>
    /// Both "type" and "drawText" count as text-entry actions, compared case-insensitively.
    /// </summary>
    private static bool IsTypeAction(string action)
    {
        return string.Equals(action, "type", StringComparison.OrdinalIgnoreCase)
               || string.Equals(action, "drawText", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsGlobalScope(string scope)
    {
        // Prefix match after trimming, so any scope beginning with "global" counts.
        return NormalizeBlank(scope)?.StartsWith("global", StringComparison.OrdinalIgnoreCase) == true;
    }

    private static bool IsPageScope(string? scope)
    {
        // Unlike the global check, this needs exactly "page" after trimming.
        return string.Equals(NormalizeBlank(scope), "page", StringComparison.OrdinalIgnoreCase);
    }

    private static bool ContainsDangerousTerm(string task)
    {
        return DangerousTerms.Any(term => task.Contains(term, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Both sides are normalized first. So "orders/" and "/Orders#top" compare equal, while a null
    /// and a blank route also compare equal as null.
    /// </summary>
    private static bool RoutesEqual(string? left, string? right)
    {
        return string.Equals(NormalizeRoute(left), NormalizeRoute(right), StringComparison.OrdinalIgnoreCase);
    }

    private static bool ComponentNamesEqual(string? left, string? right)
    {
        return string.Equals(NormalizeBlank(left), NormalizeBlank(right), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trace for " admin/users/#list ": trim, drop the fragment to get "admin/users/", add the
    /// leading slash, then strip one trailing slash to give "/admin/users". A bare "/" stays "/",
    /// and "#top" becomes "/". Query strings are left in place.
    /// </summary>
    private static string? NormalizeRoute(string? route)
    {
        if (string.IsNullOrWhiteSpace(route))
        {
            return null;
        }

        var value = route.Trim();
        var fragmentStart = value.IndexOf('#', StringComparison.Ordinal);
        if (fragmentStart >= 0)
        {
            value = value[..fragmentStart];
        }

        if (!value.StartsWith("/", StringComparison.Ordinal))
        {
            value = $"/{value}";
        }

        if (value.Length > 1 && value.EndsWith("/", StringComparison.Ordinal))
        {
            value = value[..^1];
        }

        return value;
    }

    private static string? NormalizeBlank(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private static bool IsNoLiveComponentPlaygroundMatch(string? error)
    {
        // Requires the exact message, case-sensitive, after trimming.
        return string.Equals(
            NormalizeBlank(error),
            "No live component playground matched the requested component or route.",
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Any of these case-insensitive substrings marks a propertyJson/schema mismatch from the
    /// component playground.
    /// </summary>
    private static bool IsComponentPropertySchemaMismatch(string? error)
    {
        var normalized = NormalizeBlank(error);
        return normalized is not null
               && (normalized.Contains("propertyJson entries do not match", StringComparison.OrdinalIgnoreCase)
                   || normalized.Contains("Component playground mutations require model-provided propertyJson", StringComparison.OrdinalIgnoreCase)
                   || normalized.Contains("No typed playground property mutation could be resolved", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Keeps maxLength - 1 characters and appends "...", so output can exceed maxLength by two. A
    /// 70-character value with limit 60 becomes 59 characters plus "..." (62 total). Blank input
    /// returns null.
    /// </summary>
    private static string? Truncate(string? value, int maxLength)
    {
        var normalized = NormalizeBlank(value);
        return normalized is null || normalized.Length <= maxLength
            ? normalized
            : normalized[..Math.Max(0, maxLength - 1)] + "...";
    }

    /// <summary>
    /// started must be a Stopwatch.GetTimestamp value. The elapsed time is rounded to whole
    /// milliseconds and never negative.
    /// </summary>
    private static long ElapsedMilliseconds(long started)
    {
        return Math.Max(0, (long)Math.Round(Stopwatch.GetElapsedTime(started).TotalMilliseconds));
    }

    private static string Serialize(object value) => JsonSerializer.Serialize(value, JsonOptions);

    /// <summary>
    /// Produces a one-line {"ok":false,"error":...} payload using the same camelCase options.
    /// </summary>
    private static string Error(string message) => Serialize(new { ok = false, error = message });
}
