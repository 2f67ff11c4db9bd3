/*
 * Keeps a lock-guarded list of registered presentation models and tells subscribers when the set
 * changes. Register adds a model and returns a handle whose disposal removes it. Current hands out
 * a snapshot copy. Changed is raised outside the lock.
 */
namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// DI-shared <see cref="ISxPresentationModelSurface"/>: a registry of root
/// <see cref="SxPresentationModel"/> instances. Fires <see cref="Changed"/> when the set changes.
/// </summary>
public sealed class SxPresentationModelSurface : ISxPresentationModelSurface
{
    private readonly object _gate = new();
    private readonly List<SxPresentationModel> _models = new();

    public event Action? Changed;

    public IDisposable Register(SxPresentationModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        lock (_gate)
        {
            // The list accepts duplicates, so registering one model twice adds two entries, and
            // each handle's Dispose removes one of them.
            _models.Add(model);
        }

        // Raised after the lock is released, so handlers that call Current do so without _gate
        // already held.
        Changed?.Invoke();
        return new Registration(this, model);
    }

    public IReadOnlyList<SxPresentationModel> Current()
    {
        lock (_gate)
        {
            // Returns a copy, so callers can enumerate it while other threads register or dispose.
            return [.. _models];
        }
    }

    private void Remove(SxPresentationModel model)
    {
        bool removed;
        lock (_gate)
        {
            removed = _models.Remove(model);
        }

        // Changed fires only when an entry was actually removed.
        if (removed)
        {
            Changed?.Invoke();
        }
    }

    private sealed class Registration : IDisposable
    {
        private SxPresentationModel _model;
        private SxPresentationModelSurface? _surface;

        public Registration(SxPresentationModelSurface surface, SxPresentationModel model)
        {
            _model = model;
            _surface = surface;
        }

        public void Dispose()
        {
            // The exchange makes Dispose idempotent: only the first call, even when calls race on
            // different threads, receives the surface and removes the model.
            var surface = Interlocked.Exchange(ref _surface, null);
            surface?.Remove(_model);
        }
    }
}
