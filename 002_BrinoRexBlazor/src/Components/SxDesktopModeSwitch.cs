/*
 * Renders a layout-mode picker for a desktop model as a capsule select bar with one icon item per
 * mode, and passes the user's choice back through the model's SetLayoutMode. It listens to the
 * localizer and to the current model's change events, and re-renders on the component's dispatcher
 * when they fire. Whenever a different model instance arrives as a parameter, it moves its model
 * subscriptions to that instance. Dispose removes the handlers it added.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.Blazor.Desktop;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components;

public class SxDesktopModeSwitch : SxComponentBase, IDisposable
{
    private sealed record ModeEntry(SxDesktopLayoutMode Mode, string Icon, string Key);

    private SxDesktopModel? _subscribed;

    [Inject] private IBrinoRexLocalizer L { get; set; } = default!;

    [Parameter, EditorRequired] public SxDesktopModel Model { get; set; } = null!;
    [Parameter] public bool IncludeAuto { get; set; }
    [Parameter] public bool IconOnly { get; set; } = true;
    [Parameter] public ControlSize Size { get; set; } = ControlSize.Small;

    /// <summary>
    /// When the model is on Auto but no Auto item is shown, this highlights the resolved concrete
    /// mode so one visible item stays selected. For example, Auto resolving to Paged highlights the
    /// Paged item.
    /// </summary>
    private SxDesktopLayoutMode EffectiveValue =>
        Model.LayoutMode == SxDesktopLayoutMode.Auto && !IncludeAuto
            ? Model.ResolvedLayoutMode
            : Model.LayoutMode;

    private SelectBarLabelDisplay LabelDisplay => IconOnly
        ? SelectBarLabelDisplay.Hidden
        : SelectBarLabelDisplay.Visible;

    /// <summary>
    /// Auto comes first and only when IncludeAuto is set, so the bar holds three or four items in a
    /// fixed order. Each Key is looked up in the localizer for the item's label, aria label and
    /// tooltip.
    /// </summary>
    private IEnumerable<ModeEntry> Modes
    {
        get
        {
            if (IncludeAuto)
                yield return new ModeEntry(SxDesktopLayoutMode.Auto, "wand-magic-sparkles", "SxDesktop.Mode.Auto");
            yield return new ModeEntry(SxDesktopLayoutMode.VerticalScroll, "arrows-up-down", "SxDesktop.Mode.Vertical");
            yield return new ModeEntry(SxDesktopLayoutMode.HorizontalScroll, "arrows-left-right", "SxDesktop.Mode.Horizontal");
            yield return new ModeEntry(SxDesktopLayoutMode.Paged, "layer-group", "SxDesktop.Mode.Paged");
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxSelectBar<SxDesktopLayoutMode>>(0);
        builder.AddComponentParameter(1, "Value", EffectiveValue);
        builder.AddComponentParameter(2, "ValueChanged",
            EventCallback.Factory.Create<SxDesktopLayoutMode>(this, HandleModeChangedAsync));
        builder.AddComponentParameter(3, "AriaLabel", L["SxDesktop.LayoutMode"]);
        builder.AddComponentParameter(4, "Size", Size);
        builder.AddComponentParameter(5, "Shape", SelectBarShape.Capsule);
        builder.AddComponentParameter(6, "LabelDisplay", LabelDisplay);
        builder.AddComponentParameter(7, "AnimatedSelection", false);
        builder.AddComponentParameter(8, "Class", "sx-desktop-modeswitch");
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(content =>
        {
            foreach (var entry in Modes)
            {
                var label = L[entry.Key];
                // Sequence numbers 10 to 16 are reused on every loop iteration, so the renderer
                // matches items by their position in the list.
                content.OpenComponent<SxSelectBarItem<SxDesktopLayoutMode>>(10);
                content.AddComponentParameter(11, "Value", entry.Mode);
                content.AddComponentParameter(12, "Label", label);
                content.AddComponentParameter(13, "Icon", entry.Icon);
                content.AddComponentParameter(14, "AriaLabel", label);
                content.AddComponentParameter(15, "Title", label);
                content.AddComponentParameter(16, "AgentLabelOverride", $"Set desktop layout mode to {entry.Mode}");
                content.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        L.Changed += OnChanged;
    }

    protected override void OnParametersSet()
    {
        // Returns early for the same model instance, so repeated parameter updates don't attach
        // duplicate handlers.
        if (ReferenceEquals(_subscribed, Model))
            return;
        if (_subscribed is not null)
        {
            _subscribed.LayoutModeChanged -= OnModeChanged;
            _subscribed.Changed -= OnChanged;
        }
        _subscribed = Model;
        if (_subscribed is not null)
        {
            _subscribed.LayoutModeChanged += OnModeChanged;
            _subscribed.Changed += OnChanged;
        }
    }

    /// <summary>
    /// Wrapping StateHasChanged in InvokeAsync runs the re-render on the component's dispatcher,
    /// whichever thread raised the event.
    /// </summary>
    private void OnModeChanged(SxDesktopLayoutMode _) => InvokeAsync(StateHasChanged);
    private void OnChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Only the model is updated here. The bar's selection is read back from the model through
    /// EffectiveValue on the next render, not stored in this component.
    /// </summary>
    private Task HandleModeChangedAsync(SxDesktopLayoutMode mode)
    {
        Model.SetLayoutMode(mode);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Detaches from the localizer and from the last model subscribed in OnParametersSet.
    /// </summary>
    public void Dispose()
    {
        L.Changed -= OnChanged;
        if (_subscribed is not null)
        {
            _subscribed.LayoutModeChanged -= OnModeChanged;
            _subscribed.Changed -= OnChanged;
        }
    }
}
