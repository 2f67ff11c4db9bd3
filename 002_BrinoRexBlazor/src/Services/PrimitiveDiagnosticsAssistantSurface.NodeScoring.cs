/*
 * Builds, filters and ranks JSON node descriptions for a diagnostics surface. Agent object members
 * become nodes whose scope is "page" or "liveObject", depending on how well the object's route
 * fits the current route. Registered nodes are cached by nodeId together with the route they were
 * scanned from. Filters test disabled state and then scope, role and kind facets. Ranking adds a
 * fixed inspection priority to a query score built from weighted field matches, and each match is
 * recorded as an evidence string. After a tool call that asks for verification, the operable graph
 * is reloaded and a trimmed snapshot is returned with the elapsed time.
 */
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrinoRex.Blazor.Services;

internal static partial class PrimitiveDiagnosticsAssistantSurface
{
    private sealed partial class Surface : IBrinoRexToolRegistry, IBrinoRexToolExecutor, IPrimitiveDiagnosticsTaskOutcomeSource
    {
        /// <summary>
        /// A member whose Kind equals "state" (ignoring case) becomes a readable state node, and
        /// every other kind becomes an invokable action node. The nodeId is derived only from the
        /// object name, scope key, route, member name and kind joined with '|', so a member with
        /// the same five values gets the same id. Text fields are truncated to 128, 240, 300 or 400
        /// characters.
        /// </summary>
        private static void AddAgentObjectMemberNode(List<JsonObject> nodes, BrinoRexAgentObjectDescriptor agentObject, BrinoRexAgentObjectMemberDescriptor member, string currentRoute)
        {
            var isState = string.Equals(member.Kind, "state", StringComparison.OrdinalIgnoreCase);
            var actionName = isState ? "read" : "invoke";
            // Example: current route "/orders" with object route "/orders" gives affinity 3, so
            // the scope is "page". With object route "/other" but ScopeKey "OrdersGrid", the key
            // "orders" is found inside "ordersgrid", giving affinity 2, which is still "page".
            var scope = ObjectRouteAffinity(agentObject, currentRoute) >= 2 ? "page" : "liveObject";
            nodes.Add(new JsonObject
            {
                ["nodeId"] = "agent-member:" + StableHash(string.Join("|", agentObject.Name, agentObject.ScopeKey, agentObject.Route, member.Name, member.Kind)),
                ["sourceKind"] = "agentObjectMember",
                ["scope"] = scope,
                ["sourcePath"] = "diagnostics.agentObjects.members",
                ["role"] = isState ? "state" : "action",
                ["kind"] = isState ? "agent-object-state" : "agent-object-action",
                ["name"] = Truncate(agentObject.DisplayName + "." + member.Name, 128),
                ["text"] = Truncate(member.Description, 240),
                ["visible"] = true,
                ["disabled"] = false,
                ["actions"] = new JsonArray(JsonValue.Create(actionName)),
                ["metadata"] = new JsonObject
                {
                    ["objectName"] = agentObject.Name,
                    ["objectDisplayName"] = agentObject.DisplayName,
                    ["objectDescription"] = Truncate(agentObject.Description, 300),
                    ["objectTypeName"] = agentObject.TypeName,
                    ["objectClrType"] = agentObject.ClrType,
                    ["objectRoute"] = agentObject.Route,
                    ["objectScopeKey"] = agentObject.ScopeKey,
                    ["memberName"] = member.Name,
                    ["memberKind"] = member.Kind,
                    ["memberDescription"] = Truncate(member.Description, 400),
                    ["domain"] = member.Domain,
                    ["risk"] = member.Risk.ToString(),
                    ["requiresPermission"] = member.RequiresPermission,
                    ["isReadOnly"] = member.IsReadOnly,
                    ["parametersSchema"] = member.ParametersSchema?.DeepClone(),
                    ["requiresCapabilities"] = ToJsonArray(member.RequiresCapabilities),
                    ["promptRisk"] = member.PromptRisk,
                    ["attendedOnly"] = member.AttendedOnly,
                    ["fakeAvailable"] = member.FakeAvailable,
                    ["providerKind"] = member.ProviderKind,
                    ["capabilityDiagnostics"] = member.CapabilityDiagnostics is null ? null : JsonSerializer.SerializeToNode(member.CapabilityDiagnostics, CompactJsonOptions)
                },
                ["candidateRetrievalOnly"] = true
            });
        }

