/*
 * DictateAsync imports the module on first use and asks it whether dictation is supported. It then
 * starts a session with a Session object as the JS callback target and waits on that session's
 * completion source, which the module's callbacks complete with the transcript or an error.
 * StopAsync sends the running session's id to the module, and cancelling the token routes there
 * too. DisposeAsync cancels a waiting session and releases the module.
 */
using Microsoft.JSInterop;
using BrinoRex.Core.Services;

namespace BrinoRex.Blazor.JsInterop;

/// <summary>
/// Dictation through the browser's speech API (SpeechRecognition), reached through the
/// sx-ai-markdown-input JS module. One session runs at a time; the module reports partial text,
/// levels and the final transcript back to this service. A browser without the API makes
/// <see cref="IsSupported"/> false after the first attempt, and that attempt returns null.
/// </summary>
public sealed class BrowserDictationService : IDictationService, IDictationAudioInputDeviceProvider, IAsyncDisposable
{
    private const string ModulePath = "./_content/BrinoRex.Blazor/js/sx-ai-markdown-input.js";

    private readonly IJSRuntime _js;
    /// <summary>
    /// Imported by GetModuleAsync on first use and reused by every later call.
    /// </summary>
    private IJSObjectReference? _module;
    /// <summary>
    /// Non-null only while DictateAsync is waiting. It blocks a second session and gives StopAsync
    /// the id to stop.
    /// </summary>
    private Session? _session;
    /// <summary>
    /// Only ever set to true, so once a browser reports no support, IsSupported stays false for the
    /// life of this service.
    /// </summary>
    private bool _unsupported;

    public BrowserDictationService(IJSRuntime js)
    {
        _js = js;
    }

    public bool IsSupported => !_unsupported;

    public async Task<string?> DictateAsync(DictationOptions options, Func<string?, Task>? onPartial, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (_session is not null)
        {
            throw new InvalidOperationException("A dictation session is already running.");
        }

        var module = await GetModuleAsync();
        if (!await module.InvokeAsync<bool>("isPlatformDictationSupported", cancellationToken))
        {
            _unsupported = true;
            return null;
        }

        var session = new Session(onPartial, options.OnLevelsAsync);
        // Disposed when DictateAsync returns, after which the module can no longer call back into
        // this session.
        using var callbacks = DotNetObjectReference.Create(session);
        _session = session;
        try
        {
            // Continuous is always sent as true; only Language, the device id and InterimResults
            // come from the options.
            session.Id = await module.InvokeAsync<string>(
                "startPlatformDictation",
                cancellationToken,
                new
                {
                    Language = options.Language,
                    AutoLanguageValue = "auto",
                    AudioInputDeviceId = options.AudioInputDeviceId,
                    Continuous = true,
                    InterimResults = options.InterimResults
                },
                callbacks);

            // Registered only after Id is assigned, so StopAsync has an id to send. On
            // cancellation, WaitAsync throws OperationCanceledException while the stop request
            // runs without being awaited.
            using var stop = cancellationToken.Register(() => _ = StopAsync());
            return await session.Completion.Task.WaitAsync(cancellationToken);
        }
        finally
        {
            // Cleared on success, error and cancellation alike, so a new session can always start
            // afterwards.
            _session = null;
        }
    }

    public async Task StopAsync()
    {
        // Does nothing before a session has an id or before the module has been imported.
        if (_session?.Id is not { } id || _module is null)
        {
            return;
        }

        try
        {
            // Stop is best effort. It also runs as a discarded task from the cancellation
            // callback, where a thrown exception would go unobserved, so the expected interop and
            // teardown failures are swallowed.
            await _module.InvokeVoidAsync("stopPlatformDictation", id);
        }
        catch (Exception exception) when (exception is JSException or JSDisconnectedException or TaskCanceledException or ObjectDisposedException)
        {
        }
    }

    public async Task<IReadOnlyList<DictationAudioInputDevice>> GetAudioInputDevicesAsync(CancellationToken cancellationToken = default)
    {
        var module = await GetModuleAsync();
        // A null answer from JS becomes an empty list.
        return await module.InvokeAsync<IReadOnlyList<DictationAudioInputDevice>?>("enumerateAudioInputDevices", cancellationToken) ?? [];
    }

    public async ValueTask DisposeAsync()
    {
        // A pending DictateAsync then ends with cancellation instead of waiting for a transcript
        // that will not come.
        _session?.Completion.TrySetCanceled();
        if (_module is not null)
        {
            try
            {
                await _module.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
            }
        }
    }

    /// <summary>
    /// The first call imports the module; later calls return the cached reference.
    /// </summary>
    private async Task<IJSObjectReference> GetModuleAsync() =>
        _module ??= await _js.InvokeAsync<IJSObjectReference>("import", ModulePath);

    /// <summary>Receives the module's callbacks for one session.</summary>
    public sealed class Session
    {
        private readonly Func<string?, Task>? _onPartial;
        private readonly Func<IReadOnlyList<double>, Task>? _onLevels;

        internal Session(Func<string?, Task>? onPartial, Func<IReadOnlyList<double>, Task>? onLevels)
        {
            _onPartial = onPartial;
            _onLevels = onLevels;
        }

        internal string? Id { get; set; }

        /// <summary>
        /// Keeps DictateAsync's continuation from running inline inside the JS callback that
        /// completes this task.
        /// </summary>
        internal TaskCompletionSource<string?> Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        [JSInvokable]
        public Task OnPlatformDictationPartial(string? partialText) =>
            _onPartial is null ? Task.CompletedTask : _onPartial(partialText);

        [JSInvokable]
        public Task OnPlatformDictationCompleted(string? transcript)
        {
            // The Try methods let the first outcome win; any completion or error arriving after it
            // is ignored.
            Completion.TrySetResult(transcript);
            return Task.CompletedTask;
        }

        [JSInvokable]
        public Task OnPlatformDictationError(string? message)
        {
            // An empty or whitespace-only message is replaced by a fixed text.
            Completion.TrySetException(new InvalidOperationException(string.IsNullOrWhiteSpace(message) ? "Speech recognition failed." : message));
            return Task.CompletedTask;
        }

        [JSInvokable]
        public Task OnPlatformDictationLevels(double[]? levels) =>
            _onLevels is null || levels is null ? Task.CompletedTask : _onLevels(levels);

        [JSInvokable]
        public Task OnPlatformDictationEvent(string? eventName, string? detail) => Task.CompletedTask;
    }
}
