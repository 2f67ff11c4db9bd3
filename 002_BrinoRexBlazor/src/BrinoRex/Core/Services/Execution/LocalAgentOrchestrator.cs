/*
 * Runs agent conversations in this process. StartRunAsync checks the request, registers a run
 * under a fresh id and starts ExecuteAsync in the background. Each turn goes through RunTurnAsync,
 * which adds the user message to session history, resolves a harness, streams its events into the
 * run's log and works out the turn's outcome. After a completed turn, queued steer messages become
 * further turns. When none remain, or a turn fails or is cancelled, the run is finished, its log
 * closed and RunCompleted raised. RunState is shared by the caller's handle and the worker: it
 * holds the cancellation source, event log and steer queue.
 */
using System.Collections.Concurrent;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Runtime.Providers;
using BrinoRex.AI.Runtime.Streaming;
using BrinoRex.Core.Services.Chat;

namespace BrinoRex.Core.Services.Execution;

/// <summary>
/// Runs agents in this process: each run's turn goes to the harness of the backend the turn names
/// (or the primary backend), its events are logged for replay, and messages sent into a running
/// run are run as its next turns.
/// </summary>
public sealed class LocalAgentOrchestrator : IBrinoRexAgentOrchestrator, IBrinoRexAgentRunDeletion
{
    private readonly IAgentBackendFactory? _backendFactory;
    private readonly IBrinoRexToolDispatcher? _dispatcher;
    private readonly ChatSessionHistory _history;
    /// <summary>
    /// Finished runs stay here until DeleteRunAsync removes them; ids compare ordinally.
    /// </summary>
    private readonly ConcurrentDictionary<string, RunState> _runs = new(StringComparer.Ordinal);

    public LocalAgentOrchestrator(
        IAgentBackendFactory? backendFactory = null,
        IBrinoRexToolDispatcher? dispatcher = null,
        ChatSessionHistory? history = null)
    {
        _backendFactory = backendFactory;
        _dispatcher = dispatcher;
        // Without a supplied history, each orchestrator keeps its own.
        _history = history ?? new ChatSessionHistory();
    }

    /// <summary>
    /// Raised from the run's background task after the final status is set, for completed, failed
    /// and cancelled runs alike.
    /// </summary>
    public event Action<BrinoRexAgentRun>? RunCompleted;

    public Task<IReadOnlyList<BrinoRexAgentRun>> ListRunsAsync(string? appId = null, CancellationToken cancellationToken = default)
    {
        // Lists newest first by start time; a null appId lists the runs of every app.
        IReadOnlyList<BrinoRexAgentRun> runs = _runs.Values
            .Select(state => state.Run)
            .Where(run => appId is null || string.Equals(run.AppId, appId, StringComparison.Ordinal))
            .OrderByDescending(run => run.StartedAt)
            .ToArray();
        return Task.FromResult(runs);
    }

    public Task<BrinoRexAgentRun?> GetRunAsync(string runId, CancellationToken cancellationToken = default) =>
        Task.FromResult(_runs.TryGetValue(runId, out var state) ? state.Run : null);

    /// <summary>
    /// An unknown run id replays as empty rather than throwing.
    /// </summary>
    public Task<IReadOnlyList<BrinoRexAgentEvent>> ReplayAsync(string runId, CancellationToken cancellationToken = default) =>
        Task.FromResult(_runs.TryGetValue(runId, out var state) ? state.Log.Snapshot() : Array.Empty<BrinoRexAgentEvent>());

    public Task RecordAppActivityAsync(string runId, BrinoRexAgentAppActivityEvent activity, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(activity);
        // A finished run's log is closed; the activity is then kept only by the caller.
        if (_runs.TryGetValue(runId, out var state))
            state.Log.TryAppend(activity);
        return Task.CompletedTask;
    }

    public Task DeleteRunAsync(string runId, CancellationToken cancellationToken = default)
    {
        // TryRemove makes a second delete of the same id do nothing, so a run is cancelled only
        // once.
        if (_runs.TryRemove(runId, out var state))
        {
            state.Cancel();
            // Session history is dropped only when no remaining run shares the session id, so
            // other runs of that session keep their context.
            if (state.Run.SessionId is { } sessionId && !_runs.Values.Any(other => other.Run.SessionId == sessionId))
                _history.Forget(sessionId);
        }

        return Task.CompletedTask;
    }

