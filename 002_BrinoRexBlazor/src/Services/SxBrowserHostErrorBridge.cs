using Microsoft.JSInterop;

namespace BrinoRex.Blazor.Services;

/// <summary>
/// Registers global window.onerror / unhandled rejection handlers in the browser.
/// Wrap this around <see cref="SxHostErrorService"/> so JS callbacks forward to the shared recorder.
/// </summary>
public sealed class SxBrowserHostErrorBridge : IAsyncDisposable
{
    private readonly IJSRuntime _jsRuntime;
    private readonly SxHostErrorService _hostErrors;
    private DotNetObjectReference<SxHostErrorService>? _objRef;
    private int _registrationId;

    private readonly SemaphoreSlim _initLock = new(1, 1);

    public SxBrowserHostErrorBridge(IJSRuntime jsRuntime, SxHostErrorService hostErrors)
    {
        _jsRuntime = jsRuntime;
        _hostErrors = hostErrors;
    }

    /// <summary>
    /// Runs once (thread-safe): wires <c>sx_layout.setupGlobalErrorHandling</c> so uncaught exceptions and
    /// unhandled promise rejections forward to <see cref="SxHostErrorService"/>.
    /// Safe to call on every root layout render.
    /// </summary>
    public async Task EnsureInitializedAsync()
    {
        // Unlocked fast path: once a registration id is stored, later calls skip the semaphore
        // entirely.
        if (_registrationId != 0)
        {
            return;
        }

        await _initLock.WaitAsync();
        try
        {
            // Re-checked under the lock so concurrent first callers register the handlers only
            // once.
            if (_registrationId != 0)
            {
                return;
            }

            // The reference is kept across failed attempts, so a retry reuses it instead of
            // creating another.
            _objRef ??= DotNetObjectReference.Create(_hostErrors);
            try
            {
                // The returned id marks success; a zero id leaves the bridge uninitialized and the
                // next call tries again.
                var id = await _jsRuntime.InvokeAsync<int>("sx_layout.setupGlobalErrorHandling", _objRef);
                _registrationId = id;
            }
            catch (InvalidOperationException)
            {
            }
            catch (JSDisconnectedException)
            {
            }
            catch (JSException)
            {
            }
        }
        finally
        {
            _initLock.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_registrationId != 0)
        {
            try
            {
                // Teardown is best effort; the reference and lock are released even if the browser
                // is gone.
                await _jsRuntime.InvokeVoidAsync("sx_layout.teardownGlobalErrorHandling", _registrationId);
            }
            catch
            {
                /* ignore */
            }
        }

        _registrationId = 0;
        _objRef?.Dispose();
        _objRef = null;
        _initLock.Dispose();
    }
}
