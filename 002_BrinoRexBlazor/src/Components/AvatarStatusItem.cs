namespace BrinoRex.Blazor.Components;

/// <summary>
/// One status an avatar shows as a small marker (syncing, offline, error …), with its label for the tooltip.
/// </summary>
public sealed record AvatarStatusItem(AvatarStatus Status, string? Label = null, string? Icon = null)
{
    public static AvatarStatusItem Create(AvatarStatus status, string? label = null, string? icon = null) =>
        new(status, label, icon);
}
