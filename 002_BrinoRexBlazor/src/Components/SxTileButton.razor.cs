using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Core;
using BrinoRex.Core.Icons;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// A clickable tile-style button containing a centered icon and optional label below.
/// The entire tile is the clickable surface. Inspired by Apple Shortcuts.
/// </summary>
[SxAgentInteractive("Clickable tile")]
public class SxTileButton : SxComponentBase, IDisposable
{
    /// <summary>
    /// Created on first use through IconTheme; Dispose unsubscribes only when this field is set.
    /// </summary>
    private IIconThemeState? _iconTheme;

    /// <summary>
    /// The icon name to display in the tile.
    /// </summary>
    [Parameter]
    public string? Icon { get; set; }

    /// <summary>
    /// Optional label displayed below the icon.
    /// </summary>
    [Parameter]
    public string? Label { get; set; }

    /// <summary>
    /// The size of the tile. Default is Medium.
    /// </summary>
    [Parameter]
    public TileButtonSize Size { get; set; } = TileButtonSize.Medium;

    /// <summary>
    /// The visual variant of the tile. Default is Filled.
    /// </summary>
    [Parameter]
    public TileButtonVariant Variant { get; set; } = TileButtonVariant.Filled;

    /// <summary>
    /// The shape of the icon background container. Default is Circle.
    /// </summary>
    [Parameter]
    public TileButtonShape Shape { get; set; }

    /// <summary>
    /// The icon rendering variant (Regular, Duotone, Filled, etc.). Default is Regular.
    /// </summary>
    [Parameter]
    public IconStyle IconVariant { get; set; } = BrinoRex.Blazor.Components.IconStyle.Regular;

    /// <summary>
    /// Optional icon appearance roles applied when Colorful is enabled.
    /// </summary>
    [Parameter]
    public TileButtonAppearance Appearance { get; set; } = TileButtonAppearance.Default;

    /// <summary>
    /// Component-level icon colorful override. ControlTheme wins when enabled.
    /// </summary>
    [Parameter]
    public IconColorfulMode Colorful { get; set; }

    /// <summary>
    /// Optional deterministic icon colorful seed.
    /// </summary>
    [Parameter]
    public string? ColorSeed { get; set; }

    /// <summary>
    /// Number of label lines retained for non-card visuals.
    /// </summary>
    [Parameter]
    public int LabelLines { get; set; } = 1;

    /// <summary>
    /// Callback invoked when the tile is clicked.
    /// </summary>
    [Parameter]
    public EventCallback<MouseEventArgs> OnClick { get; set; }

    /// <summary>
    /// URL to navigate to when clicked (alternative to OnClick).
    /// </summary>
    [Parameter]
    public string? Href { get; set; }

    /// <summary>
    /// ARIA label for accessibility.
    /// </summary>
    [Parameter]
    public string? AriaLabel { get; set; }

    /// <summary>
    /// Additional CSS classes for the icon container.
    /// </summary>
    [Parameter]
    public string? IconContainerClass { get; set; }

    /// <summary>
    /// Additional inline style for the icon container.
    /// </summary>
    [Parameter]
    public string? IconContainerStyle { get; set; }

    /// <summary>
    /// Additional inline style for the inner Icon component.
    /// </summary>
    [Parameter]
    public string? IconStyle { get; set; }

    /// <summary>
    /// Custom CSS class for the label.
    /// </summary>
    [Parameter]
    public string? LabelClass { get; set; }

    /// <summary>
    /// Custom inline style for the label.
    /// </summary>
    [Parameter]
    public string? LabelStyle { get; set; }

    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    [Inject]
    private IServiceProvider ServiceProvider { get; set; } = null!;

