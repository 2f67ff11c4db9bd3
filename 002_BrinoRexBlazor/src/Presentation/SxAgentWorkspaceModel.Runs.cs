using Microsoft.Extensions.DependencyInjection;
using BrinoRex.AI.Abstractions;
using BrinoRex.Core.Services;
using System.Text.Json.Nodes;

namespace BrinoRex.Blazor.Presentation;

public sealed partial class SxAgentWorkspaceModel : SxComponentModel
{
    /// <summary>
    /// Discoverable wrapper over the existing same-conversation lock
    /// toggle. Keeps the lock button visible beside the archive button regardless
    /// of whether the action is currently enabled.
    /// </summary>
    public void ToggleCurrentConversationLocked()
    {
        // Locking an archived current conversation also unarchives it, its key included, so the lock
        // button always leaves it unarchived and locked.
        if (_currentConversationArchived)
        {
            _currentConversationArchived = false;
            _archivedRunIds.Remove(CurrentConversationKey());
            _currentConversationLocked = true;
        }
        else
        {
            _currentConversationLocked = !_currentConversationLocked;
        }

        // Its key sets follow the flag, so the lock stays once another conversation is current.
        (_currentConversationLocked ? _unlockedRunIds : _lockedRunIds).Remove(CurrentConversationKey());
        (_currentConversationLocked ? _lockedRunIds : _unlockedRunIds).Add(CurrentConversationKey());
        RebuildConversationLists();
        NotifyChanged();
    }

    /// <summary>
    /// Archives the brand-new current conversation before it has a dedicated
    /// saved-row control. Historical rows use the same lock/archive grammar.
    /// </summary>
    public void ToggleCurrentConversationArchived()
    {
        // Archiving and unarchiving each leave it locked, and its key sets follow its flags, so the
        // archive stays once another conversation is current.
        ArchiveConversation(CurrentConversationKey(), !_currentConversationArchived);
        RebuildConversationLists();
        NotifyChanged();
    }

    public void ToggleRunLocked(string runId)
    {
        var conversationKey = ResolveConversationKey(runId);
        // The current conversation's row and the composer read its own lock flag.
        if (string.Equals(CurrentConversationKey(), conversationKey, StringComparison.Ordinal))
        {
            ToggleCurrentConversationLocked();
            return;
        }

        // Archived conversations become locked on toggle, explicitly unlocked ones become locked,
        // and all others become explicitly unlocked; the three sets are keyed by conversation key,
        // not by run id.
        if (_archivedRunIds.Contains(conversationKey))
        {
            _archivedRunIds.Remove(conversationKey);
            _lockedRunIds.Add(conversationKey);
            _unlockedRunIds.Remove(conversationKey);
        }
        else if (IsRunExplicitlyUnlocked(conversationKey))
        {
            _unlockedRunIds.Remove(conversationKey);
            _lockedRunIds.Add(conversationKey);
        }
        else
        {
            _lockedRunIds.Remove(conversationKey);
            _unlockedRunIds.Add(conversationKey);
        }

        // Unlocking the conversation that is open for viewing also resumes it, and
        // ResumeSelectedRun rebuilds the lists and notifies on its own.
        if (SelectedRun is not null &&
            string.Equals(GetConversationKey(SelectedRun), conversationKey, StringComparison.Ordinal) &&
            IsRunExplicitlyUnlocked(conversationKey))
        {
            ResumeSelectedRun();
            return;
        }

        RebuildConversationLists();
        NotifyChanged();
    }

    public void ToggleRunArchived(string runId)
    {
        var conversationKey = ResolveConversationKey(runId);
        ArchiveConversation(conversationKey, !_archivedRunIds.Contains(conversationKey));
        RebuildConversationLists();
        NotifyChanged();
    }

