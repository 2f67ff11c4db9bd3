/*
 * Hosts dock panels that register through a cascaded reference to this host, and keeps their area,
 * order, open, maximized and locked flags in one shared state object. Child content is rendered
 * first, inside the cascading value. Then either the single maximized panel is drawn alone, or the
 * top area, a middle row (left, centre, right) and the bottom area are drawn. Header toggles
 * change a panel's entry in place, keep at most one panel maximized, raise StateChanged with the
 * same object and re-render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Docking host for <see cref="SxDockPanel"/>s: panels register through the cascaded host and are drawn in
/// their area (left, right, top, bottom) around <see cref="CenterContent"/>. Open, maximized and locked
/// states live in <see cref="State"/>, which is raised through <see cref="StateChanged"/> after each toggle.
/// </summary>
public class SxDockLayout : SxComponentBase
{
    /// <summary>
    /// Panel components in registration order. This order breaks ties when sorting panels by Order.
    /// </summary>
    private readonly List<SxDockPanel> _panels = new();

    [Parameter] public RenderFragment? ChildContent { get; set; }

    [Parameter] public RenderFragment? CenterContent { get; set; }

    [Parameter] public SxDockLayoutState? State { get; set; }

    [Parameter] public EventCallback<SxDockLayoutState> StateChanged { get; set; }

    /// <summary>
    /// Assigns the State property on first use, so the created object is the one later raised
    /// through StateChanged. A state passed in as a parameter is changed in place.
    /// </summary>
    private SxDockLayoutState EffectiveState => State ??= new SxDockLayoutState();

    internal void RegisterPanel(SxDockPanel panel)
    {
        // A second registration of the same panel is ignored.
        if (_panels.Contains(panel))
            return;
        _panels.Add(panel);
        // A stored state wins over the panel's parameters, so a persisted layout comes back as saved.
        if (FindState(panel.EffectivePanelId) is null)
        {
            // A new entry copies the panel's parameters; IsMaximized starts false.
            EffectiveState.Panels.Add(new SxDockPanelState
            {
                Id = panel.EffectivePanelId,
                Area = panel.Area,
                Order = panel.Order,
                IsOpen = panel.IsOpen,
                IsLocked = panel.IsLocked
            });
        }
        // Re-renders so the new panel appears in its area.
        StateHasChanged();
    }

    internal void UnregisterPanel(SxDockPanel panel)
    {
        // The panel's state entry stays in EffectiveState.Panels, and a re-render happens only
        // when the panel was actually in the list.
        if (_panels.Remove(panel))
            StateHasChanged();
    }

    internal void NotifyPanelUpdated(SxDockPanel panel)
    {
        // Re-rendering the host re-renders its panels, so only a real move re-renders; otherwise every
        // panel parameter pass would loop back here.
        var state = FindState(panel.EffectivePanelId);
        // Returns when no entry exists for the id, as well as when area and order are unchanged.
        if (state is null || (state.Area == panel.Area && state.Order == panel.Order))
            return;
        state.Area = panel.Area;
        state.Order = panel.Order;
        StateHasChanged();
    }

    /// <summary>
    /// Ids are compared ordinally, and the first matching entry wins.
    /// </summary>
    private SxDockPanelState? FindState(string id)
        => EffectiveState.Panels.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.Ordinal));

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The first registered panel whose entry is maximized wins.
        var maximized = _panels.FirstOrDefault(p => FindState(p.EffectivePanelId)?.IsMaximized == true);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", CombineClass("sx-dock-layout", maximized is not null ? "sx-dock-layout--maximized" : null));
        builder.AddAttribute(3, "style", CombineStyle());
        builder.AddMultipleAttributes(4, AdditionalAttributes);

        // IsFixed means the panels receive this host once and are not told of later changes to the
        // value.
        builder.OpenComponent<CascadingValue<SxDockLayout>>(5);
        builder.AddComponentParameter(6, "Value", this);
        builder.AddComponentParameter(7, "IsFixed", true);
        builder.AddComponentParameter(8, "ChildContent", ChildContent);
        builder.CloseComponent();

        // With a panel maximized, no areas and no centre content are rendered.
        if (maximized is not null)
        {
            RenderPanel(builder, maximized);
        }
        else
        {
            RenderArea(builder, SxDockArea.Top, EffectiveState.TopSize);
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "sx-dock-layout__middle");
            RenderArea(builder, SxDockArea.Left, EffectiveState.LeftSize);
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "sx-dock-layout__center");
            builder.AddContent(24, CenterContent);
            builder.CloseElement();
            RenderArea(builder, SxDockArea.Right, EffectiveState.RightSize);
            builder.CloseElement();
            RenderArea(builder, SxDockArea.Bottom, EffectiveState.BottomSize);
        }

        builder.CloseElement();
    }

    private void RenderArea(RenderTreeBuilder builder, SxDockArea area, string? size)
    {
        // Area and order come from the stored entry and fall back to the panel's own parameters.
        // Left panels with Order 2 and 1 render as 1 then 2, and OrderBy is stable, so ties keep
        // registration order.
        var panels = _panels
            .Select(p => (Panel: p, State: FindState(p.EffectivePanelId)))
            .Where(x => (x.State?.Area ?? x.Panel.Area) == area)
            .OrderBy(x => x.State?.Order ?? x.Panel.Order)
            .Select(x => x.Panel)
            .ToList();
        // An empty area emits no wrapper, so its size is not applied.
        if (panels.Count == 0)
            return;

        builder.OpenElement(30, "div");
        builder.SetKey(area);
        builder.AddAttribute(31, "class", $"sx-dock-layout__area sx-dock-layout__area--{area.ToString().ToLowerInvariant()}");
        // A size such as "240px" becomes "flex: 0 0 240px". A blank size gives a null style, and
        // Blazor leaves a null attribute out.
        builder.AddAttribute(32, "style", string.IsNullOrWhiteSpace(size) ? null : $"flex: 0 0 {size}");
        foreach (var panel in panels)
        {
            RenderPanel(builder, panel);
        }
        builder.CloseElement();
    }

    private void RenderPanel(RenderTreeBuilder builder, SxDockPanel panel)
    {
        // The fallback entry is not added to EffectiveState.Panels.
        var state = FindState(panel.EffectivePanelId) ?? new SxDockPanelState { Id = panel.EffectivePanelId };
        // Collapse needs the panel's CanCollapse and no lock, maximize needs only no lock, and the
        // lock toggle is always offered. Each lambda re-checks its rule when it is invoked,
        // because the lock flag is read at that time.
        var context = new SxDockPanelHeaderContext
        {
            PanelId = panel.EffectivePanelId,
            Title = panel.EffectiveTitle,
            Icon = panel.EffectiveIcon,
            Area = state.Area,
            IsOpen = state.IsOpen,
            IsMaximized = state.IsMaximized,
            IsLocked = state.IsLocked,
            CanCollapse = panel.CanCollapse && !state.IsLocked,
            CanMaximize = !state.IsLocked,
            CanToggleLock = true,
            ToggleCollapsedAsync = () => UpdateAsync(state, s => s.IsOpen = !s.IsOpen, panel.CanCollapse && !state.IsLocked),
            ToggleMaximizedAsync = () => UpdateAsync(state, s => s.IsMaximized = !s.IsMaximized, !state.IsLocked),
            ToggleLockedAsync = () => UpdateAsync(state, s => s.IsLocked = !s.IsLocked, true)
        };

        builder.OpenElement(40, "section");
        // Keying by panel keeps its element when it moves between areas.
        builder.SetKey(panel);
        builder.AddAttribute(41, "id", panel.EffectivePanelId);
        // Null or blank parts are dropped. An open, unlocked, not maximized panel with no Class
        // gives just "sx-dock-panel".
        builder.AddAttribute(42, "class", CombineClassList("sx-dock-panel", panel.Class,
            state.IsOpen ? null : "sx-dock-panel--collapsed",
            state.IsMaximized ? "sx-dock-panel--maximized" : null,
            state.IsLocked ? "sx-dock-panel--locked" : null));
        builder.AddAttribute(43, "data-sx-dock-area", state.Area.ToString().ToLowerInvariant());

        if (panel.ShowHeader)
        {
            builder.OpenElement(44, "header");
            builder.AddAttribute(45, "class", "sx-dock-panel__header");
            // The header is chosen in this order: HeaderTemplate with the context, then
            // HeaderContent, then the default icon, title and collapse button.
            if (panel.HeaderTemplate is not null)
            {
                builder.AddContent(46, panel.HeaderTemplate(context));
            }
            else if (panel.HeaderContent is not null)
            {
                builder.AddContent(47, panel.HeaderContent);
            }
            else
            {
                builder.OpenComponent<SxIcon>(48);
                builder.AddComponentParameter(49, "Name", context.Icon);
                builder.CloseComponent();
                builder.OpenElement(50, "span");
                builder.AddAttribute(51, "class", "sx-dock-panel__title");
                builder.AddContent(52, context.Title);
                builder.CloseElement();
                if (context.CanCollapse)
                {
                    builder.OpenElement(53, "button");
                    builder.AddAttribute(54, "type", "button");
                    builder.AddAttribute(55, "class", "sx-dock-panel__collapse");
                    builder.AddAttribute(56, "aria-expanded", state.IsOpen ? "true" : "false");
                    // The body with this id exists only while the panel is open.
                    builder.AddAttribute(57, "aria-controls", panel.EffectivePanelId + "-body");
                    builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, context.ToggleCollapsedAsync));
                    builder.OpenComponent<SxIcon>(59);
                    builder.AddComponentParameter(60, "Name", state.IsOpen ? "chevron-down" : "chevron-right");
                    builder.CloseComponent();
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
        }

        // A collapsed panel keeps its header, but its body and ChildContent leave the render tree.
        if (state.IsOpen)
        {
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "id", panel.EffectivePanelId + "-body");
            builder.AddAttribute(63, "class", "sx-dock-panel__body");
            builder.AddContent(64, panel.ChildContent);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private static string CombineClassList(params string?[] parts)
        => string.Join(" ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));

    /// <summary>
    /// IsDisabled blocks every toggle, unlocking included.
    /// </summary>
    private async Task UpdateAsync(SxDockPanelState state, Action<SxDockPanelState> change, bool allowed)
    {
        // A locked panel can only be unlocked; collapse and maximize wait until then.
        if (!allowed || IsDisabled)
            return;
        change(state);
        // Maximizing one entry clears the flag on all others. Un-maximizing changes no other
        // entry.
        if (state.IsMaximized)
        {
            foreach (var other in EffectiveState.Panels.Where(p => !ReferenceEquals(p, state)))
                other.IsMaximized = false;
        }
        // StateChanged receives the same object that was just changed, and the host re-renders
        // afterwards.
        await StateChanged.InvokeAsync(EffectiveState);
        StateHasChanged();
    }
}
