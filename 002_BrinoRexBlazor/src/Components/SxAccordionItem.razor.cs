/*
 * Renders one accordion section that registers itself with a cascading SxAccordion and leaves its
 * expanded state and toggling to that parent, keyed by ResolvedId.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace BrinoRex.Blazor.Components;

public partial class SxAccordionItem : SxComponentBase
{
    private readonly string _generatedId = $"sx-accordion-item-{Guid.NewGuid():N}";

    [CascadingParameter]
    public SxAccordion? Accordion { get; set; }

    [Parameter]
    public string Heading { get; set; } = default!;

    [Parameter]
    public string? HeadingTooltip { get; set; }

    [Parameter]
    public RenderFragment? HeadingTemplate { get; set; }

    [Parameter]
    public string? Icon { get; set; }

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// A non-blank Id wins; otherwise the GUID id made once per instance is used, so the header and
    /// panel ids built from it stay the same across renders.
    /// </summary>
    public string ResolvedId =>
        string.IsNullOrWhiteSpace(Id) ? _generatedId : Id!;

    private string PanelId => ResolvedId + "-panel";
    private string HeaderId => ResolvedId + "-header";
    /// <summary>
    /// With no enclosing accordion the item always reads as collapsed.
    /// </summary>
    private bool IsExpanded => Accordion?.IsItemExpanded(ResolvedId) ?? false;

    protected override void OnInitialized()
    {
        Accordion?.AddItem(this);
    }

    private string GetIconColorKey(string iconName) =>
        SxIconColorKey.From(ResolvedId, Heading, HeadingTooltip, Title, iconName);

    private async Task Toggle()
    {
        // Clicks do nothing while disabled or when there is no accordion to record the change.
        if (IsDisabled || Accordion is null) return;
        await Accordion.ToggleItem(this);
    }
}