        /// <summary>
        /// Returns 0 to 3. 3 means the route matches exactly, ignoring case. 2 means the normalized
        /// current route is found inside the normalized scope key, name or display name. 1 means
        /// the object has no route. 0 means the object is tied to some other route. When there is
        /// no current route, only the route-less distinction applies.
        /// </summary>
        private static int ObjectRouteAffinity(BrinoRexAgentObjectDescriptor agentObject, string currentRoute)
        {
            if (string.IsNullOrWhiteSpace(currentRoute))
            {
                return string.IsNullOrWhiteSpace(agentObject.Route) ? 1 : 0;
            }

            if (string.Equals(agentObject.Route, currentRoute, StringComparison.OrdinalIgnoreCase))
            {
                return 3;
            }

            // A route such as "/" normalizes to an empty key. The blank check stops it, because
            // Contains with an empty string is true for every value and would mark every object as
            // a page match.
            var routeKey = NormalizeRouteKey(currentRoute);
            if (!string.IsNullOrWhiteSpace(routeKey) && (
                ContainsNormalized(agentObject.ScopeKey, routeKey) ||
                ContainsNormalized(agentObject.Name, routeKey) ||
                ContainsNormalized(agentObject.DisplayName, routeKey)))
            {
                return 2;
            }

            return string.IsNullOrWhiteSpace(agentObject.Route) ? 1 : 0;
        }

