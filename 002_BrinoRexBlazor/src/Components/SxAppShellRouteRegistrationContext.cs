namespace BrinoRex.Blazor.Components;

/// <summary>
///     Immutable context passed to a shell's route-registration callback.
/// </summary>
/// <param name="IsPrimaryNavigationTree">
///     <see langword="true" /> when the callback is registering routes for the shell's main navigation tree; otherwise,
///     <see langword="false" />.
/// </param>
public sealed record SxAppShellRouteRegistrationContext(bool IsPrimaryNavigationTree);
