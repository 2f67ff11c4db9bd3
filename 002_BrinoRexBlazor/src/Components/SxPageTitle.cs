/*
 * Pushes Title to a cascaded SxPageTitleNotifier every time parameters are set; with no notifier
 * cascaded, nothing happens.
 */
using Microsoft.AspNetCore.Components;

namespace BrinoRex.Blazor.Components;

public class SxPageTitle : ComponentBase
{
    [CascadingParameter]
    private SxPageTitleNotifier? Notifier { get; set; }

    [Parameter]
    [EditorRequired]
    public string Title { get; set; } = "";

    protected override void OnParametersSet()
    {
        Notifier?.SetTitle(Title);
    }
}
