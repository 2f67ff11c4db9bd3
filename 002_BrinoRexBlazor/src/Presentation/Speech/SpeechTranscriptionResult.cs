namespace BrinoRex.Blazor.Presentation.Speech;

/// <summary>The text a finished speech recording was transcribed to.</summary>
public sealed record SpeechTranscriptionResult(string Text)
{
    /// <summary>The language the transcriber heard, when it says.</summary>
    public string? Language { get; init; }
}
