/*
 * Depends on AspNetCoreLocaleSync, so resolving this scoped service also creates the sync and its
 * subscription.
 */
namespace BrinoRex.Blazor.AspNetCore;

public sealed class LocaleSyncActivator : IDisposable
{
    private readonly AspNetCoreLocaleSync _localeSync;

    public LocaleSyncActivator(AspNetCoreLocaleSync localeSync)
    {
        _localeSync = localeSync;
    }

    public void Dispose() { }
}
