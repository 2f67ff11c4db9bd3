/*
 * Resolves node ids from a diagnostics operable graph back to live JSON nodes and builds the
 * payloads that surround one primitive UI action: drag destinations, execution results and
 * recovery hints. ResolveOperableNodeAsync reads the shared _nodeCache and _nodeScanRoute, reloads
 * the graph with a refresh query derived from the cached node, and registers whatever node it
 * matches, falling back through several rebinding strategies. Drag destination resolution calls it
 * with preferFresh, then checks the destination's kind and span before turning it into a virtual
 * input target. Rejected destinations and actions are answered with recovery objects that list
 * suggested follow-up tool calls.
 */
using BrinoRex.AI.Abstractions;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrinoRex.Blazor.Services;

internal static partial class PrimitiveDiagnosticsAssistantSurface
{
    private sealed partial class Surface : IBrinoRexToolRegistry, IBrinoRexToolExecutor, IPrimitiveDiagnosticsTaskOutcomeSource
    {
        /// <summary>
        /// Tries strategies in a fixed order and stops at the first hit: the cache (unless
        /// preferFresh), an exact nodeId in the reloaded graph, the objectId embedded in a "ui:"
        /// id, the id itself as a bare objectId, the cached node's semantic identity, then an
        /// agent-member alias. Returns null when all of them fail. For example, "ui:btn42:save"
        /// missing from the graph but with a node whose objectId is "btn42" resolves with Rebound
        /// true and kind "object-id".
        /// </summary>
        private async ValueTask<NodeResolution?> ResolveOperableNodeAsync(
            string nodeId,
            CancellationToken cancellationToken,
            bool preferFresh = false)
        {
            // A cache hit is not a rebind, so Rebound is false and no kind is reported;
            // preferFresh skips this so a stale snapshot is never returned.
            if (!preferFresh && _nodeCache.TryGetValue(nodeId, out var cached))
                return new NodeResolution(cached, Rebound: false, RebindKind: null);

            // The refresh query comes from the cached node, so an uncached id loads the graph with
            // a null query.
            var graph = await LoadOperableGraphAsync(240, BuildNodeRefreshQuery(nodeId), cancellationToken).ConfigureAwait(false);
            // The page route is stored with every registered node and is compared with the cached
            // node's scan route further down.
            var route = graph.Page is null ? null : ReadString(graph.Page, "route");
            var exact = FindNodeById(graph.Nodes, nodeId);
            if (exact is not null)
            {
                RegisterNode(exact, route);
                // Rebound is reported only for a fresh lookup, so callers can tell a forced reload
                // from a normal cache miss.
                return new NodeResolution(exact, Rebound: preferFresh, RebindKind: preferFresh ? "fresh-exact-node-id" : "exact-node-id");
            }

            // Yields an objectId only for ids shaped "ui:<objectId>:...".
            var objectId = TryParseUiNodeObjectId(nodeId);
            if (!string.IsNullOrWhiteSpace(objectId))
            {
                var rebound = graph.Nodes.FirstOrDefault(node =>
                    string.Equals(ReadString(node, "objectId"), objectId, StringComparison.OrdinalIgnoreCase));
                if (rebound is not null)
                {
                    RegisterNode(rebound, route);
                    return new NodeResolution(rebound, Rebound: true, RebindKind: "object-id");
                }
            }

            // An id with no colon may itself be an objectId the caller copied directly.
            if (!nodeId.Contains(':', StringComparison.Ordinal))
            {
                var bareObject = graph.Nodes.FirstOrDefault(node =>
                    string.Equals(ReadString(node, "objectId"), nodeId, StringComparison.OrdinalIgnoreCase));
                if (bareObject is not null)
                {
                    RegisterNode(bareObject, route);
                    return new NodeResolution(bareObject, Rebound: true, RebindKind: "bare-object-id");
                }
            }

            // Semantic matching compares the old cached snapshot with the new nodes, and only when
            // both routes are known and equal, so a node from another page is never rebound by
            // name alone.
            if (_nodeCache.TryGetValue(nodeId, out var stoppedAt) &&
                _nodeScanRoute.TryGetValue(nodeId, out var stoppedRoute) &&
                stoppedRoute is not null &&
                route is not null &&
                string.Equals(stoppedRoute, route, StringComparison.OrdinalIgnoreCase))
            {
                var semanticMatch = FindUniqueNodeBySemanticIdentity(graph.Nodes, stoppedAt);
                if (semanticMatch is not null)
                {
                    RegisterNode(semanticMatch, route);
                    return new NodeResolution(semanticMatch, Rebound: true, RebindKind: "semantic-identity");
                }
            }

            var aliasMatch = FindUniqueAgentMemberByAlias(graph.Nodes, nodeId);
            if (aliasMatch is not null)
            {
                RegisterNode(aliasMatch, route);
                return new NodeResolution(aliasMatch, Rebound: true, RebindKind: "agent-member-alias");
            }

            return null;
        }

