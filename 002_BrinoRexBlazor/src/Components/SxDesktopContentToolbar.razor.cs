using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor;
using BrinoRex.Blazor.Desktop;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Full-page content toolbar: square-cells toggle (paged mode only) inside the embedded
/// <see cref="SxDeviceToolbar"/> when emulation is allowed, the shared <see cref="SxDesktopModeSwitch"/>,
/// and the add-widget / edit-mode button group.
/// </summary>
public partial class SxDesktopContentToolbar : IDisposable
{
    /// <summary>
    /// Read without null checks throughout the markup, so it must be set.
    /// </summary>
    [Parameter, EditorRequired] public SxDesktopModel? Model { get; set; }

    [Parameter] public bool AllowGallery { get; set; } = true;

    [Parameter] public bool AllowEmulation { get; set; }

    [Parameter] public EventCallback OnAddWidget { get; set; }

    [Parameter] public EventCallback OnRotate { get; set; }

    /// <summary>True in canvas size mode.</summary>
    private bool CanvasControls => Model.SizeMode == SxDesktopSizeMode.Canvas;

    [Inject] private IBrinoRexLocalizer L { get; set; } = null!;

    protected override void OnInitialized()
    {
        L.Changed += OnLocaleChanged;
    }

    /// <summary>
    /// Locale change events may be raised off the renderer's sync context, so the re-render is
    /// marshalled through InvokeAsync; calling StateHasChanged directly could throw.
    /// </summary>
    private void OnLocaleChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Unsubscribes so the shared localizer does not keep this component alive or re-render it
    /// after disposal.
    /// </summary>
    public void Dispose()
    {
        L.Changed -= OnLocaleChanged;
    }
}
