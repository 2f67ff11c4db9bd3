/*
 * Backs a review screen where a person resolves pending tool approvals and gives verdicts on
 * workboard items awaiting review. Initialization takes the optional approval store and workboard
 * from services, subscribes to their change events and loads both lists. Each change event, and
 * each successful action, re-runs RefreshAsync, which rebuilds the sorted lists and notifies the
 * view. Per-item input (reject reasons, deny reasons, edited argument JSON and which rows are
 * being edited) is held in ordinal-keyed maps between calls and is cleared when the matching
 * action succeeds. Failures of user actions are stored in LastError instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.Blazor.Presentation;

/// <summary>Approval and review surface (pending tool approvals + workboard verdicts). Deliberately NOT an agent target: an agent must never approve its own tool calls or accept its own work — the review verdict belongs to the human (threat-model red line).</summary>
[global::BrinoRex.AI.Abstractions.Capabilities.SxAgentIgnore("Approval and review surface (pending tool approvals + workboard verdicts). Deliberately NOT an agent target: an agent must never approve its own tool calls or accept its own work — the review verdict belongs to the human (threat-model red line).")]
public sealed class SxAgentReviewQueueModel : SxComponentModel
{
    /// <summary>
    /// Upper bound on RecentlyDecided. RecordDecided trims past it, so a 13th entry pushes out the
    /// oldest one.
    /// </summary>
    private const int RecentlyDecidedCap = 12;

    private BrinoRex.AI.Abstractions.IBrinoRexPendingApprovalStore? _approvals;
    private BrinoRex.AI.Abstractions.IBrinoRexAgentWorkboard? _workboard;
    private IReadOnlyList<BrinoRex.AI.Abstractions.BrinoRexPendingApproval> _pending = Array.Empty<BrinoRex.AI.Abstractions.BrinoRexPendingApproval>();
    private IReadOnlyList<BrinoRex.AI.Abstractions.BrinoRexAgentWorkItem> _awaitingReview = Array.Empty<BrinoRex.AI.Abstractions.BrinoRexAgentWorkItem>();
    private readonly Dictionary<string, string> _rejectReasons = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _argumentDrafts = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _denyReasons = new(StringComparer.Ordinal);
    private readonly HashSet<string> _editingArguments = new(StringComparer.Ordinal);
    private readonly List<BrinoRex.AI.Abstractions.BrinoRexPendingApproval> _recentlyDecided = new();
    /// <summary>
    /// Holds the approval ids that were pending at the last completed refresh. The next refresh
    /// compares them against its new pending list to find approvals that were decided outside this
    /// model.
    /// </summary>
    private readonly HashSet<string> _knownPendingIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Each RefreshAsync claims the next number. A refresh whose number is no longer current
    /// discards its results, so an older, slower load cannot overwrite a newer one.
    /// </summary>
    private int _loadVersion;

    public bool HasApprovalStore => _approvals is not null;

    public bool HasWorkboard => _workboard is not null;

    public IReadOnlyList<BrinoRex.AI.Abstractions.BrinoRexPendingApproval> PendingApprovals => _pending;

    public IReadOnlyList<BrinoRex.AI.Abstractions.BrinoRexPendingApproval> RecentlyDecided => _recentlyDecided;

    public IReadOnlyList<BrinoRex.AI.Abstractions.BrinoRexAgentWorkItem> AwaitingReview => _awaitingReview;

    public string? LastError { get; private set; }

    protected override async ValueTask OnInitializeAsync(SxPresentationModelContext context, CancellationToken cancellationToken)
    {
        _approvals = context.Services.GetService<BrinoRex.AI.Abstractions.IBrinoRexPendingApprovalStore>();
        if (_approvals is not null)
        {
            _approvals.Changed += HandleStoreChanged;
            // Unsubscribes on dispose so the store stops calling into a disposed model.
            OnDispose(() => _approvals.Changed -= HandleStoreChanged);
        }

        // The workboard is only picked up when an orchestrator service is also registered.
        // Otherwise HasWorkboard stays false and AwaitingReview stays empty.
        if (context.Services.GetService<BrinoRex.AI.Abstractions.IBrinoRexAgentOrchestrator>() is not null)
        {
            _workboard = context.Services.GetService<BrinoRex.AI.Abstractions.IBrinoRexAgentWorkboard>();
        }

        if (_workboard is not null)
        {
            _workboard.Changed += HandleWorkboardChanged;
            OnDispose(() => _workboard.Changed -= HandleWorkboardChanged);
        }

        await RefreshAsync();
    }

    private void HandleStoreChanged()
    {
        // Event handlers cannot await, so the reload is fired without waiting. The wrapper
        // swallows exceptions, so the discarded task never faults.
        _ = RefreshSafelyAsync();
    }

    private void HandleWorkboardChanged(BrinoRex.AI.Abstractions.BrinoRexAgentWorkItem item)
    {
        _ = RefreshSafelyAsync();
    }

    public async Task RefreshAsync()
    {
        // Interlocked makes the claim atomic when refreshes started by events overlap with
        // refreshes started by user actions.
        var version = Interlocked.Increment(ref _loadVersion);

        var pending = _approvals is null
            ? Array.Empty<BrinoRex.AI.Abstractions.BrinoRexPendingApproval>()
            : await _approvals.ListPendingAsync(CancellationToken.None);
        var awaiting = _workboard is null
            ? Array.Empty<BrinoRex.AI.Abstractions.BrinoRexAgentWorkItem>()
            : await _workboard.ListAsync(BrinoRex.AI.Abstractions.BrinoRexWorkItemStatus.AwaitingReview, CancellationToken.None);

        // This must run before _knownPendingIds is rebuilt below, because it compares the new list
        // against the ids from the previous refresh.
        var decided = await CollectDecidedElsewhereAsync(pending);

        // Example: refresh A takes version 3 and refresh B then takes 4. When A resumes, 3 != 4,
        // so A returns without touching state and B's results stand.
        if (version != Volatile.Read(ref _loadVersion) || IsDisposed)
        {
            return;
        }

        // Oldest request first.
        _pending = pending.OrderBy(approval => approval.RequestedAt).ToList();
        _awaitingReview = awaiting.OrderBy(item => item.CreatedAt).ToList();

        _knownPendingIds.Clear();
        foreach (var approval in _pending)
        {
            _knownPendingIds.Add(approval.ApprovalId);
        }

        foreach (var approval in decided)
        {
            RecordDecided(approval);
        }

        NotifyChanged();
    }

    private async Task<IReadOnlyList<BrinoRex.AI.Abstractions.BrinoRexPendingApproval>> CollectDecidedElsewhereAsync(IReadOnlyList<BrinoRex.AI.Abstractions.BrinoRexPendingApproval> pending)
    {
        // On the first refresh the known set is empty, so there is nothing to compare and the
        // lookups are skipped.
        if (_approvals is null || _knownPendingIds.Count == 0)
        {
            return Array.Empty<BrinoRex.AI.Abstractions.BrinoRexPendingApproval>();
        }

        var stillPending = new HashSet<string>(pending.Select(approval => approval.ApprovalId), StringComparer.Ordinal);
        List<BrinoRex.AI.Abstractions.BrinoRexPendingApproval>? decided = null;
        // An id missing from the new pending list was resolved or removed. It is looked up
        // individually and kept only if the returned record carries a decision.
        foreach (var approvalId in _knownPendingIds)
        {
            if (stillPending.Contains(approvalId))
            {
                continue;
            }

            // A failed lookup skips only that id, and the loop goes on with the rest.
            try
            {
                var approval = await _approvals.GetAsync(approvalId, CancellationToken.None);
                if (approval?.Decision is not null)
                {
                    (decided ??= new()).Add(approval);
                }
            }
            catch
            {
            }
        }

        // The cast gives the List and the array a common type for the ?? operator.
        return (IReadOnlyList<BrinoRex.AI.Abstractions.BrinoRexPendingApproval>?)decided ?? Array.Empty<BrinoRex.AI.Abstractions.BrinoRexPendingApproval>();
    }

    private void RecordDecided(BrinoRex.AI.Abstractions.BrinoRexPendingApproval approval)
    {
        // Any earlier entry with the same id is dropped before inserting at the front, so each id
        // appears once, newest first. This matters because ResolveApprovalAsync records an
        // approval and the refresh that follows finds the same id gone from the pending list and
        // records it again.
        _recentlyDecided.RemoveAll(existing => string.Equals(existing.ApprovalId, approval.ApprovalId, StringComparison.Ordinal));
        _recentlyDecided.Insert(0, approval);
        if (_recentlyDecided.Count > RecentlyDecidedCap)
        {
            // Example: with 13 entries, this removes one entry at index 12.
            _recentlyDecided.RemoveRange(RecentlyDecidedCap, _recentlyDecided.Count - RecentlyDecidedCap);
        }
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

    public async Task AcceptAsync(string workItemId)
    {
        if (_workboard is null)
        {
            return;
        }

        try
        {
            await _workboard.AcceptAsync(workItemId, evidence: null, CancellationToken.None);
            LastError = null;
            // Reloads both lists after the workboard accepts the item.
            await RefreshAsync();
        }
        catch (Exception exception)
        {
            // No refresh ran on failure, so NotifyChanged is called here to show the error.
            LastError = exception.Message;
            NotifyChanged();
        }
    }

    public async Task RejectAsync(string workItemId)
    {
        // A non-blank reason is required. Without one the call does nothing, which matches
        // CanReject.
        var reason = GetRejectReason(workItemId);
        if (_workboard is null || string.IsNullOrWhiteSpace(reason))
        {
            return;
        }

        try
        {
            await _workboard.RejectAsync(workItemId, reason.Trim(), CancellationToken.None);
            // The typed reason is cleared only after success, so a failed reject keeps the text
            // for another try.
            _rejectReasons.Remove(workItemId);
            LastError = null;
            await RefreshAsync();
        }
        catch (Exception exception)
        {
            LastError = exception.Message;
            NotifyChanged();
        }
    }

    public string GetRejectReason(string workItemId)
    {
        return _rejectReasons.GetValueOrDefault(workItemId, string.Empty);
    }

    public void SetRejectReason(string workItemId, string reason)
    {
        // Empty input removes the entry instead of storing "", so GetRejectReason falls back to
        // string.Empty either way.
        if (string.IsNullOrEmpty(reason))
        {
            _rejectReasons.Remove(workItemId);
        }
        else
        {
            _rejectReasons[workItemId] = reason;
        }

        NotifyChanged();
    }

    public bool CanReject(string workItemId)
    {
        return !string.IsNullOrWhiteSpace(GetRejectReason(workItemId));
    }

    public Task ApproveAsync(string approvalId)
    {
        // A plain Allow with no persisted actions.
        return ResolveApprovalAsync(approvalId, new BrinoRex.AI.Abstractions.BrinoRexPermissionDecision(BrinoRex.AI.Abstractions.BrinoRexPermissionVerdict.Allow)
        {
            RequestId = approvalId,
        });
    }

    public Task ApproveForSessionAsync(string approvalId)
    {
        return ResolveApprovalAsync(approvalId, new BrinoRex.AI.Abstractions.BrinoRexPermissionDecision(BrinoRex.AI.Abstractions.BrinoRexPermissionVerdict.Allow)
        {
            RequestId = approvalId,
            PersistedActions = new[] { BrinoRex.AI.Abstractions.BrinoRexPermissionAction.RememberForSession },
        });
    }

    public Task ApproveAlwaysAsync(string approvalId)
    {
        return ResolveApprovalAsync(approvalId, new BrinoRex.AI.Abstractions.BrinoRexPermissionDecision(BrinoRex.AI.Abstractions.BrinoRexPermissionVerdict.Allow)
        {
            RequestId = approvalId,
            PersistedActions = new[] { BrinoRex.AI.Abstractions.BrinoRexPermissionAction.AlwaysAllow },
        });
    }

    public async Task ApproveWithChangesAsync(string approvalId)
    {
        // The draft must parse to a JSON object. Otherwise the call silently does nothing, using
        // the same check as IsArgumentsDraftValid.
        var draft = ParseArgumentsDraft(approvalId);
        if (draft is null)
        {
            return;
        }

        await ResolveApprovalAsync(approvalId, new BrinoRex.AI.Abstractions.BrinoRexPermissionDecision(BrinoRex.AI.Abstractions.BrinoRexPermissionVerdict.ModifiedAllow)
        {
            RequestId = approvalId,
            ModifiedArguments = draft,
        });
    }

    public async Task DenyAsync(string approvalId)
    {
        var reason = GetDenyReason(approvalId);
        // A deny needs a non-blank reason, which matches CanDeny.
        if (string.IsNullOrWhiteSpace(reason))
        {
            return;
        }

        await ResolveApprovalAsync(approvalId, new BrinoRex.AI.Abstractions.BrinoRexPermissionDecision(BrinoRex.AI.Abstractions.BrinoRexPermissionVerdict.Deny)
        {
            RequestId = approvalId,
            Reason = reason.Trim(),
        });
    }

    private async Task ResolveApprovalAsync(string approvalId, BrinoRex.AI.Abstractions.BrinoRexPermissionDecision decision)
    {
        if (_approvals is null)
        {
            return;
        }

        try
        {
            await _approvals.ResolveAsync(approvalId, decision, CancellationToken.None);
            // Per-item input is cleared only after the store accepts the decision. If ResolveAsync
            // throws, the drafts and reasons stay for a retry.
            _argumentDrafts.Remove(approvalId);
            _denyReasons.Remove(approvalId);
            _editingArguments.Remove(approvalId);
            // The record is re-read from the store so RecentlyDecided holds the stored approval
            // with its decision, not just the local decision object.
            var resolved = await _approvals.GetAsync(approvalId, CancellationToken.None);
            if (resolved?.Decision is not null)
            {
                RecordDecided(resolved);
            }

            // LastError is cleared only when the resolve and re-read both succeed.
            LastError = null;
            await RefreshAsync();
        }
        catch (Exception exception)
        {
            LastError = exception.Message;
            NotifyChanged();
        }
    }

    public bool IsEditingArguments(string approvalId)
    {
        return _editingArguments.Contains(approvalId);
    }

    public void ToggleEditArguments(string approvalId)
    {
        // Add returns false when the row is already being edited, so the toggle removes it. When
        // entering edit mode, an existing draft is kept. Otherwise a draft is seeded from the
        // approval's ArgumentsJson, or from "{}" when that is blank or the id is not in the
        // pending list.
        if (!_editingArguments.Add(approvalId))
        {
            _editingArguments.Remove(approvalId);
        }
        else if (!_argumentDrafts.ContainsKey(approvalId))
        {
            var approval = _pending.FirstOrDefault(approval => string.Equals(approval.ApprovalId, approvalId, StringComparison.Ordinal));
            _argumentDrafts[approvalId] = string.IsNullOrWhiteSpace(approval?.ArgumentsJson) ? "{}" : approval!.ArgumentsJson!;
        }

        NotifyChanged();
    }

    public string GetArgumentsDraft(string approvalId)
    {
        return _argumentDrafts.GetValueOrDefault(approvalId, string.Empty);
    }

    public void SetArgumentsDraft(string approvalId, string draft)
    {
        // Clearing the draft makes ParseArgumentsDraft return null, so ApproveWithChangesAsync
        // stays a no-op until new JSON is entered.
        if (string.IsNullOrEmpty(draft))
        {
            _argumentDrafts.Remove(approvalId);
        }
        else
        {
            _argumentDrafts[approvalId] = draft;
        }

        NotifyChanged();
    }

    public bool IsArgumentsDraftValid(string approvalId)
    {
        return ParseArgumentsDraft(approvalId) is not null;
    }

    private JsonObject? ParseArgumentsDraft(string approvalId)
    {
        var draft = GetArgumentsDraft(approvalId);
        if (string.IsNullOrWhiteSpace(draft))
        {
            return null;
        }

        try
        {
            // Only a JSON object counts. Example: "[1,2]" parses but the as-cast gives null, while
            // "{\"a\":1}" gives an object.
            return JsonNode.Parse(draft) as JsonObject;
        }
        catch (JsonException)
        {
            // Malformed JSON is reported as invalid rather than thrown, so the view can bind
            // validity directly.
            return null;
        }
    }

    public string GetDenyReason(string approvalId)
    {
        return _denyReasons.GetValueOrDefault(approvalId, string.Empty);
    }

    public void SetDenyReason(string approvalId, string reason)
    {
        if (string.IsNullOrEmpty(reason))
        {
            _denyReasons.Remove(approvalId);
        }
        else
        {
            _denyReasons[approvalId] = reason;
        }

        NotifyChanged();
    }

    public bool CanDeny(string approvalId)
    {
        // Gives the view the same non-blank check that DenyAsync applies before resolving.
        return !string.IsNullOrWhiteSpace(GetDenyReason(approvalId));
    }
}
