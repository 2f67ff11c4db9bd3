using System.Text;
using System.Text.Json.Nodes;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;

namespace BrinoRex.Blazor.Presentation;

/// <summary>
/// Live view model for one inspected agent team run: the orchestrator's run tree (root
/// team run → member runs, recursing into delegated teams), a merged timeline built from
/// the root run's replayed team events (member starts/completions, handoffs/delegations,
/// attributed to an agent), member avatars, and per-node expansion to inspect each member's own
/// individual events (reasoning / tool calls / messages / consumed app events). It refreshes
/// on each orchestrator <see cref="IBrinoRexAgentOrchestrator.RunCompleted"/> plus a short poll
/// while the tree is unknown or any node is still running (<see cref="BrinoRexAgentRunStatus.Running"/> or
/// <see cref="BrinoRexAgentRunStatus.Queued"/>).
/// </summary>
[SxAgentObject("Agent Team", Name = "agentTeam", Description = "Live agent team run monitor object.")]
public sealed class SxAgentTeamViewModel : SxComponentModel
{
    /// <summary>The tree expansion depth is bounded defensively even if a cycle slips through.</summary>
    public const int MaxTreeDepth = 8;

    private const int SummaryPreviewLength = 160;

    private readonly Dictionary<string, string?> _avatarCache = new(StringComparer.Ordinal);
    private readonly Dictionary<string, IReadOnlyList<BrinoRexAgentEvent>> _replays = new(StringComparer.Ordinal);
    private readonly Dictionary<string, BrinoRexAgentRunStatus> _replayStatuses = new(StringComparer.Ordinal);
    private readonly HashSet<string> _expanded = new(StringComparer.Ordinal);
    private readonly HashSet<string> _loadingReplays = new(StringComparer.Ordinal);
    private BrinoRex.AI.Abstractions.IBrinoRexAgentOrchestrator? _orchestrator;
    private IBrinoRexAgentDirectory? _directory;
    private int _loadVersion;

    /// <summary>The root team run id to inspect (set by the hosting component).</summary>
    [SxAgentIgnore("Input parameter aimed by the hosting component; the tree state itself is exposed via team-run-tree.")]
    public string? TargetParentRunId { get; set; }

    /// <summary>Liveness poll cadence while any run in the tree is still active.</summary>
    [SxAgentIgnore("Configuration knob for the liveness poll cadence; not business state.")]
    public TimeSpan RefreshInterval { get; set; } = TimeSpan.FromSeconds(5);

    [SxAgentIgnore("View availability gate — whether the orchestrator service is wired; not a meaningful agent-observable state.")]
    public bool HasOrchestrator => _orchestrator is not null;

    /// <summary>The inspected run tree; null while loading or when the run is unknown.</summary>
    public TeamRunNodeVm? Root { get; private set; }

    /// <summary>The merged, time-sorted timeline across all nodes.</summary>
    public IReadOnlyList<TeamTimelineEntryVm> Timeline { get; private set; } = Array.Empty<TeamTimelineEntryVm>();

    /// <summary>True while the root run is still running/queued.</summary>
    public bool IsLive => Root is not null && IsActive(Root.Run.Status);

    /// <summary>Text-projectable summary of the run tree the agent inspects (per level: agent → status).</summary>
    [SxAgentState("Tree of the inspected team run: the parent run's name and status, each member run (agent id, run id, status) per delegation level, and the count of team timeline events (member starts/completions, handoffs, delegations).", Name = "team-run-tree", Domain = "agent-team")]
    public string TreeSummary
    {
        get
        {
            var root = Root;
            if (root is null)
            {
                return string.IsNullOrWhiteSpace(TargetParentRunId)
                    ? "(no team run selected)"
                    : $"(run {TargetParentRunId} not found)";
            }
            var sb = new System.Text.StringBuilder();
            AppendNodeSummary(sb, root);
            sb.Append("; timeline events: ").Append(Timeline.Count);
            return sb.ToString();
        }
    }

