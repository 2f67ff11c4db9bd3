namespace BrinoRex.Blazor.Presentation;

/// <summary>A selectable chat backend surfaced by a backend switcher.</summary>
public sealed record SxAgentBackendChoice(string Id, string DisplayName, bool IsAgent);

/// <summary>An informational route notice.</summary>
public sealed record SxAgentRouteNotice(string Message, bool IsRecovery = false);

/// <summary>
/// A numbered user-choice prompt the model ended its turn with. Surfaces as tappable suggestions.
/// </summary>
public sealed record SxAgentChoicePrompt(string Id, string SourceText, IReadOnlyList<string> Choices)
{
    /// <summary>
    /// Choices is built from the option labels, while Options keeps the full option records.
    /// </summary>
    public SxAgentChoicePrompt(
        string id,
        string sourceText,
        string? prompt,
        IReadOnlyList<SxAgentChoiceOption> options,
        SxAgentChoicePromptKind kind = SxAgentChoicePromptKind.QuickReply)
        : this(id, sourceText, options.Select(option => option.Label).ToArray())
    {
        Prompt = prompt;
        Options = options;
        Kind = kind;
    }

    /// <summary>
    /// Defaults to the source text when the positional constructor is used.
    /// </summary>
    public string? Prompt { get; init; } = SourceText;

    public SxAgentChoicePromptKind Kind { init; get; }

    /// <summary>
    /// With the positional constructor, each plain choice becomes an option with only a label.
    /// </summary>
    public IReadOnlyList<SxAgentChoiceOption> Options { get; init; } = Choices.Select(choice => new SxAgentChoiceOption(choice)).ToArray();
}

public sealed record SxAgentChoiceOption(string Label, string? Description = null, string? Value = null, string? Key = null)
{
    /// <summary>
    /// Submits Value when set, otherwise Key, otherwise Label; blank strings count as unset.
    /// </summary>
    public string SubmitText => string.IsNullOrWhiteSpace(Value) ? (string.IsNullOrWhiteSpace(Key) ? Label : Key!) : Value!;
}
