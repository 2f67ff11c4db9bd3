/*
 * Records advisory traces when the diagnostics UI operator cannot run a plan, and checks a model's
 * property-mutation plan against its own requestCoverage JSON, the live property schema and the
 * user's task. Both trace writers only run when `_advisoryLog` is set. Each builds one append
 * request: a summary FactData holding flags and counts, and a single advisory entry holding the
 * parsed payloads. Any exception while building or appending a trace is swallowed. The validators
 * return a `PropertyCoverageValidation` that carries the parsed coverage node. They stop at the
 * first failure, checking in a fixed order: coverage flags, per-entry coverage match, semantic
 * conflicts with the task, then properties the task implies but the plan omitted.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor.Presentation.Agent;

public sealed partial class DiagnosticsUiOperatorCapabilities
{
    /// <summary>
    /// Writes a warning trace when execution was refused because the model gave no usable
    /// structured plan. The top-level FactData only says which plan JSON fields were non-blank. The
    /// entry's FactData carries the parsed gaps and coverage, the navigation result, a compacted
    /// control map and a compacted property schema, so the trace shows what the model could have
    /// used.
    /// </summary>
    private void AppendMissingStructuredPlanTrace(
        string task,
        OperatorPlanArguments plan,
        string errorCode,
        string error,
        OperatorNavigationResult navigation,
        InteractionMapResult? currentControls,
        SxComponentPropertyMutationResult? propertySchema)
    {
        // Tracing is optional, so without a log this is a silent no-op rather than a failure.
        if (_advisoryLog is null)
        {
            return;
        }

        try
        {
            // Picks the route for the trace from the first non-null of: the normalized plan
            // target, the navigated route, then the route the navigation reports as current.
            var targetRoute = NormalizeRoute(plan.TargetRoute) ?? navigation.Route ?? navigation.CurrentRoute;
            // A missing map counts as zero controls, so the summary field stays numeric instead of
            // null.
            var currentControlCount = currentControls is null ? 0 : FlattenControls(currentControls).Count;
            // The user request and error text go through Truncate, with limits of 240 and 400, to
            // keep each trace small. The entry kind appends errorCode, so every distinct code
            // becomes its own kind, for example "diagnostics-structured-plan." followed by the
            // code.
            _advisoryLog.Append(new DiagnosticsAdvisoryAppendRequest(RunId: null,
                AppId: DiagnosticsUiOperatorDomain,
                Source: DiagnosticsUiOperatorDomain,
                UserRequest: Truncate(task, 240),
                FactData: new JsonObject
                {
                    ["operationKind"] = NormalizeBlank(plan.OperationKind),
                    ["targetRoute"] = targetRoute,
                    ["errorCode"] = errorCode,
                    ["confidence"] = plan.Confidence,
                    ["hasPlanJson"] = !string.IsNullOrWhiteSpace(plan.PlanJson),
                    ["hasPropertyJson"] = !string.IsNullOrWhiteSpace(plan.PropertyJson),
                    ["hasRequestCoverage"] = !string.IsNullOrWhiteSpace(plan.RequestCoverageJson),
                    ["hasDiagnosticGaps"] = !string.IsNullOrWhiteSpace(plan.DiagnosticGapsJson),
                    ["currentControlsSucceeded"] = currentControls?.Succeeded,
                    ["currentControlCount"] = currentControlCount,
                    ["propertySchemaAvailable"] = (propertySchema?.Properties.Count ?? 0) > 0
                },
                Advisories: new[]
                {
                    new DiagnosticsAdvisoryEntry(
                        null,
                        null,
                        Kind: "diagnostics-structured-plan." + errorCode,
                        Severity: "warning",
                        Category: "diagnostics-planning",
                        ScopeType: "assistant-submit",
                        null,
                        null,
                        SourcePath: targetRoute,
                        ComponentKind: NormalizeBlank(plan.OperationKind),
                        ElementId: "operator-structured-plan-guard",
                        Title: "Diagnostics UI operator could not execute without a model-provided structured plan",
                        Outcome: "The operator needs the model to produce exact propertyJson or virtual input planJson from live descriptors before execution.",
                        SuggestedAction: "Inspect modelDiagnosticGaps and currentControls. Add missing descriptors, stable objectId/selector/state/action metadata, or typed diagnostics actions; do not add natural-language phrase maps or benchmark-specific routes.",
                        new JsonObject
                        {
                            ["virtualInputTargets"] = new JsonObject
                            {
                                ["required"] = new JsonArray(
                                    "objectId",
                                    "selector",
                                    "role",
                                    "kind",
                                    "name/text",
                                    "visible",
                                    "disabled",
                                    "actions",
                                    "state",
                                    "scope"),
                                ["recommended"] = new JsonArray(
                                    "intent",
                                    "metadata",
                                    "qualityScore",
                                    "qualityWarnings",
                                    "risk")
                            },
                            ["typedActions"] = new JsonObject
                            {
                                ["whenNeeded"] = "Expose a typed diagnostics action when the user goal is a semantic operation that should not require many raw UI clicks.",
                                ["examples"] = new JsonArray(
                                    "select item by stable id",
                                    "open folder by name",
                                    "select date",
                                    "set component property",
                                    "add widget at grid position")
                            }
                        },
                        FactData: new JsonObject
                        {
                            ["errorCode"] = errorCode,
                            ["error"] = Truncate(error, 400),
                            ["operationKind"] = NormalizeBlank(plan.OperationKind),
                            ["targetRoute"] = targetRoute,
                            ["confidence"] = plan.Confidence,
                            ["diagnosticGaps"] = TryParseJsonNode(plan.DiagnosticGapsJson),
                            ["requestCoverage"] = TryParseJsonNode(plan.RequestCoverageJson),
                            ["navigation"] = JsonSerializer.SerializeToNode(navigation, JsonOptions),
                            ["currentControls"] = currentControls is null ? null : JsonSerializer.SerializeToNode(CompactMap(currentControls), JsonOptions),
                            ["propertySchema"] = propertySchema is null
                                ? null
                                : JsonSerializer.SerializeToNode(new
                                {
                                    component = propertySchema.ComponentName,
                                    route = propertySchema.Route,
                                    propertyCount = propertySchema.Properties.Count,
                                    properties = CompactPropertyDescriptors(propertySchema.Properties)
                                }, JsonOptions)
                        },
                        Tags: new Dictionary<string, string>
                        {
                            ["operator"] = "diagnostics-ui",
                            ["planningSource"] = "structured-plan-guard"
                        })
                }));
        }
        catch (Exception)
        {
            // Diagnostics traces are useful evidence, but they must never replace the
            // original operator failure or affect the user's visible answer.
        }
    }

    /// <summary>
    /// Writes a trace when a virtual-input plan fails validation against the current interaction
    /// map. The nullable `repaired` argument selects the entry. With true, the kind is
    /// "dead-end-replanned", the severity is info and the title says the operator recovered. With
    /// false, the kind is "dead-end-unresolved". With null, the kind is plain "dead-end". Both
    /// non-true cases are warnings.
    /// </summary>
    private void AppendVirtualInputDeadEndTrace(
        string task,
        OperatorPlanArguments plan,
        string? route,
        InteractionMapResult currentMap,
        VirtualInputPlanValidation validation,
        bool? repaired)
    {
        // As with the structured-plan trace, nothing is recorded when no advisory log is
        // configured.
        if (_advisoryLog is null)
        {
            return;
        }

        try
        {
            // Prefers the explicitly passed route, then the plan's target route, then the route of
            // the page in the current map.
            var targetRoute = NormalizeRoute(route) ?? NormalizeRoute(plan.TargetRoute) ?? currentMap.Page?.Route;
            // The plan's target references are gathered once. The summary stores only their count,
            // and the entry stores the full list plus PlanJson truncated to 900 characters.
            var planTargets = CollectPlanTargetReferences(plan.PlanJson);
            _advisoryLog.Append(new DiagnosticsAdvisoryAppendRequest(RunId: null,
                AppId: DiagnosticsUiOperatorDomain,
                Source: DiagnosticsUiOperatorDomain,
                UserRequest: Truncate(task, 240),
                FactData: new JsonObject
                {
                    ["operationKind"] = NormalizeBlank(plan.OperationKind),
                    ["targetRoute"] = targetRoute,
                    ["errorCode"] = validation.ErrorCode,
                    ["replanAttempted"] = !repaired.HasValue,
                    ["repaired"] = repaired,
                    ["targetRefCount"] = planTargets.Count,
                    ["currentControlCount"] = FlattenControls(currentMap).Count
                },
                Advisories: new[]
                {
                    new DiagnosticsAdvisoryEntry(EntryId: null, CapturedAtUtc: null,
                        Kind: repaired == true
                            ? "diagnostics-virtual-input-plan.dead-end-replanned"
                            : repaired == false
                                ? "diagnostics-virtual-input-plan.dead-end-unresolved"
                                : "diagnostics-virtual-input-plan.dead-end",
                        Severity: repaired == true ? "info" : "warning",
                        Category: "diagnostics-planning",
                        ScopeType: "assistant-submit",
                        ScopeId: null,
                        ScopeIndex: null,
                        SourcePath: targetRoute,
                        ComponentKind: NormalizeBlank(plan.OperationKind),
                        ElementId: "operator-virtual-input-dead-end",
                        Title: repaired == true
                            ? "Diagnostics UI operator recovered from an ambiguous virtual-input branch"
                            : "Diagnostics UI operator found a virtual-input branch that cannot execute",
                        Outcome: "Ambiguous UI requests may have more than one plausible route/action branch. The operator should retry a different branch before failing, but only before any UI side effect has happened.",
                        SuggestedAction: repaired == true
                            ? "Keep this as a generic branch-recovery trace; do not replace it with page-specific routing rules."
                            : "Inspect current controls and model diagnostic gaps. Add stable objectId/selector/state/action metadata or a typed diagnostics action instead of adding phrase maps.",
                        StateSummary: null,
                        FactData: new JsonObject
                        {
                            ["errorCode"] = validation.ErrorCode,
                            ["error"] = Truncate(validation.Error, 400),
                            ["operationKind"] = NormalizeBlank(plan.OperationKind),
                            ["targetRoute"] = targetRoute,
                            ["planTargets"] = ToJsonArray(planTargets),
                            ["currentControls"] = JsonSerializer.SerializeToNode(CompactMap(currentMap), JsonOptions),
                            ["planJson"] = Truncate(plan.PlanJson, 900),
                            ["diagnosticGaps"] = TryParseJsonNode(plan.DiagnosticGapsJson),
                            ["requestCoverage"] = TryParseJsonNode(plan.RequestCoverageJson)
                        },
                        Tags: new Dictionary<string, string>
                        {
                            ["operator"] = "diagnostics-ui",
                            ["planningSource"] = "virtual-input-dead-end"
                        })
                }));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Copies the strings into a JsonArray in enumeration order; an empty sequence yields an empty
    /// array.
    /// </summary>
    private static JsonArray ToJsonArray(IEnumerable<string> values)
    {
        var array = new JsonArray();
        foreach (var value in values)
        {
            array.Add(value);
        }

        return array;
    }

    /// <summary>
    /// Returns a failed result with a message for the first problem found, otherwise a success
    /// result. When coverage is not required, or there are no property values, only the two
    /// task-semantic checks run, value conflicts first. Otherwise the coverage items must exist and
    /// none may be flagged as inexact. Every propertyJson entry then needs a matching item and must
    /// pass the semantic and alias checks, and the task-implied missing-property check runs last.
    /// </summary>
    private static PropertyCoverageValidation ValidatePropertyCoverage(
        string requestCoverage,
        IReadOnlyDictionary<string, string> propertyValues,
        bool requireCoverage,
        SxComponentPropertyMutationResult? schema = null,
        string? task = null)
    {
        // Parsed once and attached to every result, so callers see the model's coverage whatever
        // the outcome.
        var coverageNode = TryParseJsonNode(requestCoverage);

        if (!requireCoverage || propertyValues.Count == 0)
        {
            var valueConflict = ValidatePropertyTaskSemanticConflicts(propertyValues, schema, task, coverageNode);
            var missingConflict = ValidateMissingPropertyTaskSemanticCoverage(propertyValues, schema, task, coverageNode);
            return valueConflict ?? missingConflict ?? new PropertyCoverageValidation(true, null, coverageNode);
        }

        // Items without a propertyId still count toward this non-empty check, but the flag loop
        // below skips them.
        var items = ExtractCoverageItems(coverageNode).ToArray();
        if (items.Length == 0)
        {
            return new PropertyCoverageValidation(
                false,
                "Diagnostics UI property mutations require model requestCoverage for every requested change before execution.",
                coverageNode);
        }

        foreach (var item in items)
        {
            var itemPropertyId = NormalizeBlank(ReadString(item, "propertyId"));
            if (itemPropertyId is null)
            {
                continue;
            }

            // Each flag trips only when explicitly set to the failing value. An item such as
            // {"propertyId":"color","covered":true} with no "exact" field passes this loop.
            var covered = ReadBool(item, "covered");
            var exact = ReadBool(item, "exact");
            var unsupported = ReadBool(item, "unsupported");
            if (unsupported == true || covered == false || exact == false)
            {
                // The message falls back from intent to requestedText to a generic phrase, so a
                // failure is reported even when the model left those fields out.
                var intent = ReadString(item, "intent") ?? ReadString(item, "requestedText") ?? "requested change";
                var reason = ReadString(item, "reason") ?? "not exactly covered by live diagnostics schema";
                return new PropertyCoverageValidation(
                    false,
                    "Model requestCoverage says '" + intent + "' is not exactly executable: " + reason,
                    coverageNode);
            }
        }

        // Each requested change must be backed by coverage. The loop stops at the first entry that
        // fails.
        foreach (var (rawPropertyId, rawValue) in propertyValues)
        {
            var propertyId = NormalizeBlank(rawPropertyId);
            var value = NormalizeBlank(rawValue);
            // A blank key or value rejects the whole plan here, while the semantic-conflict pass
            // merely skips such entries.
            if (propertyId is null || value is null)
            {
                return new PropertyCoverageValidation(
                    false,
                    "Model propertyJson entry '" + rawPropertyId + "' is empty and cannot be covered.",
                    coverageNode);
            }

            // The propertyId must match, and the value must equal any one of value, schemaValue or
            // optionValue, all ignoring case. For example, entry Variant=outlined is covered by
            // {"propertyId":"variant","schemaValue":"Outlined"}.
            var matchingCoverage = items.FirstOrDefault(item =>
                string.Equals(ReadString(item, "propertyId"), propertyId, StringComparison.OrdinalIgnoreCase) &&
                (string.Equals(ReadString(item, "value"), value, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(ReadString(item, "schemaValue"), value, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(ReadString(item, "optionValue"), value, StringComparison.OrdinalIgnoreCase)));

            if (matchingCoverage is null)
            {
                return new PropertyCoverageValidation(
                    false,
                    $"Model requestCoverage does not exactly cover propertyJson entry {propertyId}={value}.",
                    coverageNode);
            }

            // Semantic checks need the live descriptor. Without a schema, or for an id the schema
            // lacks, the entry is accepted once its coverage matched.
            var descriptor = schema?.Properties.FirstOrDefault(property => string.Equals(property.Id, propertyId, StringComparison.OrdinalIgnoreCase));
            if (descriptor is not null && TryFindConflictingSemanticOption(task, descriptor, value, "user task", out var conflict))
            {
                return new PropertyCoverageValidation(false, conflict, coverageNode);
            }

            // Checks the aliases in the matched coverage item against the descriptor, after the
            // task check, so a task conflict is reported first.
            if (descriptor is not null && TryFindConflictingCoverageAlias(matchingCoverage, descriptor, value, out var coverageConflict))
            {
                return new PropertyCoverageValidation(false, coverageConflict, coverageNode);
            }
        }

        // Runs only after every entry is covered, catching a property the task clearly implies but
        // the plan left out.
        var missingCoverageConflict = ValidateMissingPropertyTaskSemanticCoverage(propertyValues, schema, task, coverageNode);
        if (missingCoverageConflict is not null)
        {
            return missingCoverageConflict;
        }

        return new PropertyCoverageValidation(true, null, coverageNode);
    }

    /// <summary>
    /// Returns null when no requested value conflicts with the task, including when the schema or
    /// task is absent. Blank entries and ids missing from the schema are skipped, and the first
    /// conflict found is returned.
    /// </summary>
    private static PropertyCoverageValidation? ValidatePropertyTaskSemanticConflicts(
        IReadOnlyDictionary<string, string> propertyValues,
        SxComponentPropertyMutationResult? schema,
        string? task,
        JsonNode? coverageNode)
    {
        if (schema is null || string.IsNullOrWhiteSpace(task))
        {
            return null;
        }

        foreach (var (rawPropertyId, rawValue) in propertyValues)
        {
            var propertyId = NormalizeBlank(rawPropertyId);
            var value = NormalizeBlank(rawValue);
            if (propertyId is null || value is null)
            {
                continue;
            }

            var descriptor = schema.Properties.FirstOrDefault(property => string.Equals(property.Id, propertyId, StringComparison.OrdinalIgnoreCase));
            if (descriptor is null)
            {
                continue;
            }

            if (TryFindConflictingSemanticOption(task, descriptor, value, "user task", out var conflict))
            {
                return new PropertyCoverageValidation(false, conflict, coverageNode);
            }
        }

        return null;
    }

    /// <summary>
    /// Looks for schema properties the task points at but propertyJson does not set. Read-only,
    /// disabled and already-mutated properties are ignored. A property fails only when the task
    /// yields exactly one semantic option for it and that option differs from the current value.
    /// For example, a task naming one option "dark" for a property currently "light" that
    /// propertyJson omits fails.
    /// </summary>
    private static PropertyCoverageValidation? ValidateMissingPropertyTaskSemanticCoverage(
        IReadOnlyDictionary<string, string> propertyValues,
        SxComponentPropertyMutationResult? schema,
        string? task,
        JsonNode? coverageNode)
    {
        if (schema is null || string.IsNullOrWhiteSpace(task))
        {
            return null;
        }

        // Keys are normalized and blanks dropped, and the set ignores case, so a descriptor id
        // differing from a mutated key only in case counts as mutated.
        var mutatedPropertyIds = propertyValues.Keys
            .Select(NormalizeBlank)
            .Where(propertyId => propertyId is not null)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var descriptor in schema.Properties)
        {
            if (descriptor.IsReadOnly || descriptor.IsDisabled || mutatedPropertyIds.Contains(descriptor.Id))
            {
                continue;
            }

            // Zero options means the task says nothing about this property, and several mean it is
            // ambiguous; both are skipped. Distinct is ordinal, so "Dark" and "dark" stay two
            // options and make the property ambiguous.
            var semanticOptions = FindSemanticOptions(task, descriptor).Distinct(StringComparer.Ordinal).ToArray();
            if (semanticOptions.Length != 1)
            {
                continue;
            }

            // If the property already holds the implied option, omitting it from propertyJson
            // needs no change.
            if (DescriptorCurrentValueMatchesOption(descriptor, semanticOptions[0]))
            {
                continue;
            }

            return new PropertyCoverageValidation(
                false,
                $"The user task mentions descriptor semantic value for option '{semanticOptions[0]}' but propertyJson omitted property id '{descriptor.Id}'.",
                coverageNode);
        }

        return null;
    }

    /// <summary>
    /// Compares the descriptor's current value with the option ignoring case after normalizing
    /// both. If either normalizes to null, the result is false, so a property with no current value
    /// always counts as needing the option.
    /// </summary>
    private static bool DescriptorCurrentValueMatchesOption(SxComponentPropertyMutationDescriptor descriptor, string option)
    {
        var current = NormalizeBlank(descriptor.CurrentValue);
        var normalizedOption = NormalizeBlank(option);
        return current is not null &&
               normalizedOption is not null &&
               string.Equals(current, normalizedOption, StringComparison.OrdinalIgnoreCase);
    }
}
