/*
 * Code-behind for a rail toolbar whose layout follows the rail placement: Left and Right make it
 * vertical, and Left and Top put the collapse control first. Only the state of the "more" menu is
 * held here. Placement picks and collapse toggles go back to the parent through callbacks, and
 * reset is delegated to the model. The component subscribes to the localizer's change event on
 * init and unsubscribes in Dispose, so labels re-render when the locale changes.
 */
using Microsoft.AspNetCore.Components;
using BrinoRex.Blazor.Desktop;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components;

public partial class SxDesktopRailToolbar : IDisposable
{
    private static readonly SxRailPlacement[] Placements =
        [SxRailPlacement.Left, SxRailPlacement.Right, SxRailPlacement.Top, SxRailPlacement.Bottom];

    [Inject] private IBrinoRexLocalizer L { get; set; } = null!;

    [Parameter, EditorRequired] public SxDesktopModel Model { get; set; } = null!;
    [Parameter] public SxRailPlacement RailPlacement { get; set; } = SxRailPlacement.Left;
    [Parameter] public bool Collapsed { get; set; }
    [Parameter] public EventCallback OnToggleCollapse { get; set; }
    [Parameter] public EventCallback<SxRailPlacement> OnRailPlacementChanged { get; set; }

    private string _moreBtnId = string.Empty;
    private bool _open;

    private bool RailVertical => RailPlacement is SxRailPlacement.Left or SxRailPlacement.Right;
    private bool CollapseFirst => RailPlacement is SxRailPlacement.Left or SxRailPlacement.Top;

    /// <summary>
    /// A vertical rail opens the menu below the button, and a horizontal rail opens it to the
    /// right.
    /// </summary>
    private MenuPlacement MenuPlacementValue =>
        RailVertical ? MenuPlacement.Bottom : MenuPlacement.Right;

    private string CollapseLabel => Collapsed ? L["SxDesktop.Expand"] : L["SxDesktop.Collapse"];

    private void ToggleMore() => _open = !_open;

    private async Task Pick(SxRailPlacement p) => await OnRailPlacementChanged.InvokeAsync(p);

    private async Task ToggleCollapse() => await OnToggleCollapse.InvokeAsync();

    private void Reset() => Model.ResetLayout();

    protected override void OnInitialized()
    {
        // Each instance gets its own element id, so several toolbars never share one. The "N"
        // format gives 32 hex digits with no hyphens.
        _moreBtnId = $"sx-rail-more-{Guid.NewGuid():N}";
        L.Changed += OnLocaleChanged;
    }

    /// <summary>
    /// InvokeAsync is used because the event may fire outside the renderer's synchronization
    /// context.
    /// </summary>
    private void OnLocaleChanged() => InvokeAsync(StateHasChanged);

    public void Dispose() => L.Changed -= OnLocaleChanged;
}
