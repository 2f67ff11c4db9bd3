/*
 * Base lifecycle for page and component presentation models. A model initializes once with a
 * context, raises Changed notifications and collects cleanup callbacks for disposal.
 * InitializeAsync stores the context, runs the subclass hook, marks the model initialized and then
 * attaches agent registration, queuing the returned scope for disposal. DisposeAsync marks the
 * model disposed, runs DisposeAsyncCore and then runs the callbacks in reverse order, gathering
 * their exceptions.
 */
using System.Runtime.CompilerServices;
using BrinoRex.Blazor.Presentation.Agent;

namespace BrinoRex.Blazor.Presentation;

public sealed record SxPresentationModelContext(
    IServiceProvider Services,
    string? Key = null,
    object? Owner = null);

public abstract class SxPresentationModel : IAsyncDisposable
{
    private bool _isInitialized;
    private bool _isDisposed;
    private List<Action>? _disposalActions;

    public event Action? Changed;

    public bool IsInitialized => _isInitialized;
    public bool IsDisposed => _isDisposed;
    protected SxPresentationModelContext? Context { get; private set; }

    internal IServiceProvider? AgentOwnerScope => Context?.Services;
    internal string? AgentContextKey => Context?.Key;

    public async ValueTask InitializeAsync(
        SxPresentationModelContext context,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_isDisposed, this);
        // If OnInitializeAsync throws, the flag stays false, so a later call runs initialization
        // again with the new context.
        if (_isInitialized)
        {
            return;
        }

        Context = context;
        await OnInitializeAsync(context, cancellationToken);
        _isInitialized = true;

        // Agent attachment happens only after the subclass hook succeeds, and its scope is
        // disposed with the model.
        if (PresentationModelAgentRegistration.TryAttach(this, context.Services) is { } agentScope)
        {
            OnDispose(agentScope.Dispose);
        }
    }

    protected virtual ValueTask OnInitializeAsync(
        SxPresentationModelContext context,
        CancellationToken cancellationToken) => ValueTask.CompletedTask;

    protected void NotifyChanged()
    {
        // Changed is never raised once disposal has begun.
        if (!_isDisposed)
        {
            Changed?.Invoke();
        }
    }

    protected void OnDispose(Action cleanup)
    {
        ArgumentNullException.ThrowIfNull(cleanup);
        // A cleanup registered after disposal runs immediately instead of being lost.
        if (_isDisposed)
        {
            cleanup();
            return;
        }

        _disposalActions ??= [];
        _disposalActions.Add(cleanup);
    }

    public async ValueTask DisposeAsync()
    {
        if (_isDisposed)
        {
            return;
        }

        // The flag is set before awaiting, so a second DisposeAsync during core disposal returns
        // early.
        _isDisposed = true;
        await DisposeAsyncCore();
        RunDisposalActions();
        GC.SuppressFinalize(this);
    }

    private void RunDisposalActions()
    {
        List<Action>? disposalActions = _disposalActions;
        if (disposalActions is null)
        {
            return;
        }

        _disposalActions = null;
        List<Exception>? errors = null;
        // Callbacks run in reverse order: registering A then B runs B then A. A throwing callback
        // does not stop the rest.
        for (int i = disposalActions.Count - 1; i >= 0; i--)
        {
            try
            {
                disposalActions[i]();
            }
            catch (Exception ex)
            {
                errors ??= [];
                errors.Add(ex);
            }
        }

        if (errors is not null)
        {
            throw new AggregateException(
                "One or more presentation model disposal callbacks threw.",
                errors);
        }
    }

    protected virtual ValueTask DisposeAsyncCore() => ValueTask.CompletedTask;
}

public abstract class SxPageModel : SxPresentationModel;
public abstract class SxComponentModel : SxPresentationModel;
