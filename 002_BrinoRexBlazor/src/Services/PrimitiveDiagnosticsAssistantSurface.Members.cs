/*
 * Members shared by the Surface tools. Every tool call goes through ExecuteTrackedAsync: the task
 * outcome report is answered directly, every other call is refused once _dispatchStalled is set,
 * and the rest run under the stall watchdog and are then recorded. The listing helpers score,
 * filter, page and compact nodes, taken either from a fresh operable graph load or from
 * _nodeCache, and every list result has the returnedCount/items shape of ToolListNode. GraphText
 * renders a graph as one line per node. The source helpers list, search and excerpt files below
 * the process's current directory, and recipe lookup reads agent run traces from advisoryLog when
 * one is set.
 */
using System.Text;
using System.Text.Json.Nodes;
using BrinoRex.AI.Abstractions;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor.Services;

// Shared members of Surface: tracked execution, argument readers, node listing, graph text, source reading and recipe lookup.
internal static partial class PrimitiveDiagnosticsAssistantSurface
{
    private sealed partial class Surface
    {
        internal const int MaxToolListLimit = 50;

        /// <summary>
        /// The path of every tool this surface offers: a task outcome report, a fail-fast answer once
        /// dispatch stalled, else the call under the stall watchdog, tracked for the task outcome.
        /// </summary>
        private async ValueTask<BrinoRexToolResult> ExecuteTrackedAsync(BrinoRexToolCall call, CancellationToken cancellationToken)
        {
            // The outcome report is checked before the stall flag, so it still answers after
            // dispatch has stalled. It never reaches TrackExecutedCall. The tool name is compared
            // ignoring case.
            if (string.Equals(call.ToolName, ReportTaskOutcomeName, StringComparison.OrdinalIgnoreCase))
            {
                return ReportTaskOutcome(call);
            }

            // Once the flag is set, every other tool call gets StalledResult at once and is
            // neither run nor tracked.
            if (_dispatchStalled)
            {
                return StalledResult(call, alreadyStalled: true);
            }

            var result = await ExecuteWithStallWatchdogAsync(call, cancellationToken).ConfigureAwait(false);
            // Tracking runs only after the watchdog call returns a result, so a call that throws,
            // for example on cancellation, is never recorded.
            TrackExecutedCall(call, result);
            return result;
        }

        private static string? StringArg(JsonObject arguments, string name) => NormalizeBlank(StringArgument(arguments, name));

        /// <summary>
        /// The fallback is used only when IntArgument gives null. BoolArg below follows the same
        /// rule.
        /// </summary>
        private static int IntArg(JsonObject arguments, string name, int fallback) => IntArgument(arguments, name) ?? fallback;

        private static bool BoolArg(JsonObject arguments, string name, bool fallback) => BoolArgument(arguments, name) ?? fallback;

        /// <summary>
        /// returnedCount counts only the items passed in, which is the page after skip and limit,
        /// not every match. Each JsonObject becomes a child of the new JsonArray, and
        /// System.Text.Json throws if a node already has a parent, so callers must pass objects
        /// that no other node holds.
        /// </summary>
        private static JsonObject ToolListNode(IReadOnlyCollection<JsonObject> items) => new()
        {
            ["returnedCount"] = items.Count,
            ["items"] = new JsonArray(items.Select(static item => (JsonNode?)item).ToArray()),
        };

        /// <summary>
        /// Disabled nodes always pass this check, because includeDisabled is fixed to true.
        /// </summary>
        private static bool NodePassesFilters(JsonObject node, string? scope, string? role, string? kind)
            => MatchesNodeFilter(node, scope, role, kind, includeDisabled: true);

        /// <summary>
        /// Only an explicit true counts, so a missing flag (null) or false both read as not
        /// disabled.
        /// </summary>
        private static bool NodeIsExplicitlyDisabled(JsonObject node) => ReadBool(node, "disabled") == true;

        /// <summary>
        /// A node that fails the filters scores 0. Otherwise it gets the query score from the
        /// two-argument overload. NodeList drops every 0, so a node that passes the filters but has
        /// no query score is also left out.
        /// </summary>
        private static int ScoreNode(JsonObject node, string? query, string? scope, string? role, string? kind, bool includeDisabled)
            => MatchesNodeFilter(node, scope, role, kind, includeDisabled) ? ScoreNode(node, query).Score : 0;

