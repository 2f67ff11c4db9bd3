/*
 * Wraps an inner tool registry as the tool surface an assistant model sees: base tools are
 * filtered and decorated, synthetic tools are appended, and each call is routed by name to a
 * dedicated handler or to the inner executor. Execution is bounded by a two-stage watchdog that
 * first logs a stall advisory and then abandons the call with a DispatchStalled result. Under one
 * lock it numbers state-changing and observation calls, and those numbers decide whether a
 * reported task outcome is accepted and whether it is still current. The first state-changing call
 * lazily starts an audit run, which FinalizeTaskOutcomeAsync completes once with the reported or
 * "unverified" status.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.AI;
using BrinoRex.AI.Abstractions;
using BrinoRex.Core.Services.Diagnostics;
using ToolResult = BrinoRex.AI.Abstractions.BrinoRexToolResult;

namespace BrinoRex.Blazor.Services;

internal static partial class PrimitiveDiagnosticsAssistantSurface
{
    private sealed partial class Surface : IBrinoRexToolRegistry, IBrinoRexToolExecutor, IPrimitiveDiagnosticsTaskOutcomeSource
    {
        private const string LayoutPointTargetsLoadQuery = "layout placement drop target gridcell";

        private IBrinoRexToolRegistry inner;
        private IDiagnosticsAdvisoryLogService advisoryLog;
        private bool pathCacheEnabled;
        private IDiagnosticsAgentObjectService? agentObjects;
        private bool allowLiveObjectMutations;
        private IDiagnosticsOperationAuditService? operationAudit;
        private DiagnosticsOperationRequestMetadata? taskMetadata;
        /// <summary>
        /// Holds the inner registry cast to an executor; null when the inner registry cannot
        /// execute, in which case ExecuteCoreAsync answers ExecutionFailed for every tool it passes
        /// through.
        /// </summary>
        private readonly IBrinoRexToolExecutor? _innerExecutor;
        /// <summary>
        /// Both caches key on names case-insensitively, so lookups that differ only in letter case
        /// hit the same entry.
        /// </summary>
        private readonly Dictionary<string, JsonObject> _nodeCache;
        private readonly Dictionary<string, string> _nodeScanRoute;
        /// <summary>
        /// Guards the call sequence counters, the reported outcome, the audit run and the finalized
        /// flag, which are read and written from concurrent tool calls.
        /// </summary>
        private readonly object _taskOutcomeGate;
        private readonly TimeSpan _stallWarnAfter;
        private readonly TimeSpan _stallFailAfter;
        /// <summary>
        /// Set by the watchdog when a call is abandoned and read through DispatchStalled without
        /// taking the lock, hence volatile.
        /// </summary>
        private volatile bool _dispatchStalled;
        private BrinoRexAgentTurnInput? _lastInput;
        /// <summary>
        /// Advances only for calls classified as state-changing or observation, so comparing two
        /// stored sequences tells which of those happened later.
        /// </summary>
        private int _callSequence;
        /// <summary>
        /// The three sequence fields start at -1 (set in the constructor), meaning no such call has
        /// happened yet.
        /// </summary>
        private int _lastStateChangingSequence;
        private int _lastObservationSequence;
        private int _stateChangingCallCount;
        private PrimitiveDiagnosticsTaskOutcome? _reportedOutcome;
        /// <summary>
        /// Sequence current when the outcome was recorded; CurrentOutcomeLocked compares it against
        /// later state changes.
        /// </summary>
        private int _reportedOutcomeSequence;
        private DiagnosticsOperationRun? _taskRun;
        /// <summary>
        /// Makes FinalizeTaskOutcomeAsync run its work at most once per surface.
        /// </summary>
        private bool _taskOutcomeFinalized;

        public Surface(
            IBrinoRexToolRegistry inner,
            IDiagnosticsAdvisoryLogService advisoryLog,
            bool pathCacheEnabled,
            IDiagnosticsAgentObjectService? agentObjects,
            bool allowLiveObjectMutations,
            IDiagnosticsOperationAuditService? operationAudit = null,
            DiagnosticsOperationRequestMetadata? taskMetadata = null,
            TimeSpan? stallWarnAfter = null,
            TimeSpan? stallFailAfter = null)
        {
            this.inner = inner;
            this.advisoryLog = advisoryLog;
            this.pathCacheEnabled = pathCacheEnabled;
            this.agentObjects = agentObjects;
            this.allowLiveObjectMutations = allowLiveObjectMutations;
            this.operationAudit = operationAudit;
            this.taskMetadata = taskMetadata;
            _innerExecutor = this.inner as IBrinoRexToolExecutor;
            _nodeCache = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);
            _nodeScanRoute = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _taskOutcomeGate = new object();
            // A missing, zero or negative watchdog override falls back to the class default, so
            // neither stage can be disabled by passing a non-positive span.
            _stallWarnAfter = (stallWarnAfter.HasValue && stallWarnAfter.Value > TimeSpan.Zero)
                ? stallWarnAfter.Value
                : DefaultStallWarnAfter;
            _stallFailAfter = (stallFailAfter.HasValue && stallFailAfter.Value > TimeSpan.Zero)
                ? stallFailAfter.Value
                : DefaultStallFailAfter;
            // -1 sentinels mean "none yet"; a reported outcome (sequence 0 or more) is therefore
            // never considered stale before any state change.
            _lastStateChangingSequence = -1;
            _lastObservationSequence = -1;
            _reportedOutcomeSequence = -1;
        }

        /// <summary>
        /// Remembers the latest turn input so ResolveUserGoal can later summarise the user's
        /// message for audit and advisory records.
        /// </summary>
        public IReadOnlyList<BrinoRexToolDefinition> GetTools(BrinoRexAgentTurnInput input)
        {
            _lastInput = input;
            return inner.GetTools(input)
                .Where(static definition => !ShouldHideFromPrimitiveModel(definition) && IsInitialPrimitiveToolName(definition.Name))
                .Select(Decorate)
                .Concat(SyntheticDefinitions)
                .ToArray();
        }

        /// <summary>
        /// Synthetic tools are matched first, so a synthetic name shadows any inner tool with the
        /// same name. Inner tools must pass the same filters as in GetTools, so a hidden tool
        /// resolves to null here and ExecuteCoreAsync reports it as ToolNotFound.
        /// </summary>
        public BrinoRexToolDefinition? Find(string toolName)
        {
            var synthetic = SyntheticDefinitions.FirstOrDefault(definition => string.Equals(definition.Name, toolName, StringComparison.OrdinalIgnoreCase));
            if (synthetic is not null)
            {
                return synthetic;
            }

            var baseDefinition = inner.Find(toolName);
            return baseDefinition is not null &&
                   !ShouldHideFromPrimitiveModel(baseDefinition) &&
                   IsInitialPrimitiveToolName(baseDefinition.Name)
                ? Decorate(baseDefinition)
                : null;
        }


        /// <summary>
        /// Example with a 10s warn window and a 30s fail bound: a call still running at 10s logs a
        /// warning advisory, and if it is still running 20s later it is cancelled and answered with
        /// a DispatchStalled result. Both delays ignore the caller's token; caller cancellation
        /// reaches the call through the linked source instead.
        /// </summary>
        private async ValueTask<ToolResult> ExecuteWithStallWatchdogAsync(BrinoRexToolCall call, CancellationToken cancellationToken)
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var stopwatch = Stopwatch.StartNew();
            var execution = ExecuteCoreAsync(call, linked.Token).AsTask();

            // Stage 1: a dispatch running past the warn window reports a stall so an operator can
            // capture runtime evidence while the bottleneck is still live.
            var warnWindow = Task.Delay(_stallWarnAfter, CancellationToken.None);
            // WhenAny returns whichever task finished first, so a reference comparison with the
            // execution task tells a finished call from an expired window.
            if (!ReferenceEquals(await Task.WhenAny(execution, warnWindow).ConfigureAwait(false), execution))
            {
                AppendDispatchStallAdvisory(call, stopwatch.Elapsed, abandoned: false);

                // Stage 2: abandon the runtime call at the fail-after bound so the assistant
                // regains control instead of the whole run budget being consumed.
                var remainingGrace = _stallFailAfter - _stallWarnAfter;
                // When the fail bound is not larger than the warn window the remaining grace
                // clamps to zero, so abandonment follows the warning at once unless the call has
                // already finished.
                var failWindow = Task.Delay(remainingGrace > TimeSpan.Zero ? remainingGrace : TimeSpan.Zero, CancellationToken.None);
                if (!ReferenceEquals(await Task.WhenAny(execution, failWindow).ConfigureAwait(false), execution))
                {
                    // The flag is set before cancelling so DispatchStalled already reads true
                    // while the abandoned call winds down.
                    _dispatchStalled = true;
                    // Cancellation is cooperative and the runtime call may keep running, which is
                    // why its task is still observed below.
                    linked.Cancel();
                    ObserveAbandonedExecution(execution);
                    AppendDispatchStallAdvisory(call, stopwatch.Elapsed, abandoned: true);
                    return StalledResult(call, alreadyStalled: false);
                }
            }

            return await execution.ConfigureAwait(false);
        }

        /// <summary>
        /// The continuation runs only when the task faults and reads its Exception, which marks the
        /// fault as observed so it is not raised later as an unobserved task exception.
        /// </summary>
        private static void ObserveAbandonedExecution(Task<ToolResult> execution)
        {
            // Keep the abandoned runtime call from surfacing as an unobserved task exception.
            _ = execution.ContinueWith(static t => t.Exception, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
        }

        /// <summary>
        /// alreadyStalled picks between a fail-fast message and one that names the abandoned tool
        /// and the fail bound rounded to whole seconds (45.6s prints as 46s); both carry the
        /// DispatchStalled error code.
        /// </summary>
        private ToolResult StalledResult(BrinoRexToolCall call, bool alreadyStalled) => new(call.Id, call.ToolName, false)
        {
            Error = alreadyStalled
                ? "Diagnostics dispatch is stalled for this run, so further UI tool calls fail fast. Do not retry UI actions in this run — report the task outcome from what you already observed."
                : $"The diagnostics surface did not finish executing '{call.ToolName}' within {(int)Math.Round(_stallFailAfter.TotalSeconds)}s and the call was abandoned as stalled. Do not retry UI actions in this run — report the task outcome from what you already observed.",
            ErrorCode = "DispatchStalled",
        };

        /// <summary>
        /// Stage one logs a warning and stage two an error, both under the host-runtime category
        /// instead of the default model-planning one, with elapsed time rounded to whole
        /// milliseconds.
        /// </summary>
        private void AppendDispatchStallAdvisory(BrinoRexToolCall call, TimeSpan elapsed, bool abandoned)
        {
            AppendTaskOutcomeAdvisory(
                "agent-tool-dispatch-stalled",
                abandoned ? "error" : "warning",
                abandoned
                    ? "Tool dispatch stalled and was abandoned: " + call.ToolName
                    : "Tool dispatch is stalled: " + call.ToolName,
                "Bounded tool dispatch: a stalled execution must fail within the watchdog window instead of consuming the whole run budget.",
                "Investigate WebView/JS interaction-layer responsiveness on the current page; capture a process sample while the stall is live.",
                new JsonObject
                {
                    ["toolName"] = call.ToolName,
                    ["elapsedMs"] = Math.Round(elapsed.TotalMilliseconds),
                    ["phase"] = abandoned ? "abandoned" : "warned",
                },
                "host-runtime");
        }

        /// <summary>
        /// Names are compared case-insensitively, and the dedicated handlers are checked before
        /// Find, so those tools run even when the inner registry would filter them out. Any other
        /// name must still resolve through Find before it reaches the inner executor.
        /// </summary>
        private async ValueTask<ToolResult> ExecuteCoreAsync(BrinoRexToolCall call, CancellationToken cancellationToken)
        {
            if (string.Equals(call.ToolName, ListAgentToolsName, StringComparison.OrdinalIgnoreCase))
            {
                return ListAgentTools(call);
            }

            if (string.Equals(call.ToolName, InvokeAgentToolName, StringComparison.OrdinalIgnoreCase))
            {
                return await InvokeAgentToolAsync(call, cancellationToken).ConfigureAwait(false);
            }

            if (string.Equals(call.ToolName, "navigate-to-page", StringComparison.OrdinalIgnoreCase))
            {
                return await ExecuteNavigationWithWarmOutlineAsync(call, cancellationToken).ConfigureAwait(false);
            }

            if (string.Equals(call.ToolName, GetOperableOutlineName, StringComparison.OrdinalIgnoreCase))
            {
                return await ExecuteGetOperableOutlineAsync(call, cancellationToken).ConfigureAwait(false);
            }

            if (string.Equals(call.ToolName, BrowseOperableScopeName, StringComparison.OrdinalIgnoreCase))
            {
                return await BrowseGraphAsync(call, cancellationToken).ConfigureAwait(false);
            }

            if (string.Equals(call.ToolName, QueryOperableGraphName, StringComparison.OrdinalIgnoreCase))
            {
                return await FindUiNodesAsync(call, cancellationToken).ConfigureAwait(false);
            }

            if (string.Equals(call.ToolName, GetOperableNodeName, StringComparison.OrdinalIgnoreCase))
            {
                return await ExecuteGetOperableNodeAsync(call, cancellationToken).ConfigureAwait(false);
            }

            if (string.Equals(call.ToolName, ExecuteOperableActionName, StringComparison.OrdinalIgnoreCase))
            {
                return await ExecuteOperableActionAsync(call, cancellationToken).ConfigureAwait(false);
            }

            if (string.Equals(call.ToolName, GetOperablePathCacheName, StringComparison.OrdinalIgnoreCase))
            {
                return GetOperablePathCache(call);
            }

            if (string.Equals(call.ToolName, "get-agent-operating-context", StringComparison.OrdinalIgnoreCase))
            {
                return await ExecutePrimitiveContextToolAsync(call, cancellationToken).ConfigureAwait(false);
            }

            // Rejects tools hidden by the primitive filters, so a model cannot reach them just by
            // naming them.
            if (Find(call.ToolName) is null)
            {
                return new ToolResult(call.Id, call.ToolName, false)
                {
                    Error = $"Tool '{call.ToolName}' is not available on the primitive diagnostics surface.",
                    ErrorCode = "ToolNotFound"
                };
            }

            return _innerExecutor is null
                ? new ToolResult(call.Id, call.ToolName, false)
                {
                    Error = "Primitive diagnostics surface cannot execute tools because the inner registry is not executable.",
                    ErrorCode = "ExecutionFailed"
                }
                : await _innerExecutor.ExecuteAsync(call, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Yields the reported outcome only while no state-changing call has happened since it was
        /// recorded.
        /// </summary>
        public PrimitiveDiagnosticsTaskOutcome? TaskOutcome
        {
            get
            {
                lock (_taskOutcomeGate)
                {
                    return CurrentOutcomeLocked();
                }
            }
        }

        public bool HasStateChangingUiActivity
        {
            get
            {
                lock (_taskOutcomeGate)
                {
                    return _stateChangingCallCount > 0;
                }
            }
        }

        public bool DispatchStalled => _dispatchStalled;

        /// <summary>
        /// Stays null until the first state-changing call has started an audit run with an audit
        /// service present.
        /// </summary>
        public string? TaskOperationRecordId
        {
            get
            {
                lock (_taskOutcomeGate)
                {
                    return _taskRun?.Id;
                }
            }
        }

        /// <summary>
        /// Everything needed is copied under the lock and the flag is set at once, so concurrent or
        /// repeated calls finish only once; the advisory and the awaited audit call run outside the
        /// lock, where awaiting is allowed.
        /// </summary>
        public async ValueTask FinalizeTaskOutcomeAsync(CancellationToken cancellationToken = default)
        {
            DiagnosticsOperationRun? run;
            PrimitiveDiagnosticsTaskOutcome? outcome;
            int stateChangingCount;
            int lastStateChangingSequence;
            int lastObservationSequence;

            lock (_taskOutcomeGate)
            {
                if (_taskOutcomeFinalized)
                {
                    return;
                }

                _taskOutcomeFinalized = true;
                run = _taskRun;
                outcome = CurrentOutcomeLocked();
                stateChangingCount = _stateChangingCallCount;
                lastStateChangingSequence = _lastStateChangingSequence;
                lastObservationSequence = _lastObservationSequence;
            }

            // A run that only observed the UI needs no outcome report, so the warning fires only
            // when UI state changed and no current outcome exists.
            if (outcome is null && stateChangingCount > 0)
            {
                AppendTaskOutcomeAdvisory(
                    "agent-task-outcome-missing",
                    "warning",
                    "Assistant run changed UI state without a task-level outcome report",
                    "The operator needs every state-changing UI run to end with report-task-outcome so task success is a verified claim, not the best per-action record.",
                    "Treat this run as unverified. Improve model finish discipline or diagnostics facts instead of trusting the last primitive action status.",
                    new JsonObject
                    {
                        ["stateChangingCallCount"] = stateChangingCount,
                        ["lastStateChangingSequence"] = lastStateChangingSequence,
                        ["lastObservationSequence"] = lastObservationSequence
                    });
            }

            // No run exists when no state-changing call happened or no audit service was supplied,
            // so there is nothing to complete.
            if (run is null || operationAudit is null)
            {
                return;
            }

            var statusKey = outcome is null
                ? "unverified"
                : PrimitiveDiagnosticsTaskOutcomeStatuses.ToOperationStatus(outcome.Status);
            var summary = outcome?.Summary
                ?? "The assistant run changed UI state but ended without a task-level outcome report.";
            // Completed outcomes have no remaining work; other statuses use RemainingWork and fall
            // back to the summary; a missing outcome gets a fixed "unverified" explanation.
            var remainingWork = outcome is not null && !string.Equals(outcome.Status, "completed", StringComparison.OrdinalIgnoreCase)
                ? (outcome.RemainingWork ?? outcome.Summary)
                : outcome is null
                    ? "No report-task-outcome call verified the user goal after the last state-changing action; the task result is unverified."
                    : null;

            // Audit failures are swallowed so finalization cannot fail the run, while cancellation
            // still propagates; the finalized flag is already set, so a cancelled completion is
            // not retried by a later call.
            try
            {
                await operationAudit.CompleteAsync(
                    run,
                    new DiagnosticsOperationCompleteRequest(statusKey, summary, remainingWork),
                    cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Example: an outcome recorded at sequence 4 stays current until a state change takes
        /// sequence 5, after which this returns null and the model must report again. Equal
        /// sequences keep the outcome.
        /// </summary>
        private PrimitiveDiagnosticsTaskOutcome? CurrentOutcomeLocked()
        {
            if (_reportedOutcome is null || _reportedOutcomeSequence < _lastStateChangingSequence)
            {
                return null;
            }

            return _reportedOutcome;
        }

        /// <summary>
        /// Calls that are neither kind consume no sequence number. A call that is both, such as a
        /// successful navigation, gets one sequence for both roles, so it counts as observed after
        /// its own state change.
        /// </summary>
        private void TrackExecutedCall(BrinoRexToolCall call, ToolResult result)
        {
            var stateChanging = IsStateChangingCall(call);
            var observation = IsObservationCall(call, result);
            if (!stateChanging && !observation)
            {
                return;
            }

            lock (_taskOutcomeGate)
            {
                var sequence = ++_callSequence;
                if (stateChanging)
                {
                    _lastStateChangingSequence = sequence;
                    _stateChangingCallCount++;
                    // The audit run starts lazily on the first state-changing call, under the lock
                    // so concurrent calls cannot start two runs.
                    EnsureTaskOperationRunStartedLocked();
                }

                if (observation)
                {
                    _lastObservationSequence = sequence;
                }
            }
        }

        /// <summary>
        /// The Locked suffix means the caller must hold _taskOutcomeGate; metadata fields win, with
        /// "ai" as the source and the resolved user goal as the prompt summary when metadata is
        /// absent.
        /// </summary>
        private void EnsureTaskOperationRunStartedLocked()
        {
            if (_taskRun is not null || operationAudit is null)
            {
                return;
            }

            _taskRun = operationAudit.Start(new DiagnosticsOperationStartRequest(
                TaskId: taskMetadata?.TaskId,
                CorrelationId: taskMetadata?.CorrelationId,
                Source: taskMetadata?.Source ?? "ai",
                PromptSummary: taskMetadata?.PromptSummary ?? ResolveUserGoal(),
                TargetRoute: taskMetadata?.TargetRoute));
        }

        /// <summary>
        /// Caps the goal at 240 characters: a 300-character message keeps its first 237 characters
        /// plus "...".
        /// </summary>
        private string ResolveUserGoal()
        {
            var message = _lastInput?.UserMessage.Content;
            if (string.IsNullOrWhiteSpace(message))
            {
                return "AI assistant UI automation task";
            }

            message = message.Trim();
            return message.Length > 240 ? message[..237] + "..." : message;
        }

        /// <summary>
        /// Actions other than read or wait change state; the agent-tool invoker counts as
        /// state-changing only while live object mutations are allowed, and both navigation tools
        /// always do.
        /// </summary>
        private bool IsStateChangingCall(BrinoRexToolCall call)
        {
            if (string.Equals(call.ToolName, ExecuteOperableActionName, StringComparison.OrdinalIgnoreCase))
            {
                return !IsOneOf(NormalizeBlank(StringArgument(call.Arguments, "action")), [
                    "read",
                    "wait"
                ]);
            }

            if (allowLiveObjectMutations &&
                string.Equals(call.ToolName, InvokeAgentToolName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return string.Equals(call.ToolName, "navigate-to-page", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(call.ToolName, "navigate-back", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Failed calls never count as observations. A read action always counts; any other action
        /// counts only when its result data holds a verification object whose succeeded property is
        /// the boolean true.
        /// </summary>
        private bool IsObservationCall(BrinoRexToolCall call, ToolResult result)
        {
            if (!result.Succeeded)
            {
                return false;
            }

            if (string.Equals(call.ToolName, ExecuteOperableActionName, StringComparison.OrdinalIgnoreCase))
            {
                if (IsOneOf(NormalizeBlank(StringArgument(call.Arguments, "action")), ["read"]))
                {
                    return true;
                }

                return result.Data?["verification"] is JsonObject verification &&
                       verification.TryGetPropertyValue("succeeded", out var succeeded) &&
                       succeeded is JsonValue succeededValue &&
                       succeededValue.TryGetValue<bool>(out var succeededFlag) &&
                       succeededFlag;
            }

            // The agent-tool invoker counts as an observation exactly when it is not counted as
            // state-changing, and a successful navigation also counts as an observation of the
            // page it reached.
            return IsOneOf(call.ToolName, [
                GetOperableOutlineName,
                BrowseOperableScopeName,
                QueryOperableGraphName,
                GetOperableNodeName
            ]) ||
                   (!allowLiveObjectMutations &&
                    string.Equals(call.ToolName, InvokeAgentToolName, StringComparison.OrdinalIgnoreCase)) ||
                   string.Equals(call.ToolName, "get-agent-operating-context", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(call.ToolName, "navigate-to-page", StringComparison.OrdinalIgnoreCase);
        }

        private ToolResult ReportTaskOutcome(BrinoRexToolCall call)
        {
            // Status is lower-cased before validation, so "Completed" is accepted and stored as
            // "completed". The tool's schema names it outcome (with "success" for completed) and the
            // evidence analysis, so those are read too.
            var status = NormalizeBlank(StringArgument(call.Arguments, "status") ?? StringArgument(call.Arguments, "outcome"))?.ToLowerInvariant();
            status = status == "success" ? PrimitiveDiagnosticsTaskOutcomeStatuses.Completed : status;
            var summary = NormalizeBlank(StringArgument(call.Arguments, "summary"));
            // Evidence also falls back to the analysis argument, so either name satisfies the
            // completed-requires-evidence rule below.
            var evidence = NormalizeBlank(StringArgument(call.Arguments, "evidence") ?? StringArgument(call.Arguments, "analysis"));
            var remainingWork = NormalizeBlank(StringArgument(call.Arguments, "remainingWork"));

            if (status is null || !PrimitiveDiagnosticsTaskOutcomeStatuses.IsKnown(status))
            {
                return InvalidArguments(call, "status must be one of: completed, partial, failed, blocked.");
            }

            if (summary is null)
            {
                return InvalidArguments(call, "summary is required.");
            }

            var completed = string.Equals(status, "completed", StringComparison.OrdinalIgnoreCase);
            // Evidence is demanded only for completed; partial, failed and blocked reports are
            // accepted with just a summary.
            if (completed && evidence is null)
            {
                return InvalidArguments(call, "completed requires evidence: describe the facts observed after your last state-changing action that prove the requested final state.");
            }

            var staleClaim = false;
            var staleStateSequence = -1;
            var staleObservationSequence = -1;
            lock (_taskOutcomeGate)
            {
                // Example: after a state change at sequence 5 with the last observation at 3, a
                // completed claim is rejected; an observation at 6 lets it through. Non-completed
                // statuses and runs without any state change are always recorded.
                if (completed && _lastStateChangingSequence >= 0 && _lastObservationSequence < _lastStateChangingSequence)
                {
                    staleClaim = true;
                    staleStateSequence = _lastStateChangingSequence;
                    staleObservationSequence = _lastObservationSequence;
                }
                else
                {
                    _reportedOutcome = new PrimitiveDiagnosticsTaskOutcome(status, summary, evidence, remainingWork);
                    // Storing the current sequence lets any later state-changing call invalidate
                    // this outcome through CurrentOutcomeLocked.
                    _reportedOutcomeSequence = _callSequence;
                }
            }

            // The advisory is appended after the lock is released, so logging never runs while
            // other calls wait on the gate.
            if (staleClaim)
            {
                AppendTaskOutcomeAdvisory(
                    "agent-task-outcome-stale-claim",
                    "info",
                    "Assistant claimed completion without observing the UI after its last state change",
                    "The operator needs completion claims to be grounded in facts observed after the final state-changing action.",
                    "Refresh operable facts before claiming completion; track how often models skip post-action verification.",
                    new JsonObject
                    {
                        ["lastStateChangingSequence"] = staleStateSequence,
                        ["lastObservationSequence"] = staleObservationSequence
                    });

                // A rejected claim stores nothing, and the error tells the model which observation
                // tools will satisfy the check.
                return new ToolResult(call.Id, call.ToolName, false)
                {
                    Summary = "Completion claim rejected: the UI was not observed after the last state-changing action.",
                    Error = "Completed was claimed without observing the UI after the last state-changing action. Refresh facts first (get-operable-outline, browse-operable-scope, query-operable-graph, or get-operable-node), confirm the goal state, then report again.",
                    ErrorCode = "TaskOutcomeUnverifiedClaim",
                    Data = new JsonObject
                    {
                        ["succeeded"] = false,
                        ["needed"] = "One read-only observation after the last state-changing action that shows the requested final state."
                    }
                };
            }

            // The guidance reminds the model that a later state change invalidates this report.
            return new ToolResult(call.Id, call.ToolName, true)
            {
                Summary = $"Recorded task outcome '{status}'.",
                Data = new JsonObject
                {
                    ["succeeded"] = true,
                    ["status"] = status,
                    ["summary"] = summary,
                    ["evidence"] = evidence,
                    ["remainingWork"] = remainingWork,
                    ["guidance"] = "Recorded. If you change UI state after this report, verify again and submit a fresh report before finishing."
                }
            };
        }

        /// <summary>
        /// A missing advisory log turns every advisory into a no-op, and the user request falls
        /// back to the resolved goal when no metadata summary exists.
        /// </summary>
        private void AppendTaskOutcomeAdvisory(
            string code,
            string severity,
            string title,
            string need,
            string recommendation,
            JsonObject evidence,
            string category = "model-planning")
        {
            if (advisoryLog is null)
            {
                return;
            }

            try
            {
                advisoryLog.Append(new DiagnosticsAdvisoryAppendRequest(
                    RunId: null,
                    Source: "primitive-diagnostics-surface",
                    UserRequest: taskMetadata?.PromptSummary ?? ResolveUserGoal(),
                    Advisories:
                    [
                        new DiagnosticsAdvisoryEntry(
                            EntryId: null,
                            CapturedAtUtc: null,
                            Kind: code,
                            Severity: severity,
                            Category: category,
                            ScopeType: "run",
                            ScopeId: null,
                            ScopeIndex: null,
                            SourcePath: null,
                            ComponentKind: null,
                            ElementId: null,
                            Title: title,
                            Outcome: need,
                            SuggestedAction: recommendation,
                            StateSummary: null,
                            FactData: evidence)
                    ]));
            }
            catch (Exception)
            {
                // Advisory emission is evidence-only and must not turn completion reporting into a second failure.
            }
        }
    }
}
