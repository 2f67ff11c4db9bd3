using BrinoRex.Core.Icons;

namespace BrinoRex.Blazor.Services;

/// <summary>
/// One-shot root-phase loader for the persisted icon theme.
/// </summary>
public sealed class IconThemeRootInitializer(IIconThemeState iconTheme) : ISxAppRootInitializer
{
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Runs once during root initialization so the saved theme is in place before the shell
        // renders.
        await iconTheme.ReloadAsync(cancellationToken);
    }
}
