using BrinoRex.AI.Abstractions;

namespace BrinoRex.AI.Runtime.Agents;

/// <summary>What an agent is doing right now.</summary>
public enum BrinoRexAgentActivityState
{
    Idle,
    Running,
    /// <summary>One of its runs waits for the user to approve a tool call.</summary>
    WaitingForApproval,
}

/// <summary>One agent's live state and the runs it has going.</summary>
public sealed record BrinoRexAgentStatus(string AgentId, BrinoRexAgentActivityState State, IReadOnlyList<string> ActiveRunIds);

/// <summary>Projects the orchestrator's runs and the pending approvals onto per-agent status.</summary>
public interface IBrinoRexAgentStatusProjector
{
    /// <summary>The status of every agent that has or had runs, one entry per agent.</summary>
    ValueTask<IReadOnlyList<BrinoRexAgentStatus>> SnapshotAsync(CancellationToken cancellationToken = default);
}

/// <summary>Which usage records to sum; an empty query takes every record.</summary>
public sealed record BrinoRexUsageQuery;

/// <summary>Tokens and cost summed over a group of usage records.</summary>
public sealed record BrinoRexUsageAggregate(string? AgentId, long InputTokens, long OutputTokens, decimal? CostUsd);

/// <summary>The resettable record of model usage per agent.</summary>
public interface IBrinoRexUsageLedger
{
    /// <summary>Raised after usage is recorded or reset.</summary>
    event Action? Changed;

    ValueTask<IReadOnlyList<BrinoRexUsageAggregate>> QueryAsync(BrinoRexUsageQuery query, CancellationToken cancellationToken = default);
}
