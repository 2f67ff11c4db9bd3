/*
 * Plain data for navigation: a breadcrumb entry with text, optional link, disabled flag and
 * payload, and init-only arguments describing a nav-menu action's item kind, identity, selection
 * and target.
 */
namespace BrinoRex.Blazor.Models;

/// <summary>
/// A single entry in a breadcrumb trail.
/// </summary>
public class BreadcrumbItem
{
    public string Text { get; set; } = "";
    public string? Href { get; set; }
    public bool IsDisabled { get; set; }
    public object? Value { get; set; }
}

public sealed class SxNavMenuActionArgs
{
    public SxNavMenuItemKind ItemKind { get; init; }
    public string? ItemId { get; init; }
    public string? Text { get; init; }
    public string? Href { get; init; }
    public object? Value { get; init; }
    public bool Selected { get; init; }
    public string? TabKey { get; init; }
    public SxNavMenuNavigationTarget Target { get; init; }
}
