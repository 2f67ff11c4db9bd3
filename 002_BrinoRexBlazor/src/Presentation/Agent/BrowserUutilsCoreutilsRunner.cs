/*
 * Runs coreutils requests by calling the "execute" export of a browser JavaScript module, which is
 * imported on first use and then cached. RunAsync gets the module through GetModuleAsync, whose
 * semaphore stops concurrent first calls from importing it twice. JS disconnection and script
 * errors are turned into a failed result with exit code 1 and the message on stderr, rather than
 * being thrown. DisposeAsync releases the cached module and then the semaphore.
 */
using Microsoft.JSInterop;
using BrinoRex.AI.Runtime.Tools;

namespace BrinoRex.Blazor.Presentation.Agent;

public sealed class BrowserUutilsCoreutilsRunner : IBrinoRexCoreutilsRunner, IAsyncDisposable
{
    private const string ModulePath = "./_content/BrinoRex.Blazor/js/sx-uutils-wasm.js";
    private readonly IJSRuntime jsRuntime;
    private readonly SemaphoreSlim _moduleGate;
    private IJSObjectReference? _module;

    public BrowserUutilsCoreutilsRunner(IJSRuntime jsRuntime)
    {
        this.jsRuntime = jsRuntime;
        _moduleGate = new SemaphoreSlim(1, 1);
    }

    public async ValueTask<BrinoRexCoreutilsRunResult> RunAsync(
        BrinoRexCoreutilsRunRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        try
        {
            var module = await GetModuleAsync(cancellationToken).ConfigureAwait(false);
            return await module.InvokeAsync<BrinoRexCoreutilsRunResult>("execute", cancellationToken, request)
                .ConfigureAwait(false);
        }
        catch (JSDisconnectedException ex)
        {
            return Failed(ex.Message);
        }
        catch (JSException ex)
        {
            return Failed(ex.Message);
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_module is not null)
        {
            try
            {
                // A disconnection during disposal is ignored, because the JS side the module lived
                // on is no longer reachable.
                await _module.DisposeAsync().ConfigureAwait(false);
            }
            catch (JSDisconnectedException)
            {
            }
        }

        _moduleGate.Dispose();
    }

    private async ValueTask<IJSObjectReference> GetModuleAsync(CancellationToken cancellationToken)
    {
        // Once the module is cached, this returns it without taking the gate.
        if (_module is not null)
        {
            return _module;
        }

        await _moduleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The ??= checks again after the gate is acquired, so a caller that waited behind the
            // first import reuses that import's reference.
            _module ??= await jsRuntime.InvokeAsync<IJSObjectReference>("import", cancellationToken, ModulePath)
                .ConfigureAwait(false);
            return _module;
        }
        finally
        {
            // Releasing in finally means a failed or cancelled import leaves _module null, so the
            // next caller can retry the import.
            _moduleGate.Release();
        }
    }

    private static BrinoRexCoreutilsRunResult Failed(string message)
        => new()
        {
            Stdout = string.Empty,
            Stderr = "uutils WASM runner unavailable: " + message + "\n",
            ExitCode = 1,
            Engine = "uutils-wasm",
        };
}
