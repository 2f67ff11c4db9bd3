/*
 * Base for command-bar items that can switch among several presentations supplied by a derived
 * class through BuildPresentations. On each initialization and parameter set those presentations
 * are validated, and the item registers itself with the cascading command bar after the first
 * successful load. The bar then drives the item through ApplyAdaptiveState, which picks a
 * presentation index and visibility and schedules a re-render. The class and style helpers turn
 * the current presentation's layout into CSS for the derived markup. Disposal unregisters the item
 * from the bar.
 */
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.AspNetCore.Components;

namespace BrinoRex.Blazor.Components;

public abstract class SxCommandBarAdaptiveItemBase : SxComponentBase, ISxCommandBarAdaptiveItem, IDisposable
{
    private bool _disposed;
    /// <summary>
    /// Empty until the first RefreshPresentations, and non-empty after any refresh that succeeds,
    /// since an empty set throws instead.
    /// </summary>
    private IReadOnlyList<CommandBarItemPresentation> _presentations = Array.Empty<CommandBarItemPresentation>();

    /// <summary>
    /// Null entries are filtered out. The rest must have unique, non-blank keys and valid layouts,
    /// or RefreshPresentations throws.
    /// </summary>
    protected abstract IReadOnlyList<CommandBarItemPresentation> BuildPresentations();

    [CascadingParameter]
    protected SxCommandBar? ParentCommandBar { get; set; }

    [CascadingParameter]
    protected SxCommandBarGroup? ParentGroup { get; set; }

    [Parameter]
    public bool CanAdapt { get; set; } = true;

    [Parameter]
    public int Priority { get; set; }

    [Parameter]
    public bool CanOverflow { get; set; }

    [Parameter]
    public bool OverflowOnly { get; set; }

    public string ItemId { get; private set; } = string.Empty;

    public IReadOnlyList<CommandBarItemPresentation> Presentations => _presentations;

    public int CurrentPresentationIndex { get; private set; }

    public bool Visible { get; private set; } = true;

    /// <summary>
    /// The clamp keeps a stale index within the list bounds.
    /// </summary>
    protected CommandBarItemPresentation CurrentPresentation =>
        _presentations[Math.Clamp(CurrentPresentationIndex, 0, Math.Max(0, _presentations.Count - 1))];

    protected bool IsVertical => ParentCommandBar?.Orientation == Orientation.Vertical;

    protected string? ParentGroupId => ParentGroup?.EffectiveId;

    protected string? ParentGroupLabel => ParentGroup?.EffectiveLabel;

    protected string? ParentGroupOverflowIcon => ParentGroup?.EffectiveOverflowIcon;

    protected IconStyle ParentGroupOverflowIconStyle => ParentGroup?.EffectiveOverflowIconStyle ?? IconStyle.Regular;

    protected CommandBarGroupAlignment ParentGroupAlignment => ParentGroup?.EffectiveAlign ?? CommandBarGroupAlignment.Start;

    protected override void OnInitialized()
    {
        // Set once here; later changes to Id are not picked up.
        ItemId = string.IsNullOrWhiteSpace(Id)
            ? $"sx-commandbar-item-{Guid.NewGuid():N}"
            : Id;

        // Validation runs before registration, so an invalid presentation set throws before the
        // bar ever sees the item.
        RefreshPresentations();
        ParentCommandBar?.RegisterAdaptiveItem(this);
    }

    protected override void OnParametersSet()
    {
        RefreshPresentations();
    }

    /// <summary>
    /// Returns true only when state actually changed. Without CanAdapt the index is pinned to 0,
    /// otherwise it is clamped: with 3 presentations, a request for index 5 becomes 2. OverflowOnly
    /// forces the item hidden regardless of the requested visibility.
    /// </summary>
    public bool ApplyAdaptiveState(int presentationIndex, bool visible)
    {
        if (_presentations.Count == 0)
        {
            return false;
        }

        var nextPresentation = CanAdapt
            ? Math.Clamp(presentationIndex, 0, _presentations.Count - 1)
            : 0;
        var nextVisible = visible && !OverflowOnly;

        if (CurrentPresentationIndex == nextPresentation && Visible == nextVisible)
        {
            return false;
        }

        var previousPresentationIndex = CurrentPresentationIndex;
        var previousVisible = Visible;
        CurrentPresentationIndex = nextPresentation;
        Visible = nextVisible;
        OnAdaptiveStateChanged(previousPresentationIndex, CurrentPresentationIndex, previousVisible, Visible);

        if (!_disposed)
        {
            // InvokeAsync marshals the re-render onto the renderer, so the bar may call this
            // outside a render. It is skipped once disposed.
            _ = InvokeAsync(StateHasChanged);
        }

        return true;
    }

