namespace BrinoRex.AI.Abstractions;

/// <summary>
/// A block of system-prompt text that a tool surface adds to a turn. Sections are placed by
/// <see cref="Order"/> (lower first); <see cref="IsDynamic"/> marks text rebuilt per request.
/// </summary>
public sealed record BrinoRexPromptSection
{
    public BrinoRexPromptSection(
        string id,
        string content,
        int order = 0,
        string? label = null,
        bool isDynamic = false,
        bool isEnabled = true)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        Id = id;
        Content = content ?? string.Empty;
        Order = order;
        Title = string.IsNullOrWhiteSpace(label) ? id : label;
        IsDynamic = isDynamic;
        IsEnabled = isEnabled;
    }

    public string Id { get; }

    public string Content { get; }

    public int Order { get; }

    /// <summary>The label shown in audits; the id when none was given.</summary>
    public string Title { get; }

    public bool IsDynamic { get; }

    public bool IsEnabled { get; }
}
