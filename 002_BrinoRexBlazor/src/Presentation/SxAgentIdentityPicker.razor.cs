namespace BrinoRex.Blazor.Presentation;

/// <summary>A minimal identity choice rendered by <see cref="SxAgentIdentityPicker"/>.</summary>
/// <param name="AgentId">Stable agent identity, e.g. <c>agent:main</c>.</param>
/// <param name="Name">Display name for the picker row and the active-agent label.</param>
/// <param name="AvatarEmoji">Optional per-agent avatar emoji shown in the picker row and under the composer.</param>
public sealed record SxAgentIdentityChoice(string AgentId, string Name, string? AvatarEmoji);