    public virtual CommandBarOverflowItem? ToOverflowItem() => null;

    protected virtual void OnAdaptiveStateChanged(
        int previousPresentationIndex,
        int currentPresentationIndex,
        bool previousVisible,
        bool currentVisible)
    {
    }

    /// <summary>
    /// The hidden and orientation classes come first, followed by the caller's classes.
    /// </summary>
    protected string GetAdaptiveItemClass(params string?[] classes)
    {
        var items = new[]
        {
            "sx-commandbar-adaptive-item",
            Visible ? null : "sx-commandbar-adaptive-item--hidden",
            IsVertical ? "sx-commandbar-adaptive-item--vertical" : "sx-commandbar-adaptive-item--horizontal"
        }.Concat(classes).ToArray();

        return CombineClass(items);
    }

    protected string GetAdaptiveItemStyle(params string?[] styles)
    {
        // Min sizes map to min-height when vertical and to min-width otherwise. Grow feeds both a
        // custom property and the flex shorthand.
        var layout = CurrentPresentation.Layout;
        var combined = new List<string>
        {
            $"--sx-commandbar-item-min-main-size: {layout.MinMainSize}",
            $"--sx-commandbar-item-preferred-main-size: {layout.PreferredMainSize}",
            $"--sx-commandbar-item-grow: {FormatNumber(Math.Max(0, layout.Grow))}",
            $"flex: {FormatNumber(Math.Max(0, layout.Grow))} 1 {layout.PreferredMainSize}",
            IsVertical
                ? $"min-height: {layout.MinMainSize}"
                : $"min-width: {layout.MinMainSize}"
        };

        // Max constraints are emitted only when the layout sets one.
        if (!string.IsNullOrWhiteSpace(layout.MaxMainSize))
        {
            combined.Add($"--sx-commandbar-item-max-main-size: {layout.MaxMainSize}");
            combined.Add(IsVertical
                ? $"max-height: {layout.MaxMainSize}"
                : $"max-width: {layout.MaxMainSize}");
        }

        combined.AddRange(styles.Where(style => !string.IsNullOrWhiteSpace(style))
                                  .Select(style => style!));

        return CombineStyle(combined.ToArray());
    }

    protected static string BoolAttr(bool value) => value ? "true" : "false";

    /// <summary>
    /// Invariant culture with at most three decimals, so 1.5 gives "1.5" and 0.33333 gives "0.333"
    /// on any locale.
    /// </summary>
    protected static string FormatNumber(double value)
        => value.ToString("0.###", CultureInfo.InvariantCulture);

    private void RefreshPresentations()
    {
        var presentations = BuildPresentations().Where(presentation => presentation is not null).ToArray();
        if (presentations.Length == 0)
        {
            throw new InvalidOperationException(
                $"{GetType().Name} must expose at least one command-bar presentation.");
        }

        if (presentations.Any(presentation => string.IsNullOrWhiteSpace(presentation.Key)))
        {
            throw new InvalidOperationException(
                $"{GetType().Name} command-bar presentation keys cannot be empty.");
        }

        // Keys are compared ordinally, so "Full" and "full" count as distinct.
        if (presentations.GroupBy(presentation => presentation.Key, StringComparer.Ordinal)
                .Any(group => group.Count() > 1))
        {
            throw new InvalidOperationException(
                $"{GetType().Name} command-bar presentation keys must be unique.");
        }

        // NaN and infinite Grow values are rejected along with negative ones.
        if (presentations.Any(presentation =>
                presentation.Layout is null ||
                string.IsNullOrWhiteSpace(presentation.Layout.MinMainSize) ||
                string.IsNullOrWhiteSpace(presentation.Layout.PreferredMainSize) ||
                !double.IsFinite(presentation.Layout.Grow) ||
                presentation.Layout.Grow < 0))
        {
            throw new InvalidOperationException(
                $"{GetType().Name} command-bar layouts require non-empty main-axis sizes and a non-negative finite Grow value.");
        }

        _presentations = presentations;
        // The current index is kept but clamped to the new count: index 2 becomes 1 if only two
        // presentations remain.
        CurrentPresentationIndex = CanAdapt
            ? Math.Clamp(CurrentPresentationIndex, 0, presentations.Length - 1)
            : 0;
        // This can only hide the item; only ApplyAdaptiveState can make it visible again.
        Visible = Visible && !OverflowOnly;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag also stops ApplyAdaptiveState from scheduling renders after disposal, and a
        // second Dispose call returns early.
        _disposed = true;
        ParentCommandBar?.UnregisterAdaptiveItem(this);
        GC.SuppressFinalize(this);
    }
}