    public Task<IBrinoRexAgentRunHandle> StartRunAsync(BrinoRexAgentRunRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A blank opening message is rejected before any run state is created.
        if (string.IsNullOrWhiteSpace(request.Input.UserMessage.Content))
            throw new ArgumentException("A run needs a message to start with.", nameof(request));
        cancellationToken.ThrowIfCancellationRequested();

        var input = request.Input;
        // The agent id falls back from the request, to the turn input, to "assistant".
        var run = new BrinoRexAgentRun("run-" + Guid.NewGuid().ToString("N"), request.AgentId ?? input.AgentId ?? "assistant", BrinoRexAgentRunStatus.Running)
        {
            AppId = request.AppId,
            Name = request.Name,
            Title = TitleOf(input.UserMessage.Content),
            AgentName = request.AgentName,
            SessionId = input.SessionId,
            ParentRunId = request.PriorRunId,
        };
        // The linked source lets both the caller's token and Cancel stop the run; RunState owns it
        // and disposes it in Finish.
        var state = new RunState(run, CancellationTokenSource.CreateLinkedTokenSource(cancellationToken));
        // The run is registered before its work starts, so it can be listed, replayed or deleted
        // at once.
        _runs[run.RunId] = state;
        // The handle returns immediately; no part of the turn runs on the caller's thread.
        state.Completion = Task.Run(() => ExecuteAsync(state, input));
        return Task.FromResult<IBrinoRexAgentRunHandle>(state);
    }

    private async Task ExecuteAsync(RunState state, BrinoRexAgentTurnInput first)
    {
        var token = state.Token;
        // However the loop ends, the finally block finishes and reports the run; status stays
        // Completed unless a turn returned another outcome.
        var status = BrinoRexAgentRunStatus.Completed;
        var input = first;
        try
        {
            while (true)
            {
                var outcome = await RunTurnAsync(state, input, token).ConfigureAwait(false);
                if (outcome != BrinoRexAgentTurnStatus.Completed)
                {
                    // A failed or cancelled turn maps to the run status of the same name and ends
                    // the loop, leaving queued steer messages untaken.
                    status = outcome == BrinoRexAgentTurnStatus.Cancelled ? BrinoRexAgentRunStatus.Cancelled : BrinoRexAgentRunStatus.Failed;
                    break;
                }

                // Messages sent while the turn ran are the run's next turns, in order.
                if (!state.TryTakeSteer(out var steer))
                    break;
                // Each further turn copies the first turn's input (session, prompt sections,
                // tools, options) and replaces only the turn id and user message.
                input = first with
                {
                    TurnId = Guid.NewGuid().ToString("N"),
                    UserMessage = new BrinoRexAgentMessage(BrinoRexAgentRole.User, steer.Text),
                };
            }
        }
        finally
        {
            // Finish stamps the status and completion time, closes the log so Events readers end,
            // and disposes the token source.
            state.Finish(status);
            RunCompleted?.Invoke(state.Run);
        }
    }

