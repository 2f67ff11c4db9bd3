/*
 * Answers two diagnostics-assistant tool calls: browsing a loaded graph of operable nodes page by
 * page, and invoking a member on a live object described by a node. Browsing reads filter and
 * paging arguments and loads the graph with a size hint. It then filters and orders the nodes, and
 * falls back to scored soft matches when the strict filters find nothing. Execution checks that a
 * live-object service is attached and that the node names an object and a member. It refuses nodes
 * the gate rejects unless mutations are allowed, invokes the member, optionally refreshes for
 * verification, and reports timings for each stage.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using BrinoRex.AI.Abstractions;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor.Services;

internal static partial class PrimitiveDiagnosticsAssistantSurface
{
    private sealed partial class Surface
        : IBrinoRexToolRegistry,
          IBrinoRexToolExecutor,
          IPrimitiveDiagnosticsTaskOutcomeSource
    {
        private async ValueTask<BrinoRexToolResult> BrowseGraphAsync(BrinoRexToolCall call, CancellationToken cancellationToken)
        {
            // Taken before the graph load, so totalMs covers loading as well as filtering and
            // result building.
            var callStopwatch = Stopwatch.GetTimestamp();
            var requestedScopeFilter = NormalizeBlank(StringArgument(
                call.Arguments,
                "scope"));
            // When normalization changes the requested scope, the raw text is passed to the
            // queries below in place of a strict scope filter, and the result reports
            // scopeInterpretedAsQuery if the normalized scope came back null.
            var scopeFilter = NormalizeScopeFilter(requestedScopeFilter);
            var roleFilter = NormalizeBlank(StringArgument(
                call.Arguments,
                "role"));
            var kindFilter = NormalizeBlank(StringArgument(
                call.Arguments,
                "kind"));
            var includeDisabled = BoolArgument(
                call.Arguments,
                "includeDisabled") == true;
            // A missing cursor becomes 0, and a negative cursor is raised to 0.
            var cursor = Math.Max(
                0,
                IntArgument(
                    call.Arguments,
                    "cursor") ?? 0);
            // Page size defaults to 40 and is clamped to 1..120, so 500 becomes 120 and 0 becomes
            // 1.
            var maxResults = Math.Clamp(
                IntArgument(
                    call.Arguments,
                    "maxResults") ?? 40,
                1,
                120);
            // browseQuery is used only to decide whether the soft fallback may run and to echo it
            // as fallbackQuery; loadQuery is handed to the graph loader.
            var browseQuery = BuildBrowseGraphQuery(
                requestedScopeFilter == scopeFilter ? null : requestedScopeFilter,
                roleFilter,
                kindFilter);
            var loadQuery = BuildBrowseGraphLoadQuery(
                requestedScopeFilter == scopeFilter ? null : requestedScopeFilter,
                roleFilter,
                kindFilter);
            // Requests at least 160 nodes, or enough to reach the end of the requested page:
            // cursor 200 with maxResults 40 asks for 240, cursor 0 asks for 160.
            var graph = await LoadOperableGraphAsync(
                    Math.Max(cursor + maxResults, 160),
                    loadQuery,
                    cancellationToken)
                .ConfigureAwait(false);
            // Second timestamp taken after loading, so filterMs measures only the in-memory
            // filtering, sorting, paging and result assembly.
            var graphStopwatch = Stopwatch.GetTimestamp();

            // Disabled nodes (severity compared case-insensitively) are dropped unless
            // includeDisabled was true; the soft fallback applies this same rule.
            bool StrictSeverityFilter(JsonObject node)
            {
                return includeDisabled || !string.Equals(
                    ReadString(node, "severity"),
                    "disabled",
                    StringComparison.OrdinalIgnoreCase);
            }

            // Strict matching requires the severity rule plus the scope, role and kind filters.
            bool StrictFilter(JsonObject node)
            {
                return StrictSeverityFilter(node) &&
                       NodePassesFilters(
                           node,
                           scopeFilter,
                           roleFilter,
                           kindFilter);
            }

            // Ordering is highest InspectionPriority first, then sourcePath, then name or text,
            // all case-insensitive with missing values as empty strings. A fixed order is what
            // lets cursor paging over the same graph continue where it left off.
            var strictNodes = graph.Nodes
                .Where(StrictFilter)
                .OrderByDescending(InspectionPriority)
                .ThenBy(node => ReadString(node, "sourcePath") ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(node => ReadString(node, "name") ?? ReadString(node, "text") ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            var matchingNodes = strictNodes;
            var softFilterFallback = false;

            // The fallback runs only when strict filtering found nothing and there is a non-blank
            // query to score against.
            if (matchingNodes.Length == 0 && !string.IsNullOrWhiteSpace(browseQuery))
            {
                // Candidates skip the strict scope, role and kind checks and keep the severity
                // rule. Only nodes scoring above zero survive, ordered by score and then by the
                // same keys as the strict list.
                var candidates = graph.Nodes
                    .Where(StrictSeverityFilter)
                    .Select(node => new
                    {
                        Node = node,
                        Score = ScoreBrowseCandidate(
                            node,
                            roleFilter,
                            kindFilter,
                            out var evidence),
                        Evidence = evidence
                    })
                    .Where(candidate => candidate.Score > 0)
                    .OrderByDescending(candidate => candidate.Score)
                    .ThenByDescending(candidate => InspectionPriority(candidate.Node))
                    .ThenBy(candidate => ReadString(candidate.Node, "sourcePath") ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(candidate => ReadString(candidate.Node, "name") ?? ReadString(candidate.Node, "text") ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .Select(candidate =>
                    {
                        // Annotations go on a clone so the graph's own node objects are not
                        // modified.
                        var copy = CloneJsonObject(candidate.Node);
                        copy["matchScore"] = candidate.Score;
                        copy["matchEvidence"] = candidate.Evidence;
                        copy["softFilterFallback"] = true;
                        return copy;
                    })
                    .ToArray();
                // If nothing scored, matchingNodes stays the empty strict array and the result
                // reports no fallback.
                if (candidates.Length > 0)
                {
                    matchingNodes = candidates;
                    softFilterFallback = true;
                }
            }

            var pageNodes = matchingNodes
                .Skip(cursor)
                .Take(maxResults)
                .Select(CompactNodeForList)
                .ToArray();
            // Next cursor is set only while items remain: with 95 matches, cursor 40 returning 40
            // gives 80, while cursor 80 returning 15 reaches 95 and yields null. A cursor past the
            // end returns no nodes and null.
            var nextCursor = cursor + pageNodes.Length < matchingNodes.Length
                ? cursor + pageNodes.Length
                : (int?)null;
            // Success mirrors the graph load. strictMatchingCount and matchingCount differ only
            // when the fallback supplied candidates, and totalCount is the number of nodes loaded.
            var result = new BrinoRexToolResult(call.Id, call.ToolName, graph.Succeeded)
            {
                Summary = $"Returned {pageNodes.Length} operable node(s) from {matchingNodes.Length} matching node(s).",
                Data = new JsonObject
                {
                    ["succeeded"] = graph.Succeeded,
                    ["requestedScope"] = requestedScopeFilter,
                    ["scope"] = scopeFilter,
                    ["scopeInterpretedAsQuery"] = requestedScopeFilter is not null && scopeFilter is null,
                    ["role"] = roleFilter,
                    ["kind"] = kindFilter,
                    ["strictMatchingCount"] = strictNodes.Length,
                    ["softFilterFallback"] = softFilterFallback,
                    ["fallbackQuery"] = softFilterFallback ? browseQuery : null,
                    ["includeDisabled"] = includeDisabled,
                    ["cursor"] = cursor,
                    ["nextCursor"] = nextCursor,
                    ["totalCount"] = graph.Nodes.Count,
                    ["matchingCount"] = matchingNodes.Length,
                    ["returnedCount"] = pageNodes.Length,
                    ["nodes"] = new JsonArray(pageNodes),
                    ["timing"] = new JsonObject
                    {
                        ["totalMs"] = RoundMs(ElapsedMilliseconds(callStopwatch)),
                        ["graphMs"] = graph.Timing?["totalMs"]?.DeepClone(),
                        ["graph"] = graph.Timing?.DeepClone(),
                        ["filterMs"] = RoundMs(ElapsedMilliseconds(graphStopwatch))
                    },
                    ["guidance"] = softFilterFallback
                        ? "Strict role/kind browsing returned no nodes, so these are soft candidate matches. Inspect returned role/kind/actions/metadata before choosing; do not treat the fallback as an execution decision."
                        : "Browse is for inspection. Choose a node explicitly before executing."
                },
                Error = graph.Error,
                ErrorCode = graph.Succeeded ? null : "ExecutionFailed"
            };
            return result;
        }

        /// <summary>
        /// Runs the node's member through the live-object service; memberNameOverride replaces the
        /// member named in the node's metadata.
        /// </summary>
        private async ValueTask<BrinoRexToolResult> ExecuteLiveObjectNodeAsync(
            BrinoRexToolCall call,
            JsonObject node,
            string action,
            CancellationToken cancellationToken,
            string? memberNameOverride = null)
        {
            // Without the service no invocation is attempted; the failure echoes the node and
            // names the missing service.
            if (agentObjects is null)
            {
                return new BrinoRexToolResult(call.Id, call.ToolName, false)
                {
                    Summary = "Live-object execution is unavailable.",
                    Error = "No diagnostics live-object service is attached to the primitive diagnostics surface.",
                    ErrorCode = "ExecutionFailed",
                    Data = new JsonObject
                    {
                        ["succeeded"] = false,
                        ["node"] = node.DeepClone(),
                        ["needed"] = "IDiagnosticsAgentObjectService"
                    }
                };
            }

            var metadata = GetObject(node, "metadata");
            var objectName = metadata is null ? null : ReadString(metadata, "objectName");
            // Kept separately so the payload can show both the node's own member and the one
            // actually invoked after an override.
            var selectedMemberName = metadata is null ? null : ReadString(metadata, "memberName");
            var memberName = memberNameOverride ?? (metadata is null ? null : ReadString(metadata, "memberName"));
            // Both names are required; if either is missing, nothing is invoked and a failure
            // result is returned.
            if (objectName is null || memberName is null)
            {
                return new BrinoRexToolResult(call.Id, call.ToolName, false)
                {
                    Summary = "Live-object node is missing execution metadata.",
                    Error = "The selected live-object node does not include objectName/memberName metadata.",
                    ErrorCode = "ExecutionFailed",
                    Data = new JsonObject
                    {
                        ["succeeded"] = false,
                        ["node"] = node.DeepClone(),
                        ["needed"] = "objectName and memberName metadata"
                    }
                };
            }

            // Unless the run allows live-object mutations, only nodes that
            // CanExecuteLiveObjectNode accepts may run. Any other node is reported as blocked and
            // not invoked.
            if (!allowLiveObjectMutations &&
                !CanExecuteLiveObjectNode(node))
            {
                return BlockedMutatingLiveObjectNode(
                    call,
                    node,
                    action);
            }

            // Arguments come from an "arguments" object first, then from "argumentsJson", and
            // otherwise default to an empty object.
            var arguments = ObjectArgument(
                    call.Arguments,
                    "arguments") ??
                JsonObjectArgument(
                    call.Arguments,
                    "argumentsJson") ??
                new JsonObject();
            // executionMs covers only the service invocation, not the verification refresh that
            // follows.
            var executionStopwatch = Stopwatch.GetTimestamp();
            // The service receives a clone of the arguments, separate from the object echoed in
            // the payload. The scope key is taken from metadata when present.
            var inner = await agentObjects.InvokeAsync(
                    new DiagnosticsAgentObjectInvokeRequest(
                        objectName,
                        memberName,
                        CloneJsonObject(arguments),
                        metadata is null ? null : ReadString(metadata, "objectScopeKey")),
                    cancellationToken)
                .ConfigureAwait(false);
            var executionMs = RoundMs(ElapsedMilliseconds(executionStopwatch));
            var payload = new JsonObject
            {
                ["succeeded"] = inner.Succeeded,
                ["action"] = action,
                ["objectName"] = objectName,
                ["selectedMemberName"] = selectedMemberName,
                ["memberName"] = memberName,
                ["memberOverrideApplied"] = !string.IsNullOrWhiteSpace(memberNameOverride),
                ["arguments"] = arguments.DeepClone(),
                ["summary"] = inner.Result?.Summary,
                ["result"] = inner.Result is null ? null : NormalizeToolResultPayload(inner.Result)
            };
            // The error key is added only for a non-blank invocation error, so successful payloads
            // carry no error entry.
            if (!string.IsNullOrWhiteSpace(inner.Error))
                payload["error"] = inner.Error;

            // The invocation's own error wins; otherwise the inner tool result's error is used.
            var innerResult = new InnerJsonToolResult(
                inner.Succeeded,
                inner.Error ?? inner.Result?.Error,
                payload,
                inner.Result);
            // Verification runs after the invocation whether it succeeded or not;
            // ShouldVerifyAfterExecution decides from the call whether a refresh is wanted, and
            // its duration feeds the timing block.
            var verification = await MaybeRefreshAfterExecutionAsync(
                    call,
                    ShouldVerifyAfterExecution(call),
                    cancellationToken)
                .ConfigureAwait(false);
            // totalMs is the sum of the execution and verification times, for example 12.3 ms plus
            // 40.1 ms gives 52.4 ms.
            return BuildExecutionResult(
                call,
                node,
                action,
                innerResult,
                verification,
                new JsonObject
                {
                    ["executionKind"] = "live-object",
                    ["executionMs"] = executionMs,
                    ["verificationMs"] = verification.DurationMs,
                    ["totalMs"] = RoundMs(executionMs + verification.DurationMs)
                });
        }
    }
}
