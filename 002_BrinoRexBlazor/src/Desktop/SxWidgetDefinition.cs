using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Desktop;

/// <summary>
/// Declares a widget: its identity, sizes, chrome options and the render fragments for its body,
/// peek view, toolbars, menu, actions and header adornments.
/// </summary>
public sealed class SxWidgetDefinition
{
    /// <summary>Every widget size, the default set of supported sizes.</summary>
    public static readonly IReadOnlyList<WidgetSize> AllSizes =
        new[]
        {
            WidgetSize.Small, WidgetSize.Wide, WidgetSize.Tall, WidgetSize.WideStrip, WidgetSize.TallStrip,
            WidgetSize.Large, WidgetSize.WideLarge, WidgetSize.TallLarge, WidgetSize.ExtraLarge,
        };

    /// <summary>Stable identifier of the widget definition.</summary>
    public required string Id { get; init; }

    /// <summary>Display name shown in the designer, the chrome header, and the peek view.</summary>
    /// <remarks>The fallback literal when no localizer/key resolves. See <see cref="DisplayNameKey"/> for the localized path.</remarks>
    public required string DisplayName { get; init; }

    /// <summary>
    /// Optional localizer key (e.g. <c>"Widget.Calculator.Title"</c>). When the localizer resolves the key, that result is used.
    /// When unset or unresolved, the literal <see cref="DisplayName"/> is used.
    /// </summary>
    public string? DisplayNameKey { get; init; }

    /// <summary>Widget-gallery description text.</summary>
    public string? Description { get; init; }

    /// <summary>Icon glyph name shown in the chrome header and the designer palette.</summary>
    public string? Icon { get; init; }

    /// <summary>Optional header icon override, rendered instead of <see cref="Icon"/>.</summary>
    public RenderFragment<WidgetInstanceContext>? RenderHeaderIcon { get; init; }

    /// <summary>Default size when first added.</summary>
    public WidgetSize DefaultSize { get; init; }

    /// <summary>How the widget is previewed during device emulation.</summary>
    public WidgetPreviewPolicy PreviewPolicy { get; init; }

    /// <summary>
    /// Fragment rendered at the header's trailing edge. <c>null</c> renders no header accessory.
    /// </summary>
    public RenderFragment<WidgetInstanceContext>? RenderHeaderAccessory { get; init; }

    /// <summary>Floating actions fragment.</summary>
    public RenderFragment<WidgetInstanceContext>? RenderActions { get; init; }

    /// <summary>
    /// Fragment for the widget's left floating toolbar. <c>null</c> renders no toolbar.
    /// </summary>
    public RenderFragment<WidgetInstanceContext>? RenderLeftToolbar { get; init; }

    /// <summary>
    /// Fragment for the widget's right floating toolbar. <c>null</c> renders no toolbar.
    /// </summary>
    public RenderFragment<WidgetInstanceContext>? RenderRightToolbar { get; init; }

    /// <summary>
    /// Fragment for the widget's bottom floating toolbar. <c>null</c> renders no toolbar.
    /// </summary>
    public RenderFragment<WidgetInstanceContext>? RenderBottomToolbar { get; init; }

    /// <summary>Keep top-toolbar space even when no top toolbar content renders.</summary>
    public bool ReserveTopToolbarSpace { get; init; }

    /// <summary>Keep left-toolbar space even when no left toolbar content renders.</summary>
    public bool ReserveLeftToolbarSpace { get; init; }

    /// <summary>Keep right-toolbar space even when no right toolbar content renders.</summary>
    public bool ReserveRightToolbarSpace { get; init; }

    /// <summary>Keep bottom-toolbar space even when no bottom toolbar content renders.</summary>
    public bool ReserveBottomToolbarSpace { get; init; }

    /// <summary>Optional header-menu fragment.</summary>
    public RenderFragment<WidgetInstanceContext>? RenderMenu { get; init; }

