using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// A resizable group of related command bar buttons.
/// </summary>
/// <remarks>
/// Groups render as flex containers that follow the orientation of the parent command bar
/// and can be marked as resizable. Use <see cref="Align"/> to position a
/// single end-aligned group near the opposite edge of the command bar.
/// </remarks>
/// <example>
/// <![CDATA[
/// <SxCommandBar>
///     <SxCommandBarGroup>
///         <SxCommandBarButton Icon="copy" Text="Copy" />
///         <SxCommandBarButton Icon="paste" Text="Paste" />
///     </SxCommandBarGroup>
/// 
///     <SxCommandBarGroup Align="CommandBarGroupAlignment.End">
///         <SxCommandBarButton Icon="settings" AriaLabel="Settings" />
///     </SxCommandBarGroup>
/// </SxCommandBar>
/// ]]>
/// </example>
public class SxCommandBarGroup : SxComponentBase
{
    [CascadingParameter]
    private SxCommandBar ParentCommandBar { get; set; }

    /// <summary>
    /// Gets or sets the content of this group.
    /// </summary>
    [Parameter]
    public RenderFragment ChildContent { get; set; }

    /// <summary>
    /// Gets or sets the group label exposed to assistive technology.
    /// </summary>
    /// <remarks>
    /// When set, BrinoRex exposes the group as an ARIA group with this accessible name.
    /// The label is intentionally semantic-only and does not render visible text.
    /// </remarks>
    [Parameter] public string Label { get; set; }

    /// <summary>
    /// Gets or sets the icon displayed when this group collapses into overflow.
    /// </summary>
    [Parameter] public string OverflowIcon { get; set; }

    /// <summary>
    /// Gets or sets the icon style used by <see cref="OverflowIcon"/>.
    /// </summary>
    /// <remarks>
    /// The default uses the regular Font Awesome style. Set this only when the overflow
    /// icon should render as solid or light.
    /// </remarks>
    [Parameter] public IconStyle OverflowIconStyle { get; set; } = IconStyle.Regular;

    /// <summary>
    /// Gets or sets a value indicating whether this group can be resized by dragging its edges.
    /// </summary>
    [Parameter] public bool Resizable { get; set; } = true;

    /// <summary>
    /// Gets or sets the alignment behavior for this group within the command bar.
    /// </summary>
    /// <remarks>
    /// Use <see cref="CommandBarGroupAlignment.End"/> for one group that should appear near the
    /// opposite edge.
    /// </remarks>
    [Parameter] public CommandBarGroupAlignment Align { get; set; }

    /// <summary>
    /// Gets or sets the initial width as a CSS length value.
    /// </summary>
    [Parameter] public string InitialSize { get; set; }

    /// <summary>
    /// Gets or sets the minimum width as a CSS length value.
    /// </summary>
    [Parameter] public string MinSize { get; set; } = "0";

    /// <summary>
    /// Gets or sets the maximum width as a CSS length value.
    /// </summary>
    [Parameter] public string MaxSize { get; set; }

