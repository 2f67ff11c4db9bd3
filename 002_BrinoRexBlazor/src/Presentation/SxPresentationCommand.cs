/*
 * Runs a parameterless async delegate as a UI command and blocks re-entry with an in-flight
 * counter unless the host opts into overlapping runs. CanExecute combines that counter with an
 * optional predicate. ExecuteAsync claims the counter before checking the predicate and releases
 * it in finally. Changed notifies listeners at the start and end of each run that actually began.
 */
namespace BrinoRex.Blazor.Presentation;

/// <summary>
/// Base implementation for Sx presentation commands. Execution is non-reentrant; hosts can opt into
/// concurrent execution when a specific command needs it.
/// </summary>
public sealed class SxPresentationCommand : ISxPresentationCommand
{
    private readonly Func<CancellationToken, Task> _executeAsync;
    private readonly Func<bool>? _canExecute;
    private int _executionCount;

    public SxPresentationCommand(
        Func<CancellationToken, Task> executeAsync,
        Func<bool>? canExecute = null,
        bool allowConcurrentExecution = false)
    {
        _executeAsync = executeAsync ?? throw new ArgumentNullException(nameof(executeAsync));
        _canExecute = canExecute;
        AllowConcurrentExecution = allowConcurrentExecution;
    }

    public SxPresentationCommand(
        Func<Task> executeAsync,
        Func<bool>? canExecute = null,
        bool allowConcurrentExecution = false)
        : this(_ => executeAsync?.Invoke() ?? throw new ArgumentNullException(nameof(executeAsync)), canExecute, allowConcurrentExecution)
    {
    }

    public event Action? Changed;

    public bool AllowConcurrentExecution { get; }

    public bool IsExecuting => Volatile.Read(ref _executionCount) > 0;

    /// <summary>
    /// In concurrent mode a run in progress does not disable the command. For example, with
    /// allowConcurrentExecution false and one run pending, this is false whatever the predicate
    /// returns.
    /// </summary>
    public bool CanExecute => (AllowConcurrentExecution || !IsExecuting) && (_canExecute?.Invoke() ?? true);

    public async Task ExecuteAsync(CancellationToken cancellationToken = default)
    {
        var executionStarted = false;

        if (!AllowConcurrentExecution)
        {
            if (Interlocked.CompareExchange(ref _executionCount, 1, 0) != 0)
            {
                return;
            }
        }
        else
        {
            // Each overlapping run adds one, so two concurrent runs give a count of 2 and
            // IsExecuting stays true until both have decremented.
            Interlocked.Increment(ref _executionCount);
        }

        try
        {
            if (_canExecute?.Invoke() == false)
            {
                return;
            }

            executionStarted = true;
            RaiseChanged();
            await _executeAsync(cancellationToken);
        }
        finally
        {
            if (AllowConcurrentExecution)
            {
                Interlocked.Decrement(ref _executionCount);
            }
            else
            {
                // Resetting to 0 is enough here because the compare-exchange above lets at most
                // one run hold the slot.
                Volatile.Write(ref _executionCount, 0);
            }

            if (executionStarted)
            {
                RaiseChanged();
            }
        }
    }

    public void NotifyCanExecuteChanged() => RaiseChanged();

    private void RaiseChanged()
    {
        Changed?.Invoke();
    }
}
