namespace BrinoRex.Blazor.Presentation;

/// <summary>
/// A message typed into an agent composer while the model is busy (answering or otherwise
/// engaged). It is shown under the composer and auto-sent once the run finishes; until then it
/// may be discarded.
/// </summary>
public sealed record SxAgentPendingComposerMessage(
    string Id,
    string Text,
    System.DateTimeOffset CreatedAt,
    bool AutoStartAfterRun = true,
    bool Expanded = false);
