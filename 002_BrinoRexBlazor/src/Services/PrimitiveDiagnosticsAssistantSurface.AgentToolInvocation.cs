/*
 * Routes agent tool calls through the primitive diagnostics surface and searches the operable UI
 * graph for candidate nodes. InvokeAgentToolAsync unwraps a "toolName" and "arguments" envelope
 * and refuses synthetic helper names. It looks the target up in the inner registry and forwards it
 * to the inner executor; when no visible definition exists, it falls back to
 * TryInvokeLiveObjectToolAsync, which splits "object.member" names and calls agentObjects. Both
 * paths apply a mutation gate when allowLiveObjectMutations is false. Both wrap the target's
 * outcome in a result that keeps the outer call's id and tool name. FindUiNodesAsync loads a
 * graph, filters and scores its nodes, and falls back to unscored browse candidates when nothing
 * scores above zero.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using BrinoRex.AI.Abstractions;
using BrinoRex.Core.Services;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor.Services;

internal static partial class PrimitiveDiagnosticsAssistantSurface
{
    private sealed partial class Surface :
        IBrinoRexToolRegistry,
        IBrinoRexToolExecutor,
        IPrimitiveDiagnosticsTaskOutcomeSource
    {
        public async ValueTask<BrinoRexToolResult> InvokeAgentToolAsync(
            BrinoRexToolCall call,
            CancellationToken cancellationToken = default)
        {
            // The tool to run is named inside the outer call's arguments; a blank or missing name
            // returns InvalidArguments before any lookup happens.
            var targetName = StringArgument(call.Arguments, "toolName");
            if (string.IsNullOrWhiteSpace(targetName))
            {
                return new BrinoRexToolResult(call.Id, call.ToolName, false)
                {
                    Error = "toolName is required.",
                    ErrorCode = "InvalidArguments",
                };
            }

            // Synthetic helper names are refused so this helper cannot invoke itself or another
            // primitive helper in a loop.
            if (IsSyntheticToolName(targetName))
            {
                return new BrinoRexToolResult(call.Id, call.ToolName, false)
                {
                    Error = "invoke-agent-tool cannot recursively invoke primitive helper tools.",
                    ErrorCode = "InvalidArguments",
                };
            }

            // Arguments come from an "arguments" object first, then from "argumentsJson", else an
            // empty object, so the target never receives null arguments.
            var targetArguments = ObjectArgument(call.Arguments, "arguments")
                ?? JsonObjectArgument(call.Arguments, "argumentsJson")
                ?? new JsonObject();

            // A missing or hidden definition is not an error yet, because the name may still be a
            // live-object member such as "panel.open".
            var targetDefinition = inner.Find(targetName);
            if (targetDefinition is null
                || ShouldHideFromPrimitiveModel(targetDefinition))
            {
                var livePrimitiveResult = await TryInvokeLiveObjectToolAsync(
                        call,
                        targetName,
                        targetArguments,
                        cancellationToken)
                    .ConfigureAwait(false);
                // Null means the name did not resolve as a live-object call, so the caller reports
                // ToolNotFound.
                if (livePrimitiveResult is not null)
                    return livePrimitiveResult;

                return new BrinoRexToolResult(call.Id, call.ToolName, false)
                {
                    Error = $"Tool '{targetName}' is not available through primitive diagnostics.",
                    ErrorCode = "ToolNotFound",
                };
            }

            // With mutations disabled, only read-only registry tools pass. This check runs before
            // the executor null check, so a blocked tool reports as blocked even without an
            // executor.
            if (!allowLiveObjectMutations && !targetDefinition.IsReadOnly)
                return BlockedMutatingModelTool(call, targetName);

            if (_innerExecutor is null)
            {
                return new BrinoRexToolResult(call.Id, call.ToolName, false)
                {
                    Error = "Primitive diagnostics surface cannot invoke tools because the inner registry is not executable.",
                    ErrorCode = "ExecutionFailed",
                };
            }

            // The forwarded call keeps the outer id and RequestedBy but carries the real target
            // name and unwrapped arguments.
            var targetCall = new BrinoRexToolCall(call.Id, targetName)
            {
                Arguments = targetArguments,
                RequestedBy = call.RequestedBy,
            };
            var targetResult = await _innerExecutor.ExecuteAsync(targetCall, cancellationToken)
                .ConfigureAwait(false);
            // The result keeps call.ToolName and reports the target under invokedToolName. Target
            // Data is deep-cloned because a JsonNode already attached to a parent cannot be added
            // to this new JsonObject.
            return new BrinoRexToolResult(call.Id, call.ToolName, targetResult.Succeeded)
            {
                Summary = targetResult.Succeeded
                    ? $"Invoked app-owned tool '{targetName}'."
                    : $"App-owned tool '{targetName}' failed.",
                Data = new JsonObject
                {
                    ["invokedToolName"] = targetName,
                    ["targetSucceeded"] = targetResult.Succeeded,
                    ["targetSummary"] = targetResult.Summary,
                    ["targetData"] = targetResult.Data?.DeepClone(),
                },
                Error = targetResult.Error,
                ErrorCode = targetResult.ErrorCode,
            };
        }

        public async ValueTask<BrinoRexToolResult> FindUiNodesAsync(
            BrinoRexToolCall call,
            CancellationToken cancellationToken = default)
        {
            // Two timestamps split timing: this one covers the whole call, and the later one
            // covers only filtering and scoring.
            var startedAt = Stopwatch.GetTimestamp();
            var query = NormalizeBlank(StringArgument(call.Arguments, "query"));
            var requestedScope = NormalizeBlank(StringArgument(call.Arguments, "scope"));
            // When normalization changes the scope, the raw scope is joined into the graph query
            // terms instead. For example, an unrecognised scope "checkout" that normalizes to null
            // becomes a query term, and scopeInterpretedAsQuery reports true.
            var scope = NormalizeScopeFilter(requestedScope);
            var role = NormalizeBlank(StringArgument(call.Arguments, "role"));
            var kind = NormalizeBlank(StringArgument(call.Arguments, "kind"));
            var includeDisabled = BoolArgument(call.Arguments, "includeDisabled") == true;
            // Defaults to 24 and is clamped to 1..80; for example, 0 becomes 1 and 500 becomes 80.
            var maxResults = Math.Clamp(IntArgument(call.Arguments, "maxResults") ?? 24, 1, 80);
            var graph = await LoadOperableGraphAsync(
                    180,
                    JoinQueryTerms(query, requestedScope == scope ? null : requestedScope),
                    cancellationToken)
                .ConfigureAwait(false);

            // filterAndScoreMs is measured from this point, after the graph load has finished.
            var graphTotalMs = Stopwatch.GetTimestamp();
            // Each filter is skipped when its value is blank. Disabled nodes are dropped unless
            // includeDisabled is set, and only nodes that are explicitly disabled count as
            // disabled.
            var matchedNodes = graph.Nodes
                .Where(node =>
                    (string.IsNullOrWhiteSpace(scope) || MatchesNodeScope(node, scope)) &&
                    (string.IsNullOrWhiteSpace(role) || MatchesNodeRole(node, role)) &&
                    (string.IsNullOrWhiteSpace(kind) || MatchesNodeKind(node, kind)) &&
                    (includeDisabled || !NodeIsExplicitlyDisabled(node)))
                .ToArray();
            // Nodes scoring zero are dropped. Ties are broken case-insensitively by sourceKind,
            // then by name or text, so equal scores come back in a stable order.
            var scoredNodes = matchedNodes
                .Select(node => new NodeScore(node, ScoreNode(node, query, scope, role, kind, includeDisabled)))
                .Where(candidate => candidate.Score > 0)
                .OrderByDescending(candidate => candidate.Score)
                .ThenBy(candidate =>
                    ReadString(candidate.Node, "sourceKind") ?? string.Empty,
                    StringComparer.OrdinalIgnoreCase)
                .ThenBy(candidate =>
                    ReadString(candidate.Node, "name")
                    ?? ReadString(candidate.Node, "text")
                    ?? string.Empty,
                    StringComparer.OrdinalIgnoreCase)
                .Take(maxResults)
                .Select(candidate =>
                {
                    // Each compact copy carries its score and evidence so the model can see why it
                    // was chosen.
                    var compact = CompactNodeForList(candidate.Node);
                    compact["matchScore"] = candidate.Score;
                    compact["matchEvidence"] = candidate.Evidence;
                    return compact;
                })
                .Cast<JsonNode>()
                .ToArray();
            // Used only when nothing scored. It still respects the scope, role, kind and disabled
            // filters, orders nodes by InspectionPriority, then sourcePath, then name or text, and
            // tags each with score 0 and a fixed marker.
            var fallbackNodes = scoredNodes.Length == 0
                ? matchedNodes
                    .OrderByDescending(InspectionPriority)
                    .ThenBy<JsonObject, string>(
                        node => ReadString(node, "sourcePath") ?? string.Empty,
                        StringComparer.OrdinalIgnoreCase)
                    .ThenBy<JsonObject, string>(
                        node => ReadString(node, "name")
                            ?? ReadString(node, "text")
                            ?? string.Empty,
                        StringComparer.OrdinalIgnoreCase)
                    .Take(maxResults)
                    .Select(node =>
                    {
                        var compact = CompactNodeForList(node);
                        compact["matchScore"] = 0;
                        compact["matchEvidence"] = new JsonArray("fallback-browse-candidate-no-text-match");
                        return compact;
                    })
                    .Cast<JsonNode>()
                    .ToArray()
                : [];
            var summary = scoredNodes.Length is not 0
                ? $"Returned {scoredNodes.Length} query candidate(s)."
                : $"No direct text match; returned {fallbackNodes.Length} browse candidate(s) for model inspection.";

            // Success follows graph.Succeeded, not whether anything matched, so an empty search
            // over a loaded graph still succeeds. matchingCount stays 0 when fallback nodes are
            // returned, while returnedCount shows how many browse candidates were sent.
            return new BrinoRexToolResult(call.Id, call.ToolName, graph.Succeeded)
            {
                Summary = summary,
                Data = new JsonObject
                {
                    ["succeeded"] = graph.Succeeded,
                    ["query"] = query,
                    ["requestedScope"] = requestedScope,
                    ["scope"] = scope,
                    ["scopeInterpretedAsQuery"] = requestedScope is not null && scope is null,
                    ["role"] = role,
                    ["kind"] = kind,
                    ["candidateRetrievalOnly"] = true,
                    ["matchingCount"] = scoredNodes.Length,
                    ["returnedCount"] = scoredNodes.Length is not 0 ? scoredNodes.Length : fallbackNodes.Length,
                    ["nodes"] = new JsonArray(scoredNodes.Length is not 0 ? scoredNodes : fallbackNodes),
                    ["timing"] = new JsonObject
                    {
                        ["totalMs"] = RoundMs(ElapsedMilliseconds(startedAt)),
                        ["graphMs"] = graph.Timing?["totalMs"]?.DeepClone(),
                        ["graph"] = graph.Timing?.DeepClone(),
                        ["filterAndScoreMs"] = RoundMs(ElapsedMilliseconds(graphTotalMs)),
                    },
                    ["guidance"] = scoredNodes.Length is not 0
                        ? "Use the match evidence to choose. Do not treat score as an execution decision."
                        : "No text match. Browse candidates are provided so the model can inspect labels/roles/actions and decide semantically.",
                },
                Error = graph.Error,
                ErrorCode = graph.Succeeded ? null : "ExecutionFailed",
            };
        }

        /// <summary>
        /// Returns null to mean "not a live-object call" and otherwise always returns a result,
        /// including blocked and failed invocations.
        /// </summary>
        private async ValueTask<BrinoRexToolResult?> TryInvokeLiveObjectToolAsync(
            BrinoRexToolCall call,
            string toolName,
            JsonObject arguments,
            CancellationToken cancellationToken)
        {
            if (agentObjects is null)
                return null;

            // Splits on the last dot, so "shell.nav.open" gives object "shell.nav" and member
            // "open". A leading dot or a trailing dot returns null.
            var dot = toolName.LastIndexOf('.');
            if (dot <= 0 || dot >= toolName.Length - 1)
                return null;

            var objectQuery = toolName[..dot].Trim();
            var memberName = toolName[(dot + 1)..].Trim();
            // Parts that are blank after trimming, as in " .open", are also treated as not a
            // live-object call.
            if (string.IsNullOrWhiteSpace(objectQuery) || string.IsNullOrWhiteSpace(memberName))
                return null;

            // The member is resolved before the mutation gate so the gate can inspect what the
            // member would do.
            var member = await ResolveLiveObjectMemberAsync(
                    objectQuery,
                    memberName,
                    cancellationToken)
                .ConfigureAwait(false);
            if (!allowLiveObjectMutations && !CanExecuteLiveObjectMember(member))
                return BlockedMutatingLiveObjectTool(call, toolName, member);

            var invokeResult = await agentObjects
                .InvokeAsync(
                    new DiagnosticsAgentObjectInvokeRequest(
                        objectQuery,
                        memberName,
                        CloneJsonObject(arguments),
                        null),
                    cancellationToken)
                .ConfigureAwait(false);

            var data = new JsonObject
            {
                ["invokedToolName"] = toolName,
                ["executionKind"] = "live-object",
                ["objectQuery"] = objectQuery,
                ["memberName"] = memberName,
                ["targetSucceeded"] = invokeResult.Succeeded,
                ["targetSummary"] = invokeResult.Result?.Summary,
                ["targetData"] = invokeResult.Result?.Data?.DeepClone(),
            };
            // targetError is added only when the invoke error is non-blank, which keeps the data
            // shape small on success.
            if (!string.IsNullOrWhiteSpace(invokeResult.Error))
                data["targetError"] = invokeResult.Error;

            // Error falls back to the inner result's own Error when the invoke error is null;
            // ErrorCode is set only on failure.
            return new BrinoRexToolResult(call.Id, call.ToolName, invokeResult.Succeeded)
            {
                Summary = invokeResult.Succeeded
                    ? $"Invoked live-object member '{toolName}'."
                    : $"Live-object member '{toolName}' failed.",
                Data = data,
                Error = invokeResult.Error ?? invokeResult.Result?.Error,
                ErrorCode = invokeResult.Succeeded ? null : "ExecutionFailed",
            };
        }
    }
}
