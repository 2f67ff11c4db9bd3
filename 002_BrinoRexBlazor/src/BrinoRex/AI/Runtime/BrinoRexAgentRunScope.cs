namespace BrinoRex.AI.Runtime;

/// <summary>
/// The service provider of the agent run in progress, flowing with the async call chain. Push sets
/// it; disposing the returned handle restores the one before.
/// </summary>
public static class BrinoRexAgentRunScope
{
    private static readonly AsyncLocal<IServiceProvider?> Ambient = new();

    public static IServiceProvider? Current => Ambient.Value;

    public static IDisposable Push(IServiceProvider scopedServices)
    {
        ArgumentNullException.ThrowIfNull(scopedServices);
        var previous = Ambient.Value;
        Ambient.Value = scopedServices;
        return new Pop(previous);
    }

    private sealed class Pop(IServiceProvider? previous) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                Ambient.Value = previous;
        }
    }
}
