namespace BrinoRex.Blazor.Components;

/// <summary>
/// Represents completion of a concrete Blazor navigation render.
/// </summary>
/// <param name="NavigationId">The completed navigation identifier.</param>
/// <param name="Route">The current normalized route.</param>
public sealed record SxNavigationRenderCompletedEventArgs(long NavigationId, string Route);