    public void ResumeSelectedRun()
    {
        if (SelectedRun is null)
        {
            return;
        }

        // The selected run becomes the current conversation: its events replace the live
        // transcript, and all pending, choice and selection state from the previous conversation
        // is dropped.
        SessionId = SelectedRun.SessionId;
        CurrentRunId = SelectedRun.RunId;
        _events.Clear();
        _pendingSyntheticUserEchoKeys.Clear();
        _pendingComposerMessages.Clear();
        _panelizedChoiceMessageTurnIds.Clear();
        _selectedConversationKeys.Clear();
        SelectionMode = false;
        ActiveChoicePrompt = null;
        DismissedChoicePrompt = null;
        _events.AddRange(SelectedRunEvents);
        Status = SelectedRun.Status;
        ErrorMessage = null;
        _currentConversationArchived = false;
        _currentConversationLocked = false;
        // Resuming marks the conversation explicitly unlocked, so its saved row shows it as
        // unlocked.
        _unlockedRunIds.Add(GetConversationKey(SelectedRun));
        SelectedRun = null;
        SelectedRunEvents = [];
        RebuildConversationLists();
        NotifyChanged();
    }

    public void OpenCurrentRawLog()
    {
        RawLogDialogTitle = Localize("SxAgentWorkspace.RawLogTitleCurrent", "Current conversation · Raw log");
        RawLogDialogEvents = _events.ToArray();
        RawLogDialogOpen = true;
        NotifyChanged();
    }

    public async Task OpenRunRawLogAsync(string runId)
    {
        // When the orchestrator no longer knows the run, the locally listed run is used; when
        // neither has it, the raw events are replayed by run id under a generic title.
        var run = await _orchestrator.GetRunAsync(runId) ?? FindRunById(runId);
        RawLogDialogTitle = run is null
            ? Localize("SxAgentWorkspace.RawLog", "Raw log")
            : Localize("SxAgentWorkspace.RawLogTitleRun", $"{{0}} · Raw log", BuildRunTitle(run));
        RawLogDialogEvents = run is null
            ? await _orchestrator.ReplayAsync(runId)
            : await ReplayConversationEventsAsync(run);
        RawLogDialogOpen = true;
        NotifyChanged();
    }

    /// <summary>
    /// Writable (two-way-bindable) rather than close-only: closing the dialog only
    /// reports the new bool, it never mutates this state directly — so the host
    /// needs this to actually update state in response to a dismissal, or the next
    /// refresh would still report the dialog open. Clearing the buffered events too
    /// frees the previous run's (potentially many) payloads the instant the dialog is
    /// dismissed; reopening from scratch re-pulls fresh events via
    /// OpenRunRawLogAsync / OpenCurrentRawLog.
    /// </summary>
    public void SetRawLogDialogOpen(bool open)
    {
        RawLogDialogOpen = open;
        if (!open)
        {
            RawLogDialogEvents = [];
        }

        NotifyChanged();
    }

    private bool IsRunExplicitlyUnlocked(string runId) => _unlockedRunIds.Contains(runId);

    public void ToggleRawLog()
    {
        ShowRawLog = !ShowRawLog;
        NotifyChanged();
    }

    /// <summary>
    /// Resets all per-conversation state to a brand-new, not-yet-started conversation —
    /// the exact same reset "New conversation" (<see cref="StartNewConversation" />) performs
    /// — WITHOUT triggering a run or navigating. Centralized so any "start over" affordance
    /// stays in lockstep with StartNewConversation rather than each maintaining its own copy
    /// of this list.
    /// </summary>
    private void PrepareFreshConversation()
    {
        // The "N" format gives a 32-character hex GUID with no dashes, so every fresh conversation
        // gets a new session id under this app id.
        SessionId = $"{AppId}-session-{Guid.NewGuid():N}";
        SelectedRun = null;
        SelectedRunEvents = [];
        CurrentRunId = null;
        _pendingSyntheticUserEchoKeys.Clear();
        _pendingComposerMessages.Clear();
        _selectedConversationKeys.Clear();
        SelectionMode = false;
        ActiveChoicePrompt = null;
        DismissedChoicePrompt = null;
        _currentConversationLocked = false;
        _currentConversationArchived = false;
    }

