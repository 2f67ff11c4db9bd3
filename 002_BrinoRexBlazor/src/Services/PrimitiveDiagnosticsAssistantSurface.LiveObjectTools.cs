/*
 * Provides part of the primitive-mode tool surface that wraps an inner tool registry and executor.
 * It lists inner tools filtered for primitive mode and resolves live-object members by scoring
 * object names against a query. It also builds failure results that reject mutating tools, members
 * and nodes, and compares node id sets. Context tools are forwarded to the inner executor with
 * their data sanitized. A separate helper derives desktop-layout drag and drop hints from node
 * metadata. The methods share the surface's inner registry, last recorded input, live-object
 * service and the allowLiveObjectMutations switch.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor.Services;

internal static partial class PrimitiveDiagnosticsAssistantSurface
{
    private sealed partial class Surface : IBrinoRexToolRegistry, IBrinoRexToolExecutor, IPrimitiveDiagnosticsTaskOutcomeSource
    {
        /// <summary>
        /// Builds the tool list by filtering the inner catalogue for primitive mode, then placing
        /// initial primitive tools first and ordering the rest by name.
        /// </summary>
        private BrinoRexToolResult ListAgentTools(BrinoRexToolCall call)
        {
            // The tool's schema names these search and limit.
            var query = StringArgument(call.Arguments, "query") ?? StringArgument(call.Arguments, "search");
            // Defaults to 12 when absent and is clamped to 1..50, so 0 becomes 1 and 200 becomes
            // 50.
            var maxResults = Math.Clamp(IntArgument(call.Arguments, "maxResults") ?? IntArgument(call.Arguments, "limit") ?? 12, 1, MaxToolListLimit);
            // The schema is included in each compact entry only when the caller asks for it.
            var includeSchema = BoolArgument(call.Arguments, "includeSchema") ?? false;
            // The last seen input is reused so the catalogue matches the current context; the
            // fallback input is used only before any input has been recorded.
            var tools = inner.GetTools(_lastInput ?? FallbackInput())
                .Where(static definition => !ShouldHideFromPrimitiveModel(definition))
                .Where(static definition => !IsSyntheticToolName(definition.Name))
                .Where(definition => allowLiveObjectMutations || definition.IsReadOnly)
                .Where(definition => Matches(definition, query))
                .OrderBy(static definition => IsInitialPrimitiveToolName(definition.Name) ? 0 : 1)
                .ThenBy(static definition => definition.Name, StringComparer.OrdinalIgnoreCase)
                .Take(maxResults)
                .Select(definition => CompactTool(definition, includeSchema))
                .ToArray();
            // Success is reported even when nothing matches. returnedCount is the size after the
            // limit, not the number of matches.
            return new BrinoRexToolResult(call.Id, call.ToolName, true)
            {
                Summary = $"Returned {tools.Length} app-owned tools.",
                Data = new JsonObject
                {
                    ["query"] = query,
                    ["returnedCount"] = tools.Length,
                    ["tools"] = new JsonArray(tools)
                }
            };
        }



        /// <summary>
        /// Returns null when there is no live-object service, when listing fails, when no member
        /// matches, or on any non-cancellation exception; cancellation still propagates.
        /// </summary>
        private async ValueTask<BrinoRexAgentObjectMemberDescriptor?> ResolveLiveObjectMemberAsync(
            string objectQuery,
            string memberName,
            CancellationToken cancellationToken)
        {
            if (agentObjects is null)
            {
                return null;
            }

            try
            {
                // Objects are listed fresh on every call, so a member is resolved against current
                // state. If the best-scoring object lacks the member, lower-scoring objects are
                // searched next.
                var objects = await agentObjects.ListObjectsAsync(cancellationToken).ConfigureAwait(false);
                if (!objects.Succeeded)
                {
                    return null;
                }

                // Objects scoring 0 are dropped; the first member with a case-insensitive name
                // match among objects in descending score order wins, with display name breaking
                // ties.
                return objects.Objects
                    .Select(agentObject => new
                    {
                        Object = agentObject,
                        Score = LiveObjectNameScore(agentObject, objectQuery)
                    })
                    .Where(candidate => candidate.Score > 0)
                    .OrderByDescending(candidate => candidate.Score)
                    .ThenBy(candidate => candidate.Object.DisplayName, StringComparer.OrdinalIgnoreCase)
                    .SelectMany(candidate => candidate.Object.Members)
                    .FirstOrDefault(member => string.Equals(member.Name, memberName, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return null;
            }
        }

        /// <summary>
        /// Scores a match: 4 for exact name, 3 for exact display name, 2 for display name
        /// containing the query, 1 for name containing it, 0 otherwise.
        /// </summary>
        private static int LiveObjectNameScore(BrinoRexAgentObjectDescriptor agentObject, string objectQuery)
        {
            // Example for query "grid": an object named "Grid" scores 4 and outranks one displayed
            // as "Layout grid", which scores 2.
            if (string.Equals(agentObject.Name, objectQuery, StringComparison.OrdinalIgnoreCase))
            {
                return 4;
            }

            if (string.Equals(agentObject.DisplayName, objectQuery, StringComparison.OrdinalIgnoreCase))
            {
                return 3;
            }

            // An empty query is contained in every string, so it gives 2 to any object with a
            // non-blank display name.
            if (!string.IsNullOrWhiteSpace(agentObject.DisplayName)
                && agentObject.DisplayName.Contains(objectQuery, StringComparison.OrdinalIgnoreCase))
            {
                return 2;
            }

            return !string.IsNullOrWhiteSpace(agentObject.Name)
                   && agentObject.Name.Contains(objectQuery, StringComparison.OrdinalIgnoreCase)
                ? 1
                : 0;
        }

        /// <summary>
        /// The result carries the call's id and tool name, while the data records the separately
        /// given toolName that was blocked.
        /// </summary>
        private static BrinoRexToolResult BlockedMutatingModelTool(BrinoRexToolCall call, string toolName)
            => new(call.Id, call.ToolName, false)
            {
                Summary = "Primitive UI mode blocked a mutating app-owned tool.",
                Error = $"Tool '{toolName}' is mutating. Primitive UI automation must use visible UI nodes and virtual input, or read-only diagnostics facts.",
                ErrorCode = "PrimitiveUiModelMutationBlocked",
                Data = new JsonObject
                {
                    ["succeeded"] = false,
                    ["blockedToolName"] = toolName,
                    ["policy"] = "primitive-ui-visible-affordance-only",
                    ["needed"] = "Browse visible controls, geometry, drag handles, drop targets, or read-only state. Do not call model mutation tools for UI-operation benchmarks."
                }
            };

        /// <summary>
        /// With no descriptor, memberKind and isReadOnly are written as JSON nulls.
        /// </summary>
        private static BrinoRexToolResult BlockedMutatingLiveObjectTool(
            BrinoRexToolCall call,
            string toolName,
            BrinoRexAgentObjectMemberDescriptor? descriptor)
            => new(call.Id, call.ToolName, false)
            {
                Summary = "Primitive UI mode blocked a mutating live-object member.",
                Error = $"Live-object member '{toolName}' is not a read-only fact. Primitive UI automation must operate through visible UI affordances.",
                ErrorCode = "PrimitiveUiLiveObjectMutationBlocked",
                Data = new JsonObject
                {
                    ["succeeded"] = false,
                    ["blockedToolName"] = toolName,
                    ["memberKind"] = descriptor?.Kind,
                    ["isReadOnly"] = descriptor?.IsReadOnly,
                    ["policy"] = "primitive-ui-visible-affordance-only",
                    ["needed"] = "Use visible UI controls and virtual input, or inspect read-only live-object state for facts."
                }
            };

        /// <summary>
        /// The node is cloned because a System.Text.Json node can have only one parent, and adding
        /// the original to this object would fail while it still belongs to another tree.
        /// </summary>
        private static BrinoRexToolResult BlockedMutatingLiveObjectNode(BrinoRexToolCall call, JsonObject node, string action)
            => new(call.Id, call.ToolName, false)
            {
                Summary = "Primitive UI mode blocked a mutating live-object node.",
                Error = "The selected node is a mutating live-object member. Primitive UI automation must execute visible UI actions, not hidden model mutations.",
                ErrorCode = "PrimitiveUiLiveObjectMutationBlocked",
                Data = new JsonObject
                {
                    ["succeeded"] = false,
                    ["rejectedAction"] = action,
                    ["node"] = node.DeepClone(),
                    ["policy"] = "primitive-ui-visible-affordance-only",
                    ["needed"] = "Select a visible control, drag handle, drop target, or read-only state node."
                }
            };

        /// <summary>
        /// Returns true when both lists have the same count and every id in the second appears in
        /// the first. Nodes without an id are ignored, so lists with the same count but different
        /// id-less nodes still compare as the same.
        /// </summary>
        private static bool SameNodeIdSet(List<JsonObject> first, List<JsonObject> second)
        {
            if (first.Count != second.Count)
            {
                return false;
            }

            // Ids compare case-insensitively, and duplicates collapse. Example: first [a, a, b]
            // and second [a, b, b] have equal counts and every id of the second is in the first,
            // so the result is true.
            var firstIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var node in first)
            {
                if (ReadString(node, "nodeId") is { } id)
                {
                    firstIds.Add(id);
                }
            }

            foreach (var node in second)
            {
                // Only the second list is checked against the first; ids present only in the first
                // are never looked for in the second.
                if (ReadString(node, "nodeId") is { } id && !firstIds.Contains(id))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Without an inner executor the call fails with ExecutionFailed and nothing is run.
        /// </summary>
        private async ValueTask<BrinoRexToolResult> ExecutePrimitiveContextToolAsync(BrinoRexToolCall call, CancellationToken cancellationToken)
        {
            if (_innerExecutor is null)
            {
                return new BrinoRexToolResult(call.Id, call.ToolName, false)
                {
                    Error = "Primitive diagnostics surface cannot execute tools because the inner registry is not executable.",
                    ErrorCode = "ExecutionFailed"
                };
            }

            // Exceptions from the inner executor are not caught here and reach the caller.
            var result = await _innerExecutor.ExecuteAsync(call, cancellationToken).ConfigureAwait(false);
            // Only the data is sanitized; a missing summary gets a default text, and success and
            // error fields pass through unchanged.
            return result with
            {
                Data = SanitizePrimitiveContextData(result.Data),
                Summary = result.Summary ?? "Returned primitive diagnostics operating context."
            };
        }

        /// <summary>
        /// Returns an empty array, or one desktop-layout hint object whose id lists are drawn from
        /// the given nodes.
        /// </summary>
        private static JsonArray BuildAffordanceHints(IReadOnlyList<JsonObject> nodes)
        {
            var hints = new JsonArray();
            // Hints are produced only when some node's metadata marks a desktop grid; otherwise an
            // empty array is returned.
            var hasDesktopLayoutGrid = nodes.Any(static node =>
            {
                // A node qualifies through metadata marking it as grid facts or as a desktop-grid
                // control, case-insensitively.
                var metadata = GetObject(node, "metadata");
                return metadata is not null &&
                    (string.Equals(ReadString(metadata, "desktopTargetKind"), "grid-facts", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(ReadString(metadata, "controlKind"), "desktop-grid", StringComparison.OrdinalIgnoreCase));
            });
            if (!hasDesktopLayoutGrid)
            {
                return hints;
            }

            // Each id list drops blank ids and is capped: 4 edit controls, 8 of every other kind.
            var editControlIds = nodes
                .Where(IsDesktopEditModeToggleNode)
                .Select(ReadNodeId)
                .OfType<string>()
                .Where(static id => !string.IsNullOrWhiteSpace(id))
                .Take(4)
                .ToArray();
            var stateNodeIds = nodes
                .Where(node =>
                {
                    var metadata = GetObject(node, "metadata");
                    // State nodes are picked by their metadata member name; nodes without metadata
                    // never qualify.
                    return IsOneOf(metadata is null ? null : ReadString(metadata, "memberName"), "edit-mode", "layout-snapshot", "available-widgets");
                })
                .Select(ReadNodeId)
                .OfType<string>()
                .Where(static id => !string.IsNullOrWhiteSpace(id))
                .Take(8)
                .ToArray();
            // Drag sources are nodes whose actions array lists drag.
            var dragSourceNodeIds = nodes
                .Where(node => HasArrayValue(node, "actions", "drag"))
                .Select(ReadNodeId)
                .OfType<string>()
                .Where(static id => !string.IsNullOrWhiteSpace(id))
                .Take(8)
                .ToArray();
            var dropTargetNodeIds = nodes
                .Where(node =>
                {
                    var metadata = GetObject(node, "metadata");
                    // A node is a drop target either by its kind or by a metadata drag role of
                    // destination, matched case-insensitively.
                    return IsOneOf(ReadString(node, "kind"), "drop-target", "gridcell") ||
                           string.Equals(metadata is null ? null : ReadString(metadata, "desktopDragRole"), "destination", StringComparison.OrdinalIgnoreCase);
                })
                .Select(ReadNodeId)
                .OfType<string>()
                .Where(static id => !string.IsNullOrWhiteSpace(id))
                .Take(8)
                .ToArray();

            // The hint names candidate node ids and an execution pattern only; the id lists may be
            // empty, and no action is taken here.
            hints.Add(new JsonObject
            {
                ["component"] = "desktop-layout",
                ["contract"] =
                    "Visible desktop layout changes use the component's edit/layout affordance, then draggable widget sources and gridcell/drop-target destinations. These are candidates only; the model still chooses.",
                ["stateNodeIds"] = ToJsonArray(stateNodeIds),
                ["editControlNodeIds"] = ToJsonArray(editControlIds),
                ["dragSourceNodeIds"] = ToJsonArray(dragSourceNodeIds),
                ["dropTargetNodeIds"] = ToJsonArray(dropTargetNodeIds),
                ["candidateQueries"] = new JsonArray(
                    "layout snapshot edit mode",
                    "draggable widget",
                    "layout placement drop target",
                    "gridcell drop-target"),
                ["executePattern"] =
                    "execute-operable-action(nodeId=<dragSourceNodeId>, action=\"drag\", toNodeId=<dropTargetNodeId>)"
            });
            return hints;
        }

    }
}
