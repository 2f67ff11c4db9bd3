using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;

namespace BrinoRex.Blazor.Presentation;

/// <summary>
/// Human judgement surface over one work item (review verdicts + intervention resolutions).
/// Deliberately NOT an agent target: an agent must never accept its own work or answer its own
/// intervention requests — the judgement belongs to the human (threat-model red line, same
/// discipline as SxAgentReviewQueueModel).
/// </summary>
[SxAgentIgnore("Human judgement surface over one work item (review verdicts + intervention resolutions). "
    + "Deliberately NOT an agent target: an agent must never accept its own work or answer its own "
    + "intervention requests — the judgement belongs to the human (threat-model red line, same "
    + "discipline as SxAgentReviewQueueModel).")]
public sealed class SxAgentMissionViewModel : SxComponentModel
{
    /// <summary>Kind of trigger behind one run of the story (initial / rework / follow-up).</summary>
    public enum MissionRunKind
    {
        /// <summary>The first run of the story.</summary>
        Initial,

        /// <summary>A run joined to a failed review attempt.</summary>
        Rework,

        /// <summary>A run joined to a resolved intervention.</summary>
        FollowUp,

        /// <summary>A run with no recorded trigger.</summary>
        Run,
    }

    /// <summary>One entry in the mission rail.</summary>
    public sealed record MissionRunVm(string RunId, MissionRunKind Kind, int Ordinal);

    /// <summary>
    /// Resolved only in OnInitializeAsync; null means no orchestrator service, and then no events
    /// are replayed.
    /// </summary>
    private IBrinoRexAgentOrchestrator? _orchestrator;
    /// <summary>
    /// Resolved only when an orchestrator exists, so HasWorkboard being true also means
    /// _orchestrator is set.
    /// </summary>
    private IBrinoRexAgentWorkboard? _workboard;

    /// <summary>
    /// Holds only non-empty drafts, keyed by intervention id with ordinal comparison; a missing key
    /// reads as an empty draft.
    /// </summary>
    private readonly Dictionary<string, string> _interventionDrafts = new(StringComparer.Ordinal);

    /// <summary>
    /// Bumped by every RefreshAsync. A load whose number is no longer current drops its result, so
    /// the latest call wins.
    /// </summary>
    private int _loadVersion;
    /// <summary>
    /// Same latest-wins rule as _loadVersion, applied to event replays.
    /// </summary>
    private int _eventsVersion;
    /// <summary>
    /// True only while the user has chosen a run other than the latest one. RefreshAsync then keeps
    /// that choice instead of following new runs.
    /// </summary>
    private bool _selectionPinned;

    /// <summary>Work item to govern. Null → no backing item.</summary>
    public string? TargetWorkItemId { get; set; }

    /// <summary>True once a backing workboard has been wired.</summary>
    public bool HasWorkboard => _workboard is not null;

    /// <summary>The item itself, null when unknown.</summary>
    public BrinoRexAgentWorkItem? Item { get; private set; }

    /// <summary>Mission rail, one entry per run id in execution order; empty when the item is unknown or has no run yet.</summary>
    public IReadOnlyList<MissionRunVm> Runs { get; private set; } = Array.Empty<MissionRunVm>();

    /// <summary>Run id whose outputs (cockpit run + receipt) the console shows; null when the item has no run yet.</summary>
    public string? SelectedRunId { get; private set; }

    /// <summary>Run events replayed for <see cref="SelectedRunId"/>; empty until the first load and after a selection change.</summary>
    public IReadOnlyList<BrinoRexAgentEvent> SelectedRunEvents { get; private set; } = Array.Empty<BrinoRexAgentEvent>();

    /// <summary>Status of <see cref="SelectedRunId"/>'s run when known from the orchestrator; null before its first load.</summary>
    public BrinoRexAgentRunStatus? SelectedRunStatus { get; private set; }

    /// <summary>True while an events replay is in flight.</summary>
    public bool IsLoadingEvents { get; private set; }

