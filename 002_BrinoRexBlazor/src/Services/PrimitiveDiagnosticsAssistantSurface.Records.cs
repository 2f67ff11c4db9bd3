/*
 * Declares private immutable records nested in Surface that bundle intermediate results: a graph
 * with its success flag and error, a refreshed snapshot with its duration in milliseconds, a
 * resolved node, a drag destination with a failure result, and a scored node with its evidence.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using BrinoRex.AI.Abstractions;
using BrinoRex.Blazor.Components;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Services
{
    internal static partial class PrimitiveDiagnosticsAssistantSurface
    {
        private sealed partial class Surface : IBrinoRexToolRegistry, IBrinoRexToolExecutor,
            IPrimitiveDiagnosticsTaskOutcomeSource
        {
            private sealed record OperableGraph(
                bool Succeeded,
                string Error,
                JsonObject Page,
                List<JsonObject> Nodes,
                JsonObject Timing);
            private sealed record VerificationRefresh(JsonObject Snapshot, double DurationMs);
            private sealed record NodeResolution(JsonObject Node, bool Rebound, string RebindKind);
            private sealed record DragDestinationResolution(
                JsonObject Target,
                JsonObject Node,
                BrinoRexToolResult Failure);
            private sealed record NodeScore(JsonObject Node, int Score, JsonArray Evidence)
            {
                /// <summary>
                /// Starts the score with a fresh empty evidence array, so Evidence is never null
                /// when this overload is used.
                /// </summary>
                public NodeScore(JsonObject node, int score) : this(node, score, new JsonArray()) { }
            }
        }
    }
}
