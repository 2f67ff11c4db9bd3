namespace BrinoRex.Blazor.Services;

/// <summary>
/// Describes a child window to open: its title and the path it starts at.
/// </summary>
public sealed record SxNewWindowRequest(string Title, string StartPath);
