/*
 * Builds and queries the operable graph that the primitive diagnostics assistant works against.
 * LoadOperableGraphAsync merges interaction facts from an inner tool with live agent objects into
 * deduplicated nodes, registers each one and records per-phase timings. Other helpers work on
 * those nodes: TryReadLiveObjectStateForInspectionAsync reads a state member's current value, and
 * RelatedLiveObjectActions pulls sibling action members from _nodeCache. GetOperablePathCache
 * ranks earlier run traces from the advisory log, and ExecuteInnerJsonToolAsync routes calls
 * through the wrapped executor. RecoverableExecutionFailure turns a non-executed action into
 * feedback that points the agent back at the outline, browse, query and node tools.
 */
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Providers;
using BrinoRex.Core.Services.Diagnostics;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrinoRex.Blazor.Services;

internal static partial class PrimitiveDiagnosticsAssistantSurface
{
    private sealed partial class Surface : IBrinoRexToolRegistry, IBrinoRexToolExecutor, IPrimitiveDiagnosticsTaskOutcomeSource
    {
        /// <summary>
        /// Returns null unless the node is an agentObjectMember whose metadata has memberKind
        /// "state" and non-blank object and member names. Otherwise it invokes that member and
        /// wraps the outcome, summary, cloned data and any error in a payload that tells the agent
        /// how to treat ids found in the value.
        /// </summary>
        private async ValueTask<JsonObject?> TryReadLiveObjectStateForInspectionAsync(
            JsonObject node,
            CancellationToken cancellationToken)
        {
            // With no agent-object source there is nothing to read, so any other node kind is also
            // rejected here.
            if (agentObjects is null
                || !string.Equals(ReadString(node, "sourceKind"), "agentObjectMember", StringComparison.OrdinalIgnoreCase))
                return null;

            var outerMetadata = GetObject(node, "metadata");
            if (outerMetadata is null
                || !string.Equals(ReadString(outerMetadata, "memberKind"), "state", StringComparison.OrdinalIgnoreCase))
                return null;

            var objectName = ReadString(outerMetadata, "objectName");
            var memberName = ReadString(outerMetadata, "memberName");
            if (string.IsNullOrWhiteSpace(objectName) || string.IsNullOrWhiteSpace(memberName))
                return null;

            // State members are read with an empty argument object. The scope key is passed
            // through as read and may be null.
            var result = await agentObjects.InvokeAsync(
                    new DiagnosticsAgentObjectInvokeRequest(
                        objectName!,
                        memberName!,
                        new JsonObject(),
                        ReadString(outerMetadata, "objectScopeKey")),
                    cancellationToken)
                .ConfigureAwait(false);

            // The nodeIdPolicy text is needed because ids inside the state value are model data,
            // and passing them to execute-operable-action would target the wrong thing.
            var payload = new JsonObject
            {
                ["succeeded"] = result.Succeeded,
                ["objectName"] = objectName,
                ["memberName"] = memberName,
                ["summary"] = result.Result?.Summary,
                ["nodeIdPolicy"] = "Ids inside stateRead.value are domain/model data ids unless a field is explicitly named nodeId. Do not pass them to execute-operable-action. Bind state facts to current UI by calling browse-operable-scope or query-operable-graph and use the returned operable nodeId."
            };
            // Layout-related state also gets a hint about entering edit mode before dragging.
            if (IsLayoutInspectionState(memberName!))
            {
                payload["guidance"] = "This is read-only layout state. If it reports editMode=false and the goal changes layout through visible UI, first use the visible edit/layout affordance, refresh operable candidates, then choose a draggable source and a gridcell/drop-target destination.";
            }
            // The data is deep-cloned because a System.Text.Json node can belong to only one
            // parent. Attaching the result's own node here would throw if it is already parented.
            payload["value"] = result.Result?.Data?.DeepClone();
            // A blank or whitespace error is left out of the payload entirely.
            if (!string.IsNullOrWhiteSpace(result.Error))
                payload["error"] = result.Error;
            return payload;
        }