    private static void AppendNodeSummary(StringBuilder builder, TeamRunNodeVm node)
    {
        // Separators go only between entries, so the summary never starts with "; ".
        if (builder.Length > 0)
        {
            builder.Append("; ");
        }
        // Depth is shown as that many '>' characters. For example, a depth-2 member reads ">>
        // agentId (run id, Status)", and the root has no prefix.
        builder.Append(new string('>', node.Depth)).Append(node.Depth > 0 ? " " : string.Empty)
            .Append(node.Run.AgentId ?? node.Run.Name ?? node.Run.RunId)
            .Append(" (run ").Append(node.Run.RunId).Append(", ").Append(node.Run.Status).Append(')');
        foreach (var child in node.Children)
        {
            AppendNodeSummary(builder, child);
        }
    }

    protected override async ValueTask OnInitializeAsync(
        SxPresentationModelContext context,
        CancellationToken cancellationToken)
    {
        _orchestrator = context.Services.GetService(typeof(BrinoRex.AI.Abstractions.IBrinoRexAgentOrchestrator))
            as BrinoRex.AI.Abstractions.IBrinoRexAgentOrchestrator;
        _directory = context.Services.GetService(typeof(IBrinoRexAgentDirectory)) as IBrinoRexAgentDirectory;

        if (_orchestrator is not null)
        {
            _orchestrator.RunCompleted += HandleRunCompleted;
            OnDispose(() => _orchestrator.RunCompleted -= HandleRunCompleted);

            var pollCts = new CancellationTokenSource();
            OnDispose(pollCts.Dispose);
            // Registered after Dispose, so Cancel runs first only if dispose callbacks run in
            // reverse order; otherwise the poll loop's delay sees a disposed token source.
            OnDispose(pollCts.Cancel);
            _ = PollWhileLiveAsync(pollCts.Token);
        }

        await RefreshAsync();
    }

