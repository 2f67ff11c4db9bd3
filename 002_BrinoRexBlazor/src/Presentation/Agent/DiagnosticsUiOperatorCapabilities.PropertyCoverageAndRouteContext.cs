/*
 * Turns a model's component-property plan into something the host can check against the live
 * property schema, and builds the JSON context the route planner receives.
 * TryRepairPropertyCompletionFromCoverage rebuilds propertyJson from the plan's requestCoverage
 * entries. It resolves each entry through TryResolveSchemaCoverageValue and TryResolveOptionValue,
 * then passes the result through ValidatePropertyCoverage before returning a repair.
 * ShouldAcceptPropertyPlanWithoutModelReview is a stricter gate that lets a high-confidence plan
 * bypass a second model round. The two trace methods append advisory records to the optional
 * _advisoryLog and ignore any failure. BuildRoutePlanningContext uses the route helpers below it
 * to trim route catalogs, aliases and navigation into a bounded JSON object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Services;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor.Presentation.Agent
{
    public sealed partial class DiagnosticsUiOperatorCapabilities
    {
        /// <summary>
        /// Rebuilds propertyJson from the plan's own coverage entries and returns true only when
        /// every entry that names a property resolves to a writable schema property without
        /// conflict, and the rebuilt pair passes coverage validation. Any single bad entry rejects
        /// the whole repair rather than producing a partial one.
        /// </summary>
        private static bool TryRepairPropertyCompletionFromCoverage(
            DiagnosticsUiPlanCompletion? completion,
            SxComponentPropertyMutationResult schema,
            string task,
            out ComponentPropertyCoverageRepair? repair)
        {
            // Cleared first so every false return leaves the out value null.
            repair = null;
            // Repair only applies to property mutations against a schema that exposes at least one
            // property.
            if (completion is null || !IsPropertyMutation(completion.OperationKind) ||
                schema.Properties.Count == 0)
            {
                return false;
            }

            var existingProperties =
                SxComponentPropertyMutationSurface.ParsePropertyValuesJson(completion.PropertyJson);
            // A plan that already has properties is left alone unless its confidence is below
            // 0.45. A null confidence does not match the pattern, so it is repaired. For example,
            // one existing property at 0.6 returns false here, while the same plan at 0.3 or null
            // continues.
            if (existingProperties.Count > 0 &&
                completion.Confidence is >= 0.45)
            {
                return false;
            }

            // The items are materialized because they are walked once here after an emptiness
            // check; with no coverage there is nothing to rebuild from.
            var coverageItems = ExtractCoverageItems(TryParseJsonNode(completion.RequestCoverageJson)).ToArray();
            if (coverageItems.Length == 0)
            {
                return false;
            }

            // Keyed by the schema's canonical descriptor.Id, so two entries that spell the same
            // property with different casing land on one key.
            var properties = new Dictionary<string, string>(StringComparer.Ordinal);
            var normalizedCoverage = new JsonArray();
            foreach (var item in coverageItems)
            {
                // An entry without a propertyId cannot be resolved. It is copied through unchanged
                // so the rebuilt coverage keeps it.
                var propertyId = NormalizeBlank(ReadString(item, "propertyId"));
                if (propertyId is null)
                {
                    normalizedCoverage.Add(item.DeepClone());
                    continue;
                }

                // Property ids match case-insensitively and the first matching descriptor wins.
                var descriptor = schema.Properties.FirstOrDefault(property =>
                    string.Equals(property.Id, propertyId, StringComparison.OrdinalIgnoreCase));
                // An entry pointing at an unknown, read-only or disabled property aborts the
                // repair instead of being skipped.
                if (descriptor is null || descriptor.IsReadOnly || descriptor.IsDisabled)
                {
                    return false;
                }

                // An explicit schemaValue outranks optionValue. Both outrank the free-text value,
                // which is only passed separately.
                var coverageSchemaValue = NormalizeBlank(ReadString(item, "schemaValue")) ??
                                          NormalizeBlank(ReadString(item, "optionValue"));
                var coverageValue = NormalizeBlank(ReadString(item, "value"));
                // The value the model already put in propertyJson, if any, is only used as a last
                // agreeing candidate during resolution.
                existingProperties.TryGetValue(descriptor.Id, out var rawExistingValue);
                var candidateValue = NormalizeBlank(rawExistingValue);
                // More than one distinct option matched by the entry's aliases is ambiguous, so
                // the repair is refused rather than picking one.
                var coverageAliasValues = FindCoverageAliasOptions(item, descriptor)
                    .Distinct(StringComparer.Ordinal)
                    .ToArray();
                if (coverageAliasValues.Length > 1)
                {
                    return false;
                }

                var coverageAliasValue = coverageAliasValues.Length == 1 ? coverageAliasValues[0] : null;
                // Any entry that cannot be resolved to a concrete value fails the whole repair.
                if (!TryResolveSchemaCoverageValue(
                        descriptor,
                        coverageAliasValue,
                        coverageSchemaValue,
                        coverageValue,
                        candidateValue,
                        out var resolvedValue))
                {
                    return false;
                }

                // Repeated entries for the same property are allowed only if they resolve to the
                // same value. For example, two Size entries resolving to Large and Small return
                // false.
                if (properties.TryGetValue(descriptor.Id, out var existingResolvedValue) &&
                    !string.Equals(existingResolvedValue, resolvedValue, StringComparison.Ordinal))
                {
                    return false;
                }

                properties[descriptor.Id] = resolvedValue;

                // The original entry is cloned, or replaced by an empty object if it is not an
                // object. Its id and values are then overwritten with the canonical schema id and
                // the resolved value, so the coverage and propertyJson agree exactly.
                var normalizedItem = item.DeepClone() as JsonObject ?? new JsonObject();
                normalizedItem["propertyId"] = descriptor.Id;
                normalizedItem["value"] = resolvedValue;
                normalizedItem["schemaValue"] = resolvedValue;
                // optionValue is only written for enum-like properties, which are the ones with a
                // fixed option list.
                if (descriptor.Options.Count > 0)
                {
                    normalizedItem["optionValue"] = resolvedValue;
                }

                // These flags mark the entry as exactly satisfied, which is the state
                // ValidatePropertyCoverage is then asked to confirm.
                normalizedItem["covered"] = true;
                normalizedItem["exact"] = true;
                normalizedItem["unsupported"] = false;
                normalizedItem["reason"] = "covered by live property schema";
                normalizedCoverage.Add(normalizedItem);
            }

            // Reached when every coverage entry lacked a propertyId.
            if (properties.Count == 0)
            {
                return false;
            }

            var normalizedPropertyJson = JsonSerializer.Serialize(properties, JsonOptions);
            var normalizedCoverageJson = normalizedCoverage.ToJsonString(JsonOptions);
            // requireCoverage is true, so the rebuilt plan must pass the same strict coverage
            // check as any other plan before it is returned.
            var validation = ValidatePropertyCoverage(
                normalizedCoverageJson,
                properties,
                requireCoverage: true,
                schema,
                task);
            if (!validation.Succeeded)
            {
                return false;
            }

            repair = new ComponentPropertyCoverageRepair(
                normalizedPropertyJson,
                normalizedCoverageJson,
                "schema-normalized propertyJson from model requestCoverage propertyId/schemaValue entries");
            return true;
        }

        /// <summary>
        /// Picks a concrete value for one property, falling through sources from most to least
        /// trusted. For example, take options Small and Large with Large aliased to "big". An
        /// exactSchemaValue of "big" resolves to Large via the alias in the second step. A
        /// coverageValue of "large" fails the third step, which accepts aliases only, unless
        /// candidateValue is also "large"; then the fourth step matches the option Large exactly.
        /// </summary>
        private static bool TryResolveSchemaCoverageValue(
            SxComponentPropertyMutationDescriptor descriptor,
            string? coverageAliasValue,
            string? exactSchemaValue,
            string? coverageValue,
            string? candidateValue,
            out string resolvedValue)
        {
            resolvedValue = string.Empty;
            // Free-form properties have no options to check against, so the first non-null source
            // wins: schema value, then coverage value, then the existing plan value.
            if (descriptor.Options.Count == 0)
            {
                var schemaFreeValue = exactSchemaValue ?? coverageValue ?? candidateValue;
                if (schemaFreeValue is null)
                {
                    return false;
                }

                resolvedValue = schemaFreeValue;
                return true;
            }

            // An alias-derived value is already an option name, so it is matched only against
            // options and not re-expanded through aliases.
            if (TryResolveOptionValue(descriptor, coverageAliasValue, allowExactOption: true, allowAlias: false, out resolvedValue))
            {
                return true;
            }

            if (TryResolveOptionValue(descriptor, exactSchemaValue, allowExactOption: true, allowAlias: true, out resolvedValue))
            {
                return true;
            }

            // Free-text coverage values are trusted only when they hit a declared alias, not when
            // they merely resemble an option.
            if (TryResolveOptionValue(descriptor, coverageValue, allowExactOption: false, allowAlias: true, out resolvedValue))
            {
                return true;
            }

            // Final fallback: the coverage text and the existing plan value agree
            // case-insensitively, and that value names an option directly.
            if (coverageValue is not null &&
                candidateValue is not null &&
                string.Equals(coverageValue, candidateValue, StringComparison.OrdinalIgnoreCase) &&
                TryResolveOptionValue(descriptor, candidateValue, allowExactOption: true, allowAlias: false, out resolvedValue))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Maps a requested value onto a declared option using a trimmed, case-insensitive
        /// comparison. It returns the option string exactly as the schema stores it. Exact option
        /// matches are tried before aliases.
        /// </summary>
        private static bool TryResolveOptionValue(
            SxComponentPropertyMutationDescriptor descriptor,
            string? requestedValue,
            bool allowExactOption,
            bool allowAlias,
            out string resolvedValue)
        {
            resolvedValue = string.Empty;
            // A missing source simply fails, so callers can chain these calls without null checks.
            if (requestedValue is null)
            {
                return false;
            }

            if (allowExactOption)
            {
                var exactOption = descriptor.Options.FirstOrDefault(candidate =>
                    string.Equals(candidate.Trim(), requestedValue.Trim(), StringComparison.OrdinalIgnoreCase));
                if (exactOption is not null)
                {
                    resolvedValue = exactOption;
                    return true;
                }
            }

            if (!allowAlias)
            {
                return false;
            }

            // Aliases are scanned in option order and the first option whose alias list contains
            // the value wins. Options with no alias entry are skipped.
            foreach (var option in descriptor.Options)
            {
                if (descriptor.OptionAliases.TryGetValue(option, out var aliases) &&
                    aliases.Any(@alias => string.Equals(@alias.Trim(), requestedValue.Trim(), StringComparison.OrdinalIgnoreCase)))
                {
                    resolvedValue = option;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Decides whether a property plan may skip model review, returning the deciding reason
        /// either way. Unlike the repair path, values here must already be exact option strings,
        /// and the coverage must carry each one literally.
        /// </summary>
        private static bool ShouldAcceptPropertyPlanWithoutModelReview(
            DiagnosticsUiPlanCompletion candidate,
            string propertyJson,
            string? requestCoverage,
            SxComponentPropertyMutationResult schema,
            string task,
            out string reason)
        {
            if (!IsPropertyMutation(candidate.OperationKind))
            {
                reason = "candidate operationKind is not propertyMutation";
                return false;
            }

            // "is not >= 0.85" also rejects a null confidence, so only an explicit 0.85 or higher
            // passes.
            if (candidate.Confidence is not >= 0.85)
            {
                reason = "candidate confidence is below the local-validation review-skip threshold";
                return false;
            }

            var properties = SxComponentPropertyMutationSurface.ParsePropertyValuesJson(propertyJson);
            if (properties.Count == 0)
            {
                reason = "candidate propertyJson is empty";
                return false;
            }

            // The coverage must pass the same strict validation used by the repair path before the
            // per-property checks run.
            var validation = ValidatePropertyCoverage(
                requestCoverage,
                properties,
                requireCoverage: true,
                schema,
                task);
            if (!validation.Succeeded)
            {
                reason = validation.Error ?? "candidate requestCoverage did not pass exact coverage validation";
                return false;
            }

            // Every property must independently pass the checks below; the first failure sets the
            // reason and returns false.
            foreach (var (rawPropertyId, rawValue) in properties)
            {
                var normalizedPropertyId = NormalizeBlank(rawPropertyId);
                var normalizedValue = NormalizeBlank(rawValue);
                if (normalizedPropertyId is null || normalizedValue is null)
                {
                    reason = "candidate propertyJson contains an empty property id or value";
                    return false;
                }

                var descriptor = schema.Properties.FirstOrDefault(property =>
                    string.Equals(property.Id, normalizedPropertyId, StringComparison.OrdinalIgnoreCase));
                if (descriptor is null)
                {
                    reason = $"candidate property id '{normalizedPropertyId}' is not present in the live schema";
                    return false;
                }

                if (descriptor.IsReadOnly || descriptor.IsDisabled)
                {
                    reason = $"candidate property id '{normalizedPropertyId}' is read-only or disabled";
                    return false;
                }

                // Enum-like values must equal an option ordinally. A value that only differs in
                // case or whitespace fails here even though TryResolveOptionValue would accept it.
                if (descriptor.Options.Count > 0 &&
                    !descriptor.Options.Any(option => string.Equals(option, normalizedValue, StringComparison.Ordinal)))
                {
                    reason = $"candidate value '{normalizedValue}' is not an exact live option for property id '{normalizedPropertyId}'";
                    return false;
                }

                // The coverage must also list the same exact value, so the plan and its coverage
                // cannot disagree on the chosen option.
                if (descriptor.Options.Count > 0 &&
                    !CoverageHasExactSchemaValue(requestCoverage, normalizedPropertyId, normalizedValue))
                {
                    reason = $"candidate coverage for enum-like property id '{normalizedPropertyId}' does not include schemaValue or optionValue '{normalizedValue}'";
                    return false;
                }
            }

            reason = "high-confidence propertyJson passed exact local schema and requestCoverage validation";
            return true;
        }

        /// <summary>
        /// True when some coverage entry for the property, matched case-insensitively, has a
        /// schemaValue or optionValue ordinally equal to the value.
        /// </summary>
        private static bool CoverageHasExactSchemaValue(
            string? requestCoverage,
            string propertyId,
            string value)
        {
            foreach (var item in ExtractCoverageItems(TryParseJsonNode(requestCoverage)))
            {
                if (!string.Equals(ReadString(item, "propertyId"), propertyId, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (string.Equals(ReadString(item, "schemaValue"), value, StringComparison.Ordinal) ||
                    string.Equals(ReadString(item, "optionValue"), value, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Records whether a property plan skipped model review. Severity is info when skipped and
        /// warning otherwise. The accepted flag and the reason go into the fact data.
        /// </summary>
        private void AppendPropertyPlanReviewTrace(
            string task,
            string route,
            SxComponentPropertyMutationResult schema,
            bool skipped,
            bool accepted,
            string reason)
        {
            // Tracing is optional; without a log this is a no-op.
            if (_advisoryLog is null)
            {
                return;
            }

            // Failures while appending are caught and dropped so that tracing can never break the
            // planning flow.
            try
            {
                _advisoryLog.Append(new DiagnosticsAdvisoryAppendRequest(
                    null,
                    Source: DiagnosticsUiOperatorDomain,
                    AppId: "component-property-plan-review",
                    SessionId: null,
                    UserRequest: Truncate(task, 240),
                    ToolCallId: route,
                    FactData: new JsonObject
                    {
                        ["route"] = route,
                        ["componentName"] = schema.ComponentName,
                        ["reviewSkipped"] = skipped,
                        ["acceptedByLocalValidation"] = accepted,
                        ["propertyCount"] = schema.Properties.Count
                    },
                    Advisories: new[]
                    {
                        new DiagnosticsAdvisoryEntry(
                            null,
                            null,
                            Kind: skipped
                                ? "diagnostics-property-plan-review.skipped-local-validation"
                                : "diagnostics-property-plan-review.model-required",
                            Severity: skipped ? "info" : "warning",
                            Category: "diagnostics-planning",
                            ScopeType: "assistant-submit",
                            null,
                            null,
                            SourcePath: route,
                            ComponentKind: "propertyMutation",
                            ElementId: "operator-property-plan-review",
                            Title: skipped
                                ? "Diagnostics UI operator skipped model review after strict local validation"
                                : "Diagnostics UI operator requires model review for the property plan",
                            "Component property plans should avoid an extra model round when live schema and request coverage can be validated deterministically.",
                            SuggestedAction: skipped
                                ? "Use this trace to confirm the speed-up came from generic schema validation, not a page-specific rule."
                                : "Inspect the reason before tuning metadata or model routing; do not add page-specific shortcuts.",
                            null,
                            FactData: new JsonObject
                            {
                                ["route"] = route,
                                ["componentName"] = schema.ComponentName,
                                ["reviewSkipped"] = skipped,
                                ["acceptedByLocalValidation"] = accepted,
                                ["reason"] = reason
                            },
                            Tags: new Dictionary<string, string>
                            {
                                ["operator"] = "diagnostics-ui",
                                ["planningSource"] = "operator-property-plan-review"
                            })
                    }));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds the JSON context the planner sees for route selection: task and source, any
        /// previous plan to review, compacted page and route catalogs, navigation items, the
        /// agentObjectAction contract, live objects and component playgrounds. The JSON is produced
        /// by serializing an anonymous object with JsonOptions.
        /// </summary>
        private JsonObject BuildRoutePlanningContext(
            string source,
            string task,
            InteractionMapResult routeMap,
            InteractionMapResult routeIndexMap,
            object[] liveObjects,
            OperatorPlanArguments? existingPlan = null)
        {
            // Route-catalog sources get a sourceMode marker and no component playgrounds. The
            // quality variant gets 160 aliased docs routes; other sources get 240 without aliases.
            // Current pages and navigation are each capped at 80.
            var context = JsonSerializer.SerializeToNode(new
            {
                source,
                sourceMode = IsRouteCatalogPlanningSource(source) ? "initial-route-operation-only" : null,
                task,
                routeSelectionRule = "staticPages are heuristic-retrieval-candidate evidence only. The model must choose targetRoute semantically from live descriptors; host code must not treat the first candidate as an execution decision. interaction.page.route is current-route state, not a target choice; use it as targetRoute only when the user asks to operate on the current page or it is also a semantically matching candidate.",
                plannerOverride = BuildPlannerOverride(existingPlan),
                previousPlan = existingPlan is null
                    ? null
                    : new
                    {
                        operationKind = existingPlan.OperationKind,
                        targetRoute = existingPlan.TargetRoute,
                        planJson = existingPlan.PlanJson,
                        propertyJson = existingPlan.PropertyJson,
                        requestCoverageJson = existingPlan.RequestCoverageJson,
                        confidence = existingPlan.Confidence,
                        diagnosticGapsJson = existingPlan.DiagnosticGapsJson,
                        reviewInstruction = "Review whether this plan satisfies the full user request. If it only opens a page but the request also asks for a UI action, return propertyMutation, virtualInput, or agentObjectAction with the missing structured plan, or low confidence if the required metadata is not available."
                    },
                previousDiagnosticGaps = TryParseJsonNode(existingPlan?.DiagnosticGapsJson),
                routePage = new
                {
                    succeeded = routeMap.Succeeded,
                    error = routeMap.Error,
                    page = routeMap.Page,
                    pages = CompactRoutePages(routeMap.StaticPages, limit: 80, includeAliases: true),
                    docsRoutes = CompactRoutePages(
                        routeIndexMap.StaticPages,
                        limit: IsRouteCatalogQualityPlanningSource(source) ? 160 : 240,
                        includeAliases: IsRouteCatalogQualityPlanningSource(source)),
                    docsRoutesSource = "unfiltered-route-catalog",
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
                operatorOperations = new
                {
                    operationKind = "agentObjectAction",
                    plan = "{\"objectQuery\":\"exact live object name\",\"memberName\":\"exact action member name\",\"arguments\":{\"param\":\"value\"},\"scopeKey\":\"optional scope\"}",
                    propertyJson = "{\"actions\":[{\"objectQuery\":\"exact live object name\",\"memberName\":\"exact action member name\",\"arguments\":{\"param\":\"value\"}}]}",
                    rule = "Use only action members from liveAgentObjects. Do not invent object names, member names, or argument keys. Prefer this over virtualInput when one exact live action directly covers the requested app-owned operation."
                },
                liveAgentObjects = liveObjects,
                componentPlaygrounds = IsRouteCatalogPlanningSource(source)
                    ? Array.Empty<object>()
                    : CompactComponentPlaygrounds(existingPlan?.TargetRoute)
            }, JsonOptions)?.AsObject();
            // Falls back to an empty object so callers always receive a non-null context.
            return context ?? new JsonObject();
        }

        /// <summary>
        /// Projects static pages into small anonymous records, tolerating a null list and clamping
        /// a negative limit to zero. Component routes are tagged as playgrounds and named by
        /// PageId, or by the last route segment when PageId is null.
        /// </summary>
        private static object[] CompactRoutePages(
            IReadOnlyList<InteractionStaticPageInfo> pages,
            int limit,
            bool includeAliases)
        {
            // Each page keeps at most 8 specific aliases, each truncated to 48 characters, which
            // keeps the context size bounded.
            return (pages ?? Array.Empty<InteractionStaticPageInfo>())
                .Take(Math.Max(0, limit))
                .Select(page => new
                {
                    route = page.Route,
                    name = page.DisplayName,
                    pageId = page.PageId,
                    source = page.Source,
                    playgroundKind = IsComponentRoute(page.Route) ? "component-playground" : "page",
                    componentName = IsComponentRoute(page.Route) ? page.PageId ?? LastRouteSegment(page.Route) : null,
                    aliases = includeAliases
                        ? SpecificRouteAliases(page)
                            .Take(8)
                            .Select(alias => Truncate(alias, 48))
                            .ToArray()
                        : Array.Empty<string>()
                })
                .ToArray();
        }

        /// <summary>
        /// This is a prefix test, so "operator-route-catalog-quality" also counts as a
        /// route-catalog source. A blank or null source returns false.
        /// </summary>
        private static bool IsRouteCatalogPlanningSource(string source)
        {
            return NormalizeBlank(source)?
                .StartsWith("operator-route-catalog", StringComparison.OrdinalIgnoreCase) == true;
        }

        /// <summary>
        /// Exact match only, unlike the prefix test above.
        /// </summary>
        private static bool IsRouteCatalogQualityPlanningSource(string source)
        {
            return string.Equals(
                NormalizeBlank(source),
                "operator-route-catalog-quality",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lazily yields non-blank, non-generic aliases. Duplicates are removed case-insensitively
        /// and the first spelling seen is kept.
        /// </summary>
        private static IEnumerable<string> SpecificRouteAliases(InteractionStaticPageInfo page)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var rawAlias in page.Aliases ?? Array.Empty<string>())
            {
                var @alias = NormalizeBlank(rawAlias);
                if (@alias is null || IsGenericRouteAlias(@alias) || !seen.Add(@alias))
                {
                    continue;
                }

                yield return @alias;
            }
        }

        /// <summary>
        /// These generic labels would match many component pages, so they are dropped from the
        /// aliases sent to the planner.
        /// </summary>
        private static bool IsGenericRouteAlias(string @alias)
        {
            return @alias.Equals("component", StringComparison.OrdinalIgnoreCase) ||
                   @alias.Equals("components", StringComparison.OrdinalIgnoreCase) ||
                   @alias.Equals("component page", StringComparison.OrdinalIgnoreCase) ||
                   @alias.Equals("component playground", StringComparison.OrdinalIgnoreCase) ||
                   @alias.Equals("interactive lab", StringComparison.OrdinalIgnoreCase) ||
                   @alias.Equals("interaction lab", StringComparison.OrdinalIgnoreCase) ||
                   @alias.Equals("properties", StringComparison.OrdinalIgnoreCase) ||
                   @alias.Equals("props", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tested on the normalized route; for example, "/components/button" is a component route.
        /// </summary>
        private static bool IsComponentRoute(string route)
        {
            return NormalizeRoute(route)?
                .StartsWith("/components/", StringComparison.OrdinalIgnoreCase) == true;
        }

        /// <summary>
        /// Returns the text after the final '/'. For example, "/components/button" gives "button".
        /// If there is no slash, or the slash is the last character, the whole normalized route is
        /// returned.
        /// </summary>
        private static string? LastRouteSegment(string? route)
        {
            var normalized = NormalizeRoute(route);
            if (normalized is null)
            {
                return null;
            }

            var lastSlash = normalized.LastIndexOf('/');
            return lastSlash >= 0 && lastSlash < normalized.Length - 1
                ? normalized[(lastSlash + 1)..]
                : normalized;
        }

        /// <summary>
        /// Records whether a plan could be refreshed from current-page controls after navigation.
        /// Severity is info when accepted and warning otherwise. A null completion yields null
        /// operation fields and false for the has-plan flags.
        /// </summary>
        private void AppendPostNavigationPlanRefreshTrace(
            string task,
            string? route,
            bool accepted,
            string? error,
            DiagnosticsUiPlanCompletion? completion = null)
        {
            // No log configured means nothing to record.
            if (_advisoryLog is null)
            {
                return;
            }

            // As with the review trace, any append failure is swallowed so navigation handling
            // continues.
            try
            {
                _advisoryLog.Append(new DiagnosticsAdvisoryAppendRequest(
                    null,
                    Source: DiagnosticsUiOperatorDomain,
                    AppId: "post-navigation-plan-refresh",
                    SessionId: null,
                    UserRequest: Truncate(task, 240),
                    ToolCallId: NormalizeRoute(route),
                    FactData: new JsonObject
                    {
                        ["route"] = NormalizeRoute(route),
                        ["accepted"] = accepted,
                        ["operationKind"] = NormalizeBlank(completion?.OperationKind),
                        ["hasPlanJson"] = !string.IsNullOrWhiteSpace(completion?.PlanJson),
                        ["hasPropertyJson"] = !string.IsNullOrWhiteSpace(completion?.PropertyJson),
                        ["confidence"] = completion?.Confidence,
                        ["error"] = Truncate(error, 400)
                    },
                    Advisories: new[]
                    {
                        new DiagnosticsAdvisoryEntry(
                            null,
                            null,
                            Kind: accepted
                                ? "diagnostics-plan-refresh.accepted"
                                : "diagnostics-plan-refresh.missing",
                            Severity: accepted ? "info" : "warning",
                            Category: "diagnostics-planning",
                            ScopeType: "assistant-submit",
                            null,
                            null,
                            SourcePath: NormalizeRoute(route),
                            ComponentKind: completion?.OperationKind,
                            ElementId: "operator-current-page-controls",
                            Title: accepted
                                ? "Diagnostics UI operator refreshed the executable plan after navigation"
                                : "Diagnostics UI operator could not refresh the executable plan after navigation",
                            "Tasks that require opening a page before seeing controls need a scoped diagnostics planning pass using current-page descriptors.",
                            SuggestedAction: accepted
                                ? "Keep using current-page controls as model evidence and execute only schema-validated planJson/propertyJson."
                                : "Expose objectId, selector, typed actions, state, or component property descriptors on the target page instead of adding phrase-map routing rules.",
                            null,
                            FactData: new JsonObject
                            {
                                ["route"] = NormalizeRoute(route),
                                ["operationKind"] = NormalizeBlank(completion?.OperationKind),
                                ["hasPlanJson"] = !string.IsNullOrWhiteSpace(completion?.PlanJson),
                                ["hasPropertyJson"] = !string.IsNullOrWhiteSpace(completion?.PropertyJson),
                                ["notes"] = Truncate(completion?.Notes, 500),
                                ["error"] = Truncate(error, 500)
                            },
                            Tags: new Dictionary<string, string>
                            {
                                ["operator"] = "diagnostics-ui",
                                ["planningSource"] = "operator-current-page-controls"
                            })
                    }));
            }
            catch (Exception)
            {
            }
        }
    }
}