        /// <summary>
        /// This is a case-insensitive substring test, so "LayoutGrid", "EditMode" and even "credit"
        /// all count as layout inspection state.
        /// </summary>
        private static bool IsLayoutInspectionState(string memberName)
        {
            return memberName.Contains("layout", StringComparison.OrdinalIgnoreCase)
                || memberName.Contains("edit", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// For a live state member, this lists the action members of the same object from
        /// _nodeCache, ordered by member name and capped at maxResults (12 by default). Any other
        /// node gives an empty list.
        /// </summary>
        private List<JsonObject> RelatedLiveObjectActions(JsonObject node, int maxResults = 12)
        {
            if (!IsLiveObjectMemberNode(node))
                return [];

            var metadata = GetObject(node, "metadata");
            if (metadata is null
                || !string.Equals(ReadString(metadata, "memberKind"), "state", StringComparison.OrdinalIgnoreCase))
            {
                return [];
            }

            var objectName = ReadString(metadata, "objectName");
            var scopeKey = ReadString(metadata, "objectScopeKey");
            // Without an object name there is nothing to match candidates against.
            if (string.IsNullOrWhiteSpace(objectName))
                return [];

            // The scope key filters only when the state node has one. With a blank scope key,
            // actions from every scope of the same object name match.
            return _nodeCache.Values
                .Where(candidate =>
                {
                    var candidateMetadata = GetObject(candidate, "metadata");
                    return candidateMetadata is not null
                        && string.Equals(ReadString(candidate, "sourceKind"), "agentObjectMember", StringComparison.OrdinalIgnoreCase)
                        && string.Equals(ReadString(candidateMetadata, "memberKind"), "action", StringComparison.OrdinalIgnoreCase)
                        && string.Equals(ReadString(candidateMetadata, "objectName"), objectName, StringComparison.OrdinalIgnoreCase)
                        && (string.IsNullOrWhiteSpace(scopeKey)
                            || string.Equals(ReadString(candidateMetadata, "objectScopeKey"), scopeKey, StringComparison.OrdinalIgnoreCase));
                })
                .OrderBy(candidate => ReadString(GetObject(candidate, "metadata"), "memberName") ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .Take(maxResults)
                .Select(CompactRelatedActionNode)
                .ToList();
        }

        /// <summary>
        /// Shrinks an action node to the fields the agent needs to invoke it. A missing metadata
        /// object becomes an empty one, so the metadata reads yield null instead of failing.
        /// </summary>
        private static JsonObject CompactRelatedActionNode(JsonObject node)
        {
            var metadata = GetObject(node, "metadata") ?? new JsonObject();
            return new JsonObject
            {
                ["nodeId"] = ReadString(node, "nodeId"),
                ["name"] = ReadString(node, "name"),
                ["action"] = "invoke",
                ["memberName"] = ReadString(metadata, "memberName"),
                ["description"] = Truncate(ReadString(metadata, "memberDescription") ?? ReadString(node, "text"), 280),
                ["parametersSchema"] = CloneJsonNode(GetNode(metadata, "parametersSchema"))
            };
        }

        /// <summary>
        /// Writes the failure flags into the caller's details object in place, overwriting keys it
        /// may already hold. It returns a failed result with ErrorCode
        /// "RecoverableActionNotExecuted", whose Data is that same object.
        /// </summary>
        private static BrinoRexToolResult RecoverableExecutionFailure(
            BrinoRexToolCall call,
            string summary,
            string reason,
            JsonObject details)
        {
            details["succeeded"] = false;
            details["diagnosticsSucceeded"] = true;
            details["actionSucceeded"] = false;
            details["actionExecuted"] = false;
            details["terminal"] = false;
            details["recoverable"] = true;
            details["reason"] = reason;
            // The listed order runs from outline through browse and query to a single-node lookup.
            details["nextRecommendedTools"] = new JsonArray(
                GetOperableOutlineName,
                BrowseOperableScopeName,
                QueryOperableGraphName,
                GetOperableNodeName);
            details["guidance"] = "No UI action was executed. Treat this as recoverable diagnostics feedback: refresh or browse current candidates, choose a node whose advertised actions match the intended primitive operation, then retry.";
            return new BrinoRexToolResult(call.Id, call.ToolName, false)
            {
                Summary = summary,
                Error = reason,
                ErrorCode = "RecoverableActionNotExecuted",
                Data = details
            };
        }

        /// <summary>
        /// Uses the result's Error, or the payload's "error" when that is blank. Only messages that
        /// begin with one of three "no match" prefixes count as target-not-found.
        /// </summary>
        private static bool IsTargetNotFoundExecutionFailure(InnerJsonToolResult execution)
        {
            var error = NormalizeBlank(execution.Error) ?? NormalizeBlank(ReadString(execution.Payload, "error"));
            if (error is null)
                return false;

            return error.StartsWith("No element matched selector", StringComparison.OrdinalIgnoreCase)
                || error.StartsWith("No interactive object matched objectId", StringComparison.OrdinalIgnoreCase)
                || error.StartsWith("No visible element matched text", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns cached run-trace recipes from the advisory log as candidates only. A disabled
        /// cache or a missing log still counts as a successful call, with an empty recipes array.
        /// </summary>
        private BrinoRexToolResult GetOperablePathCache(BrinoRexToolCall call)
        {
            var task = NormalizeBlank(StringArgument(call.Arguments, "task"));
            // Out-of-range values are clamped, so 0 becomes 1 and 50 becomes 20. A missing value
            // gives 5.
            var maxResults = Math.Clamp(IntArgument(call.Arguments, "maxResults") ?? 5, 1, 20);
            var includeFailed = BoolArgument(call.Arguments, "includeFailed") ?? false;
            if (!pathCacheEnabled)
            {
                return new BrinoRexToolResult(call.Id, call.ToolName, true)
                {
                    Summary = "Operable path cache is disabled for this run.",
                    Data = new JsonObject { ["enabled"] = false, ["reason"] = "disabled-by-run-policy", ["recipes"] = new JsonArray() }
                };
            }

            if (advisoryLog is null)
            {
                return new BrinoRexToolResult(call.Id, call.ToolName, true)
                {
                    Summary = "No advisory log is available for path cache lookup.",
                    Data = new JsonObject { ["enabled"] = true, ["available"] = false, ["recipes"] = new JsonArray() }
                };
            }

            var normalizedTask = NormalizeForLookup(task!);
            // Only up to 100 records are fetched, and filtering happens afterwards, so fewer than
            // maxResults recipes can come back. Unless includeFailed is set, records whose
            // evidence is not marked successful are dropped.
            var recipes = advisoryLog.Query(new DiagnosticsAdvisoryQueryRequest(
                    Source: "agent-run-trace",
                    MaxRecords: 100))
                .Records
                .Where(record => includeFailed || RecipeSucceeded(record.Evidence))
                .Select(record => new { Record = record, Score = ScoreRecipe(record, normalizedTask) })
                .Where(candidate => normalizedTask is null || candidate.Score > 0)
                .OrderByDescending(candidate => candidate.Score)
                .ThenByDescending(candidate => candidate.Record.Sequence)
                .Take(maxResults)
                .Select(candidate => CompactCachedRecipe(candidate.Record, candidate.Score))
                .ToArray();

            return new BrinoRexToolResult(call.Id, call.ToolName, true)
            {
                Summary = $"Returned {recipes.Length} cached operable path recipe candidate(s).",
                Data = new JsonObject
                {
                    ["enabled"] = true,
                    ["task"] = task,
                    ["candidateOnly"] = true,
                    ["returnedCount"] = recipes.Length,
                    ["recipes"] = new JsonArray(recipes),
                    ["guidance"] = "Treat cached recipes as evidence. Refresh current operable nodes and verify before replay; if binding fails, explore with outline/browse/query."
                }
            };
        }

        /// <summary>
        /// Runs a tool from the inner registry on behalf of an outer call and returns success,
        /// error, normalized payload and the raw result. A missing executor, an unknown tool or a
        /// hidden tool gives a failed result whose raw result is null.
        /// </summary>
        private async ValueTask<InnerJsonToolResult> ExecuteInnerJsonToolAsync(
            BrinoRexToolCall outerCall,
            string toolName,
            JsonObject arguments,
            CancellationToken cancellationToken)
        {
            if (_innerExecutor is null)
            {
                var unavailablePayload = new JsonObject(new Dictionary<string, JsonNode?>
                {
                    ["succeeded"] = false,
                    ["error"] = "Primitive diagnostics surface cannot execute tools because the inner registry is not executable."
                });
                return new InnerJsonToolResult(false, unavailablePayload["error"]?.GetValue<string>(), unavailablePayload, null);
            }

            var tool = inner.Find(toolName);
            // Hidden tools are refused with the same message as missing ones.
            if (tool is null || ShouldHide(tool))
            {
                var missingPayload = new JsonObject(new Dictionary<string, JsonNode?>
                {
                    ["succeeded"] = false,
                    ["error"] = $"Tool '{toolName}' is not available through primitive diagnostics."
                });
                return new InnerJsonToolResult(false, missingPayload["error"]?.GetValue<string>(), missingPayload, null);
            }

            // The inner call id joins the outer id, the tool name and a hash of the compact
            // arguments. Identical arguments within one outer call therefore give the same id.
            var innerCall = new BrinoRexToolCall(
                $"{outerCall.Id}:{toolName}:{StableHash(arguments.ToJsonString(CompactJsonOptions))}",
                toolName)
            {
                Arguments = arguments,
                RequestedBy = outerCall.RequestedBy
            };

            var result = await _innerExecutor.ExecuteAsync(innerCall, cancellationToken).ConfigureAwait(false);
            var payload = NormalizeToolResultPayload(result);
            return new InnerJsonToolResult(result.Succeeded, result.Error, payload, result);
        }

        /// <summary>
        /// Loads the graph in three timed phases: the interaction-facts tool, the live-object
        /// listing, then node building and registration. The graph's success and error come only
        /// from the interaction-facts tool.
        /// </summary>
        private async ValueTask<OperableGraph> LoadOperableGraphAsync(
            int maxControls,
            string? query,
            CancellationToken cancellationToken)
        {
            var startedTimestamp = Stopwatch.GetTimestamp();
            var context = await ExecuteInteractionFactsToolAsync(maxControls, query, cancellationToken)
                .ConfigureAwait(false);
            var contextMs = RoundMs(ElapsedMilliseconds(startedTimestamp));
            var liveObjectStartedTimestamp = Stopwatch.GetTimestamp();
            DiagnosticsAgentObjectsResult? liveObjects = null;
            string? liveObjectError = null;
            // A listing failure is kept as liveObjectError instead of failing the load.
            // Cancellation is rethrown.
            if (agentObjects is not null)
            {
                try
                {
                    liveObjects = await agentObjects.ListObjectsAsync(cancellationToken).ConfigureAwait(false);
                    liveObjectError = liveObjects.Error;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    liveObjectError = ex.Message;
                }
            }

            var liveObjectMs = RoundMs(ElapsedMilliseconds(liveObjectStartedTimestamp));
            var buildStartedTimestamp = Stopwatch.GetTimestamp();
            // Each step unwraps a "result" or "interaction" wrapper when one is present, so both
            // nested and flat payload shapes are read the same way.
            var interaction = GetObject(context.Payload, "result") ?? context.Payload;
            var nestedInteraction = GetObject(interaction, "interaction") ?? interaction;
            var page = GetObject(nestedInteraction, "page");
            var nodes = new List<JsonObject>();
            // Each source array is tagged with a node kind, a scope and the JSON path it came
            // from.
            AddNodesFromArray(nodes, GetArray(nestedInteraction, "staticPages"), "route", "route", "result.interaction.staticPages");
            AddNodesFromArray(nodes, GetArray(nestedInteraction, "navigation"), "navigation", "navigation", "result.interaction.navigation");
            AddNodesFromArray(nodes, GetArray(nestedInteraction, "controls"), "control", "page", "result.interaction.controls");

            // Each dialog becomes a node of its own, followed by its fields and actions tagged
            // with the dialog scope. Forms are handled the same way below.
            foreach (var dialog in GetArray(nestedInteraction, "dialogs")?.OfType<JsonObject>() ?? [])
            {
                AddNode(nodes, dialog, "dialog", "dialog", "result.interaction.dialogs");
                AddNodesFromArray(nodes, GetArray(dialog, "fields"), "control", "dialog", "result.interaction.dialogs.fields");
                AddNodesFromArray(nodes, GetArray(dialog, "actions"), "control", "dialog", "result.interaction.dialogs.actions");
            }

            foreach (var form in GetArray(nestedInteraction, "forms")?.OfType<JsonObject>() ?? [])
            {
                AddNode(nodes, form, "form", "form", "result.interaction.forms");
                AddNodesFromArray(nodes, GetArray(form, "fields"), "control", "form", "result.interaction.forms.fields");
                AddNodesFromArray(nodes, GetArray(form, "actions"), "control", "form", "result.interaction.forms.actions");
            }

            // Live objects are added only when the listing succeeded, with the page route and the
            // mutation setting passed along.
            if (liveObjects?.Succeeded == true)
                AddNodesFromAgentObjects(nodes, liveObjects.Objects, page is null ? null : ReadString(page, "route"), allowLiveObjectMutations);

            // Nodes are deduplicated by nodeId, ignoring case, and the first occurrence wins.
            // Nodes without a nodeId are keyed by a hash of their JSON, so only exact copies
            // collapse.
            var deduped = nodes
                .GroupBy(node => ReadString(node, "nodeId") ?? StableHash(node.ToJsonString(CompactJsonOptions)), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
            // Related control actions are attached after deduplication, so dropped duplicates are
            // never processed.
            AttachRelatedControlActions(deduped);

            var route = page is null ? null : ReadString(page, "route");
            foreach (var node in deduped)
                RegisterNode(node, route);
            var buildMs = RoundMs(ElapsedMilliseconds(buildStartedTimestamp));

            // The page is cloned before it goes into the graph. The timing object also records how
            // many live objects were seen and whether their listing succeeded.
            return new OperableGraph(
                context.Succeeded,
                context.Error,
                page is null ? null : CloneJsonObject(page),
                deduped,
                new JsonObject
                {
                    ["totalMs"] = RoundMs(ElapsedMilliseconds(startedTimestamp)),
                    ["contextToolMs"] = contextMs,
                    ["interactionSource"] = context.RawResult?.ToolName,
                    ["liveObjectListMs"] = liveObjectMs,
                    ["liveObjectCount"] = liveObjects?.Objects.Count,
                    ["liveObjectSucceeded"] = liveObjects?.Succeeded,
                    ["liveObjectError"] = liveObjectError,
                    ["buildGraphMs"] = buildMs,
                    ["nodeCount"] = deduped.Count,
                    ["maxControls"] = maxControls
                });
        }
    }
}
