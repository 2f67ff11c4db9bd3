namespace BrinoRex.Blazor.Components;

/// <summary>
/// Paths for <c>BrinoRex.Blazor</c> scoped JS modules.
/// </summary>
/// <remarks>
/// The module URLs carry a version query so that browsers fetch the current
/// module after an update. Use <see cref="MenuPositionForHost"/> for
/// <c>sx-menu-position.js</c>.
/// </remarks>
internal static class BrinoRexJsModulePaths
{
    /// <summary>
    /// The v query changes the URL, so bumping it makes browsers fetch the module again after an
    /// update.
    /// </summary>
    public const string MenuPosition = "./_content/BrinoRex.Blazor/js/sx-menu-position.js?v2026_07_11_5";

    /// <summary>
    /// Returns the path unchanged. JS interop resolves relative module paths
    /// against the current document URL.
    /// </summary>
    public static string ForHost(string path) => path;

    /// <summary>
    /// ForHost returns its input, so this equals MenuPosition and resolves against the current
    /// document URL.
    /// </summary>
    public static readonly string MenuPositionForHost = ForHost(MenuPosition);
}
