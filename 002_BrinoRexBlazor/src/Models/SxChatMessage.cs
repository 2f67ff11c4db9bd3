namespace BrinoRex.Blazor.Models;

/// <summary>
/// One entry of an <c>SxChat</c> log. AuthorInitials overrides the initials taken from
/// AuthorName; Status is an optional line under the text (e.g. "Sent", "Read").
/// </summary>
public sealed record SxChatMessage(string AuthorId, string AuthorName, string Text, DateTimeOffset Timestamp)
{
    public string? AuthorInitials { get; init; }

    public string? Status { get; init; }
}