    internal string EffectiveId
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Id)) return Id;
            // Generated once and cached, so the id stays stable across renders when no Id is set;
            // the command bar looks groups up by this id, for example in overflow refreshes.
            return _generatedId ??= $"sx-cmd-group-{Guid.NewGuid():N}";
        }
    }

    internal CommandBarGroupAlignment EffectiveAlign => Align;

    /// <summary>
    /// Whitespace-only values count as unset, and surrounding spaces are removed, so " Edit " and
    /// "Edit" compare equal when overflow changes are detected.
    /// </summary>
    internal string EffectiveLabel =>
        !string.IsNullOrWhiteSpace(Label) ? Label.Trim() : null;

    internal string EffectiveOverflowIcon =>
        !string.IsNullOrWhiteSpace(OverflowIcon) ? OverflowIcon.Trim() : null;

    internal IconStyle EffectiveOverflowIconStyle => OverflowIconStyle;

    private SxCommandBarControlContext _commandBarControlContext;
    private ControlSize? _commandBarControlSize;
    private ButtonShape? _commandBarControlShape;
    private bool _hasOverflowMetadata;
    private string _lastOverflowLabel;
    private string _lastOverflowIcon;
    private IconStyle _lastOverflowIconStyle;
    private string _generatedId;

    /// <summary>
    /// With no parent command bar the group falls back to the separator appearance.
    /// </summary>
    private CommandBarGroupAppearance EffectiveAppearance =>
        ParentCommandBar?.GroupAppearance ?? CommandBarGroupAppearance.Separator;

    private bool IsVertical =>
        ParentCommandBar?.Orientation == Orientation.Vertical;

    private static string BoolAttr(bool value) => value ? "true" : "false";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var commandBarControlContext = GetCommandBarControlContext();

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", EffectiveId);
        builder.AddAttribute(2, "class", GetClass());
        builder.AddAttribute(3, "style", GetStyle());
        builder.AddAttribute(4, "data-sx-commandbar-group", "true");
        builder.AddAttribute(5, "data-sx-commandbar-group-id", EffectiveId);
        // Enum names are lowercased so the data attribute matches the lowercase align modifier
        // class built in GetClass.
        builder.AddAttribute(6, "data-sx-commandbar-group-align", Align.ToString().ToLowerInvariant());
        builder.AddAttribute(7, "data-sx-commandbar-group-appearance", EffectiveAppearance.ToString().ToLowerInvariant());
        builder.AddAttribute(8, "data-sx-commandbar-group-resizable", BoolAttr(Resizable));
        builder.AddAttribute(9, "data-sx-commandbar-group-min-size", MinSize);
        builder.AddAttribute(10, "data-sx-commandbar-group-max-size", MaxSize);
        builder.AddMultipleAttributes(11, GetSemanticAttributes());
        builder.AddAttribute(12, "brinorex-blazor");

        builder.OpenComponent<CascadingValue<SxCommandBarGroup>>(13);
        builder.AddAttribute(14, nameof(CascadingValue<SxCommandBarGroup>.Value), this);
        // Fixed is allowed because the cascaded value is always this same group instance for its
        // whole lifetime.
        builder.AddAttribute(15, nameof(CascadingValue<SxCommandBarGroup>.IsFixed), true);
        builder.AddAttribute(16, nameof(CascadingValue<SxCommandBarGroup>.ChildContent), (RenderFragment)(groupBuilder =>
        {
            // Without a parent command bar there is no shared size or shape, so the content
            // renders without the control context.
            if (commandBarControlContext != null)
            {
                groupBuilder.OpenComponent<CascadingValue<SxCommandBarControlContext>>(17);
                groupBuilder.AddAttribute(18, nameof(CascadingValue<SxCommandBarControlContext>.Value), commandBarControlContext);
                // Not fixed, because a size or shape change on the command bar swaps in a new
                // context instance that the buttons must pick up.
                groupBuilder.AddAttribute(19, nameof(CascadingValue<SxCommandBarControlContext>.IsFixed), false);
                groupBuilder.AddAttribute(20, nameof(CascadingValue<SxCommandBarControlContext>.ChildContent), (RenderFragment)(contextBuilder =>
                {
                    contextBuilder.AddContent(21, ChildContent);
                }));
                groupBuilder.CloseComponent();
                // The return keeps ChildContent from being added a second time outside the context
                // wrapper.
                return;
            }

            groupBuilder.AddContent(22, ChildContent);
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        var effectiveLabel = EffectiveLabel;
        var effectiveOverflowIcon = EffectiveOverflowIcon;
        // The first call only records the values, so the command bar is never asked to refresh
        // before this group has rendered once; later calls refresh only when the trimmed label,
        // icon or icon style actually differs.
        var overflowMetadataChanged = _hasOverflowMetadata
            && (!string.Equals(_lastOverflowLabel, effectiveLabel, StringComparison.Ordinal)
                || !string.Equals(_lastOverflowIcon, effectiveOverflowIcon, StringComparison.Ordinal)
                || _lastOverflowIconStyle != EffectiveOverflowIconStyle);

        _lastOverflowLabel = effectiveLabel;
        _lastOverflowIcon = effectiveOverflowIcon;
        _lastOverflowIconStyle = EffectiveOverflowIconStyle;
        _hasOverflowMetadata = true;

        if (overflowMetadataChanged)
        {
            // Existing grouped overflow menu items are rendered from command bar state,
            // so they must be refreshed when the group's overflow label or icon changes.
            ParentCommandBar?.RefreshOverflowGroupPresentation(EffectiveId);
        }
    }

    /// <summary>
    /// Returns null instead of an empty dictionary when there is nothing to add, so
    /// AddMultipleAttributes adds no attributes in that case.
    /// </summary>
    private IEnumerable<KeyValuePair<string, object>> GetSemanticAttributes()
    {
        // Keys are compared case-insensitively, so a caller-supplied "Role" or "ARIA-LABEL" is
        // replaced below rather than emitted twice.
        var attributes = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        var additionalAttributes = GetAdditionalAttributesWithoutNativeTitle();
        if (additionalAttributes != null)
        {
            foreach (var attribute in additionalAttributes)
            {
                attributes[attribute.Key] = attribute.Value;
            }
        }

        // A blank or whitespace Label gives no role or aria-label at all, leaving any
        // caller-supplied values in place.
        if (EffectiveLabel is null)
        {
            return attributes.Count == 0 ? null : attributes;
        }

        // Added after the caller's attributes so a non-blank Label always sets the group role and
        // accessible name.
        attributes["role"] = "group";
        attributes["aria-label"] = EffectiveLabel;
        return attributes;
    }

    private SxCommandBarControlContext GetCommandBarControlContext()
    {
        if (ParentCommandBar is null)
        {
            return null;
        }

        var effectiveSize = ParentCommandBar.GetEffectiveSize();
        var effectiveShape = ParentCommandBar.GetEffectiveShape();

        // The context is rebuilt only when the command bar's size or shape changes, so the same
        // instance is cascaded across renders and buttons are not re-notified on every group
        // render.
        if (_commandBarControlContext is null
            || _commandBarControlSize != effectiveSize
            || _commandBarControlShape != effectiveShape)
        {
            _commandBarControlContext = new SxCommandBarControlContext(effectiveSize, effectiveShape);
            _commandBarControlSize = effectiveSize;
            _commandBarControlShape = effectiveShape;
        }

        return _commandBarControlContext;
    }

    private string GetClass() =>
        CombineClass(
            "sx-command-bar__group",
            IsVertical ? "sx-command-bar__group--vertical" : "sx-command-bar__group--horizontal",
            Resizable ? "sx-command-bar__group--resizable" : "sx-command-bar__group--fixed",
            $"sx-command-bar__group--appearance-{EffectiveAppearance.ToString().ToLowerInvariant()}",
            $"sx-command-bar__group--align-{Align.ToString().ToLowerInvariant()}");

    private string GetStyle()
    {
        // Limits apply to height in a vertical bar and to width otherwise, for example MinSize
        // "4rem" becomes "min-height: 4rem" when vertical.
        var styleParts = new List<string>();
        if (!string.IsNullOrWhiteSpace(MinSize))
            styleParts.Add(IsVertical ? $"min-height: {MinSize}" : $"min-width: {MinSize}");
        if (!string.IsNullOrWhiteSpace(MaxSize))
            styleParts.Add(IsVertical ? $"max-height: {MaxSize}" : $"max-width: {MaxSize}");
        if (!string.IsNullOrWhiteSpace(InitialSize))
        {
            // InitialSize sets both flex-basis and the explicit width or height along the bar's
            // direction.
            styleParts.Add($"flex-basis: {InitialSize}");
            styleParts.Add(IsVertical ? $"height: {InitialSize}" : $"width: {InitialSize}");
        }
        return CombineStyle(styleParts.ToArray());
    }
}