    /// <summary>
    /// Widget body fragment. Required. For Blazor components use <see cref="SxWidgetRender"/>.
    /// </summary>
    public required RenderFragment<WidgetInstanceContext> Render { get; init; }

    /// <summary>
    /// Optional reduced-fidelity body rendered inside a peek band. <c>null</c> means the peek uses the regular
    /// <see cref="Render"/>.
    /// </summary>
    public RenderFragment<WidgetInstanceContext>? RenderPeek { get; init; }

    /// <summary>Optional route of a full page for this widget.</summary>
    public string? FullPageRoute { get; init; }

    /// <summary>
    /// Size used when this widget is maximized — the largest supported size. <see cref="WidgetSize.Large"/>
    /// when <see cref="SupportedSizes"/> is empty.
    /// </summary>
    public WidgetSize ExpandedSize =>
        SupportedSizes is { Count: > 0 } ? SupportedSizes.OrderByDescending(s => s.ToSpan().Columns * s.ToSpan().Rows).First() : WidgetSize.Large;

    /// <summary>Optional badge count for this widget instance.</summary>
    public Func<WidgetInstanceContext, int?>? Badge { get; init; }

    /// <summary>
    /// Sizes this widget supports. Defaults to every size. <see cref="CoerceSize"/> picks
    /// the fallback when a size not in this set is asked for.
    /// </summary>
    public IReadOnlyList<WidgetSize> SupportedSizes { get; init; } = AllSizes;

    /// <summary>Whether the chrome renders its own title text. Default true.</summary>
    public bool ShowChromeTitle { get; init; } = true;

    /// <summary>
    /// Whether a thin divider should sit between the widget body and the right floating toolbar. Default true.
    /// </summary>
    public bool ShowRightToolbarDivider { get; init; } = true;

    /// <summary>Picks a supported size for a desired span.</summary>
    public WidgetSize CoerceSize(WidgetSize desired)
    {
        if (SupportedSizes.Contains(desired))
        {
            return desired;
        }

        if (SupportedSizes.Contains(DefaultSize))
        {
            return DefaultSize;
        }

        // Only reached when neither the desired nor default size is supported; an empty list
        // yields Small.
        return SupportedSizes.Count > 0 ? SupportedSizes[0] : WidgetSize.Small;
    }

    /// <summary>
    /// Resolves the widget's display name using the supplied localizer.
    /// </summary>
    /// <remarks>
    /// <para>Resolution order:</para>
    /// <list type="number">
    /// <item><description>If <see cref="DisplayNameKey"/> is set, it is localized, falling back to <see cref="DisplayName"/>.</description></item>
    /// <item><description>Otherwise the convention key <c>Widget.{Id}.Title</c> is tried.</description></item>
    /// <item><description>Otherwise <see cref="DisplayName"/> itself is localized, falling back to the literal.</description></item>
    /// </list>
    /// </remarks>
    public string GetDisplayName(IBrinoRexLocalizer localizer)
    {
        ArgumentNullException.ThrowIfNull(localizer);

        if (!string.IsNullOrWhiteSpace(DisplayNameKey))
        {
            return LocalizeOrFallback(localizer, DisplayNameKey, DisplayName);
        }

        // Try the framework convention even without an explicit key. If the localizer has the
        // value, use it; otherwise the literal stays.
        var convention = $"Widget.{Id}.Title";
        // The localizer indexer returns the key on a miss, so inequality means the convention key
        // resolved.
        var viaConvention = localizer[convention];
        if (!string.Equals(viaConvention, convention, StringComparison.Ordinal))
        {
            return viaConvention;
        }

        // Lets a literal DisplayName double as its own localization key.
        return LocalizeOrFallback(localizer, DisplayName, DisplayName);
    }

    // The localizer's indexer returns the key itself on a miss, so compare against the key.
    private static string LocalizeOrFallback(IBrinoRexLocalizer localizer, string key, string fallback)
    {
        var resolved = localizer[key];
        return string.Equals(resolved, key, StringComparison.Ordinal) ? fallback : resolved;
    }
}
