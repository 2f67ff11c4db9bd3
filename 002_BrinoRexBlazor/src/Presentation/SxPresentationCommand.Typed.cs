/*
 * Wraps an async delegate that takes a typed parameter as a UI command, with an optional predicate
 * that decides availability for each parameter. An execution counter, read by IsExecuting and
 * CanExecute and updated by ExecuteAsync, tracks runs in flight. By default only one run may be in
 * flight; concurrent mode lets runs overlap. Changed fires when a run starts, when it ends, and on
 * request.
 */
namespace BrinoRex.Blazor.Presentation;

/// <summary>
/// Base implementation for Sx presentation commands that receive a typed parameter.
/// </summary>
public sealed class SxPresentationCommand<T> : ISxPresentationCommand<T>
{
    private readonly Func<T, CancellationToken, Task> _executeAsync;
    private readonly Func<T, bool>? _canExecute;
    /// <summary>
    /// Counts runs in flight; it stays at 0 or 1 unless concurrent execution is allowed.
    /// </summary>
    private int _executionCount;

    public SxPresentationCommand(
        Func<T, CancellationToken, Task> executeAsync,
        Func<T, bool>? canExecute = null,
        bool allowConcurrentExecution = false)
    {
        _executeAsync = executeAsync ?? throw new ArgumentNullException(nameof(executeAsync));
        _canExecute = canExecute;
        AllowConcurrentExecution = allowConcurrentExecution;
    }

    public SxPresentationCommand(
        Func<T, Task> executeAsync,
        Func<T, bool>? canExecute = null,
        bool allowConcurrentExecution = false)
        : this(
            (parameter, _) => executeAsync?.Invoke(parameter) ?? throw new ArgumentNullException(nameof(executeAsync)),
            canExecute,
            allowConcurrentExecution)
    {
    }

    public event Action? Changed;

    public bool AllowConcurrentExecution { get; }

    public bool IsExecuting => Volatile.Read(ref _executionCount) > 0;

    public bool CanExecute(T parameter)
        => (AllowConcurrentExecution || !IsExecuting) && (_canExecute?.Invoke(parameter) ?? true);

    public async Task ExecuteAsync(T parameter, CancellationToken cancellationToken = default)
    {
        var executionStarted = false;

        if (!AllowConcurrentExecution)
        {
            // Claims the single slot by swapping 0 for 1, so an overlapping call sees 1 and
            // returns without running or raising Changed.
            if (Interlocked.CompareExchange(ref _executionCount, 1, 0) != 0)
            {
                return;
            }
        }
        else
        {
            Interlocked.Increment(ref _executionCount);
        }

        try
        {
            // The predicate is checked after the slot is claimed, so IsExecuting reads true while
            // it runs. A false result releases the slot in finally and raises no Changed event.
            if (_canExecute?.Invoke(parameter) == false)
            {
                return;
            }

            executionStarted = true;
            RaiseChanged();
            await _executeAsync(parameter, cancellationToken);
        }
        finally
        {
            if (AllowConcurrentExecution)
            {
                Interlocked.Decrement(ref _executionCount);
            }
            else
            {
                Volatile.Write(ref _executionCount, 0);
            }

            // Because this sits in finally, Changed also fires when the delegate throws, and the
            // exception still propagates.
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