    protected override ValueTask DisposeAsyncCore()
    {
        var cts = _runCts;
        if (cts is not null)
        {
            // The token source may already be disposed by a run's finally block, so an
            // ObjectDisposedException is ignored.
            try { cts.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        _handle?.Cancel();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Testing-operator role: when the caller names a direct model-callable diagnostics tool
    /// and the tool surface can execute it directly, bypass the planner-model step and invoke
    /// that tool exactly once. The tool already owns its targeted visible action and the
    /// immediate native UI feedback we want here, so this avoids a second request for a generic
    /// planner to choose the same tool and, for <c>run-diagnostics-ui-task</c>, avoids selecting
    /// a second visible action.
    /// </summary>
    private static bool ShouldRunDiagnosticsOperatorDirectly(
        IBrinoRexToolRegistry toolSurface,
        string? requiredModelToolName) =>
        string.Equals(requiredModelToolName, "run-diagnostics-ui-task", StringComparison.OrdinalIgnoreCase)
        && toolSurface is IBrinoRexToolExecutor
        && toolSurface.Find("run-diagnostics-ui-task") is not null;

    private static bool IsPrimitiveDiagnosticsPromptSection(BrinoRexPromptSection section) =>
        string.Equals(section.Id, "primitive-diagnostics-tools", StringComparison.Ordinal);

    /// <summary>
    /// The narrow typed direct-call path for the diagnostics operator.
    /// It preserves the normal transcript semantics by recording visible user/agent messages
    /// and executing the approved direct model tool exactly once.
    /// </summary>
    private async Task StartDirectDiagnosticsOperatorRunAsync(
        string prompt,
        IBrinoRexToolRegistry toolSurface,
        string requiredModelToolName,
        long firstRecordedActionStartMs,
        BrinoRexRoutePolicy routePolicy)
    {
        // Matches StartRunCoreAsync: nothing happens while another run is active.
        if (IsRunning)
        {
            return;
        }

        // ShouldRunDiagnosticsOperatorDirectly checks that the tool surface is an
        // IBrinoRexToolExecutor before this path is taken, so the cast holds.
        var executor = (IBrinoRexToolExecutor)toolSurface;
        _events.Clear();
        _pendingSyntheticUserEchoKeys.Clear();
        _panelizedChoiceMessageTurnIds.Clear();
        AddSyntheticUserMessageEvent(CreateSubmittedUserEvent(new BrinoRexAgentRunRequest(
            AppId,
            new BrinoRexAgentTurnInput(SessionId, new BrinoRexAgentMessage(BrinoRexAgentRole.User, prompt)))));
        _unreadConversationKeys.TryRemove(CurrentConversationKey(), out _);
        Status = null;
        ErrorMessage = null;
        SelectedRun = null;
        SelectedRunEvents = [];
        IsRunning = true;
        // The direct path has no orchestrator run id, so it makes one with its own prefix for the
        // transcript and the advisories.
        CurrentRunId = "diagnostics-direct-" + Guid.NewGuid().ToString("N");
        RebuildConversationLists();
        NotifyChanged();

        var cts = new CancellationTokenSource();
        _runCts = cts;
        var scopeHandle = _activator is null || _renderScope is null
            ? null
            : _activator.PushScope(_renderScope);
        var turnId = "diagnostics-direct-turn-" + Guid.NewGuid().ToString("N");
        var call = new BrinoRexToolCall("diagnostics-direct-call-" + Guid.NewGuid().ToString("N"), requiredModelToolName)
        {
            Arguments = [],
            RequestedBy = "diagnostics-required-tool-direct-run"
        };

        try
        {
            AddAgentEvent(new BrinoRexAgentToolCallStartedEvent(turnId, call));
            NotifyChanged();
            var result = await executor.ExecuteAsync(call, cts.Token).ConfigureAwait(false);
            AddAgentEvent(new BrinoRexAgentToolCallCompletedEvent(turnId, result));
            await RecordAppCapabilityActivityAsync(CurrentRunId, result, cts.Token).ConfigureAwait(false);
            var succeeded = ToolResultIndicatesSuccessfulOperation(result);
            // Reply order: the tool's "finalReply" field, then the result summary, then a fixed
            // message that depends on success.
            var finalReply = ExtractToolFinalReply(result) ?? result.Summary
                ?? (succeeded ? "Diagnostics UI operation completed." : "Diagnostics UI operation could not be completed.");
            AddAgentEvent(new BrinoRexAgentMessageCompletedEvent(
                turnId,
                new BrinoRexAgentMessage(BrinoRexAgentRole.Assistant, finalReply)));
            Status = succeeded ? BrinoRexAgentRunStatus.Completed : BrinoRexAgentRunStatus.Failed;
            // When the result has no error text, the reply itself becomes the error message.
            ErrorMessage = succeeded ? null : result.Error ?? finalReply;
            AddAgentEvent(new BrinoRexAgentTurnCompletedEvent(
                turnId,
                new BrinoRexAgentTurnResult(
                    turnId,
                    SessionId,
                    succeeded ? BrinoRexAgentTurnStatus.Completed : BrinoRexAgentTurnStatus.Failed)
                {
                    Message = new BrinoRexAgentMessage(BrinoRexAgentRole.Assistant, finalReply),
                    ToolResults = [result],
                    Error = succeeded ? null : new BrinoRexAgentError(ErrorMessage ?? "Diagnostics UI operation failed.")
                }));
        }
        catch (OperationCanceledException)
        {
            Status = BrinoRexAgentRunStatus.Cancelled;
            AddAgentEvent(new BrinoRexAgentTurnCancelledEvent(turnId, "Diagnostics operator direct run was cancelled."));
        }
        catch (Exception ex)
        {
            Status = BrinoRexAgentRunStatus.Failed;
            // The banner shows the friendly message while the events keep the raw exception text
            // and type name.
            ErrorMessage = FriendlyRuntimeErrorMessage(ex.Message);
            AddAgentEvent(new BrinoRexAgentToolCallFailedEvent(turnId, call.Id, call.ToolName, new BrinoRexAgentError(ex.Message, ex.GetType().Name)));
            AddAgentEvent(new BrinoRexAgentTurnFailedEvent(turnId, new BrinoRexAgentError(ex.Message, ex.GetType().Name)));
        }
        finally
        {
            IsRunning = false;
            // The direct path never sets _handle; it is cleared so a handle left by an earlier run
            // is not cancelled on dispose.
            _handle = null;
            _runCts = null;
            cts.Dispose();
            scopeHandle?.Dispose();
            // Direct runs have no backend, route request or degrade reason, so those advisory
            // inputs are null.
            AppendAgentRunDiagnosticsAdvisories(
                firstRecordedActionStartMs,
                prompt,
                CurrentRunId,
                Status,
                ErrorMessage,
                backend: null,
                routeDegradeReason: null,
                routePolicy: routePolicy,
                runInput: null,
                events: _events);
            RebuildConversationLists();
            NotifyChanged();
        }
    }

    private static bool ToolResultIndicatesSuccessfulOperation(BrinoRexToolResult result)
    {
        if (!result.Succeeded)
        {
            return false;
        }

        // A tool that reports success but whose JSON payload carries "succeeded": false counts as
        // failed; a missing or non-boolean "succeeded" leaves the success standing.
        return result.Data is JsonObject payload
            && payload["succeeded"] is JsonValue value
            && value.TryGetValue<bool>(out var succeeded) ? succeeded : true;
    }

    private static string? ExtractToolFinalReply(BrinoRexToolResult result)
    {
        if (result.Data is JsonObject payload
            && payload["finalReply"] is JsonValue value
            && value.TryGetValue<string>(out var finalReply)
            && !string.IsNullOrWhiteSpace(finalReply))
        {
            return finalReply.Trim();
        }

        return null;
    }

    private IDisposable? CreateMcpSessionBinding(BrinoRexAgentTurnInput input)
    {
        if (_mcpSessionScopes is null || _renderScope is null)
        {
            return null;
        }

        // An MCP session is bound only when the turn metadata holds a nonblank
        // "brinorex.agent.mcpSessionId"; the caller disposes the binding when the run ends.
        return TryGetMetadataString(input.Metadata, "brinorex.agent.mcpSessionId", out var sessionId)
            ? _mcpSessionScopes.Bind(sessionId, _renderScope, input.ToolSurface)
            : null;
    }

    /// <summary>
    /// Best-effort resolution of the live HTTP endpoint port captured by
    /// <see cref="BrinoRex.Core.Services.Diagnostics.IDiagnosticsEndpointService" /> for
    /// the per-app prompt sections in <see cref="AppendAgentPromptSections" />.
    /// Returns <c>null</c> when no endpoint is exposed in the current scope
    /// (neither config nor runtime).
    /// </summary>
    private int? ResolveDiagnosticsEndpointPort()
    {
        var scope = _renderScope;
        if (scope is null)
        {
            return null;
        }

        var endpoint = scope.GetService<BrinoRex.Core.Services.Diagnostics.IDiagnosticsEndpointService>();
        return endpoint?.CurrentPort;
    }

    private static bool TryGetMetadataString(
        IReadOnlyDictionary<string, JsonNode> metadata,
        string key,
        out string value)
    {
        // A missing key, a non-string node and whitespace-only text all count as absent, and a
        // found value is trimmed.
        if (metadata.TryGetValue(key, out var node)
            && node is JsonValue jsonValue
            && jsonValue.TryGetValue<string>(out var raw)
            && !string.IsNullOrWhiteSpace(raw))
        {
            value = raw.Trim();
            return true;
        }

        value = string.Empty;
        return false;
    }

    /// <summary>
    /// When <paramref name="clearEvents"/> is false, appends the new user turn's events to the
    /// existing transcript instead — used for a resumed conversation so its old turns stay
    /// visible and the user's next prompt continues the same history.
    /// </summary>
    private async Task<AgentRunAttemptResult> StartRunCoreAsync(
        BrinoRexAgentRunRequest request,
        bool clearEvents = true,
        AgentBackendSelection? backend = null,
        long? firstRecordedActionStartMs = null,
        string? userGoal = null,
        string? routeDegradeReason = null,
        BrinoRexRoutePolicy? routePolicy = null)
    {
        // A second start while a run is active changes nothing and reports the current status as
        // not retryable.
        if (IsRunning)
        {
            return new AgentRunAttemptResult(Status, ErrorMessage, false);
        }

        // With clearEvents false, the new user turn is appended to the resumed transcript instead
        // of replacing it.
        if (clearEvents)
        {
            _events.Clear();
            _pendingSyntheticUserEchoKeys.Clear();
            _panelizedChoiceMessageTurnIds.Clear();
        }

        AddSyntheticUserMessageEvent(CreateSubmittedUserEvent(request));
        // Sending into this conversation marks it read.
        _unreadConversationKeys.TryRemove(CurrentConversationKey(), out _);
        Status = null;
        ErrorMessage = null;
        SelectedRun = null;
        SelectedRunEvents = [];
        IsRunning = true;
        RebuildConversationLists();
        NotifyChanged();

        // The token source is kept in _runCts so DisposeAsyncCore can cancel the run; it is
        // cleared before being disposed in finally.
        var cts = new CancellationTokenSource();
        _runCts = cts;
        var scopeHandle = _activator is null || _renderScope is null
            ? null
            : _activator.PushScope(_renderScope);
        var mcpSessionBinding = CreateMcpSessionBinding(request.Input);
        var completedNormally = false;
        var cancelledForDiagnostics = false;
        var routedFailureReported = false;
        var retryableRoutedProviderFailure = false;
        var sawToolCallEvent = false;
        try
        {
            _handle = await _orchestrator.StartRunAsync(request, cts.Token);
            // Make the OpenClaw switch affordance available immediately — the run id is fixed at
            // StartRunAsync, so don't wait for the turn to finish (a long local run otherwise shows
            // no switch button for minutes). RefreshRouteChoiceState's "already on this harness"
            // guard (BindingRouteOptions exists only on OpenClaw) keeps the button hidden when the
            // native harness is running the turn.
            CurrentRunId = _handle.RunId;
            // The run id is set right after StartRunAsync so the lists can show this run before
            // its first event arrives.
            RebuildConversationLists();
            NotifyChanged();
            await foreach (var agentEvent in _handle.Events.WithCancellation(cts.Token))
            {
                AddAgentEvent(agentEvent);
                NotifyChanged();

                if (agentEvent is BrinoRexAgentToolCallStartedEvent
                    or BrinoRexAgentToolCallCompletedEvent
                    or BrinoRexAgentToolCallFailedEvent)
                {
                    sawToolCallEvent = true;
                }

                // Capability activity is recorded only for successful tool completions.
                if (agentEvent is BrinoRexAgentToolCallCompletedEvent { Result: { Succeeded: true } } completed)
                {
                    await RecordAppCapabilityActivityAsync(_handle.RunId, completed.Result, cts.Token);
                }

                // Only the first failed turn is reported to the router, so one run never counts as
                // several provider failures.
                if (agentEvent is BrinoRexAgentTurnFailedEvent failed && !routedFailureReported)
                {
                    routedFailureReported = true;
                    var kind = await ReportRoutedFailureAsync(backend, failed.Error);
                    // Only an Unavailable failure before any tool call started is retryable; once
                    // a tool has run, retrying could repeat its visible side effects.
                    retryableRoutedProviderFailure = !sawToolCallEvent && kind == BrinoRexModelFailureKind.Unavailable;
                }
            }

            // The event stream can end before the run finishes, so Completion is awaited before
            // the final status is read.
            await _handle.Completion;
            Status = _handle.Run.Status;
            // The orchestrator can call a run Completed while the last diagnostics tool result
            // failed; that case is turned into Failed so it is neither reported as a routed
            // success nor used to start the next queued message.
            if (Status == BrinoRexAgentRunStatus.Completed && LastDiagnosticsToolResultIndicatesFailure(_events))
            {
                Status = BrinoRexAgentRunStatus.Failed;
                ErrorMessage = BuildRunFailureMessage(request.Input.ContextOptions.RequiredModelToolName, _events)
                    ?? "The last diagnostics UI tool call failed.";
            }
            completedNormally = Status == BrinoRexAgentRunStatus.Completed;
            if (!completedNormally && string.IsNullOrWhiteSpace(ErrorMessage))
            {
                ErrorMessage = BuildRunFailureMessage(request.Input.ContextOptions.RequiredModelToolName, _events);
            }
            // Success is reported only when no failure was reported earlier in the run, so a
            // router never sees both outcomes for one run.
            if (completedNormally && !routedFailureReported)
            {
                ReportRoutedSuccess(backend, EstimateModelPlanningLatency(firstRecordedActionStartMs, _events));
            }
            await RefreshHistoryAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is recorded only as a flag; Status keeps its value and the advisories
            // receive Cancelled in its place.
            cancelledForDiagnostics = true;
        }
        catch (Exception ex)
        {
            if (!routedFailureReported)
            {
                routedFailureReported = true;
                var kind = await ReportRoutedFailureAsync(
                    backend,
                    new BrinoRexAgentError(ex.Message, ex.GetType().Name));
                // As with a failed turn, an Unavailable classification is retryable only when no
                // tool call has started.
                retryableRoutedProviderFailure = !sawToolCallEvent && kind == BrinoRexModelFailureKind.Unavailable;
            }
            ErrorMessage = FriendlyRuntimeErrorMessage(ex.Message);
        }
        finally
        {
            IsRunning = false;
            _handle = null;
            // A run that ends with any events, a terminal status or an error message must
            // register as unread, not silently vanish — including a provider's silent failure,
            // a tool-only backend returning an empty assistant message, or a cancellation.
            // The error banner (ErrorMessage above) already explains the failure inline when
            // there was one.
            if (_events.Count > 0 || Status.HasValue || !string.IsNullOrWhiteSpace(ErrorMessage))
            {
                // The value is unused; the dictionary serves as a concurrent set of unread
                // conversation keys.
                _unreadConversationKeys.TryAdd(CurrentConversationKey(), 0);
            }
            _runCts = null;
            cts.Dispose();
            scopeHandle?.Dispose();
            mcpSessionBinding?.Dispose();
            AppendAgentRunDiagnosticsAdvisories(
                firstRecordedActionStartMs,
                userGoal ?? request.Input.UserMessage.Content,
                CurrentRunId,
                cancelledForDiagnostics ? BrinoRexAgentRunStatus.Cancelled : Status,
                ErrorMessage,
                backend,
                routeDegradeReason,
                routePolicy,
                request.Input,
                _events);
            RebuildConversationLists();
            NotifyChanged();
        }

        // Queue: after a cleanly completed run, start the next queued composer message, if any.
        // Failed or cancelled runs leave the queue untouched.
        if (completedNormally)
        {
            var nextBackend = TryDequeuePendingComposerMessage();
            if (nextBackend is not null)
            {
                await StartRunAsync(nextBackend);
            }
        }

        return new AgentRunAttemptResult(Status, ErrorMessage, retryableRoutedProviderFailure);
    }

    private void ReportRoutedSuccess(AgentBackendSelection? backend, TimeSpan? observedLatency)
    {
        var candidate = backend?.RoutedCandidate;
        var routeRequest = backend?.RouteRequest;
        // Only routed selections with both a candidate and a route request are reported to the
        // router.
        if (_modelRouter is null || candidate is null || routeRequest is null)
        {
            return;
        }

        try
        {
            _modelRouter.ReportSuccess(candidate, routeRequest.SessionId, observedLatency);
        }
        catch (Exception)
        {
            // Advisory only; do not mask the completed run.
        }
    }

    private async Task<BrinoRexModelFailureKind?> ReportRoutedFailureAsync(
        AgentBackendSelection? backend,
        BrinoRexAgentError error)
    {
        var candidate = backend?.RoutedCandidate;
        var routeRequest = backend?.RouteRequest;
        if (_modelRouter is null || candidate is null || routeRequest is null)
        {
            return null;
        }

        // Classification uses both the message and the details, and the kind is returned even if
        // reporting throws.
        var kind = BrinoRexModelFailureClassification.Classify(error.Message, error.Details);
        try
        {
            await _modelRouter.ReportFailureAsync(candidate, kind, routeRequest);
        }
        catch (Exception)
        {
            // Advisory only; do not mask the completed failure.
        }

        return kind;
    }

    /// <summary>
    /// A retry requires the Auto policy, a retryable failure and a backend chosen by the router.
    /// </summary>
    private static bool ShouldRetryRoutedProviderFailure(
        AgentRunAttemptResult result,
        AgentBackendSelection? backend,
        BrinoRexRoutePolicy routePolicy) =>
        routePolicy == BrinoRexRoutePolicy.Auto
        && result.RetryableRoutedProviderFailure
        && backend is { RoutedCandidate: not null };

    private static bool IsSameProviderSelection(
        AgentBackendSelection left,
        AgentBackendSelection right) =>
        left is not null
        && right is not null
        && string.Equals(left.ProviderId, right.ProviderId, StringComparison.OrdinalIgnoreCase);

    private static string? BuildRunFailureMessage(
        string? requiredModelToolName,
        IReadOnlyList<BrinoRexAgentEvent> events)
    {
        // The last failed turn's message comes first; when there is none, a required tool that was
        // never started produces its own message, and otherwise the result is null.
        var failedTurn = events.OfType<BrinoRexAgentTurnFailedEvent>().LastOrDefault();
        if (!string.IsNullOrWhiteSpace(failedTurn?.Error.Message))
        {
            return failedTurn.Error.Message;
        }

        if (!string.IsNullOrWhiteSpace(requiredModelToolName)
            && !events.OfType<BrinoRexAgentToolCallStartedEvent>().Any())
        {
            return $"The model did not call the required diagnostics tool '{requiredModelToolName}'.";
        }

        return null;
    }
}
