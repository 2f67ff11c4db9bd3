using Microsoft.AspNetCore.Components;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components.App;

/// <summary>
/// A quick-access settings strip for the user bar.
/// Provides Theme Mode, Design Style, and Language toggles so users
/// don't need to navigate away to adjust these settings.
/// </summary>
public partial class SxUserBarQuickSettings : IDisposable
{
    [Inject]
    private IBrinoRexLocalizer L { get; set; } = default!;

    /// <summary>
    /// Optional injection; when absent, the theme and style buttons render but do nothing.
    /// </summary>
    [Inject]
    private IThemeState? Theme { get; set; }

    [Inject]
    private ILocaleState? Locale { get; set; }

    protected override void OnInitialized()
    {
        if (Theme is not null)
        {
            Theme.Changed += OnStateChanged;
        }

        if (Locale is not null)
        {
            Locale.Changed += OnStateChanged;
        }
    }

    private void OnStateChanged()
    {
        // Changed may be raised off the renderer's sync context, so the re-render is marshalled
        // through InvokeAsync rather than calling StateHasChanged directly.
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Detaches the handlers added in OnInitialized; without this the state services keep this
    /// disposed component alive and keep re-rendering it.
    /// </summary>
    public void Dispose()
    {
        if (Theme is not null)
        {
            Theme.Changed -= OnStateChanged;
        }

        if (Locale is not null)
        {
            Locale.Changed -= OnStateChanged;
        }
    }
}