    /// <summary>GUARD-15 poll interval while the item or its selected run is active (defaults to 5 s).</summary>
    public TimeSpan RefreshInterval { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>True while a judgement action is in flight.</summary>
    public bool IsBusy { get; private set; }

    /// <summary>
    /// Message from the last failed foreground action or replay; a successful judgement action
    /// clears it.
    /// </summary>
    public string? LastError { get; private set; }

    public string RejectReason { get; private set; } = string.Empty;

    /// <summary>True iff the selected run id equals the item's last run id (false while the item or run is unknown).</summary>
    public bool IsSelectedRunLatest => Item?.RunIds is { Count: > 0 } ids
        && string.Equals(SelectedRunId, ids[^1], StringComparison.Ordinal);

    /// <summary>True when a GUARD-15 poll still makes sense for the selected run: the status from the last replay when known, else item active && selected = latest.</summary>
    public bool IsSelectedRunActive => SelectedRunStatus is { } status
        ? status is BrinoRexAgentRunStatus.Ready or BrinoRexAgentRunStatus.Running
        : Item?.Status == BrinoRexWorkItemStatus.Active && IsSelectedRunLatest;

    /// <summary>True iff the item can be judged right now (awaiting the Human review stage).</summary>
    public bool CanJudge => Item?.Status == BrinoRexWorkItemStatus.AwaitingReview
        && Item.ReviewStage is BrinoRexWorkItemReviewStage.Human or BrinoRexWorkItemReviewStage.Both;

    /// <summary>True iff Accept can fire right now: judgeable, not busy.</summary>
    public bool CanAccept => CanJudge && !IsBusy;

    /// <summary>True iff Reject can fire right now: judgeable, not busy, a reason is present.</summary>
    public bool CanReject => CanJudge && !IsBusy
        && !string.IsNullOrWhiteSpace(RejectReason);

    /// <summary>
    /// Subscribes before the first load, so a change that lands while that load is in flight still
    /// triggers a refresh.
    /// </summary>
    protected override async ValueTask OnInitializeAsync(SxPresentationModelContext context, CancellationToken cancellationToken)
    {
        _orchestrator = context.Services.GetService<IBrinoRexAgentOrchestrator>();
        if (_orchestrator is not null)
        {
            _workboard = context.Services.GetService<IBrinoRexAgentWorkboard>();
        }

        if (_workboard is not null)
        {
            _workboard.Changed += HandleWorkboardChanged;
            OnDispose(() => _workboard.Changed -= HandleWorkboardChanged);
        }

        if (_orchestrator is not null)
        {
            _orchestrator.RunCompleted += HandleRunCompleted;
            OnDispose(() => _orchestrator.RunCompleted -= HandleRunCompleted);
        }

        if (_workboard is not null)
        {
            var cts = new CancellationTokenSource();
            OnDispose(cts.Dispose);
            OnDispose(cts.Cancel);
            // Fire-and-forget. The loop catches only cancellation; RefreshSafelyAsync swallows
            // every other failure.
            _ = PollWhileActiveAsync(cts.Token);
        }

        await RefreshAsync();
    }

    private async Task PollWhileActiveAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested && !IsDisposed)
            {
                await Task.Delay(RefreshInterval, cancellationToken);
                // Keeps polling while the item is still unknown. A settled item whose selected run
                // is finished is not re-read.
                if (Item is null || IsItemActive(Item!) || IsSelectedRunActive)
                {
                    await RefreshSafelyAsync();
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Component disposed.
        }
    }

    private static bool IsItemActive(BrinoRexAgentWorkItem item) => item.Status
        is BrinoRexWorkItemStatus.Queued or BrinoRexWorkItemStatus.Active;

    private void HandleWorkboardChanged(BrinoRexAgentWorkItem item)
    {
        if (string.Equals(item.WorkItemId, TargetWorkItemId, StringComparison.Ordinal))
        {
            _ = RefreshSafelyAsync();
        }
    }

    private void HandleRunCompleted(BrinoRexAgentRun run)
    {
        if (Item is { } item
            && item.RunIds.Contains(run.RunId, StringComparer.Ordinal))
        {
            _ = RefreshSafelyAsync();
        }
    }

    /// <summary>
    /// Used by the poll and the event handlers, whose tasks nobody awaits; a failure leaves the
    /// last snapshot in place.
    /// </summary>
    private async Task RefreshSafelyAsync()
    {
        try
        {
            await RefreshAsync();
        }
        catch
        {
            // Transient replay/load failure: keep last snapshot, no toast.
        }
    }