    /// <summary>
    /// Falls back to a per-component IconThemeState when none is registered, so Changed
    /// notifications then reach only this tile.
    /// </summary>
    private IIconThemeState IconTheme => _iconTheme ??=
        ServiceProvider.GetService<IIconThemeState>()
        ?? new IconThemeState(ServiceProvider.GetService<IUserPreferences>());

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", GetClass());
        // No extra style parts are passed, so only the base component's own style is emitted.
        builder.AddAttribute(2, "style", CombineStyle(Array.Empty<string>()));
        builder.AddAttribute(3, "role", "button");
        // Disabled tiles leave the tab order with -1; otherwise TabIndex wins, defaulting to 0 so
        // the div can take focus like a native button.
        builder.AddAttribute(4, "tabindex", IsDisabled ? -1 : TabIndex ?? 0);
        // Screen readers fall back to the visible Label when no AriaLabel is given; with neither,
        // the div has no accessible name.
        builder.AddAttribute(5, "aria-label", AriaLabel ?? Label);
        // A null value omits the attribute, so enabled tiles carry no aria-disabled at all.
        builder.AddAttribute(6, "aria-disabled", IsDisabled ? "true" : null);
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleClick));
        builder.AddAttribute(8, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDown));
        // Added after the built-in attributes, so caller-supplied values with the same names can
        // take their place.
        builder.AddMultipleAttributes(9, AdditionalAttributes);
        builder.AddAttribute(10, "brinorex-blazor");

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", GetIconContainerClass());
        builder.AddAttribute(13, "style", IconContainerStyle);
        builder.AddAttribute(14, "brinorex-blazor");
        builder.OpenComponent<SxIcon>(15);
        builder.AddComponentParameter(16, "Name", Icon);
        builder.AddComponentParameter(17, "IconStyle", IconVariant);
        builder.AddComponentParameter(18, "Class", "sx-tile-btn-icon-inner");
        builder.AddComponentParameter(19, "Style", GetIconInlineStyle());
        builder.AddComponentParameter(20, "BackgroundShape", GetIconBackgroundShape());
        builder.AddComponentParameter(21, "Bordered", ShouldRenderIconBorder());
        builder.AddComponentParameter(22, "Colorful", Colorful);
        builder.AddComponentParameter(23, "ColorKey", GetColorSeed());
        builder.CloseComponent();
        builder.CloseElement();

        // The label div is skipped entirely for a null or empty Label; whitespace-only labels
        // still render.
        if (!string.IsNullOrEmpty(Label))
        {
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", GetLabelClass());
            builder.AddAttribute(26, "style", LabelStyle);
            builder.AddAttribute(27, "brinorex-blazor");
            builder.AddContent(28, Label);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Reading IconTheme here creates and caches the theme, which Dispose later needs to detach the
    /// handler.
    /// </summary>
    protected override void OnInitialized()
    {
        IconTheme.Changed += OnIconThemeChanged;
    }

    public void Dispose()
    {
        // Guards the case where the theme was never created.
        if (_iconTheme is not null)
        {
            _iconTheme.Changed -= OnIconThemeChanged;
        }
        DisposeAgentAffordance();
    }

    protected override void OnAfterRender(bool firstRender)
    {
        // Registered once after the first render so the agent affordance refers to an element that
        // exists.
        if (firstRender)
        {
            // The agent click goes through InvokeAsync so it runs on the renderer's context, and
            // carries empty mouse arguments.
            TryRegisterAgentAffordance(() => new ValueTask(InvokeAsync(() => HandleClick(new MouseEventArgs()))), "sx-tile-btn");
        }
    }

    /// <summary>
    /// Builds the inline style for the inner icon: size, background padding, colour and background
    /// variables, then any caller IconStyle last so its rules take effect.
    /// </summary>
    private string GetIconInlineStyle()
    {
        // Calculate the icon font-size as a multiple of root font-size (1rem).
        // Tile chrome size stays fixed; icon font-size changes proportionally inside.
        // Base (Medium) ratio: 24px / 16px = 1.5rem.
        // Padding multiplier gives the icon background breathing room around the glyph.
        var iconFontSize = Size switch
        {
            TileButtonSize.Small => "1.25rem", // 20px / 16px
            TileButtonSize.Large => "2rem",     // 32px / 16px
            _ => "1.5rem"                       // 24px / 16px
        };

        // Padding is in em, so it scales with the icon font-size above; Medium gives 0.833em of
        // 24px, about 20px.
        var iconBackgroundPadding = Size switch
        {
            TileButtonSize.Small => "0.7em",
            TileButtonSize.Large => "0.75em",
            _ => "0.833em"
        };

        var iconColor = Variant == TileButtonVariant.Filled
            ? "var(--_icon-color-solid)"
            : "var(--_icon-color)";

        // When colorful mode is on, no colour is set, so the icon's palette is not overridden by
        // this inline rule.
        var colorStyle = IsColorfulEnabled()
            ? "" // Don't set color - let Icon component apply its colorful palette
            : $" color: {iconColor};";

        var sizeStyle = $"font-size: {iconFontSize}; " +
                       $"--sx-icon-bg-padding: {iconBackgroundPadding};{colorStyle}";

        var iconBackgroundStyle = Variant switch
        {
            TileButtonVariant.Subtle => $" --sx-icon-background-color: var(--_icon-bg); --sx-icon-border-color: var(--_icon-border);",
            TileButtonVariant.Outline => $" --sx-icon-background-color: transparent; --sx-icon-border-color: var(--_icon-border);",
            TileButtonVariant.Ghost => $" --sx-icon-background-color: transparent; --sx-icon-border-color: transparent;",
            _ => $" --sx-icon-background-color: var(--_icon-bg-solid); --sx-icon-border-color: transparent;"
        };

        var inlineStyle = sizeStyle + iconBackgroundStyle;
        if (!string.IsNullOrWhiteSpace(IconStyle))
        {
            inlineStyle += " " + IconStyle;
        }
        return inlineStyle;
    }

    private string GetClass()
    {
        return CombineClass(
            "sx-tile-btn",
            $"sx-tile-btn--{Size.ToString().ToLowerInvariant()}",
            $"sx-tile-btn--{Variant.ToString().ToLowerInvariant()}",
            Appearance != TileButtonAppearance.Default
                ? $"sx-tile-btn--{Appearance.ToString().ToLowerInvariant()}"
                : null,
            IsColorfulEnabled() ? "sx-tile-btn--colorful" : null,
            IsDisabled ? "sx-tile-btn--disabled" : null
        );
    }

    /// <summary>
    /// Colorful only counts as on when the resolved mode is Enabled; any other value leaves it off.
    /// </summary>
    private bool IsColorfulEnabled() => GetEffectiveColorfulMode() == IconColorfulMode.Enabled;

    /// <summary>
    /// A global Enabled or Disabled on the icon theme overrides the component's Colorful parameter;
    /// any other theme value defers to it.
    /// </summary>
    private IconColorfulMode GetEffectiveColorfulMode()
    {
        return IconTheme.ColorfulMode switch
        {
            IconColorfulMode.Enabled => IconColorfulMode.Enabled,
            IconColorfulMode.Disabled => IconColorfulMode.Disabled,
            _ => Colorful
        };
    }

    /// <summary>
    /// Picks the first non-blank of ColorSeed, Href, Icon, Id and Label, so tiles with the same key
    /// get the same colour; with none set all tiles share the constant.
    /// </summary>
    private string GetColorSeed()
    {
        if (!string.IsNullOrWhiteSpace(ColorSeed)) return ColorSeed;
        if (!string.IsNullOrWhiteSpace(Href)) return Href;
        if (!string.IsNullOrWhiteSpace(Icon)) return Icon;
        if (!string.IsNullOrWhiteSpace(Id)) return Id;
        if (!string.IsNullOrWhiteSpace(Label)) return Label;
        return "sx-tile-button";
    }

    /// <summary>
    /// Unknown shape values fall back to Circle, matching GetIconContainerClass.
    /// </summary>
    private IconBackgroundShape GetIconBackgroundShape()
    {
        return Shape switch
        {
            TileButtonShape.Circle => IconBackgroundShape.Circle,
            TileButtonShape.Rounded => IconBackgroundShape.Rounded,
            TileButtonShape.Square => IconBackgroundShape.Square,
            _ => IconBackgroundShape.Circle
        };
    }

    /// <summary>
    /// Only Subtle and Outline draw a border; Filled and Ghost set a transparent border colour
    /// anyway.
    /// </summary>
    private bool ShouldRenderIconBorder()
    {
        return Variant == TileButtonVariant.Subtle || Variant == TileButtonVariant.Outline;
    }

    private string GetIconContainerClass()
    {
        var shapeClass = Shape switch
        {
            TileButtonShape.Circle => "sx-tile-btn-icon--circle",
            TileButtonShape.Rounded => "sx-tile-btn-icon--rounded",
            TileButtonShape.Square => "sx-tile-btn-icon--square",
            _ => "sx-tile-btn-icon--circle"
        };

        var classes = $"sx-tile-btn-icon {shapeClass}";

        if (!string.IsNullOrWhiteSpace(IconContainerClass))
        {
            classes += " " + IconContainerClass;
        }

        return classes;
    }

    private string GetLabelClass()
    {
        var classes = "sx-tile-btn-label";

        // Any value of 2 or more selects the two-line style; larger values get no further lines.
        if (LabelLines >= 2)
        {
            classes += " sx-tile-btn-label--two-lines";
        }

        if (!string.IsNullOrWhiteSpace(LabelClass))
        {
            classes += " " + LabelClass;
        }

        return classes;
    }

    /// <summary>
    /// OnClick takes priority over Href; with neither, the click does nothing. Disabled tiles
    /// ignore clicks even though the handler stays attached.
    /// </summary>
    private async Task HandleClick(MouseEventArgs e)
    {
        if (IsDisabled) return;

        if (OnClick.HasDelegate)
        {
            await OnClick.InvokeAsync(e);
        }
        else if (!string.IsNullOrEmpty(Href))
        {
            Navigation?.NavigateTo(Href);
        }
    }

    private async Task HandleKeyDown(KeyboardEventArgs e)
    {
        // Mirrors HandleClick for keyboard users, since a div with role button gets no native
        // Enter or Space activation.
        if (IsDisabled) return;

        // Handle Enter and Space to trigger click
        if (e.Key == "Enter" || e.Key == " ")
        {
            if (OnClick.HasDelegate)
            {
                await OnClick.InvokeAsync(new MouseEventArgs());
            }
            else if (!string.IsNullOrEmpty(Href))
            {
                Navigation?.NavigateTo(Href);
            }
        }
    }

    private void OnIconThemeChanged()
    {
        // Theme changes may be raised off the renderer's context, so the re-render is marshalled
        // through InvokeAsync and not awaited.
        _ = InvokeAsync(StateHasChanged);
    }
}
