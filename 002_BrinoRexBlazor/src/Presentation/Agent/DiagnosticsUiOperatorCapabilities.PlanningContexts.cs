/*
 * Builds the JSON context objects handed to an operator planner, each serialized from an anonymous
 * object with the shared JsonOptions into a JsonObject. Four builders cover different planning
 * situations: planning against live controls on an open route, replanning after a virtual-input
 * plan failed validation, building a property plan from a component's descriptor schema, and
 * reviewing a candidate property plan. Shared compaction helpers trim controls, dialogs and forms
 * to capped, truncated projections so the payload stays bounded. The rest of the code attaches an
 * optional planner override and escalates weak plan completions, using 0.45 as the confidence
 * threshold both for deciding to escalate and for picking between the original and escalated
 * result.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Components;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Services;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor.Presentation.Agent;

public sealed partial class DiagnosticsUiOperatorCapabilities
{
    /// <summary>
    /// Combines the existing plan, response-format instructions, the live agent objects as given,
    /// and a summary of the current interaction map. Dialog and form counts fall back to 0 when
    /// those lists are null. controlCount comes from FlattenControls over the whole map, while the
    /// controls list is capped at 160 and excludes global-scope controls, so the count can be
    /// larger than the number of controls listed. Only the first 40 navigation items are kept, and
    /// each includes its selector.
    /// </summary>
    private JsonObject BuildCurrentControlsPlanningContext(string source, string task, string route, InteractionMapResult currentMap, object[] liveObjects, OperatorPlanArguments plan)
    {
        // The nullable SerializeToNode result falls back to an empty JsonObject, so callers always
        // receive a non-null object even if serialization yields null.
        return JsonSerializer.SerializeToNode(new
        {
            source,
            task,
            route = NormalizeRoute(route),
            plannerOverride = BuildPlannerOverride(plan),
            existingPlan = new
            {
                operationKind = plan.OperationKind,
                targetRoute = plan.TargetRoute,
                planJson = plan.PlanJson,
                propertyJson = plan.PropertyJson,
                requestCoverageJson = plan.RequestCoverageJson,
                confidence = plan.Confidence,
                diagnosticGapsJson = plan.DiagnosticGapsJson,
                candidateSemantics = "The requested route is open. Re-check the operation kind from the user's requested work and these live controls/descriptors. If an exact liveAgentObjects action represents the requested app-owned operation, especially a compound operation that would otherwise require several visible clicks, use agentObjectAction with exact object/member/argument keys. If existingPlan.operationKind was propertyMutation only because route-catalog context lacked scoped controls, switch to virtualInput when exact objectId or selector targets can execute the request and no exact typed action covers it. Keep propertyMutation only when exact property descriptors exist and propertyJson covers every requested change. If the requested action still cannot be represented, return low confidence plus diagnosticGaps naming the missing metadata or typed action."
            },
            responseSchema = new
            {
                virtualInputFormat = "{\"actions\":[{\"type\":\"click|type|key|scroll|drag|pointer|wait\",\"target\":{\"kind\":\"object\",\"objectId\":\"exact id from controls\"},\"text\":\"text for type\",\"key\":\"Enter\"}],\"stopOnFailure\":true}",
                targetKinds = new[] { "object", "selector", "active-for-type-only" },
                forbiddenTargetReplacements = new[] { "label", "text", "role", "screen-coordinate-guess" },
                prohibition = "For visible UI actions, every target must be an exact objectId or selector from controls, dialogs, or forms below."
            },
            agentObjectActionFormat = new
            {
                operationKind = "agentObjectAction",
                planJson = "{\"objectQuery\":\"exact live object name\",\"memberName\":\"exact action member name\",\"arguments\":{\"param\":\"value\"},\"scopeKey\":\"optional scope\"}",
                compoundActionFormat = "{\"actions\":[{\"objectQuery\":\"exact live object name\",\"memberName\":\"exact action member name\",\"arguments\":{\"param\":\"value\"}}]}",
                selectionRule = "For typed app-owned operations exposed as live object actions, use exact object/member names and exact argument keys from liveAgentObjects. Prefer this over virtualInput when the live action directly covers the requested operation."
            },
            liveAgentObjects = liveObjects,
            currentMap = new
            {
                succeeded = currentMap.Succeeded,
                error = currentMap.Error,
                page = currentMap.Page,
                dialogCount = currentMap.Dialogs?.Count ?? 0,
                formCount = currentMap.Forms?.Count ?? 0,
                controlCount = FlattenControls(currentMap).Count,
                navigation = (currentMap.Navigation ?? Array.Empty<InteractionNavigationItem>())
                    .Take(40)
                    .Select(item => new
                    {
                        objectId = item.ObjectId,
                        name = item.Name,
                        text = item.Text,
                        route = item.Route,
                        href = item.Href,
                        selector = item.Selector,
                        current = item.Current,
                        visible = item.Visible,
                        group = item.Group
                    })
                    .ToArray(),
                dialogs = CompactDialogsForPlanning(currentMap.Dialogs, 12),
                forms = CompactFormsForPlanning(currentMap.Forms, 20),
                controls = CompactControlsForPlanning(currentMap.Controls, 160, includeGlobal: false),
            },
            componentPlaygrounds = CompactComponentPlaygrounds(route)
        }, JsonOptions)?.AsObject() ?? new JsonObject();
    }

    /// <summary>
    /// Used after a virtual-input plan has failed validation: the validation error code and message
    /// go in previousPlan so the planner can avoid the same target. Unlike the current-controls
    /// context, the route is passed through without NormalizeRoute and no live agent objects are
    /// included. A routeCatalog from the separate routeMap adds up to 80 static pages with aliases
    /// and up to 80 navigation items, which omit the selector that the current-controls navigation
    /// includes.
    /// </summary>
    private JsonObject BuildVirtualInputDeadEndReplanContext(string source, string task, string route, InteractionMapResult routeMap, InteractionMapResult currentMap, OperatorPlanArguments plan, VirtualInputPlanValidation validation)
    {
        // The currentMap section uses the same caps as the current-controls context (12 dialogs,
        // 20 forms, 160 non-global controls) but leaves out the counts and navigation.
        return JsonSerializer.SerializeToNode(new
        {
            source,
            task,
            route,
            plannerOverride = BuildPlannerOverride(plan),
            previousPlan = new
            {
                errorCode = validation.ErrorCode,
                error = validation.Error,
                plan = new
                {
                    operationKind = plan.OperationKind,
                    targetRoute = plan.TargetRoute,
                    planJson = plan.PlanJson,
                    propertyJson = plan.PropertyJson,
                    requestCoverageJson = plan.RequestCoverageJson,
                    confidence = plan.Confidence,
                    diagnosticGapsJson = plan.DiagnosticGapsJson
                },
                candidateSemantics = "The previous candidate branch failed before any UI action was executed. Treat ambiguous route/action candidates as normal, choose another candidate branch if the live metadata supports it, and do not repeat the same missing/unsafe objectId or selector."
            },
            responseSchema = new
            {
                virtualInputFormat = "{\"actions\":[{\"type\":\"click|type|key|scroll|drag|pointer|wait\",\"target\":{\"kind\":\"object\",\"objectId\":\"exact id from controls\"},\"text\":\"text for type\",\"key\":\"Enter\"}],\"stopOnFailure\":true}",
                targetKinds = new[] { "object", "selector", "active-for-type-only" },
                forbiddenTargetReplacements = new[] { "label", "text", "role", "screen-coordinate-guess" },
                prohibition = "Return a virtualInput planJson only when every target is an exact current control objectId or selector. If another route must be tried first, return that targetRoute with virtualInput and omit planJson."
            },
            currentMap = new
            {
                succeeded = currentMap.Succeeded,
                error = currentMap.Error,
                page = currentMap.Page,
                dialogs = CompactDialogsForPlanning(currentMap.Dialogs, 12),
                forms = CompactFormsForPlanning(currentMap.Forms, 20),
                controls = CompactControlsForPlanning(currentMap.Controls, 160, includeGlobal: false)
            },
            routeCatalog = new
            {
                page = routeMap.Page,
                pages = CompactRoutePages(routeMap.StaticPages, 80, includeAliases: true),
                navigation = (routeMap.Navigation ?? Array.Empty<InteractionNavigationItem>())
                    .Take(80)
                    .Select(item => new
                    {
                        objectId = item.ObjectId,
                        name = item.Name,
                        text = item.Text,
                        route = item.Route,
                        href = item.Href,
                        current = item.Current,
                        visible = item.Visible,
                        group = item.Group
                    })
                    .ToArray()
            },
            componentPlaygrounds = CompactComponentPlaygrounds(route)
        }, JsonOptions)?.AsObject() ?? new JsonObject();
    }
    /// <summary>
    /// Restricts the planner to a property mutation. The context carries no interaction map and no
    /// live objects. The only component data is the descriptor list from the supplied schema, so
    /// the planner sees exactly the ids, options and aliases that schema reports. Each descriptor
    /// is projected field by field; a schema with three properties yields a single playground entry
    /// with three property objects.
    /// </summary>
    private JsonObject BuildPropertySchemaPlanningContext(string source, string task, string route, SxComponentPropertyMutationResult schema, OperatorPlanArguments plan)
    {
        // The forbidden channel lists name every operation kind other than propertyMutation, so
        // the response is held to the property-JSON form.
        return JsonSerializer.SerializeToNode(new
        {
            source,
            operationKind = "component-property-json-only",
            task,
            route,
            plannerOverride = BuildPlannerOverride(plan),
            responseSchema = new
            {
                operationKind = "propertyMutation",
                outputScope = "Only exact descriptor ids as keys and exact descriptor option/text values as values.",
                completenessRule = "Every requested property change must name the exact propertyId plus schemaValue or optionValue.",
                prohibition = "must be null",
                forbiddenPrimaryChannels = new[] { "agentObjectAction", "virtualInput", "navigate", "none" },
                forbiddenInputChannels = new[] { "desktop/widget actions", "liveAgentObjects", "objectId/selector targets", "page-specific recipes", "phrase maps" }
            },
            existingPlan = new
            {
                operationKind = plan.OperationKind,
                targetRoute = plan.TargetRoute,
                propertyJson = plan.PropertyJson,
                planJson = plan.PlanJson,
                requestCoverageJson = plan.RequestCoverageJson,
                confidence = plan.Confidence,
                diagnosticGapsJson = plan.DiagnosticGapsJson,
                candidateSemantics = "If the existing propertyJson or requestCoverage is missing, nested, non-exact, or rejected by the live schema, rebuild a compact propertyMutation plan using only exact descriptor ids and exact option values below. Do not invent properties, values, routes, or page-specific shortcuts."
            },
            componentPlaygrounds = new[]
            {
                new
                {
                    // route is repeated inside this single playground entry. The entry is built
                    // from the passed schema rather than from CompactComponentPlaygrounds(route),
                    // which the other two builders use.
                    route,
                    componentName = schema.ComponentName,
                    properties = schema.Properties.Select(property => new
                    {
                        id = property.Id,
                        label = property.Label,
                        type = property.Type,
                        currentValue = property.CurrentValue,
                        options = property.Options,
                        isReadOnly = property.IsReadOnly,
                        isDisabled = property.IsDisabled,
                        hint = property.Hint,
                        description = property.Description,
                        optionAliases = property.OptionAliases,
                        optionDescriptions = property.OptionDescriptions
                    }).ToArray()
                }
            }
        }, JsonOptions)?.AsObject() ?? new JsonObject();
    }

    /// <summary>
    /// Unlike the schema builder, the plan under review comes from the candidate completion, and
    /// its Notes are included. The incoming plan only contributes the planner override. The
    /// descriptor projection repeats the one in BuildPropertySchemaPlanningContext, so a descriptor
    /// field added to one appears only in that context unless it is added to both.
    /// </summary>
    private JsonObject BuildPropertyPlanReviewContext(string source, string task, string route, SxComponentPropertyMutationResult schema, DiagnosticsUiPlanCompletion candidate, OperatorPlanArguments plan)
    {
        // The outputScope text differs from the schema builder. It allows the same propertyJson to
        // be returned when it is already complete, and otherwise asks for a corrected complete
        // one.
        return JsonSerializer.SerializeToNode(new
        {
            source,
            operationKind = "component-property-json-only",
            task,
            route,
            plannerOverride = BuildPlannerOverride(plan),
            responseSchema = new
            {
                operationKind = "propertyMutation",
                outputScope = "Return the same exact propertyJson only when live schema and requestCoverage prove every requested change; otherwise return a corrected complete propertyJson when live descriptors exactly represent the missing requested change.",
                completenessRule = "Every requested property change must name the exact propertyId plus schemaValue or optionValue.",
                prohibition = "must be null",
                forbiddenPrimaryChannels = new[] { "agentObjectAction", "virtualInput", "navigate", "none" },
                forbiddenInputChannels = new[] { "desktop/widget actions", "liveAgentObjects", "objectId/selector targets", "page-specific recipes", "phrase maps" }
            },
            candidatePlan = new
            {
                operationKind = candidate.OperationKind,
                targetRoute = candidate.TargetRoute,
                propertyJson = candidate.PropertyJson,
                planJson = candidate.PlanJson,
                requestCoverageJson = candidate.RequestCoverageJson,
                confidence = candidate.Confidence,
                notes = candidate.Notes,
                diagnosticGapsJson = candidate.DiagnosticGapsJson,
                candidateSemantics = "Adversarially verify this candidate against the full task. If it is partial but the live descriptors exactly represent the missing requested change, return a corrected complete propertyJson and requestCoverage for every requested change. Reject substitutions; return empty propertyJson with low confidence only when a requested change is unsupported, ambiguous, or lacks exact descriptor coverage."
            },
            componentPlaygrounds = new[]
            {
                new
                {
                    // Same single-entry playground shape as the schema builder, so both contexts
                    // present descriptors identically to the planner.
                    route,
                    componentName = schema.ComponentName,
                    properties = schema.Properties.Select(property => new
                    {
                        id = property.Id,
                        label = property.Label,
                        type = property.Type,
                        currentValue = property.CurrentValue,
                        options = property.Options,
                        isReadOnly = property.IsReadOnly,
                        isDisabled = property.IsDisabled,
                        hint = property.Hint,
                        description = property.Description,
                        optionAliases = property.OptionAliases,
                        optionDescriptions = property.OptionDescriptions
                    }).ToArray()
                }
            }
        }, JsonOptions)?.AsObject() ?? new JsonObject();
    }

    /// <summary>
    /// Filtering runs before Take, so the limit counts only kept controls. With includeGlobal
    /// false, a control is skipped when IsGlobalScope reports its scope as global. The limit is
    /// clamped to 1..240: 0 becomes 1 and 500 becomes 240.
    /// </summary>
    private static object[] CompactControlsForPlanning(IReadOnlyList<InteractionControlInfo> controls, int limit, bool includeGlobal = true)
    {
        // Free-text fields are passed through Truncate with caps of 80 for name and text, 100 for
        // intent and state value, and 120 for metadata values. Only the first 16 metadata entries
        // are kept. Null action or warning lists become empty arrays, and a null State stays null
        // rather than becoming an empty object. Cast<object> erases the anonymous type so the
        // result can be returned as object[].
        return (controls ?? Array.Empty<InteractionControlInfo>())
            .Where(control => includeGlobal || !IsGlobalScope(control.Scope))
            .Take(Math.Clamp(limit, 1, 240))
            .Select(control => new
            {
                objectId = control.ObjectId,
                selector = control.Selector,
                kind = control.Kind,
                role = control.Role,
                name = Truncate(control.Name, 80),
                text = Truncate(control.Text, 80),
                intent = Truncate(control.Intent, 100),
                containerId = control.ContainerId,
                scope = control.Scope,
                visible = control.Visible,
                disabled = control.Disabled,
                actions = control.Actions ?? Array.Empty<string>(),
                state = control.State is null ? null : new
                {
                    pressed = control.State.Pressed,
                    selected = control.State.Selected,
                    expanded = control.State.Expanded,
                    @checked = control.State.Checked,
                    current = control.State.Current,
                    invalid = control.State.Invalid,
                    required = control.State.Required,
                    readOnly = control.State.ReadOnly,
                    busy = control.State.Busy,
                    value = Truncate(control.State.Value, 100)
                },
                risk = control.Risk,
                metadata = control.Metadata?.Take(16).ToDictionary(pair => pair.Key, pair => Truncate(pair.Value, 120)),
                qualityWarnings = control.QualityWarnings ?? Array.Empty<string>(),
                qualityScore = control.QualityScore,
                requiresCapabilities = control.RequiresCapabilities,
                promptRisk = control.PromptRisk,
                attendedOnly = control.AttendedOnly,
                fakeAvailable = control.FakeAvailable,
                providerKind = control.ProviderKind
            })
            .Cast<object>()
            .ToArray();
    }

    /// <summary>
    /// Each dialog's fields and actions are compacted first, each capped at 40 and excluding global
    /// scope. Dialogs left with neither are then dropped before the limit is applied, so they do
    /// not use up slots. For example, with limit 12 and 15 dialogs of which 5 end up empty, 10
    /// dialogs are returned. The limit is clamped to 1..40.
    /// </summary>
    private static object[] CompactDialogsForPlanning(IReadOnlyList<InteractionDialogInfo> dialogs, int limit)
    {
        return (dialogs ?? Array.Empty<InteractionDialogInfo>())
            .Select(dialog => new { Dialog = dialog, Fields = CompactControlsForPlanning(dialog.Fields, 40, includeGlobal: false), Actions = CompactControlsForPlanning(dialog.Actions, 40, includeGlobal: false) })
            .Where(item => item.Fields.Length > 0 || item.Actions.Length > 0)
            .Take(Math.Clamp(limit, 1, 40))
            .Select(item => new
            {
                objectId = item.Dialog.ObjectId,
                title = item.Dialog.Title,
                fields = item.Fields,
                actions = item.Actions
            })
            .Cast<object>()
            .ToArray();
    }

    /// <summary>
    /// Same pattern as the dialog compaction, with higher caps: up to 60 non-global fields and 60
    /// actions per form, a form limit clamped to 1..60, and forms with nothing left are dropped
    /// before counting.
    /// </summary>
    private static object[] CompactFormsForPlanning(IReadOnlyList<InteractionFormInfo> forms, int limit)
    {
        return (forms ?? Array.Empty<InteractionFormInfo>())
            .Select(form => new { Form = form, Fields = CompactControlsForPlanning(form.Fields, 60, includeGlobal: false), Actions = CompactControlsForPlanning(form.Actions, 60, includeGlobal: false) })
            .Where(item => item.Fields.Length > 0 || item.Actions.Length > 0)
            .Take(Math.Clamp(limit, 1, 60))
            .Select(item => new
            {
                objectId = item.Form.ObjectId,
                name = item.Form.Name,
                fields = item.Fields,
                actions = item.Actions
            })
            .Cast<object>()
            .ToArray();
    }

    /// <summary>
    /// Returns null when there is no plan or when provider id, model id, route policy and route
    /// session id are all blank. Otherwise it returns all four, each passed through NormalizeBlank,
    /// so a partly filled override still lists every key.
    /// </summary>
    private static object? BuildPlannerOverride(OperatorPlanArguments plan)
    {
        if (plan is null || (string.IsNullOrWhiteSpace(plan.PlannerProviderId) && string.IsNullOrWhiteSpace(plan.PlannerModelId) && string.IsNullOrWhiteSpace(plan.PlannerRoutePolicy) && string.IsNullOrWhiteSpace(plan.PlannerRouteSessionId)))
            return null;

        return new { providerId = NormalizeBlank(plan.PlannerProviderId), modelId = NormalizeBlank(plan.PlannerModelId), routePolicy = NormalizeBlank(plan.PlannerRoutePolicy), routeSessionId = NormalizeBlank(plan.PlannerRouteSessionId) };
    }

    /// <summary>
    /// Builds a copy of the plan with the model id cleared and the route policy set to "Quality",
    /// while the provider id and route session id are kept. Because the route policy is then
    /// non-blank, BuildPlannerOverride never returns null for an escalated plan.
    /// </summary>
    private static OperatorPlanArguments EscalatePlanner(OperatorPlanArguments plan)
    {
        return plan with { PlannerModelId = null, PlannerRoutePolicy = "Quality" };
    }

    private static bool ShouldEscalatePlanCompletion(DiagnosticsUiPlanCompletion? completion)
    {
        // Escalation is needed when there is no completion or its confidence is missing or below
        // 0.45. For example, 0.44 escalates and 0.45 does not.
        return completion is null || completion.Confidence is null or < 0.45;
    }

    /// <summary>
    /// Decides between the original completion and the escalated one. When there is no escalated
    /// result, the current one is returned even if it is null.
    /// </summary>
    private static DiagnosticsUiPlanCompletion? SelectPlanCompletion(DiagnosticsUiPlanCompletion? current, DiagnosticsUiPlanCompletion? escalated)
    {
        if (escalated is null)
            return current;
        // A weak current completion, using the same test as ShouldEscalatePlanCompletion, is
        // replaced by the escalated result whatever the escalated confidence is.
        if (current is null || current.Confidence is null or < 0.45)
            return escalated;
        // A completion counts as having a payload if it has property JSON or plan JSON, or if
        // IsExplicitNavigationOnly accepts its operation kind. The navigation case counts because
        // such a plan needs no JSON.
        var currentHasPayload = !string.IsNullOrWhiteSpace(current.PropertyJson) || !string.IsNullOrWhiteSpace(current.PlanJson) || IsExplicitNavigationOnly(current.OperationKind);
        var escalatedHasPayload = !string.IsNullOrWhiteSpace(escalated.PropertyJson) || !string.IsNullOrWhiteSpace(escalated.PlanJson) || IsExplicitNavigationOnly(escalated.OperationKind);
        // When the current completion is confident, it is kept unless it has no payload and the
        // escalated one does. For example, a current confidence of 0.8 with empty JSON and a
        // non-navigation kind loses to an escalated result with PlanJson. If both have payloads,
        // the current one wins.
        return !currentHasPayload && escalatedHasPayload ? escalated : current;
    }
}