    /// <summary>Re-reads the item, rebuilds the mission rail, keeps a pinned selection, and loads the selected run's events.</summary>
    public async Task RefreshAsync()
    {
        if (_workboard is null || string.IsNullOrWhiteSpace(TargetWorkItemId))
        {
            return;
        }

        // Several refreshes can overlap (poll, both events, actions). Only the one started last
        // publishes its result.
        var version = Interlocked.Increment(ref _loadVersion);
        var item = await _workboard.GetAsync(TargetWorkItemId!);
        if (version != Volatile.Read(ref _loadVersion) || IsDisposed)
        {
            return;
        }

        Item = item;
        Runs = BuildRuns(item);

        var latestRunId = item?.RunIds is { Count: > 0 } runIds ? runIds[^1] : null;
        var previousSelection = SelectedRunId;
        // The selection follows the latest run unless it is pinned and its run id still exists on
        // the item. A missing item also resets it.
        if (SelectedRunId is null
            || item is null
            || !item.RunIds.Contains(SelectedRunId, StringComparer.Ordinal)
            || !_selectionPinned)
        {
            SelectedRunId = latestRunId;
            _selectionPinned = false;
        }

        // Notifies before the replay, so the rail and item show up without waiting for the events.
        NotifyChanged();

        var selectionChanged = !string.Equals(previousSelection, SelectedRunId, StringComparison.Ordinal);
        // A finished run that is still selected and already has events is not replayed again.
        if (SelectedRunId is not null && (selectionChanged || IsSelectedRunActive || SelectedRunEvents.Count == 0))
        {
            // Selection unchanged means this is a routine refresh, so a replay error is not
            // surfaced.
            await LoadSelectedRunEventsAsync(background: !selectionChanged);
        }
    }

    /// <summary>
    /// Every run id is on the rail in the order the orchestrator started it. The initial run gets
    /// no trigger; a later run is joined by timestamp to the work item's record of the failed
    /// review attempt or the resolved intervention that launched it (follow-up-plan interventions
    /// are skipped), standing as <c>Run N</c> when no record is left for it.
    /// </summary>
    private static IReadOnlyList<MissionRunVm> BuildRuns(BrinoRexAgentWorkItem? item)
    {
        if (item is null || item.RunIds.Count == 0)
        {
            return Array.Empty<MissionRunVm>();
        }

        var triggers = new List<(DateTimeOffset At, bool Rework)>();
        foreach (var attempt in item.Attempts)
        {
            if (!attempt.Passed)
            {
                triggers.Add((attempt.At, Rework: true));
            }
        }

        foreach (var intervention in item.Interventions)
        {
            // Follow-up-plan resolutions revive no run, so they must not advance the timestamp join below.
            if (intervention.Status == BrinoRexWorkItemInterventionStatus.Resolved
                && intervention.Kind != BrinoRexWorkItemInterventionKind.FollowUpPlan
                && intervention.ResolvedAt is { } resolvedAt)
            {
                triggers.Add((resolvedAt, Rework: false));
            }
        }

        // List.Sort is not stable, so triggers with equal timestamps may come in either order.
        triggers.Sort((a, b) => a.At.CompareTo(b.At));

        var runs = new List<MissionRunVm>(item.RunIds.Count);
        var reworks = 0;
        var followUps = 0;
        // The join is positional: the n-th later run takes the n-th trigger by time. Example: runs
        // r0..r3, one failed attempt at t1, one passed attempt (skipped), one resolution at t2 >
        // t1. This gives r0 Initial 0, r1 Rework 1, r2 FollowUp 1, r3 Run 4.
        for (var index = 0; index < item.RunIds.Count; index++)
        {
            if (index == 0)
            {
                runs.Add(new MissionRunVm(item.RunIds[0], MissionRunKind.Initial, Ordinal: 0));
            }
            else if (index - 1 < triggers.Count)
            {
                runs.Add(triggers[index - 1].Rework
                    ? new MissionRunVm(item.RunIds[index], MissionRunKind.Rework, Ordinal: ++reworks)
                    : new MissionRunVm(item.RunIds[index], MissionRunKind.FollowUp, Ordinal: ++followUps));
            }
            else
            {
                // Unlike Rework and FollowUp, which count per kind, this ordinal is the run's
                // 1-based position.
                runs.Add(new MissionRunVm(item.RunIds[index], MissionRunKind.Run, Ordinal: index + 1));
            }
        }

        return runs;
    }

    /// <summary>Selects a run for the console to show and replays it. Ids outside the item's runs (or blank) are ignored; selecting the already-selected run only updates its pinning.</summary>
    public async Task SelectRunAsync(string runId)
    {
        if (string.IsNullOrWhiteSpace(runId) || Item?.RunIds is not { } runIds || !runIds.Contains(runId, StringComparer.Ordinal))
        {
            return;
        }

        // Picking the latest run unpins, so later runs are followed again. This runs even when the
        // run is already selected.
        _selectionPinned = !string.Equals(runId, Item!.RunIds[^1], StringComparison.Ordinal);
        if (string.Equals(SelectedRunId, runId, StringComparison.Ordinal))
        {
            return;
        }

        SelectedRunId = runId;
        // Cleared before the replay, so the previous run's events never show under the new id. A
        // null status makes IsSelectedRunActive fall back to the item's state.
        SelectedRunEvents = Array.Empty<BrinoRexAgentEvent>();
        SelectedRunStatus = null;
        NotifyChanged();
        await LoadSelectedRunEventsAsync();
    }

