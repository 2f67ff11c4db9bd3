/*
 * Routes the assistant's tool calls to the diagnostics surface's own tools. Calls to
 * syntheticgraph__ tools go to an inner executor instead, and only when live object mutations are
 * allowed. ExecuteAsync reads typed arguments from the call's JSON object, picks a handler by name
 * and wraps the returned JSON in a tool result. Graph search results also carry the preparation
 * audit. Recipe lookup ranks cached recipes against a task and pages through them.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor.Services;

internal static partial class PrimitiveDiagnosticsAssistantSurface
{
    private sealed partial class Surface : IBrinoRexToolRegistry, IBrinoRexToolExecutor, IPrimitiveDiagnosticsTaskOutcomeSource
    {
        /// <summary>
        /// Unknown names fall through to ExecuteTrackedAsync. After dispatch, a result with an
        /// empty Id is copied with the call's Id and ToolName, and a result that already has an Id
        /// is returned unchanged. get_runtime_source_file passes its path filter to ReadSourceAsync
        /// as both the allowed pattern and the filter, with skip 0 and limit 1, so it asks for a
        /// single file.
        /// </summary>
        public async ValueTask<BrinoRexToolResult> ExecuteAsync(BrinoRexToolCall call, CancellationToken cancellationToken = default)
        {
            // A missing or non-object Arguments node becomes an empty object, so every argument
            // reader falls back to its default, for example limit 80 for find_graph_nodes.
            var arguments = call.Arguments as JsonObject ?? new JsonObject();
            var name = call.Name.Trim();
            // The preparation is fetched before routing on every call, including syntheticgraph__
            // calls that return early. Only find_graph_nodes and browse_graph_nodes put it into
            // their output.
            var preparation = TakePreparation();
            // This prefix check ignores case, unlike the exact name match below, so
            // "SyntheticGraph__x" still takes this route.
            if (name.StartsWith("syntheticgraph__", StringComparison.OrdinalIgnoreCase))
            {
                // Both conditions are needed. With mutations disallowed, even a configured inner
                // executor is bypassed and the call gets an error result rather than an exception.
                if (allowLiveObjectMutations && _innerExecutor is not null)
                    return await _innerExecutor.ExecuteAsync(call, cancellationToken);
                return BrinoRexToolResult.FromError("Mutable graph tools are unavailable in this primitive diagnostics task.");
            }

            // Tool names are matched exactly and case-sensitively after trimming; every other name
            // goes to the surface's own tools. For the source readers, pathFilter takes priority
            // over filePattern, and excerptMode over mode.
            var result = name switch
            {
                "list_available_ui_tools" => BrinoRexToolResult.FromJson(ApplyList(await ListToolsAsync(
                    StringArg(arguments, "query"),
                    IntArg(arguments, "skip", 0),
                    IntArg(arguments, "limit", 80),
                    BoolArg(arguments, "includeSchema", true),
                    cancellationToken))),
                "find_graph_nodes" => BrinoRexToolResult.FromJson(ApplyGraph(preparation, await FindNodesAsync(
                    StringArg(arguments, "scope"),
                    StringArg(arguments, "role"),
                    StringArg(arguments, "kind"),
                    StringArg(arguments, "query"),
                    IntArg(arguments, "limit", 80),
                    IntArg(arguments, "skip", 0),
                    BoolArg(arguments, "includeDisabled", false),
                    cancellationToken))),
                "browse_graph_nodes" => BrinoRexToolResult.FromJson(ApplyGraph(preparation, BrowseNodesWithFallback(
                    StringArg(arguments, "scope"),
                    StringArg(arguments, "role"),
                    StringArg(arguments, "kind"),
                    StringArg(arguments, "query"),
                    IntArg(arguments, "limit", 120),
                    IntArg(arguments, "skip", 0),
                    BoolArg(arguments, "includeDisabled", false), cancellationToken))),
                "get_current_ui_graph_text" => BrinoRexToolResult.FromJson(await GetGraphTextAsync(
                    StringArg(arguments, "format"),
                    IntArg(arguments, "maxDepth", 32),
                    BoolArg(arguments, "includeProperties", true),
                    cancellationToken)),
                "get_runtime_source_tree" => BrinoRexToolResult.FromJson(await GetSourceTreeAsync(cancellationToken)),
                "search_runtime_source_xaml" => BrinoRexToolResult.FromJson(await ReadSourceAsync("*.xaml,*.axaml", StringArg(arguments, "pathFilter") ?? StringArg(arguments, "filePattern") ?? "*.xaml,*.axaml", BoolArg(arguments, "changedOnly", false), IntArg(arguments, "skip", 0), IntArg(arguments, "limit", 12), IntArg(arguments, "maxCharsPerFile", 100_000), IntArg(arguments, "contextLines", 28), StringArg(arguments, "excerptMode") ?? StringArg(arguments, "mode"), StringArg(arguments, "query"), cancellationToken)),
                "search_runtime_source_code" => BrinoRexToolResult.FromJson(await ReadSourceAsync("*.cs", StringArg(arguments, "pathFilter") ?? StringArg(arguments, "filePattern") ?? "*.cs", BoolArg(arguments, "changedOnly", false), IntArg(arguments, "skip", 0), IntArg(arguments, "limit", 12), IntArg(arguments, "maxCharsPerFile", 100_000), IntArg(arguments, "contextLines", 28), StringArg(arguments, "excerptMode") ?? StringArg(arguments, "mode"), StringArg(arguments, "query"), cancellationToken)),
                "search_runtime_source_files" => BrinoRexToolResult.FromJson(await SearchSourceAsync("*.xaml,*.axaml,*.cs,*.csproj,*.sln,*.json,*.md", StringArg(arguments, "pathFilter") ?? StringArg(arguments, "filePattern") ?? "*.xaml,*.axaml,*.cs", BoolArg(arguments, "changedOnly", false), IntArg(arguments, "skip", 0), IntArg(arguments, "limit", 20), IntArg(arguments, "contextLines", 6), StringArg(arguments, "query"), cancellationToken)),
                "get_runtime_source_file" => BrinoRexToolResult.FromJson(await ReadSourceAsync(StringArg(arguments, "pathFilter") ?? StringArg(arguments, "filePattern") ?? "*", StringArg(arguments, "pathFilter") ?? StringArg(arguments, "filePattern") ?? "*", BoolArg(arguments, "changedOnly", false), 0, 1, IntArg(arguments, "maxChars", 200_000), IntArg(arguments, "contextLines", 40), StringArg(arguments, "excerptMode") ?? StringArg(arguments, "mode"), StringArg(arguments, "query"), cancellationToken)),
                "find_graph_recipes_for_task" => BrinoRexToolResult.FromJson(ApplyList(await FindGraphRecipesForTaskAsync(StringArg(arguments, "task") ?? StringArg(arguments, "goal") ?? StringArg(arguments, "query"), StringArg(arguments, "screenId"), BoolArg(arguments, "includeFailed", false), IntArg(arguments, "skip", 0), IntArg(arguments, "limit", 20), cancellationToken))),
                "get_graph_text" => BrinoRexToolResult.FromJson(await GetCompactGraphTextAsync(StringArg(arguments, "scope"), IntArg(arguments, "maxDepth", 2), BoolArg(arguments, "includeProperties", false), IntArg(arguments, "propertyMaxChars", 180), IntArg(arguments, "maxChars", 24_000), IntArg(arguments, "skip", 0), IntArg(arguments, "limit", 1), cancellationToken)),
                _ => await ExecuteTrackedAsync(call, cancellationToken),
            };
            // The JSON-built results answer this call.
            return result.Id.Length == 0 ? result with { Id = call.Id, ToolName = call.ToolName } : result;
        }

        /// <summary>
        /// The caller reads the task text from task, then goal, then query. A blank task or screen
        /// id becomes null. With no task, every recipe that passes the success filter is kept; with
        /// a task, only recipes scoring above zero remain. Equal scores are ordered by higher
        /// Sequence first. Skip is clamped to 0..10,000 and limit to 1..50, so skip -3 with limit
        /// 200 returns up to the first 50 ranked recipes.
        /// </summary>
        private async Task<JsonObject> FindGraphRecipesForTaskAsync(string? task, string? screenId, bool includeFailed, int skip, int limit, CancellationToken cancellationToken)
        {
            var normalizedTask = string.IsNullOrWhiteSpace(task) ? null : task.Trim();
            var normalizedScreenId = string.IsNullOrWhiteSpace(screenId) ? null : screenId.Trim();
            // Only the screen filter is applied here. The task is applied afterwards through
            // ScoreRecipe, and records that RecipeSucceeded rejects are dropped unless
            // includeFailed is set.
            var matches = await FindSuccessfulRecipesAsync(screenId: normalizedScreenId, cancellationToken: cancellationToken);
            var ranked = matches
                .Where(record => includeFailed || RecipeSucceeded(record.Evidence))
                .Select(record => new { Record = record, Score = ScoreRecipe(record, normalizedTask) })
                .Where(candidate => normalizedTask is null || candidate.Score > 0)
                .OrderByDescending(candidate => candidate.Score)
                .ThenByDescending(candidate => candidate.Record.Sequence)
                .Skip(Math.Clamp(skip, 0, 10_000))
                .Take(Math.Clamp(limit, 1, 50))
                .Select(candidate => CompactCachedRecipe(candidate.Record, candidate.Score))
                .ToArray();
            return ToolListNode(ranked);
        }

        /// <summary>
        /// Returns the node unchanged, because list results carry no preparation audit.
        /// </summary>
        private static JsonObject ApplyList(JsonObject node)
            => node;

        /// <summary>
        /// Works on a deep clone, so the handler's node is left untouched. A non-null preparation
        /// is stored under "preparation", replacing any key of that name; a null one leaves the
        /// clone as it was.
        /// </summary>
        private static JsonObject ApplyGraph(PreparationAudit? preparation, JsonObject node)
        {
            var result = node.DeepClone().AsObject();
            if (preparation is not null)
                result["preparation"] = preparation.ToJson();
            return result;
        }
    }
}