    /// <summary>Polls while the tree is unknown or has an active root, so streamed-nothing start states still appear.</summary>
    private async Task PollWhileLiveAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested && !IsDisposed)
            {
                await Task.Delay(RefreshInterval, cancellationToken);
                // Keep polling while the root is missing (the run may not be listed yet) or still
                // running/queued; a finished tree is refreshed only through RunCompleted.
                if (Root is null || IsLive)
                {
                    await RefreshSafelyAsync();
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void HandleRunCompleted(BrinoRexAgentRun run)
    {
        // With no tree yet, any completed run triggers a refresh, since membership cannot be
        // checked. Otherwise it refreshes only for the target run, a run already in the tree, or a
        // new child of a run in the tree.
        if (Root is null
            || string.Equals(run.RunId, TargetParentRunId, StringComparison.Ordinal)
            || ContainsRun(Root, run.RunId)
            || (run.ParentRunId is not null && ContainsRun(Root, run.ParentRunId)))
        {
            // Fire-and-forget; RefreshSafelyAsync swallows every exception so the event handler
            // never faults the orchestrator.
            _ = RefreshSafelyAsync();
        }
    }

    private static bool ContainsRun(TeamRunNodeVm node, string runId)
    {
        if (string.Equals(node.Run.RunId, runId, StringComparison.Ordinal))
        {
            return true;
        }
        foreach (var child in node.Children)
        {
            if (ContainsRun(child, runId))
            {
                return true;
            }
        }
        return false;
    }

    private async Task RefreshSafelyAsync()
    {
        try
        {
            await RefreshAsync();
        }
        catch
        {
        }
    }

    /// <summary>Rebuilds the tree + timeline from the orchestrator (no-op without an orchestrator).</summary>
    public async Task RefreshAsync()
    {
        // Without a target id, nothing is loaded and the existing Root and Timeline are left
        // unchanged.
        if (_orchestrator is null || string.IsNullOrWhiteSpace(TargetParentRunId))
        {
            return;
        }
        // Each refresh takes a new version; after the awaits, only the most recent refresh may
        // publish, so a slow older load cannot overwrite a newer tree or timeline.
        var version = Interlocked.Increment(ref _loadVersion);

        var rootRun = await _orchestrator.GetRunAsync(TargetParentRunId);
        TeamRunNodeVm? root = null;
        IReadOnlyList<TeamTimelineEntryVm> timeline = Array.Empty<TeamTimelineEntryVm>();
        if (rootRun is not null)
        {
            var allRuns = await _orchestrator.ListRunsAsync();
            var childIndex = BuildChildIndex(allRuns);
            root = await BuildNodeAsync(rootRun, childIndex, new HashSet<string>(StringComparer.Ordinal), depth: 0);
            // The timeline comes only from the root run's replay; member runs' own events appear
            // only when their node is expanded.
            timeline = ParseTimeline(await _orchestrator.ReplayAsync(TargetParentRunId));
        }

        // Discard this result if another refresh started meanwhile or the model was disposed
        // during the awaits.
        if (version != Volatile.Read(ref _loadVersion) || IsDisposed)
        {
            return;
        }

        Root = root;
        Timeline = timeline;
        NotifyChanged();

        // Refresh expanded nodes that are still active or may have gone stale since they were opened.
        if (root is not null)
        {
            // Snapshot the set, because a toggle can change it while replays are awaited in this
            // loop.
            foreach (var runId in _expanded.ToArray())
            {
                var node = FindNode(root, runId);
                // Reload when the run is still active, or when its status differs from the one
                // recorded at the last replay load. A node never loaded reads back the default
                // status, so it reloads whenever its status is not that default.
                if (node is not null && (IsActive(node.Run.Status)
                    || _replayStatuses.GetValueOrDefault(runId) != node.Run.Status))
                {
                    await LoadReplayAsync(node.Run);
                }
            }
        }
    }

    private static Dictionary<string, List<BrinoRexAgentRun>> BuildChildIndex(IReadOnlyList<BrinoRexAgentRun> runs)
    {
        var index = new Dictionary<string, List<BrinoRexAgentRun>>(StringComparer.Ordinal);
        foreach (var run in runs)
        {
            // Runs without a parent are roots and are never indexed as children.
            if (string.IsNullOrWhiteSpace(run.ParentRunId))
            {
                continue;
            }
            if (!index.TryGetValue(run.ParentRunId!, out var list))
            {
                index[run.ParentRunId!] = list = new List<BrinoRexAgentRun>();
            }
            list.Add(run);
        }
        foreach (var list in index.Values)
        {
            // Siblings are ordered by start time, so the tree lists members in the order they
            // started.
            list.Sort((a, b) => a.StartedAt.CompareTo(b.StartedAt));
        }
        return index;
    }

    private async Task<TeamRunNodeVm> BuildNodeAsync(
        BrinoRexAgentRun run,
        Dictionary<string, List<BrinoRexAgentRun>> childIndex,
        HashSet<string> visited,
        int depth)
    {
        // The shared visited set cuts cycles and also makes a run reachable through two parents
        // appear only under the first one built. Depth stops at MaxTreeDepth, so a node at depth 8
        // is shown without its children.
        visited.Add(run.RunId);
        var children = new List<TeamRunNodeVm>();
        if (depth < MaxTreeDepth && childIndex.TryGetValue(run.RunId, out var kids))
        {
            foreach (var kid in kids)
            {
                if (visited.Contains(kid.RunId))
                {
                    continue;
                }
                children.Add(await BuildNodeAsync(kid, childIndex, visited, depth + 1));
            }
        }
        var avatar = await ResolveAvatarAsync(run.AgentId);
        return new TeamRunNodeVm(run, avatar, children, depth);
    }

    private static TeamRunNodeVm? FindNode(TeamRunNodeVm node, string runId)
    {
        if (string.Equals(node.Run.RunId, runId, StringComparison.Ordinal))
        {
            return node;
        }
        foreach (var child in node.Children)
        {
            var found = FindNode(child, runId);
            if (found is not null)
            {
                return found;
            }
        }
        return null;
    }

    private async ValueTask<string?> ResolveAvatarAsync(string? agentId)
    {
        if (string.IsNullOrWhiteSpace(agentId))
        {
            return null;
        }
        if (_avatarCache.TryGetValue(agentId, out var cached))
        {
            return cached;
        }
        string? avatar = null;
        if (_directory is not null)
        {
            try
            {
                var definition = await _directory.GetAsync(agentId);
                avatar = definition?.AvatarEmoji;
            }
            catch
            {
            }
        }
        // Null results and lookup failures are cached too, so an agent with no avatar or a failing
        // directory is queried only once per model.
        return _avatarCache[agentId] = avatar;
    }

    private static IReadOnlyList<TeamTimelineEntryVm> ParseTimeline(IReadOnlyList<BrinoRexAgentEvent> events)
    {
        List<TeamTimelineEntryVm>? entries = null;
        foreach (var rawEvent in events)
        {
            // Only app-activity events in the "team" category form the timeline; the root run's
            // other events are skipped.
            if (rawEvent is not BrinoRexAgentAppActivityEvent activity || activity.Category != "team")
            {
                continue;
            }
            var payload = activity.Data as JsonObject;
            // The payload's "phase" wins, and the activity summary is the fallback. Phase may
            // still be null if both are missing.
            var phase = ReadString(payload, "phase") ?? activity.Summary;
            (entries ??= []).Add(new TeamTimelineEntryVm(
                activity.Timestamp,
                phase)
            {
                AgentId = ReadString(payload, "agentId"),
                AgentName = ReadString(payload, "agentName"),
                RunId = ReadString(payload, "runId"),
                From = ReadString(payload, "from"),
                To = ReadString(payload, "to"),
                Reason = ReadString(payload, "reason"),
                Round = ReadInt(payload, "round"),
                Accepted = ReadBool(payload, "accepted"),
                Delegated = ReadBool(payload, "delegated") ?? false,
                WorkItemId = ReadString(payload, "workItemId"),
                Output = Truncate(ReadString(payload, "output")),
            });
        }
        // Without any team events this returns the shared empty array, and no list is allocated.
        return entries ?? (IReadOnlyList<TeamTimelineEntryVm>)Array.Empty<TeamTimelineEntryVm>();
    }

    private static string? ReadString(JsonObject? payload, string name) =>
        (payload?[name] as JsonValue)?.TryGetValue(out string? value) == true ? value : null;

    private static int? ReadInt(JsonObject? payload, string name) =>
        (payload?[name] as JsonValue)?.TryGetValue(out int value) == true ? value : null;

    private static bool? ReadBool(JsonObject? payload, string name) =>
        (payload?[name] as JsonValue)?.TryGetValue(out bool value) == true ? value : null;

    private static string? Truncate(string? text)
    {
        // Null, empty and whitespace-only text is returned unchanged, without trimming.
        if (string.IsNullOrWhiteSpace(text))
        {
            return text;
        }
        // Line breaks become spaces so the preview stays on one line. For example, a 200-character
        // output keeps its first 160 characters and gets "…", 161 in all.
        var normalized = text.ReplaceLineEndings(" ").Trim();
        return normalized.Length <= SummaryPreviewLength
            ? normalized
            : normalized[..SummaryPreviewLength] + "…";
    }

    /// <summary>True when the tree node is expanded (its replay is/was loaded).</summary>
    public bool IsExpanded(string runId) => _expanded.Contains(runId);

    /// <summary>True while that node's replay is being loaded.</summary>
    public bool IsNodeLoading(string runId) => _loadingReplays.Contains(runId);

    /// <summary>The replayed individual events (reasoning/tools/messages/app events) of an expanded node.</summary>
    public IReadOnlyList<BrinoRexAgentEvent> GetReplay(string runId) => _replays.GetValueOrDefault(runId) ?? Array.Empty<BrinoRexAgentEvent>();

    /// <summary>The latest assistant text (final output) of a node's replay, or null when not loaded/none.</summary>
    public string? GetFinalTextPreview(string runId)
    {
        var replay = _replays.GetValueOrDefault(runId);
        if (replay is null)
        {
            return null;
        }
        string? final = null;
        foreach (var replayEvent in replay)
        {
            // The last qualifying event wins, so the preview shows the most recent assistant text.
            if (replayEvent is BrinoRexAgentMessageCompletedEvent completed
                && completed.Message?.Role == BrinoRexAgentRole.Assistant)
            {
                final = completed.Message.Content;
            }
            else if (replayEvent is BrinoRexAgentTurnCompletedEvent turn)
            {
                // A turn result without a message keeps the earlier assistant text rather than
                // clearing it.
                final = turn.Result.Message?.Content ?? final;
            }
        }
        return Truncate(final);
    }

    /// <summary>Toggles one tree node and loads (or reloads live) its individual-event replay.</summary>
    public async Task ToggleNodeAsync(string runId)
    {
        // If Add fails, the node was already expanded, so this call collapses it. Its cached
        // replay is kept, so expanding a finished node again needs no reload.
        if (!_expanded.Add(runId))
        {
            _expanded.Remove(runId);
            NotifyChanged();
            return;
        }
        NotifyChanged();

        var root = Root;
        if (root is null)
        {
            return;
        }
        var node = FindNode(root, runId);
        if (node is null)
        {
            return;
        }
        // Replays loaded after a run finished are reused; active runs, or runs whose status moved
        // on since their replay was loaded, are reloaded on expand to catch new events.
        if (!_replays.ContainsKey(runId) || IsActive(node.Run.Status)
            || _replayStatuses.GetValueOrDefault(runId) != node.Run.Status)
        {
            await LoadReplayAsync(node.Run);
        }
    }

    private async Task LoadReplayAsync(BrinoRexAgentRun run)
    {
        // At most one replay load per run at a time; a second request while one is running returns
        // at once without waiting.
        if (_orchestrator is null || !_loadingReplays.Add(run.RunId))
        {
            return;
        }
        NotifyChanged();
        try
        {
            var events = await _orchestrator.ReplayAsync(run.RunId);
            _replays[run.RunId] = events;
            // The status at load time is recorded so RefreshAsync can detect that the run moved on
            // since then.
            _replayStatuses[run.RunId] = run.Status;
        }
        catch
        {
        }
        finally
        {
            _loadingReplays.Remove(run.RunId);
            NotifyChanged();
        }
    }

    private static bool IsActive(BrinoRexAgentRunStatus status) =>
        status is BrinoRex.AI.Abstractions.BrinoRexAgentRunStatus.Running or BrinoRex.AI.Abstractions.BrinoRexAgentRunStatus.Queued;

    /// <summary>One member/child run in the inspected team tree (recursing for delegated teams).</summary>
    public sealed record TeamRunNodeVm(
        BrinoRexAgentRun Run,
        string? AvatarEmoji,
        IReadOnlyList<TeamRunNodeVm> Children,
        int Depth);

    /// <summary>One merged-timeline entry (team orchestration events from any node, attributed to an agent).</summary>
    public sealed record TeamTimelineEntryVm(
        DateTimeOffset Timestamp,
        string Phase)
    {
        public string? AgentId { get; init; }
        public string? AgentName { get; init; }
        public string? RunId { get; init; }
        public string? From { get; init; }
        public string? To { get; init; }
        public string? Reason { get; init; }
        public int? Round { get; init; }
        public bool? Accepted { get; init; }
        public bool Delegated { get; init; }
        public string? WorkItemId { get; init; }
        public string? Output { get; init; }
    }
}
