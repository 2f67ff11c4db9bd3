/*
 * Implements three operable-graph tools on the diagnostics surface: a navigation call that
 * delegates to the inner executor and then returns a settled page outline, a single-node lookup
 * enriched with live state and related actions, and a task-focused outline combining operating
 * context with ranked graph nodes. All three use the shared graph loading, ranking and compaction
 * helpers (LoadOperableGraphAsync, RankNodesForInspection, CompactNodeForList), so outline shape
 * stays consistent across tools. Results are facts-only JSON with guidance strings steering the
 * model toward the higher-level query, browse and execute tools.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Runtime;

namespace BrinoRex.Blazor.Services;

internal static partial class PrimitiveDiagnosticsAssistantSurface
{
    private sealed partial class Surface : IBrinoRexToolRegistry,
        IBrinoRexToolExecutor,
        IPrimitiveDiagnosticsTaskOutcomeSource
    {
        /// <summary>
        /// Only the outline is built here; the navigation itself is done by the inner executor. A
        /// failed navigation is returned unchanged, so a slow or failed outline load never hides
        /// the navigation outcome.
        /// </summary>
        private async ValueTask<BrinoRexToolResult> ExecuteNavigationWithWarmOutlineAsync(
            BrinoRexToolCall call,
            CancellationToken cancellationToken)
        {
            // Without an inner executor nothing can be navigated, so this returns ExecutionFailed
            // before any graph is loaded.
            if (_innerExecutor is null)
            {
                return new BrinoRexToolResult(call.Id, call.ToolName, false)
                {
                    Error = "Primitive diagnostics surface cannot execute navigation because the inner registry is not executable.",
                    ErrorCode = "ExecutionFailed"
                };
            }

            var navigationResult = await _innerExecutor.ExecuteAsync(call, cancellationToken).ConfigureAwait(false);
            if (!navigationResult.Succeeded)
                return navigationResult;

            // Route query execution is page-lifecycle work, not an atomic
            // browser navigation. Read the page outline here so the action
            // that observed the new page also warms the next operable graph.
            var navigationStartedAt = Stopwatch.GetTimestamp();
            // Loads up to 80 nodes with no task filter, because after a route change there is no
            // task to rank by yet; the reply later trims this to 24.
            var graph = await LoadOperableGraphAsync(80, null, cancellationToken)
                .ConfigureAwait(false);

            // Navigation/idle state can change even after route assertions pass.
            // Wait for a short settle window and refresh before giving the host a
            // low-level click idea.
            var settleRescanCount = 0;
            // At most two rescans, so the added wait is bounded at about 320 ms of delay plus two
            // graph loads.
            while (settleRescanCount < 2)
            {
                await Task.Delay(160, cancellationToken).ConfigureAwait(false);
                var settled = await LoadOperableGraphAsync(80, null, cancellationToken)
                    .ConfigureAwait(false);
                settleRescanCount++;

                // Stability compares node id sets of the previous and the new scan. If the first
                // rescan matches, the loop stops with a count of 1; if it differs, the newer graph
                // replaces the old one and a second rescan runs, after which the loop ends whether
                // or not it matched. A failed rescan keeps the last good graph and does not count
                // as stable.
                var sameVisibleSurface = settled.Succeeded && SameNodeIdSet(graph.Nodes, settled.Nodes);
                if (settled.Succeeded)
                    graph = settled;
                if (sameVisibleSurface)
                    break;
            }

            // Measured from before the first outline load, so settleMs covers the initial load,
            // the delays and every rescan.
            var settleMilliseconds = RoundMs(ElapsedMilliseconds(navigationStartedAt));
            var outline = RankNodesForInspection(graph.Nodes, null)
                .Take(24)
                .Select(CompactNodeForList)
                .ToArray();
            // Overall success reflects only the graph load, since navigation has already succeeded
            // by this point. DeepClone and CloneJsonNode are needed because a System.Text.Json
            // node that already has a parent cannot be attached to a second tree.
            return new BrinoRexToolResult(call.Id, call.ToolName, graph.Succeeded)
            {
                Summary = "Navigated and returned a non-destructive operable outline for the new page.",
                Data = new JsonObject
                {
                    ["succeeded"] = graph.Succeeded,
                    ["navigation"] = new JsonObject
                    {
                        ["succeeded"] = navigationResult.Succeeded,
                        ["summary"] = navigationResult.Summary,
                        ["data"] = navigationResult.Data?.DeepClone()
                    },
                    ["page"] = CloneJsonNode(graph.Page),
                    ["nodeCount"] = graph.Nodes.Count,
                    ["returnedCount"] = outline.Length,
                    ["nodes"] = new JsonArray(outline),
                    ["timing"] = new JsonObject
                    {
                        ["settleRescanCount"] = settleRescanCount,
                        ["settleMs"] = settleMilliseconds
                    },
                    ["guidance"] = "Navigation is complete. Choose a node from this refreshed outline or use query-operable-graph/browse-operable-scope; do not call low-level virtual input directly."
                },
                Error = graph.Error,
                ErrorCode = graph.Succeeded ? null : "ExecutionFailed"
            };
        }

        /// <summary>
        /// Returns one node by id, resolving it from the per-run cache or rebinding it from
        /// refreshed facts, and adds live state and up to 12 related actions when available.
        /// </summary>
        private async ValueTask<BrinoRexToolResult> ExecuteGetOperableNodeAsync(
            BrinoRexToolCall call,
            CancellationToken cancellationToken)
        {
            // An absent nodeId, or one that NormalizeBlank turns into null, is rejected as invalid
            // arguments before any lookup.
            var nodeId = NormalizeBlank(StringArgument(call.Arguments, "nodeId"));
            if (nodeId is null)
                return InvalidArguments(call, "nodeId is required.");

            var resolution = await ResolveOperableNodeAsync(nodeId, cancellationToken, false).ConfigureAwait(false);
            // An unresolved id is reported as ToolNotFound with a recovery hint, so the model
            // refreshes the graph instead of retrying the same stale id.
            if (resolution is null)
            {
                return new BrinoRexToolResult(call.Id, call.ToolName, false)
                {
                    Summary = "Operable node was not found in the current per-run cache.",
                    Error = $"Node '{nodeId}' is not cached and could not be rebound from refreshed diagnostics facts.",
                    ErrorCode = "ToolNotFound",
                    Data = new JsonObject
                    {
                        ["succeeded"] = false,
                        ["nodeId"] = nodeId,
                        ["recovery"] = "Refresh the operable graph; object ids can expire when route, dialog, or layout state changes."
                    }
                };
            }

            var node = resolution.Node;
            var data = new JsonObject
            {
                ["succeeded"] = true
            };
            // Timing from the resolution step is copied into the reply before the live state read,
            // so it does not include that read's time.
            AddNodeResolutionTiming(resolution, data);

            // Live state is optional; when the read gives nothing, stateRead is simply left out
            // rather than set to null.
            var liveState = await TryReadLiveObjectStateForInspectionAsync(node, cancellationToken).ConfigureAwait(false);
            if (liveState is not null)
                data["stateRead"] = liveState;
            // The cached node is cloned so the reply does not take ownership of the cached JSON
            // node.
            data["node"] = node.DeepClone();

            // Guidance is added only together with a non-empty action list, so a node with no
            // related actions gets neither key.
            var relatedActions = RelatedLiveObjectActions(node, 12);
            if (relatedActions.Count > 0)
            {
                data["relatedActions"] = new JsonArray(relatedActions.Cast<JsonNode>().ToArray());
                data["guidance"] = "For changes to this state, choose one of these related action nodeIds and call execute-operable-action with action='invoke'. These are candidates, not an automatic plan.";
            }

            return new BrinoRexToolResult(call.Id, call.ToolName, true)
            {
                Summary = $"Returned operable node '{nodeId}'.",
                Data = data
            };
        }

        private async ValueTask<BrinoRexToolResult> ExecuteGetOperableOutlineAsync(
            BrinoRexToolCall call,
            CancellationToken cancellationToken)
        {
            var task = StringArgument(call.Arguments, "task");
            // Defaults to 24 and is clamped to 1..48; for example 0 becomes 1 and 100 becomes 48.
            // The same value limits both the graph load and the returned slice.
            var maxNodes = Math.Clamp(IntArgument(call.Arguments, "maxNodes") ?? 24, 1, 48);
            var includeCapabilities = BoolArgument(call.Arguments, "includeCapabilities") ?? false;

            // Asks the inner context tool for a small payload: interaction map and controls are
            // off, and live objects follow includeCapabilities. A failed context call does not
            // stop the graph load below.
            var context = await ExecuteInnerJsonToolAsync(
                call,
                "get-agent-operating-context",
                new JsonObject
                {
                    ["task"] = task,
                    ["includeInteractionMap"] = false,
                    ["includeCapabilities"] = includeCapabilities,
                    ["includeLiveObjects"] = includeCapabilities,
                    ["includeControls"] = false,
                    ["maxControls"] = 0
                },
                cancellationToken).ConfigureAwait(false);

            // The task text is passed to both loading and ranking, so ordering follows the task
            // when one is given.
            var graph = await LoadOperableGraphAsync(maxNodes, task, cancellationToken).ConfigureAwait(false);
            var nodes = RankNodesForInspection(graph.Nodes, task)
                .Take(maxNodes)
                .Select(CompactNodeForList)
                .ToArray();
            // Both parts must succeed; on failure the context error is reported in preference to
            // the graph error, and the graph error is used only when the context has none.
            var succeeded = context.Succeeded && graph.Succeeded;

            // Affordance hints are built from every loaded node, not only the returned slice, so
            // they can mention nodes that were cut by maxNodes.
            return new BrinoRexToolResult(call.Id, call.ToolName, succeeded)
            {
                Summary = $"Returned operable outline with {nodes.Length} node(s).",
                Data = new JsonObject
                {
                    ["task"] = task,
                    ["succeeded"] = succeeded,
                    ["page"] = CloneJsonNode(graph.Page),
                    ["context"] = CompactContextPayload(context.Payload),
                    ["nodeCount"] = graph.Nodes.Count,
                    ["returnedCount"] = nodes.Length,
                    ["nodes"] = new JsonArray(nodes),
                    ["affordanceHints"] = BuildAffordanceHints(graph.Nodes),
                    ["tools"] = new JsonObject
                    {
                        ["browse"] = BrowseOperableScopeName,
                        ["query"] = QueryOperableGraphName,
                        ["details"] = GetOperableNodeName,
                        ["execute"] = ExecuteOperableActionName
                    },
                    ["guidance"] = new JsonObject
                    {
                        ["rule"] = "This outline is facts only. The model must choose route/action/target; host code does not infer natural-language intent.",
                        ["browseWhen"] = "Use browse-operable-scope when text search is uncertain, localized, misspelled, or ambiguous.",
                        ["executeWhen"] = "Call execute-operable-action only after selecting one returned nodeId and action from facts. After execution, verify using the returned verification snapshot or read-only tools; do not click another candidate merely to verify."
                    }
                },
                Error = succeeded ? null : context.Error ?? graph.Error,
                ErrorCode = succeeded ? null : "ExecutionFailed"
            };
        }
    }
}
