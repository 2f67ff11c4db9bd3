using System.Runtime.CompilerServices;
using BrinoRex.AI.Abstractions;

namespace BrinoRex.AI.Runtime.Streaming;

/// <summary>
/// The events of one run, appended as they come. Each reader gets every event from the first,
/// then waits for the next, until the log is completed.
/// </summary>
public sealed class BrinoRexAgentEventLog
{
    private readonly List<BrinoRexAgentEvent> _events = new();
    private readonly object _gate = new();
    private TaskCompletionSource _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool _completed;

    public IReadOnlyList<BrinoRexAgentEvent> Snapshot()
    {
        lock (_gate) return _events.ToArray();
    }

    public void Append(BrinoRexAgentEvent agentEvent)
    {
        if (!TryAppend(agentEvent))
            throw new InvalidOperationException("The run's event log is already completed.");
    }

    /// <summary>Appends the event unless the log is completed; false when it was.</summary>
    public bool TryAppend(BrinoRexAgentEvent agentEvent)
    {
        ArgumentNullException.ThrowIfNull(agentEvent);
        TaskCompletionSource changed;
        lock (_gate)
        {
            if (_completed)
                return false;
            _events.Add(agentEvent);
            changed = _changed;
            _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        changed.TrySetResult();
        return true;
    }

    public void Complete()
    {
        TaskCompletionSource changed;
        lock (_gate)
        {
            if (_completed)
                return;
            _completed = true;
            changed = _changed;
        }

        changed.TrySetResult();
    }

    public async IAsyncEnumerable<BrinoRexAgentEvent> ReadAllAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var next = 0;
        while (true)
        {
            BrinoRexAgentEvent[] batch;
            bool completed;
            Task changed;
            lock (_gate)
            {
                batch = _events.Skip(next).ToArray();
                completed = _completed;
                changed = _changed.Task;
            }

            foreach (var agentEvent in batch)
                yield return agentEvent;
            next += batch.Length;

            if (completed && batch.Length == 0)
                yield break;
            if (batch.Length == 0)
                await changed.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