    private async Task LoadSelectedRunEventsAsync(bool background = false)
    {
        if (_orchestrator is null || SelectedRunId is not { } runId)
        {
            SelectedRunEvents = Array.Empty<BrinoRexAgentEvent>();
            SelectedRunStatus = null;
            return;
        }

        // A newer replay supersedes this one. Both awaits below finish before the check, and their
        // results are dropped if superseded.
        var version = Interlocked.Increment(ref _eventsVersion);
        IsLoadingEvents = true;
        NotifyChanged();

        try
        {
            var events = await _orchestrator.ReplayAsync(runId);
            var run = await _orchestrator.GetRunAsync(runId);
            if (version != Volatile.Read(ref _eventsVersion) || IsDisposed)
            {
                return;
            }

            SelectedRunEvents = events;
            SelectedRunStatus = run?.Status;
        }
        catch (Exception ex)
        {
            // A background poll swallows its own failure so the view survives a transient replay error.
            if (!background && version == Volatile.Read(ref _eventsVersion))
            {
                LastError = ex.Message;
            }
        }
        finally
        {
            // An older replay finishing late must not clear the loading flag of a newer one.
            if (version == Volatile.Read(ref _eventsVersion))
            {
                IsLoadingEvents = false;
                NotifyChanged();
            }
        }
    }

    /// <summary>Human accept of the item.</summary>
    public async Task AcceptAsync()
    {
        // CanAccept already requires !IsBusy, so a second click during an accept is ignored.
        if (_workboard is null || Item is not { } item || !CanAccept)
        {
            return;
        }

        IsBusy = true;
        NotifyChanged();
        try
        {
            await _workboard.AcceptAsync(item.WorkItemId);
            // Cleared only after the accept succeeds. A failure in the following RefreshAsync
            // still lands in LastError.
            LastError = null;
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
        }
        finally
        {
            IsBusy = false;
            NotifyChanged();
        }
    }

    /// <summary>Human reject with the trimmed reason. No-op without an item, a judgeable state, and a reason.</summary>
    public async Task RejectAsync()
    {
        if (_workboard is null || Item is not { } item || !CanReject)
        {
            return;
        }

        IsBusy = true;
        NotifyChanged();
        try
        {
            await _workboard.RejectAsync(item.WorkItemId, RejectReason.Trim());
            // The reason is cleared only on success, so a failed reject keeps what the user typed.
            RejectReason = string.Empty;
            LastError = null;
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
        }
        finally
        {
            IsBusy = false;
            NotifyChanged();
        }
    }

    /// <summary>Sets the reject reason; null becomes empty.</summary>
    public void SetRejectReason(string? reason)
    {
        RejectReason = reason ?? string.Empty;
        NotifyChanged();
    }

    public string GetInterventionDraft(string interventionId)
        => _interventionDrafts.GetValueOrDefault(interventionId, string.Empty);

    public void SetInterventionDraft(string interventionId, string? draft)
    {
        // Null or empty removes the entry. A whitespace-only draft is stored but
        // CanResolveIntervention rejects it.
        if (string.IsNullOrEmpty(draft))
        {
            _interventionDrafts.Remove(interventionId);
        }
        else
        {
            _interventionDrafts[interventionId] = draft;
        }

        NotifyChanged();
    }

    /// <summary>
    /// Unlike Accept and Reject, this does not depend on CanJudge.
    /// </summary>
    public bool CanResolveIntervention(string interventionId)
        => !IsBusy && !string.IsNullOrWhiteSpace(GetInterventionDraft(interventionId));

    /// <summary>Resolves one intervention with the trimmed draft. A blank draft or a busy model never fires.</summary>
    public async Task ResolveInterventionAsync(string interventionId)
    {
        if (_workboard is null || Item is not { } item || !CanResolveIntervention(interventionId))
        {
            return;
        }

        // Trimmed at send time; the stored draft keeps its surrounding whitespace until it is
        // resolved.
        var resolution = GetInterventionDraft(interventionId).Trim();
        IsBusy = true;
        NotifyChanged();
        try
        {
            await _workboard.ResolveInterventionAsync(item.WorkItemId, interventionId, resolution);
            // Dropped only after the workboard accepts the resolution, so a failure keeps the
            // draft for a retry.
            _interventionDrafts.Remove(interventionId);
            LastError = null;
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
        }
        finally
        {
            IsBusy = false;
            NotifyChanged();
        }
    }
}