        /// <summary>
        /// Candidates must agree on sourceKind, route, role and kind after blank normalization. If
        /// the identity has a name, names must match; otherwise the candidate must be unnamed and
        /// its text must match. Whitespace runs and case are ignored, so "Save  changes" matches
        /// "save changes".
        /// </summary>
        private static JsonObject? FindUniqueNodeBySemanticIdentity(
            IEnumerable<JsonObject> nodes,
            JsonObject identity)
        {
            var name = NormalizeSemanticText(ReadString(identity, "name"));
            var text = NormalizeSemanticText(ReadString(identity, "text"));
            // Without this check every unnamed, textless candidate would match, because two nulls
            // compare as equal.
            if (name is null && text is null)
                return null;

            JsonObject? match = null;
            foreach (var candidate in nodes)
            {
                if (!SemanticFieldEquals(candidate, identity, "sourceKind") ||
                    !SemanticFieldEquals(candidate, identity, "route") ||
                    !SemanticFieldEquals(candidate, identity, "role") ||
                    !SemanticFieldEquals(candidate, identity, "kind"))
                {
                    continue;
                }

                var candidateName = NormalizeSemanticText(ReadString(candidate, "name"));
                var identityMatches = name is not null
                    ? string.Equals(candidateName, name, StringComparison.OrdinalIgnoreCase)
                    : candidateName is null && string.Equals(NormalizeSemanticText(ReadString(candidate, "text")), text, StringComparison.OrdinalIgnoreCase);
                if (!identityMatches)
                    continue;

                // A second match makes the identity ambiguous, so nothing is returned rather than
                // the first hit.
                if (match is not null)
                    return null;
                match = candidate;
            }

            return match;
        }