    private async Task<BrinoRexAgentTurnStatus> RunTurnAsync(RunState state, BrinoRexAgentTurnInput input, CancellationToken token)
    {
        var turnId = input.TurnId;
        var userMessage = input.UserMessage;
        // History is read before this turn's message is added, so earlier excludes it; the message
        // is appended explicitly when the prepared turn is built.
        var earlier = _history.Recent(input.SessionId, input.ContextOptions.MaxHistoryMessages);
        state.Log.Append(new BrinoRexAgentMessageCompletedEvent(turnId, userMessage));
        _history.Append(input.SessionId, userMessage);

        // A run stopped before its harness starts still logs the user message, followed by a
        // cancelled event.
        if (token.IsCancellationRequested)
        {
            state.Log.Append(new BrinoRexAgentTurnCancelledEvent(turnId, "The run was stopped."));
            return BrinoRexAgentTurnStatus.Cancelled;
        }

        // A tool surface that can also execute its tools replaces the orchestrator's dispatcher
        // for this turn; otherwise the constructor's dispatcher, possibly null, is used.
        var dispatcher = input.ToolSurface is { } surface && surface is IBrinoRexToolExecutor executor
            ? new ToolSurfaceDispatcher(surface, executor)
            : _dispatcher;
        var harness = AgentBackendHarnessResolver.Resolve(_backendFactory, input, dispatcher);
        // Without a harness the turn fails with code "no-backend", and the run ends as Failed.
        if (harness is null)
        {
            state.Log.Append(new BrinoRexAgentTurnFailedEvent(turnId, new BrinoRexAgentError(
                "No AI backend is configured for this turn.", "no-backend")));
            return BrinoRexAgentTurnStatus.Failed;
        }

        var prepared = new BrinoRexPreparedAgentTurn(
            turnId,
            input,
            SystemPromptOf(input),
            earlier.Append(userMessage).ToArray(),
            ToolsOf(input, dispatcher));

        var outcome = (BrinoRexAgentTurnStatus?)null;
        try
        {
            // Every harness event is logged before it is inspected, so replay shows exactly what
            // the harness yielded.
            await foreach (var agentEvent in harness.RunAsync(prepared, token).WithCancellation(token).ConfigureAwait(false))
            {
                state.Log.Append(agentEvent);
                switch (agentEvent)
                {
                    // Only assistant messages enter session history here; the user message was
                    // added before the harness ran.
                    case BrinoRexAgentMessageCompletedEvent { Message.Role: BrinoRexAgentRole.Assistant } completed:
                        _history.Append(input.SessionId, completed.Message);
                        break;
                    // If a stream yields several terminal events, the last one decides the
                    // outcome.
                    case BrinoRexAgentTurnCompletedEvent:
                        outcome = BrinoRexAgentTurnStatus.Completed;
                        break;
                    case BrinoRexAgentTurnFailedEvent:
                        outcome = BrinoRexAgentTurnStatus.Failed;
                        break;
                    case BrinoRexAgentTurnCancelledEvent:
                        outcome = BrinoRexAgentTurnStatus.Cancelled;
                        break;
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // This path applies only when this run's token fired; any other
            // OperationCanceledException reaches the general handler and fails the turn.
            state.Log.Append(new BrinoRexAgentTurnCancelledEvent(turnId, "The run was stopped."));
            return BrinoRexAgentTurnStatus.Cancelled;
        }
        catch (Exception ex)
        {
            // The error carries the exception's message, with its type name as the error code.
            state.Log.Append(new BrinoRexAgentTurnFailedEvent(turnId, new BrinoRexAgentError(ex.Message, ex.GetType().Name)));
            return BrinoRexAgentTurnStatus.Failed;
        }

        if (outcome is null)
        {
            // A harness that ends its stream without saying how the turn went has completed it.
            state.Log.Append(new BrinoRexAgentTurnCompletedEvent(turnId,
                new BrinoRexAgentTurnResult(turnId, input.SessionId, BrinoRexAgentTurnStatus.Completed)));
            outcome = BrinoRexAgentTurnStatus.Completed;
        }

        return outcome.Value;
    }

    /// <summary>
    /// Joins the enabled, non-blank sections in ascending Order, each trimmed, with a blank line
    /// between them; with no such sections it yields an empty string.
    /// </summary>
    private static string SystemPromptOf(BrinoRexAgentTurnInput input) =>
        string.Join("\n\n", input.SystemPromptSections
            .Where(section => section.IsEnabled && !string.IsNullOrWhiteSpace(section.Content))
            .OrderBy(section => section.Order)
            .Select(section => section.Content.Trim()));

    private static IReadOnlyList<BrinoRexToolDefinition> ToolsOf(BrinoRexAgentTurnInput input, IBrinoRexToolDispatcher? dispatcher)
    {
        var options = input.ContextOptions;
        // Tools reach the model only when the options ask for schemas and a dispatcher exists.
        if (!options.IncludeToolSchemas || dispatcher is null)
            return Array.Empty<BrinoRexToolDefinition>();
        IEnumerable<BrinoRexToolDefinition> tools = dispatcher.GetTools(input)
            .Where(tool => tool.Visibility.HasFlag(BrinoRexToolVisibility.Model));
        if (!string.IsNullOrWhiteSpace(options.RequiredModelToolName))
            tools = tools.OrderByDescending(tool => string.Equals(tool.Name, options.RequiredModelToolName, StringComparison.Ordinal));
        if (options.MaxModelTools is { } max)
            tools = tools.Take(Math.Max(0, max));
        return tools.ToArray();
    }

    private static string TitleOf(string text)
    {
        // The title is the first line of the trimmed message; a 100-character line becomes its
        // first 80 characters plus an ellipsis.
        var line = text.Trim().Split('\n')[0].Trim();
        return line.Length <= 80 ? line : line[..80] + "…";
    }

    /// <summary>The tools a turn brings along, run directly (the surface decides its own permissions).</summary>
    private sealed class ToolSurfaceDispatcher(IBrinoRexToolRegistry registry, IBrinoRexToolExecutor executor) : IBrinoRexToolDispatcher
    {
        public IReadOnlyList<BrinoRexToolDefinition> GetTools(BrinoRexAgentTurnInput input) => registry.GetTools(input);

        /// <summary>
        /// A call naming a tool the registry cannot find returns a NotFound failure and never
        /// reaches the executor.
        /// </summary>
        public ValueTask<BrinoRexToolResult> DispatchAsync(BrinoRexToolCall call, CancellationToken cancellationToken = default) =>
            registry.Find(call.ToolName) is null
                ? ValueTask.FromResult(new BrinoRexToolResult(call.Id, call.ToolName, false) { Error = $"Unknown tool '{call.ToolName}'.", ErrorCode = "NotFound" })
                : executor.ExecuteAsync(call, cancellationToken);
    }

    /// <summary>
    /// The handle given to callers, which is also the state the worker and the orchestrator share
    /// for one run.
    /// </summary>
    private sealed class RunState : IBrinoRexAgentRunHandle
    {
        private readonly CancellationTokenSource _cts;
        private readonly LinkedList<BrinoRexAgentSteerMessage> _steers = new();
        /// <summary>
        /// Replaced as a whole in Finish; the volatile read and write let other threads see the
        /// finished record.
        /// </summary>
        private BrinoRexAgentRun _run;

        public RunState(BrinoRexAgentRun run, CancellationTokenSource cts)
        {
            _run = run;
            _cts = cts;
        }

        public BrinoRexAgentEventLog Log { get; } = new();
        public CancellationToken Token => _cts.Token;
        public string RunId => _run.RunId;
        public BrinoRexAgentRun Run => Volatile.Read(ref _run);
        public IAsyncEnumerable<BrinoRexAgentEvent> Events => Log.ReadAllAsync();
        /// <summary>
        /// Set by StartRunAsync once the worker task exists.
        /// </summary>
        public Task Completion { get; set; } = Task.CompletedTask;

        public void Send(BrinoRexAgentSteerMessage message)
        {
            ArgumentNullException.ThrowIfNull(message);
            // Blank steer messages are dropped without error.
            if (string.IsNullOrWhiteSpace(message.Text))
                return;
            lock (_steers)
            {
                // A follow-up goes before messages queued to run after the current turn.
                if (message.Mode == BrinoRexAgentSteerMode.FollowUp)
                {
                    // Example: with the queue [F1, Q1, Q2], a new follow-up F2 gives [F1, F2, Q1,
                    // Q2]; with no follow-up queued, it goes to the front.
                    var lastFollowUp = _steers.Reverse().FirstOrDefault(s => s.Mode == BrinoRexAgentSteerMode.FollowUp);
                    var node = lastFollowUp is null ? null : _steers.FindLast(lastFollowUp);
                    if (node is null)
                        _steers.AddFirst(message);
                    else
                        _steers.AddAfter(node, message);
                }
                else
                {
                    // Messages in any other mode wait behind everything already queued.
                    _steers.AddLast(message);
                }
            }
        }

        public bool TryTakeSteer(out BrinoRexAgentSteerMessage message)
        {
            lock (_steers)
            {
                // Once cancellation is requested, no queued message is taken, so a stopped run
                // starts no further turn.
                if (_steers.First is { } first && !_cts.IsCancellationRequested)
                {
                    message = first.Value;
                    _steers.RemoveFirst();
                    return true;
                }
            }

            message = null!;
            return false;
        }

        public void Cancel()
        {
            // A Cancel that arrives after Finish has disposed the source is ignored.
            try { _cts.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        public void Finish(BrinoRexAgentRunStatus status)
        {
            Volatile.Write(ref _run, _run with { Status = status, CompletedAt = DateTimeOffset.UtcNow });
            Log.Complete();
            _cts.Dispose();
        }
    }
}