        /// <summary>Soft browse match: 2 for a role match, 1 for a kind match; the evidence names them.</summary>
        private static int ScoreBrowseCandidate(JsonObject node, string? role, string? kind, out JsonArray evidence)
        {
            // The out array is assigned before any branch because C# requires it on every return
            // path.
            evidence = new JsonArray();
            var score = 0;
            // Role and kind are tested separately and add up. A node matching both gets 3, with
            // evidence ["role:R","kind:K"], and a null role or kind adds nothing.
            if (role is not null && MatchesNodeRole(node, role))
            {
                score += 2;
                evidence.Add("role:" + role);
            }

            if (kind is not null && MatchesNodeKind(node, kind))
            {
                score += 1;
                evidence.Add("kind:" + kind);
            }

            return score;
        }

        private ValueTask<BrinoRexToolResult> ExecuteLiveObjectMemberAsync(BrinoRexToolCall call, JsonObject node, string action, CancellationToken cancellationToken, string? memberNameOverride = null)
            => ExecuteLiveObjectNodeAsync(call, node, action, cancellationToken, memberNameOverride);

        private async Task<JsonObject> ListToolsAsync(string? query, int skip, int limit, bool includeSchema, CancellationToken cancellationToken)
        {
            // Awaiting a completed task never yields, so the listing below runs on the caller's
            // thread.
            await Task.CompletedTask.ConfigureAwait(false);
            // Tools come from the last input seen, or from FallbackInput before any input exists.
            // A negative skip counts as 0, and the limit is clamped to 1..200, so 0 gives 1 and
            // 500 gives 200.
            return ToolListNode(GetTools(_lastInput ?? FallbackInput())
                .Where(definition => Matches(definition, query))
                .Skip(Math.Max(0, skip))
                .Take(Math.Clamp(limit, 1, 200))
                .Select(definition => CompactTool(definition, includeSchema))
                .ToArray());
        }

        private async Task<JsonObject> FindNodesAsync(string? scope, string? role, string? kind, string? query, int limit, int skip, bool includeDisabled, CancellationToken cancellationToken)
        {
            var graph = await LoadOperableGraphAsync(180, query, cancellationToken).ConfigureAwait(false);
            // A failed load is not fatal. The graph's nodes are still listed, and its error goes
            // into the result.
            return NodeList(graph.Nodes, scope, role, kind, query, limit, skip, includeDisabled, graph.Succeeded ? null : graph.Error);
        }

        /// <summary>Browses the nodes read so far in this run (no new read of the page).</summary>
        private JsonObject BrowseNodesWithFallback(string? scope, string? role, string? kind, string? query, int limit, int skip, bool includeDisabled, CancellationToken cancellationToken)
            => NodeList(_nodeCache.Values.ToList(), scope, role, kind, query, limit, skip, includeDisabled, _nodeCache.Count == 0 ? "No operable nodes were read in this run yet." : null);

        private static JsonObject NodeList(IReadOnlyList<JsonObject> nodes, string? scope, string? role, string? kind, string? query, int limit, int skip, bool includeDisabled, string? error)
        {
            // The steps run in this order: score, drop zeros, sort by score descending, then skip
            // and take. OrderByDescending is stable, so ties keep input order. For scores
            // [3,0,5,3] with skip 1 and limit 2, the sort gives 5,3,3 and the page is the two
            // 3-scored nodes in their original order.
            var matched = nodes
                .Select(node => new NodeScore(node, ScoreNode(node, query, scope, role, kind, includeDisabled)))
                .Where(candidate => candidate.Score > 0)
                .OrderByDescending(candidate => candidate.Score)
                .Skip(Math.Max(0, skip))
                .Take(Math.Clamp(limit, 1, 200))
                .Select(candidate => CompactNodeForList(candidate.Node))
                .ToArray();
            var result = ToolListNode(matched);
            // Any error marks the list as not succeeded, even when it still holds items.
            result["succeeded"] = error is null;
            result["error"] = error;
            return result;
        }

        private async Task<JsonObject> GetGraphTextAsync(string? format, int maxDepth, bool includeProperties, CancellationToken cancellationToken)
        {
            var graph = await LoadOperableGraphAsync(180, null, cancellationToken).ConfigureAwait(false);
            // This renders the whole graph with no scope filter. It starts at node 0, cuts
            // metadata at 180 chars per node and cuts the text at 200,000 chars. The format
            // defaults to "text".
            return GraphText(graph, null, includeProperties, 180, 200_000, 0, graph.Nodes.Count, format ?? "text");
        }

