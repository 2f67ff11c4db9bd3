/*
 * Declares two private immutable records nested in the workspace model: one holds optional
 * millisecond timings for a run's first tool and first diagnostics tool, the other groups run
 * lists with a status map keyed by string.
 */
using System;
using System.Collections.Generic;
using BrinoRex.AI.Abstractions;

namespace BrinoRex.Blazor.Presentation;

public sealed partial class SxAgentWorkspaceModel : SxComponentModel
{
    /// <summary>
    /// Each timing is a nullable long, so a missing measurement stays distinct from zero.
    /// </summary>
    private sealed record AgentRunEventTiming(
        string FirstToolName,
        long? TimeToFirstToolStartedMs,
        long? TimeToFirstToolCompletedMs,
        long? FirstToolActiveDurationMs,
        string FirstDiagnosticsToolName,
        long? TimeToFirstDiagnosticsToolStartedMs,
        long? TimeToFirstDiagnosticsToolCompletedMs,
        long? FirstDiagnosticsToolActiveDurationMs);

    private sealed record HistorySnapshot(
        IReadOnlyList<BrinoRexAgentRun> AllRuns,
        IReadOnlyList<BrinoRexAgentRun> History,
        IReadOnlyDictionary<string, BrinoRexAgentRunStatus> EffectiveStatuses)
    {
        /// <summary>
        /// One shared instance whose status map compares keys ordinally, so lookups are
        /// case-sensitive.
        /// </summary>
        public static readonly HistorySnapshot Empty = new(
            Array.Empty<BrinoRexAgentRun>(),
            Array.Empty<BrinoRexAgentRun>(),
            new Dictionary<string, BrinoRexAgentRunStatus>(StringComparer.Ordinal));
    }
}