        /// <summary>
        /// Applies only to ids shaped "agent-member:&lt;alias&gt;" and only to agentObjectMember
        /// nodes. A match on the node name or on "objectName.memberName" counts as exact; a match
        /// on the bare memberName is accepted only when it is the sole one. For
        /// "agent-member:Cart.Total", a node whose metadata has objectName "Cart" and memberName
        /// "Total" is exact.
        /// </summary>
        private static JsonObject? FindUniqueAgentMemberByAlias(IEnumerable<JsonObject> nodes, string nodeId)
        {
            if (!nodeId.StartsWith("agent-member:", StringComparison.OrdinalIgnoreCase))
                return null;

            var alias = NormalizeSemanticText(nodeId["agent-member:".Length..]);
            if (alias is null)
                return null;

            JsonObject? exact = null;
            JsonObject? member = null;
            var memberNameMatches = 0;
            foreach (var candidate in nodes)
            {
                if (!string.Equals(ReadString(candidate, "sourceKind"), "agentObjectMember", StringComparison.OrdinalIgnoreCase))
                    continue;

                var metadata = GetObject(candidate, "metadata");
                var memberName = metadata is null ? null : NormalizeSemanticText(ReadString(metadata, "memberName"));
                var objectName = metadata is null ? null : NormalizeSemanticText(ReadString(metadata, "objectName"));
                var nodeName = NormalizeSemanticText(ReadString(candidate, "name"));
                var qualifiedMemberName = memberName is not null && objectName is not null
                    ? objectName + "." + memberName
                    : null;
                var candidateMatches = string.Equals(nodeName, alias, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(qualifiedMemberName, alias, StringComparison.OrdinalIgnoreCase);
                var memberMatches = memberName is not null && string.Equals(memberName, alias, StringComparison.OrdinalIgnoreCase);
                if (!candidateMatches && !memberMatches)
                    continue;

                // A candidate that matches both ways counts only as exact and is not added to
                // memberNameMatches.
                if (candidateMatches)
                {
                    // Two exact matches are ambiguous; the method returns null even if a unique
                    // bare member match exists.
                    if (exact is not null)
                        return null;
                    exact = candidate;
                    continue;
                }

                member = candidate;
                memberNameMatches++;
            }

            // Exact matches win; a bare member match is used only if exactly one candidate
            // produced one.
            return exact ?? (memberNameMatches == 1 ? member : null);
        }

        /// <summary>
        /// Both sides pass through NormalizeBlank before the comparison, so a field that normalizes
        /// to null on both nodes counts as equal.
        /// </summary>
        private static bool SemanticFieldEquals(JsonObject candidate, JsonObject identity, string field)
        {
            return string.Equals(
                NormalizeBlank(ReadString(candidate, field)),
                NormalizeBlank(ReadString(identity, field)),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Splitting with a null separator array splits on any whitespace, and removing empty
        /// entries collapses runs, so " Save \n changes " becomes "Save changes".
        /// </summary>
        private static string? NormalizeSemanticText(string? value)
        {
            value = NormalizeBlank(value);
            return value is null
                ? null
                : string.Join(' ', value.Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// Joins whichever of scope, role and kind are non-blank with spaces; returns null when all
        /// three are blank.
        /// </summary>
        private static string? BuildBrowseGraphQuery(string? descriptiveScope, string? role, string? kind)
        {
            var terms = new[] { descriptiveScope, role, kind }
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value!)
                .ToArray();
            return terms.Length == 0 ? null : string.Join(" ", terms);
        }

        /// <summary>
        /// For layout roles or kinds the load query adds LayoutPointTargetsLoadQuery, so point
        /// targets such as grid cells are part of the loaded graph; otherwise only the scope text
        /// is sent. For example, scope "dashboard" with role "gridcell" gives "dashboard gridcell"
        /// followed by that query.
        /// </summary>
        private static string? BuildBrowseGraphLoadQuery(string? descriptiveScope, string? role, string? kind)
        {
            if (!ShouldLoadLayoutPointTargets(role, kind))
                return descriptiveScope;

            return JoinQueryTerms(
                BuildBrowseGraphQuery(descriptiveScope, role, kind),
                LayoutPointTargetsLoadQuery);
        }

        /// <summary>
        /// Either the role or the kind alone is enough to switch on layout point loading.
        /// </summary>
        private static bool ShouldLoadLayoutPointTargets(string? role, string? kind)
        {
            return IsOneOf(role, "gridcell", "drop-target", "dropzone", "drop-zone", "placement-target")
                || IsOneOf(kind, "gridcell", "drop-target", "dropzone", "drop-zone", "placement-target");
        }

        /// <summary>
        /// Null or blank terms are dropped; if none remain the result is null instead of an empty
        /// string.
        /// </summary>
        private static string? JoinQueryTerms(params string?[] values)
        {
            var clean = values
                .Select(NormalizeBlank)
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value!)
                .ToArray();
            return clean.Length == 0 ? null : string.Join(" ", clean);
        }

        /// <summary>
        /// The all-facet value and the known scope names pass through trimmed, as does any
        /// "global." prefixed scope; any other value becomes null.
        /// </summary>
        private static string? NormalizeScopeFilter(string? value)
        {
            value = NormalizeBlank(value);
            if (value is null)
                return null;

            if (IsAllFacet(value))
                return value;

            var canonical = value.Trim();
            if (IsOneOf(canonical, "page", "dialog", "form", "navigation", "route", "liveObject", "control", "agentObject", "agentObjectMember") ||
                canonical.StartsWith("global.", StringComparison.OrdinalIgnoreCase))
            {
                return canonical;
            }

            return null;
        }

        /// <summary>
        /// A refreshQueryHint in the cached node's metadata takes priority; layout-style nodes fall
        /// back to the layout point query. An uncached id or a node with neither gives null.
        /// </summary>
        private string? BuildNodeRefreshQuery(string nodeId)
        {
            if (!_nodeCache.TryGetValue(nodeId, out var node))
                return null;

            var metadata = GetObject(node, "metadata");
            var hint = metadata is null ? null : NormalizeBlank(ReadString(metadata, "refreshQueryHint"));
            if (hint is not null)
                return hint;

            return ShouldLoadLayoutPointTargets(ReadString(node, "role"), ReadString(node, "kind"))
                ? LayoutPointTargetsLoadQuery
                : null;
        }

        /// <summary>
        /// Node ids are compared case-insensitively and the first match wins.
        /// </summary>
        private static JsonObject? FindNodeById(IEnumerable<JsonObject> nodes, string nodeId)
            => nodes.FirstOrDefault(node => string.Equals(ReadString(node, "nodeId"), nodeId, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Writes nodeRebound every time and nodeRebindKind only when a kind exists. The same
        /// object is mutated and returned.
        /// </summary>
        private static JsonObject AddNodeResolutionTiming(NodeResolution resolution, JsonObject data)
        {
            data["nodeRebound"] = resolution.Rebound;
            if (!string.IsNullOrWhiteSpace(resolution.RebindKind))
                data["nodeRebindKind"] = resolution.RebindKind;
            return data;
        }

        /// <summary>
        /// The node and the execution payload are deep-cloned because a JsonNode can belong to only
        /// one parent. The verification snapshot, timing and internalRetry are attached directly,
        /// so they must not already sit under another parent.
        /// </summary>
        private static BrinoRexToolResult BuildExecutionResult(
            BrinoRexToolCall call,
            JsonObject node,
            string action,
            InnerJsonToolResult execution,
            VerificationRefresh verified,
            JsonObject timing,
            JsonObject? internalRetry = null)
        {
            // terminal and goalVerifiedByHost stay false so that the caller treats the action as
            // one step and not as proof the goal is done.
            var data = new JsonObject
            {
                ["succeeded"] = execution.Succeeded,
                ["action"] = action,
                ["terminal"] = false,
                ["primitiveActionOnly"] = true,
                ["goalVerifiedByHost"] = false,
                ["node"] = node.DeepClone(),
                ["execution"] = execution.Payload.DeepClone(),
                ["verification"] = verified.Snapshot,
                ["timing"] = timing,
                ["nextRecommendedTools"] = new JsonArray(
                    GetOperableOutlineName,
                    BrowseOperableScopeName,
                    QueryOperableGraphName,
                    GetOperableNodeName),
                ["guidance"] = "This was one primitive UI action, not proof that the user's full goal is complete. Continue with read-only verification and further primitive actions until diagnostics facts show the requested final state, or report the missing descriptor/tool. When fresh facts do prove the user goal is met, finish by calling report-task-outcome with that evidence."
            };
            if (internalRetry is not null)
                data["internalRetry"] = internalRetry;

            // ErrorCode is set only on failure, so a success result carries no code.
            return new BrinoRexToolResult(call.Id, call.ToolName, execution.Succeeded)
            {
                Summary = execution.Succeeded ? $"Executed operable action '{action}'." : $"Operable action '{action}' failed.",
                Data = data,
                Error = execution.Error,
                ErrorCode = execution.Succeeded ? null : "ExecutionFailed"
            };
        }

        /// <summary>
        /// Verification runs unless the call explicitly passes verify=false; a missing argument
        /// means true.
        /// </summary>
        private static bool ShouldVerifyAfterExecution(BrinoRexToolCall call)
            => BoolArgument(call.Arguments, "verify") ?? true;

        /// <summary>
        /// Priority is point, then selector, then objectId; null means the node has no executable
        /// target. A point is chosen if targetKind is "point" or either coordinate exists, and a
        /// missing coordinate becomes 0, so a node with only x=120 targets (120, 0).
        /// </summary>
        private static JsonObject? BuildVirtualInputTarget(JsonObject node)
        {
            if (string.Equals(ReadString(node, "targetKind"), "point", StringComparison.OrdinalIgnoreCase) ||
                GetNode(node, "x") is not null ||
                GetNode(node, "y") is not null)
            {
                return new JsonObject
                {
                    ["kind"] = "point",
                    ["x"] = CloneJsonNode(GetNode(node, "x")) ?? JsonValue.Create(0),
                    ["y"] = CloneJsonNode(GetNode(node, "y")) ?? JsonValue.Create(0)
                };
            }

            var selector = ReadString(node, "selector");
            if (selector is not null)
            {
                return new JsonObject
                {
                    ["kind"] = "selector",
                    ["selector"] = selector
                };
            }

            var objectId = ReadString(node, "objectId");
            return objectId is null
                ? null
                : new JsonObject { ["kind"] = "object", ["objectId"] = objectId };
        }

        /// <summary>
        /// With toNodeId, the destination is freshly resolved and then checked in order:
        /// widget-like sources need an explicit drop destination, spans must agree, and the node
        /// must yield a virtual input target. Each rejection returns the destination node plus a
        /// recoverable failure. An unresolvable toNodeId returns all nulls with no failure result.
        /// </summary>
        private async ValueTask<DragDestinationResolution> BuildDragDestinationTargetAsync(
            BrinoRexToolCall call,
            JsonObject sourceNode,
            CancellationToken cancellationToken)
        {
            var toNodeId = NormalizeBlank(StringArgument(call.Arguments, "toNodeId"));
            if (toNodeId is not null)
            {
                // preferFresh bypasses the cache, so the destination reflects the current layout.
                var destinationResolution = await ResolveOperableNodeAsync(toNodeId, cancellationToken, preferFresh: true).ConfigureAwait(false);
                if (destinationResolution is null)
                    return new DragDestinationResolution(null, null, null);

                var destinationNode = destinationResolution.Node;
                if (RequiresExplicitDropDestination(sourceNode) && !IsExplicitDropDestination(destinationNode))
                {
                    return new DragDestinationResolution(null, destinationNode, RecoverableDragDestinationFailure(
                        call,
                        sourceNode,
                        destinationNode,
                        "Drag destination was rejected before execution.",
                        $"Node '{toNodeId}' is not described as a gridcell, drop-target, or explicit drag destination."));
                }

                var spanMismatch = DragSpanMismatch(sourceNode, destinationNode);
                if (spanMismatch is not null)
                {
                    return new DragDestinationResolution(null, destinationNode, RecoverableDragDestinationFailure(
                        call,
                        sourceNode,
                        destinationNode,
                        "Drag destination span was rejected before execution.",
                        spanMismatch));
                }

                var target = BuildVirtualInputTarget(destinationNode);
                if (target is null)
                {
                    return new DragDestinationResolution(null, destinationNode, RecoverableDragDestinationFailure(
                        call,
                        sourceNode,
                        destinationNode,
                        "Drag destination has no executable diagnostics target.",
                        $"Node '{toNodeId}' has no point, objectId, or selector target for virtual drag."));
                }

                return new DragDestinationResolution(target, destinationNode, null);
            }

            // Without toNodeId, the raw toTarget object is used, or failing that toTargetJson; it
            // is not validated and no destination node is reported.
            return new DragDestinationResolution(
                ObjectArgument(call.Arguments, "toTarget") ?? JsonObjectArgument(call.Arguments, "toTargetJson"),
                null,
                null);
        }

        /// <summary>
        /// Spans are compared only when both nodes declare one; a missing span on either side
        /// passes. After normalization "2 × 1" equals "2x1", while "2x1" against "1x1" yields the
        /// mismatch message.
        /// </summary>
        private static string? DragSpanMismatch(JsonObject sourceNode, JsonObject destinationNode)
        {
            var sourceSpan = NormalizeLayoutSpan(ReadLayoutSpan(sourceNode));
            var destinationSpan = NormalizeLayoutSpan(ReadLayoutSpan(destinationNode));
            if (sourceSpan is null || destinationSpan is null ||
                string.Equals(sourceSpan, destinationSpan, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return $"The drag source span '{sourceSpan}' does not match destination span '{destinationSpan}'. Choose a destination drop target with a matching span.";
        }

        /// <summary>
        /// Node-level keys are read first; metadata is consulted, in its own key order, only when
        /// they give null.
        /// </summary>
        private static string? ReadLayoutSpan(JsonObject node)
        {
            var metadata = GetObject(node, "metadata");
            return ReadString(node, "span", "layoutSpan", "desktopSpan", "widgetSpan")
                ?? (metadata is null ? null : ReadString(metadata, "desktopSpan", "widgetSpan", "layoutSpan", "span"));
        }

        /// <summary>
        /// Rewrites "×" and " by " to "x", removes spaces and lowercases. "2 by 1" becomes "2x1",
        /// and "2 × 1" becomes "2 x 1" and then "2x1".
        /// </summary>
        private static string? NormalizeLayoutSpan(string? value)
        {
            value = NormalizeBlank(value);
            return value?
                .Replace("×", "x", StringComparison.OrdinalIgnoreCase)
                .Replace(" by ", "x", StringComparison.OrdinalIgnoreCase)
                .Replace(" ", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Trim()
                .ToLowerInvariant();
        }

        /// <summary>
        /// Widget, card and tile kinds, a widget role, or any widget id, definition id or span in
        /// the metadata mark the source as widget-like.
        /// </summary>
        private static bool RequiresExplicitDropDestination(JsonObject sourceNode)
        {
            var kind = ReadString(sourceNode, "kind");
            var role = ReadString(sourceNode, "role");
            var metadata = GetObject(sourceNode, "metadata");
            return IsOneOf(kind, "widget", "card", "tile") ||
                IsOneOf(role, "widget") ||
                !string.IsNullOrWhiteSpace(metadata is null ? null : ReadString(metadata, "widgetId")) ||
                !string.IsNullOrWhiteSpace(metadata is null ? null : ReadString(metadata, "widgetDefinitionId")) ||
                !string.IsNullOrWhiteSpace(metadata is null ? null : ReadString(metadata, "widgetSpan"));
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, a point target passes the first test only when
        /// some text or metadata also hints at a drop. Drop kinds and the gridcell role pass alone.
        /// Metadata hints alone pass through the final return.
        /// </summary>
        private static bool IsExplicitDropDestination(JsonObject node)
        {
            var kind = ReadString(node, "kind");
            var role = ReadString(node, "role");
            var sourceKind = ReadString(node, "sourceKind");
            var metadata = GetObject(node, "metadata");
            if (IsOneOf(kind, "drop-target", "dropzone", "drop-zone", "placement-target") ||
                IsOneOf(role, "gridcell") ||
                string.Equals(ReadString(node, "targetKind"), "point", StringComparison.OrdinalIgnoreCase) &&
                (TextSuggestsDropDestination(kind) ||
                 TextSuggestsDropDestination(role) ||
                 TextSuggestsDropDestination(ReadString(node, "name")) ||
                 TextSuggestsDropDestination(ReadString(node, "text")) ||
                 TextSuggestsDropDestination(sourceKind) ||
                 MetadataSuggestsDropDestination(metadata)))
            {
                return true;
            }

            return MetadataSuggestsDropDestination(metadata);
        }

        /// <summary>
        /// Uses case-insensitive substring tests, so "drop-target", "Placement area" and
        /// "gridcell-3" all count.
        /// </summary>
        private static bool TextSuggestsDropDestination(string? text)
        {
            return !string.IsNullOrWhiteSpace(text) &&
                (text.Contains("drop", StringComparison.OrdinalIgnoreCase) ||
                 text.Contains("target", StringComparison.OrdinalIgnoreCase) ||
                 text.Contains("gridcell", StringComparison.OrdinalIgnoreCase) ||
                 text.Contains("placement", StringComparison.OrdinalIgnoreCase) ||
                 text.Contains("destination", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Every metadata key is checked, and values are checked only when they hold strings; null
        /// metadata never suggests a destination.
        /// </summary>
        private static bool MetadataSuggestsDropDestination(JsonObject? metadata)
        {
            if (metadata is null)
                return false;

            foreach (var pair in metadata)
            {
                var key = pair.Key;
                // TryGetValue<string> fails for numbers and booleans, so only their keys can
                // match.
                var value = pair.Value is JsonValue jsonValue && jsonValue.TryGetValue<string>(out var text) ? text : null;
                if (TextSuggestsDropDestination(key) || TextSuggestsDropDestination(value))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The recovery object clones the source and the rejected destination and suggests three
        /// candidate searches: a page-scoped text query and browses by drop-target kind and
        /// gridcell role, each limited to 16 results.
        /// </summary>
        private static BrinoRexToolResult RecoverableDragDestinationFailure(
            BrinoRexToolCall call,
            JsonObject sourceNode,
            JsonObject? destinationNode,
            string summary,
            string reason)
        {
            var recovery = new JsonObject
            {
                ["sourceNode"] = sourceNode.DeepClone(),
                ["rejectedDestinationNode"] = destinationNode?.DeepClone(),
                ["needed"] = "For layout-style drag/drop, choose a destination node whose role/kind/metadata describes a gridcell, drop-target, drop-zone, placement target, or explicit destination point."
            };
            recovery["recoveryQueries"] = new JsonArray(
                new JsonObject
                {
                    ["tool"] = QueryOperableGraphName,
                    ["arguments"] = new JsonObject
                    {
                        ["query"] = "layout placement drop target",
                        ["scope"] = "page",
                        ["maxResults"] = 16
                    }
                },
                new JsonObject
                {
                    ["tool"] = BrowseOperableScopeName,
                    ["arguments"] = new JsonObject
                    {
                        ["kind"] = "drop-target",
                        ["maxResults"] = 16
                    }
                },
                new JsonObject
                {
                    ["tool"] = BrowseOperableScopeName,
                    ["arguments"] = new JsonObject
                    {
                        ["role"] = "gridcell",
                        ["maxResults"] = 16
                    }
                });

            return RecoverableExecutionFailure(
                call,
                summary,
                reason,
                recovery);
        }

        /// <summary>
        /// "ui:btn42:save" yields "btn42". An id without a second colon, or with an empty segment
        /// as in "ui::x", yields null because the separator index must be above zero.
        /// </summary>
        private static string? TryParseUiNodeObjectId(string nodeId)
        {
            if (!nodeId.StartsWith("ui:", StringComparison.OrdinalIgnoreCase))
                return null;

            var remainder = nodeId["ui:".Length..];
            var separator = remainder.IndexOf(':', StringComparison.Ordinal);
            return separator > 0 ? remainder[..separator] : null;
        }

        /// <summary>
        /// Two general hints are always included; widget-like nodes (by kind, role or metadata
        /// widgetId) get two more about edit mode and drag destinations. The metadata is cloned so
        /// the returned object does not take over the node's own metadata.
        /// </summary>
        private static JsonObject RejectedActionRecovery(JsonObject node, string action)
        {
            var metadata = GetObject(node, "metadata");
            var kind = ReadString(node, "kind");
            var role = ReadString(node, "role");
            var looksLikeWidgetContainer = IsOneOf(kind, "widget") ||
                IsOneOf(role, "widget") ||
                !string.IsNullOrWhiteSpace(metadata is null ? null : ReadString(metadata, "widgetId"));
            var hints = new JsonArray
            {
                "Refresh get-operable-outline, browse-operable-scope, or query-operable-graph and choose a node whose actions include the requested action.",
                "For localized or ambiguous text, browse by role/kind first, then inspect candidate names, text, metadata, state, and actions before executing."
            };
            if (looksLikeWidgetContainer)
            {
                hints.Add("The selected node looks like a widget/container. If the goal is layout placement, enter the visible edit/layout mode if needed, refresh candidates, choose a widget node that advertises action=drag, and pass a gridcell/drop-target node as toNodeId.");
                hints.Add("Useful candidate retrieval examples: query-operable-graph(query=\"draggable widget\", scope=\"page\"), query-operable-graph(query=\"layout placement drop target\", scope=\"page\"), or browse-operable-scope(kind=\"drop-target\").");
            }

            return new JsonObject
            {
                ["selectedRole"] = role,
                ["selectedKind"] = kind,
                ["selectedMetadata"] = CloneJsonNode(metadata),
                ["rejectedAction"] = action,
                ["hints"] = hints
            };
        }
    }
}
