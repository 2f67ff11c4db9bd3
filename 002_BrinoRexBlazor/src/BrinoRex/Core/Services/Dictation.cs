namespace BrinoRex.Core.Services;

/// <summary>
/// What a dictation session is asked for: the spoken language (null lets the engine choose),
/// whether partial results are reported, whether an on-device engine is preferred, a sink for
/// microphone level batches (0..1) and the microphone to use (null means the system default).
/// </summary>
public sealed record DictationOptions(
    string? Language,
    bool InterimResults,
    bool PreferOnDevice,
    Func<IReadOnlyList<double>, Task>? OnLevelsAsync,
    string? AudioInputDeviceId);

/// <summary>A microphone the dictation engine can listen to.</summary>
public sealed record DictationAudioInputDevice(string Id, string Name, bool CanSelect = true);

/// <summary>
/// A speech-to-text engine. <see cref="DictateAsync"/> runs one session: partial transcripts go to
/// <c>onPartial</c> and the task ends with the final transcript when the speaker stops, when
/// <see cref="StopAsync"/> is called, or with cancellation when the token is cancelled.
/// </summary>
public interface IDictationService
{
    bool IsSupported { get; }

    Task<string?> DictateAsync(DictationOptions options, Func<string?, Task>? onPartial, CancellationToken cancellationToken = default);

    Task StopAsync();
}

/// <summary>Lists the microphones a dictation engine can use.</summary>
public interface IDictationAudioInputDeviceProvider
{
    Task<IReadOnlyList<DictationAudioInputDevice>> GetAudioInputDevicesAsync(CancellationToken cancellationToken = default);
}