        /// <summary>
        /// Both sides are normalized, so "Order-Details" matches the key "orderdetails". A null or
        /// blank value never matches.
        /// </summary>
        private static bool ContainsNormalized(string? value, string routeKey)
            => !string.IsNullOrWhiteSpace(value) && NormalizeRouteKey(value).Contains(routeKey, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Plain case-insensitive substring test on the raw value with no normalization. It returns
        /// false for a null or blank value.
        /// </summary>
        private static bool ContainsIgnoreCase(string? value, string expected)
            => !string.IsNullOrWhiteSpace(value) && value.Contains(expected, StringComparison.OrdinalIgnoreCase);

        private static string NormalizeRouteKey(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            // Keeps only letters and digits and lowercases them invariantly, so "/Orders/Edit-1"
            // becomes "ordersedit1".
            return new string(value.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        }

        /// <summary>
        /// A null list stays null, so the metadata property is present but null rather than an
        /// empty array.
        /// </summary>
        private static JsonArray? ToJsonArray(IReadOnlyList<string>? values)
            => values is null ? null : new JsonArray(values.Select(value => (JsonNode)JsonValue.Create(value)!).ToArray());

        private static string? ReadNodeId(JsonObject node)
            => ReadString(node, "nodeId");

        /// <summary>
        /// A node without a string nodeId is silently ignored. Otherwise the node is stored through
        /// CloneJsonObject and the scan route is written even when null. Registering the same id
        /// again replaces both entries, including any route recorded earlier.
        /// </summary>
        private void RegisterNode(JsonObject node, string? scanRoute = null)
        {
            var nodeId = ReadString(node, "nodeId");
            if (nodeId is null)
            {
                return;
            }

            _nodeCache[nodeId] = CloneJsonObject(node);
            _nodeScanRoute[nodeId] = scanRoute;
        }

        /// <summary>
        /// Only an explicit disabled=true excludes the node, so a missing flag counts as enabled.
        /// The three facet checks must then all pass.
        /// </summary>
        private static bool MatchesNodeFilter(JsonObject node, string? scope, string? role, string? kind, bool includeDisabled)
        {
            if (!includeDisabled && ReadBool(node, "disabled") == true)
            {
                return false;
            }

            if (!MatchesNodeScope(node, scope)) return false;
            if (!MatchesNodeRole(node, role)) return false;
            if (!MatchesNodeKind(node, kind)) return false;
            return true;
        }

        /// <summary>
        /// A scope filter can match either the scope or the sourceKind. A filter of
        /// "agentObjectMember" therefore selects member nodes even though their scope is "page" or
        /// "liveObject".
        /// </summary>
        private static bool MatchesNodeScope(JsonObject node, string? filter)
        {
            if (IsAllFacet(filter))
            {
                return true;
            }

            return MatchesFacetValue(ReadString(node, "scope"), filter)
                || MatchesFacetValue(ReadString(node, "sourceKind"), filter);
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so the metadata facets are consulted only when a
        /// metadata object exists. Role filters also accept the node kind and metadata controlKind
        /// or memberKind, so "state" matches agent state members.
        /// </summary>
        private static bool MatchesNodeRole(JsonObject node, string? filter)
        {
            if (IsAllFacet(filter))
            {
                return true;
            }

            var metadata = GetObject(node, "metadata");
            return MatchesFacetValue(ReadString(node, "role"), filter)
                || MatchesFacetValue(ReadString(node, "kind"), filter)
                || metadata is not null && (
                    MatchesFacetValue(ReadString(metadata, "controlKind"), filter)
                    || MatchesFacetValue(ReadString(metadata, "memberKind"), filter));
        }

        /// <summary>
        /// The kind facet is wider than the role facet: it also accepts sourceKind and metadata
        /// providerKind.
        /// </summary>
        private static bool MatchesNodeKind(JsonObject node, string? filter)
        {
            if (IsAllFacet(filter))
            {
                return true;
            }

            var metadata = GetObject(node, "metadata");
            return MatchesFacetValue(ReadString(node, "kind"), filter)
                || MatchesFacetValue(ReadString(node, "sourceKind"), filter)
                || metadata is not null && (
                    MatchesFacetValue(ReadString(metadata, "controlKind"), filter)
                    || MatchesFacetValue(ReadString(metadata, "memberKind"), filter)
                    || MatchesFacetValue(ReadString(metadata, "providerKind"), filter));
        }

        /// <summary>
        /// Each node's rank is its inspection priority plus its query score, floored at zero. Equal
        /// ranks keep input order through the captured index. The query is passed through
        /// NormalizeBlank first. Without a query every node gets a query score of 1, so ordering
        /// comes from priority alone. The sequence is lazy and evaluated only when enumerated.
        /// </summary>
        private static IEnumerable<JsonObject> RankNodesForInspection(IEnumerable<JsonObject> nodes, string? query)
        {
            var normalizedQuery = NormalizeBlank(query);
            return nodes
                .Select((node, index) => new { Node = node, Index = index, Score = InspectionPriority(node) + Math.Max(0, ScoreNode(node, normalizedQuery).Score) })
                .OrderByDescending(candidate => candidate.Score)
                .ThenBy(candidate => candidate.Index)
                .Select(candidate => candidate.Node);
        }

        /// <summary>
        /// A missing visible or disabled flag still earns its 20 points, because the tests are !=
        /// false and != true. Example: a visible, enabled control in page scope whose metadata
        /// variant is "primary" and whose actions include "click" gets 20+20+16+12+24+6 = 98,
        /// before the live-member, interactive and structural-container adjustments.
        /// </summary>
        private static int InspectionPriority(JsonObject node)
        {
            var score = 0;
            if (ReadBool(node, "visible") != false)
            {
                score += 20;
            }

            if (ReadBool(node, "disabled") != true)
            {
                score += 20;
            }

            if (string.Equals(ReadString(node, "scope"), "page", StringComparison.OrdinalIgnoreCase))
            {
                score += 16;
            }

            if (string.Equals(ReadString(node, "sourceKind"), "control", StringComparison.OrdinalIgnoreCase))
            {
                score += 12;
            }

            if (IsLiveObjectMemberNode(node))
            {
                score += 18;
            }

            if (IsExplicitInteractiveNode(node))
            {
                score += 14;
            }

            if (IsStructuralContainer(node))
            {
                score -= 18;
            }

            // The primary bonus of 24 is added once, however many of the four intent, importance
            // or variant signals say "primary".
            if (string.Equals(ReadString(node, "intent"), "primary", StringComparison.OrdinalIgnoreCase)
                || HasMetadataValue(node, "intent", "primary")
                || HasMetadataValue(node, "importance", "primary")
                || HasMetadataValue(node, "variant", "primary"))
            {
                score += 24;
            }

            // Only the top-level intent counts as secondary. Metadata values are not checked here.
            if (string.Equals(ReadString(node, "intent"), "secondary", StringComparison.OrdinalIgnoreCase))
            {
                score += 8;
            }

            if (HasArrayValue(node, "actions", "click") || HasArrayValue(node, "actions", "open"))
            {
                score += 6;
            }

            return score;
        }

        private static bool HasMetadataValue(JsonObject node, string key, string expected)
        {
            var metadata = GetObject(node, "metadata");
            return metadata is not null && string.Equals(ReadString(metadata, key), expected, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Non-string entries are skipped, and a missing array gives false.
        /// </summary>
        private static bool HasArrayValue(JsonObject node, string field, string expected)
        {
            var values = GetArray(node, field);
            return values is not null && values.OfType<JsonValue>().Any(value =>
                value.TryGetValue<string>(out var text) && string.Equals(text, expected, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The score accumulates across every term from Tokenize and across every field, so
        /// repeated terms add again. Example: if the query "save" yields the single term "save", a
        /// node named "Save" with text "Save changes" gets 120 for the exact name, 60 for the text
        /// substring, and 20 for the full-query bonus, for 200 from these fields.
        /// </summary>
        private static NodeScore ScoreNode(JsonObject node, string? query)
        {
            if (string.IsNullOrWhiteSpace(query))
            {
                // With a blank query every node is an equal browse candidate with score 1 and a
                // single evidence marker.
                return new NodeScore(node, 1, new JsonArray("no-query-browse-candidate"));
            }

            var score = 0;
            var evidence = new JsonArray();
            foreach (var term in Tokenize(query))
            {
                ScoreField(node, "name", term, 60, ref score, evidence);
                ScoreField(node, "text", term, 60, ref score, evidence);
                ScoreField(node, "route", term, 35, ref score, evidence);
                ScoreField(node, "role", term, 25, ref score, evidence);
                ScoreField(node, "kind", term, 25, ref score, evidence);
                ScoreField(node, "intent", term, 35, ref score, evidence);
                ScoreField(node, "sourceKind", term, 20, ref score, evidence);
                ScoreArrayField(node, "actions", term, 30, ref score, evidence);
                ScoreArrayField(node, "revealsActions", term, 34, ref score, evidence);
                ScoreMetadata(node, term, 35, ref score, evidence);
                ScoreRelatedActions(node, term, 18, ref score, evidence);
                ScoreStateDependencies(node, term, 18, ref score, evidence);
                ScoreField(node, "selector", term, 5, ref score, evidence);
            }

            // The whole untokenized query must appear as one substring of the joined texts. That
            // rewards a multi-word phrase that appears in order, and because fields are joined
            // with spaces, a phrase can span two fields. Actions and selector are not part of this
            // text.
            if (string.Join(" ", new[]
            {
                ReadString(node, "name"),
                ReadString(node, "text"),
                ReadString(node, "route"),
                ReadString(node, "role"),
                ReadString(node, "kind"),
                ReadString(node, "intent"),
                ReadString(node, "sourceKind"),
                ArrayText(node, "revealsActions"),
                MetadataText(node),
                RelatedActionsText(node),
                StateDependenciesText(node)
            }.Where(value => !string.IsNullOrWhiteSpace(value))).Contains(query, StringComparison.OrdinalIgnoreCase))
            {
                score += 20;
                evidence.Add("combined text contains full query");
            }

            return new NodeScore(node, score, evidence);
        }

        /// <summary>
        /// Each field adds at most once per term. A whole-value match, ignoring case, scores double
        /// weight, and a substring match scores the plain weight.
        /// </summary>
        private static void ScoreField(JsonObject node, string field, string term, int weight, ref int score, JsonArray evidence)
        {
            var value = ReadString(node, field);
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            if (string.Equals(value, term, StringComparison.OrdinalIgnoreCase))
            {
                score += weight * 2;
                evidence.Add($"{field} equals '{term}'");
            }
            else if (value.Contains(term, StringComparison.OrdinalIgnoreCase))
            {
                score += weight;
                evidence.Add($"{field} contains '{term}'");
            }
        }

        /// <summary>
        /// Each array entry is scored separately, so an array holding both "open" and "open-menu"
        /// gives 2w + w for the term "open".
        /// </summary>
        private static void ScoreArrayField(JsonObject node, string field, string term, int weight, ref int score, JsonArray evidence)
        {
            foreach (var value in GetArray(node, field)?.OfType<JsonValue>() ?? Array.Empty<JsonValue>())
            {
                if (!value.TryGetValue<string>(out var text) || string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }

                if (string.Equals(text, term, StringComparison.OrdinalIgnoreCase))
                {
                    score += weight * 2;
                    evidence.Add($"{field} contains exact action '{term}'");
                }
                else if (text.Contains(term, StringComparison.OrdinalIgnoreCase))
                {
                    score += weight;
                    evidence.Add($"{field} contains action '{term}'");
                }
            }
        }

        /// <summary>
        /// All string metadata values are joined and searched as one text. There is no exact-match
        /// doubling here, and a term adds its weight only once.
        /// </summary>
        private static void ScoreMetadata(JsonObject node, string term, int weight, ref int score, JsonArray evidence)
        {
            // Numbers, booleans and nested objects in metadata are ignored, because only values
            // readable as strings are kept.
            var text = MetadataText(node);
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            if (text.Contains(term, StringComparison.OrdinalIgnoreCase))
            {
                score += weight;
                evidence.Add($"metadata contains '{term}'");
            }
        }

        /// <summary>
        /// Searches the flattened text of related actions, adding the weight once per term when
        /// found.
        /// </summary>
        private static void ScoreRelatedActions(JsonObject node, string term, int weight, ref int score, JsonArray evidence)
        {
            var text = RelatedActionsText(node);
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            if (text.Contains(term, StringComparison.OrdinalIgnoreCase))
            {
                score += weight;
                evidence.Add($"relatedActions contain '{term}'");
            }
        }

        /// <summary>
        /// Same rule for state dependencies: one substring hit per term adds the weight once.
        /// </summary>
        private static void ScoreStateDependencies(JsonObject node, string term, int weight, ref int score, JsonArray evidence)
        {
            var text = StateDependenciesText(node);
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            if (text.Contains(term, StringComparison.OrdinalIgnoreCase))
            {
                score += weight;
                evidence.Add($"stateDependencies contain '{term}'");
            }
        }

        private static string? MetadataText(JsonObject node)
        {
            var metadata = GetObject(node, "metadata");
            return metadata is null ? null : string.Join(" ", metadata
                .Select(property => property.Value)
                .OfType<JsonValue>()
                .Select(value => value.TryGetValue<string>(out var text) ? text : null)
                .Where(text => !string.IsNullOrWhiteSpace(text)));
        }

        private static string? ArrayText(JsonObject node, string field)
        {
            // The null-conditional stops at a missing array, so the result is null rather than an
            // empty string.
            var values = GetArray(node, field)
                ?.OfType<JsonValue>()
                .Select(value => value.TryGetValue<string>(out var text) ? text : null)
                .Where(text => !string.IsNullOrWhiteSpace(text));
            return values is null ? null : string.Join(" ", values);
        }

        /// <summary>
        /// Flattens each related action's role, kind, name, text and string metadata values into
        /// one space-separated text. Entries that are not JSON objects are skipped.
        /// </summary>
        private static string? RelatedActionsText(JsonObject node)
        {
            var actions = GetArray(node, "relatedActions");
            if (actions is null)
            {
                return null;
            }

            var parts = actions.OfType<JsonObject>()
                .SelectMany(action =>
                {
                    var actionMetadata = GetObject(action, "metadata");
                    return new[]
                    {
                        ReadString(action, "role"),
                        ReadString(action, "kind"),
                        ReadString(action, "name"),
                        ReadString(action, "text"),
                        actionMetadata is null ? null : MetadataText(new JsonObject { ["metadata"] = actionMetadata.DeepClone() })
                    };
                })
                .Where(text => !string.IsNullOrWhiteSpace(text));
            // Returns an empty string, not null, when the array exists but holds nothing usable.
            // Callers treat both as blank.
            return string.Join(" ", parts);
        }

        /// <summary>
        /// Combines each dependency's state and reason with the flattened texts of the actions it
        /// enables, using the same per-action fields as related actions.
        /// </summary>
        private static string? StateDependenciesText(JsonObject node)
        {
            var dependencies = GetArray(node, "stateDependencies");
            if (dependencies is null)
            {
                return null;
            }

            var parts = dependencies.OfType<JsonObject>()
                .SelectMany(dependency =>
                {
                    // A dependency without an enableActions array contributes only its state and
                    // reason.
                    var enabled = GetArray(dependency, "enableActions")?.OfType<JsonObject>() ?? Array.Empty<JsonObject>();
                    return new[]
                    {
                        ReadString(dependency, "state"),
                        ReadString(dependency, "reason"),
                        string.Join(" ", enabled.SelectMany(action =>
                        {
                            var actionMetadata = GetObject(action, "metadata");
                            return new[]
                            {
                                ReadString(action, "role"),
                                ReadString(action, "kind"),
                                ReadString(action, "name"),
                                ReadString(action, "text"),
                                actionMetadata is null ? null : MetadataText(new JsonObject { ["metadata"] = actionMetadata.DeepClone() })
                            };
                        }).Where(text => !string.IsNullOrWhiteSpace(text)))
                    };
                })
                .Where(text => !string.IsNullOrWhiteSpace(text));
            return string.Join(" ", parts);
        }

        private async ValueTask<VerificationRefresh> MaybeRefreshAfterExecutionAsync(BrinoRexToolCall call, bool verify, CancellationToken cancellationToken)
        {
            // Without verification nothing is reloaded, and the refresh carries no snapshot and 0
            // ms.
            if (!verify)
            {
                return new VerificationRefresh(null, 0);
            }

            // Timing starts before the graph load, so the reported milliseconds cover the reload
            // and the snapshot build.
            var started = Stopwatch.GetTimestamp();
            var graph = await LoadOperableGraphAsync(80, null, cancellationToken).ConfigureAwait(false);
            // nodeCount reports the full graph size, while at most the first 24 nodes are cloned
            // into the snapshot, keeping the verification payload bounded.
            return new VerificationRefresh(new JsonObject
            {
                ["succeeded"] = graph.Succeeded,
                ["page"] = CloneJsonNode(graph.Page),
                ["nodeCount"] = graph.Nodes.Count,
                ["nodes"] = new JsonArray(graph.Nodes.Take(24).Select(CloneJsonNode).ToArray()),
                ["timing"] = graph.Timing?.DeepClone()
            }, RoundMs(ElapsedMilliseconds(started)));
        }
    }
}