        private async Task<JsonObject> GetCompactGraphTextAsync(string? scope, int maxDepth, bool includeProperties, int propertyMaxChars, int maxChars, int skip, int limit, CancellationToken cancellationToken)
        {
            var graph = await LoadOperableGraphAsync(180, null, cancellationToken).ConfigureAwait(false);
            // Up to 40 nodes are taken per unit of limit, with limit below 1 counted as 1, so
            // limit 3 takes at most 120 nodes. The "compact" format only labels the result, since
            // GraphText writes the same line form either way.
            return GraphText(graph, scope, includeProperties, propertyMaxChars, maxChars, skip, Math.Max(1, limit) * 40, "compact");
        }

        /// <summary>One line a node: id, role/kind, name and actions (and its metadata when asked), cut at maxChars.</summary>
        private static JsonObject GraphText(OperableGraph graph, string? scope, bool includeProperties, int propertyMaxChars, int maxChars, int skip, int take, string format)
        {
            var text = new StringBuilder();
            // The scope filter comes before skip and take, so skip counts only nodes inside the
            // scope. A negative skip counts as 0.
            var nodes = graph.Nodes.Where(node => MatchesNodeScope(node, NormalizeScopeFilter(scope))).Skip(Math.Max(0, skip)).Take(take).ToArray();
            foreach (var node in nodes)
            {
                // A line reads like: id role/kind "name" [action1,action2]. The node's text is
                // used when it has no name. Missing actions give empty brackets.
                text.Append(ReadNodeId(node)).Append(' ').Append(ReadString(node, "role")).Append('/').Append(ReadString(node, "kind"))
                    .Append(" \"").Append(ReadString(node, "name") ?? ReadString(node, "text")).Append("\" [")
                    .Append(string.Join(",", GetArray(node, "actions")?.Select(static action => action?.ToString()) ?? [])).Append(']');
                if (includeProperties && GetObject(node, "metadata") is { } metadata)
                {
                    // Metadata is serialized compactly and cut at propertyMaxChars, but never
                    // below 16 chars.
                    text.Append(' ').Append(Truncate(metadata.ToJsonString(CompactJsonOptions), Math.Max(16, propertyMaxChars)));
                }

                text.AppendLine();
            }

            // The check uses the full text, so the cut can fall mid-line. nodeCount still counts
            // every node rendered, including lines that were cut away. A negative maxChars gives
            // empty text.
            var truncated = text.Length > maxChars;
            return new JsonObject
            {
                ["succeeded"] = graph.Succeeded,
                ["error"] = graph.Succeeded ? null : graph.Error,
                ["format"] = format,
                ["nodeCount"] = nodes.Length,
                ["truncated"] = truncated,
                ["text"] = truncated ? text.ToString(0, Math.Max(0, maxChars)) : text.ToString(),
            };
        }

        // The runtime source is the files under the running host's content root (bin, obj and hidden folders left out).
        private static IEnumerable<string> SourceFiles(string patterns)
        {
            // Paths are found and given relative to the process's current directory.
            var root = Directory.GetCurrentDirectory();
            // Patterns are comma-separated and trimmed, and empty pieces are dropped, so "*.cs,
            // ,*.razor" gives two patterns. A file matched by two patterns appears once, and the
            // result is in ordinal path order.
            return patterns.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .SelectMany(pattern => Directory.EnumerateFiles(root, pattern, SearchOption.AllDirectories))
                .Select(path => Path.GetRelativePath(root, path))
                .Where(path => !path.Split(Path.DirectorySeparatorChar).Any(part => part is "bin" or "obj" || part.StartsWith('.')))
                .Distinct()
                .Order(StringComparer.Ordinal);
        }

        private static Task<JsonObject> GetSourceTreeAsync(CancellationToken cancellationToken)
        {
            // The 2000-file cap applies after the ordinal sort, so it keeps the first 2000 paths
            // in that order.
            var files = SourceFiles("*.cs,*.razor,*.xaml,*.axaml,*.csproj,*.json").Take(2000).ToArray();
            var result = ToolListNode(files.Select(path => new JsonObject { ["path"] = path }).ToArray());
            result["root"] = Directory.GetCurrentDirectory();
            return Task.FromResult(result);
        }

