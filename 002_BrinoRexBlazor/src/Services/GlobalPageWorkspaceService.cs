using Microsoft.AspNetCore.Components;
using System.Reflection;

namespace BrinoRex.Blazor.Services;

/// <summary>Defines a top-level page hosted in the shared fullscreen work area.</summary>
public record GlobalPageInfo(
    string Id,
    string Title,
    string IconName,
    GlobalPagePresentation Presentation = GlobalPagePresentation.Page,
    GlobalPageSurfaceOptions? SurfaceOptions = null,
    DateTime LastActivated = default);

/// <summary>Host-neutral presentation hints for non-desk surfaces.</summary>
public sealed class GlobalPageSurfaceOptions
{
    /// <summary>
    /// Each property is nullable, so a host can tell an unset value from a chosen one.
    /// </summary>
    public string? Title { get; init; }
    public string? IconName { get; init; }
    public string? Width { get; init; }
    public string? Height { get; init; }
    public string? MaxWidth { get; init; }
    public string? MaxHeight { get; init; }
    /// <summary>
    /// The three states are close, keep open, or not specified.
    /// </summary>
    public bool? CloseOnBackdrop { get; init; }
}

public record GlobalPageOpenRequest(
    string PageId,
    string Title,
    string IconName,
    string InitialRoute);

/// <summary>Context provided to pages that choose custom sink/raise/transfer motion.</summary>
public sealed record GlobalPageTransitionContext(
    GlobalPageTransitionKind Kind,
    string PageId,
    string? ActivePageId,
    string? DestinationPageId);
/// <summary>
/// Describes a page hosted in the shared fullscreen work area; PageId and Title must be set at
/// construction.
/// </summary>
public class GlobalPageDefinition
{
    public required string PageId { get; init; }
    public required string Title { get; init; }
    /// <summary>
    /// Used when no icon is given.
    /// </summary>
    public string IconName { get; init; } = "window-restore";
    /// <summary>
    /// Pages show a close button unless they opt out; the home button is off unless they opt in.
    /// </summary>
    public bool ShowCloseButton { get; init; } = true;
    public bool ShowHomeButton { get; init; }
    /// <summary>
    /// Query keys ignored by a keyed browser URL.
    /// </summary>
    public IReadOnlyCollection<string> BrowserUrlIgnoredQueryKeys { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Query parameter owned by the page for restoring its KeyedRouter route.
    /// </summary>
    public string? BrowserUrlRouteQueryKey { get; init; }
    /// <summary>
    /// Optional inset navigation rendered inside the window above the content well.
    /// </summary>
    public RenderFragment? Navigation { get; init; }
    /// <summary>
    /// Optional keyed-router content for a page that wants multiple top-level routes.
    /// The string is the requested internal route, including any query string.
    /// </summary>
    public RenderFragment<string>? RouteContent { get; init; }
    /// <summary>
    /// Optional route table for the KeyedRouter.
    /// </summary>
    public Assembly? RouteAppAssembly { get; init; }
    /// <summary>
    /// Both route assembly settings are empty unless set.
    /// </summary>
    public IEnumerable<Assembly> RouteAdditionalAssemblies { get; init; } = Array.Empty<Assembly>();
    public bool ShowAssistantTrigger { get; init; } = true;
    /// <summary>
    /// Unlike the other members, InitialRoute and BackgroundSeedHex stay mutable after
    /// construction; the route starts at the root.
    /// </summary>
    public string InitialRoute { get; set; } = "/";
    public string? BackgroundSeedHex { get; set; }
}
