using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Reports the first render of a host-provided navigation frame.
/// </summary>
public class SxNavigationRenderMarker : ComponentBase
{
    private long _reportedNavigationId;

    /// <summary>
    /// Gets or sets the host navigation attempt identifier.
    /// </summary>
    [Parameter]
    public long NavigationId { get; set; }

    /// <summary>
    /// Gets or sets the target route.
    /// </summary>
    [Parameter]
    public string? Route { get; set; }

    /// <summary>
    /// Gets or sets the callback invoked after the marker's first render.
    /// </summary>
    [Parameter]
    public EventCallback<SxNavigationRenderCompletedEventArgs> OnRendered { get; set; }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
    }

    /// <inheritdoc />
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Each positive NavigationId is reported at most once, whether or not this is the first
        // render; 0 or a negative value never reports.
        if (NavigationId <= 0 || NavigationId == _reportedNavigationId || !OnRendered.HasDelegate)
        {
            return;
        }

        // The id is recorded before awaiting, so a rerender during the callback does not report
        // the same navigation twice.
        _reportedNavigationId = NavigationId;
        await OnRendered.InvokeAsync(new SxNavigationRenderCompletedEventArgs(NavigationId, Route)).ConfigureAwait(true);
    }
}