        private static Task<JsonObject> ReadSourceAsync(string patterns, string pathFilter, bool changedOnly, int skip, int limit, int maxCharsPerFile, int contextLines, string? mode, string? query, CancellationToken cancellationToken)
        {
            var items = new List<JsonObject>();
            // Per call, at most 50 files are read, and at least 1.
            foreach (var path in MatchingSourceFiles(patterns, pathFilter, query).Skip(Math.Max(0, skip)).Take(Math.Clamp(limit, 1, 50)))
            {
                var text = File.ReadAllText(Path.Combine(Directory.GetCurrentDirectory(), path));
                // The whole text is used when mode is "full" (any case) or there is no query.
                // Otherwise only the query's excerpts are used, joined by newlines.
                var excerpt = string.Equals(mode, "full", StringComparison.OrdinalIgnoreCase) || query is null
                    ? text
                    : string.Join('\n', Excerpts(text, query, contextLines));
                // The truncated flag compares the excerpt with the raw maxCharsPerFile, while the
                // cut uses at least 1 char.
                items.Add(new JsonObject { ["path"] = path, ["truncated"] = excerpt.Length > maxCharsPerFile, ["content"] = Truncate(excerpt, Math.Max(1, maxCharsPerFile)) });
            }

            return Task.FromResult(ToolListNode(items));
        }

        private static Task<JsonObject> SearchSourceAsync(string patterns, string pathFilter, bool changedOnly, int skip, int limit, int contextLines, string? query, CancellationToken cancellationToken)
        {
            // Up to 100 files are listed, each with at most its first 5 excerpts. The matches are
            // null when there is no query. Each listed file is read again here, after
            // MatchingSourceFiles has already read it for the query test.
            var items = MatchingSourceFiles(patterns, pathFilter, query)
                .Skip(Math.Max(0, skip))
                .Take(Math.Clamp(limit, 1, 100))
                .Select(path => new JsonObject
                {
                    ["path"] = path,
                    ["matches"] = query is null ? null : new JsonArray(Excerpts(File.ReadAllText(Path.Combine(Directory.GetCurrentDirectory(), path)), query, contextLines).Take(5).Select(static line => (JsonNode?)line).ToArray()),
                })
                .ToArray();
            return Task.FromResult(ToolListNode(items));
        }

        // Files matching the patterns and the path filter's patterns whose text holds the query (any file when there is none).
        private static IEnumerable<string> MatchingSourceFiles(string patterns, string pathFilter, string? query)
        {
            // A file must match both the patterns and the pathFilter patterns. A blank pathFilter
            // has no patterns, which gives an empty set, so then no file passes.
            var filter = SourceFiles(pathFilter).ToHashSet(StringComparer.Ordinal);
            return SourceFiles(patterns)
                .Where(filter.Contains)
                .Where(path => query is null || File.ReadAllText(Path.Combine(Directory.GetCurrentDirectory(), path)).Contains(query, StringComparison.OrdinalIgnoreCase));
        }

        // The lines around each line that holds the query.
        private static IEnumerable<string> Excerpts(string text, string query, int contextLines)
        {
            // The text is split on '\n' only, so in CRLF files a '\r' stays at the end of each
            // line.
            var lines = text.Split('\n');
            for (var i = 0; i < lines.Length; i++)
            {
                // Each matching line yields its own excerpt, so matches close together give
                // overlapping excerpts that repeat lines.
                if (lines[i].Contains(query, StringComparison.OrdinalIgnoreCase))
                {
                    var from = Math.Max(0, i - Math.Max(0, contextLines));
                    yield return $"{from + 1}: " + string.Join('\n', lines[from..Math.Min(lines.Length, i + Math.Max(0, contextLines) + 1)]);
                }
            }
        }

        /// <summary>Agent run traces of the advisory log, of one route (screen) when given.</summary>
        private Task<IReadOnlyList<DiagnosticsAdvisoryRecord>> FindSuccessfulRecipesAsync(string? screenId = null, CancellationToken cancellationToken = default)
        {
            // With no advisory log the result is an empty list. The route filter runs after the
            // log returns at most 100 records, so a screen can get fewer matches than the log
            // holds. Routes are compared ignoring case, and a null screenId keeps every record.
            IReadOnlyList<DiagnosticsAdvisoryRecord> records = advisoryLog is null
                ? []
                : advisoryLog.Query(new DiagnosticsAdvisoryQueryRequest(Source: "agent-run-trace", MaxRecords: 100)).Records
                    .Where(record => screenId is null || string.Equals(ReadString(record.Evidence, "route"), screenId, StringComparison.OrdinalIgnoreCase))
                    .ToArray();
            return Task.FromResult(records);
        }
    }
}
