/*
 * Renders one icon as a Blazor component, turning its parameters into an icon request that a
 * resolver maps to a resolved icon whose renderer kind picks the emitted markup: an empty span
 * filled by JavaScript for Lucide, a span holding inline SVG markup, an svg with a use reference
 * into a sprite, an img, or otherwise an i element driven by classes. Theme state and resolver
 * come from dependency injection when registered and are otherwise built locally. The resolved
 * icon is cached until new parameters arrive or the theme raises Changed, which also forces a
 * rerender. Font Awesome style class strings passed as Name are parsed into provider, style and
 * icon name.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using BrinoRex.Core;
using BrinoRex.Core.Icons;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Implements IDisposable so Dispose can unhook the theme Changed handler added in OnInitialized
/// and stop later Lucide interop calls.
/// </summary>
public class SxIcon : SxComponentBase, IDisposable
{
    /// <summary>
    /// The provider is injected instead of the services themselves so optional services can be
    /// looked up with GetService and replaced by local fallbacks when absent.
    /// </summary>
    [Inject]
    private IServiceProvider ServiceProvider { get; set; } = default!;
    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// True only when the current parameter update passed Set; a default "fa" cannot be told apart
    /// from an explicit one, and CreateIconRequest needs to know whether to prefer the provider
    /// parsed from Name.
    /// </summary>
    private bool _hasExplicitSet;
    /// <summary>
    /// Same as above for IconStyle, whose default Regular must not override a style parsed from
    /// Name.
    /// </summary>
    private bool _hasExplicitIconStyle;
    private IIconThemeState? _iconTheme;
    private IIconResolver? _iconResolver;
    /// <summary>
    /// Cleared in SetParametersAsync and OnIconThemeChanged so the next read of ResolvedIcon
    /// resolves again.
    /// </summary>
    private SxResolvedIcon? _resolvedIcon;
    /// <summary>
    /// Captured only in the Lucide branch and handed to the JavaScript renderer as its host
    /// element.
    /// </summary>
    private ElementReference _lucideHost;
    /// <summary>
    /// Set by Dispose and checked before each Lucide interop call.
    /// </summary>
    private bool _isDisposed;

    [Parameter]
    public string Name { get; set; } = "";

    /// <summary>
    /// Ignored unless passed explicitly; see SetParametersAsync.
    /// </summary>
    [Parameter]
    public string Set { get; set; } = "fa";

    [Parameter]
    public IconSize Size { get; set; } = IconSize.Size16;

    [Parameter]
    public IconStyle IconStyle { get; set; } = IconStyle.Regular;

    [Parameter]
    public IconAnimation Animation { get; set; } = IconAnimation.None;

    [Parameter]
    public IconRotation Rotation { get; set; } = IconRotation.None;

    [Parameter]
    public IconFlip Flip { get; set; } = IconFlip.None;

    [Parameter]
    public string? Color { get; set; }

    [Parameter]
    public IconColorfulMode Colorful { get; set; } = IconColorfulMode.Inherit;

    [Parameter]
    public IconColorfulTone ColorfulTone { get; set; } = IconColorfulTone.Inherit;

    /// <summary>
    /// First choice for the seed of the colorful hue, ahead of the cascading key and the icon name.
    /// </summary>
    [Parameter]
    public string? ColorKey { get; set; }

    [Parameter]
    public IconBackgroundShape BackgroundShape { get; set; } = IconBackgroundShape.None;

    [Parameter]
    public bool Bordered { get; set; }

    [CascadingParameter(Name = "SxIconColorKey")]
    private string? CascadingColorKey { get; set; }

    [CascadingParameter(Name = "SxIconColorfulContext")]
    private SxIconColorfulContext? CascadingColorfulContext { get; set; }

    /// <summary>
    /// A <see cref="EventCallback"/>. Method invoked when the component is clicked.
    /// </summary>
    [Parameter]
    public EventCallback<MouseEventArgs> OnClick { get; set; }

    /// <summary>
    /// Cached after the first read so OnInitialized and Dispose subscribe and unsubscribe on the
    /// same instance, even when a local IconThemeState is built from an IUserPreferences that may
    /// be unregistered.
    /// </summary>
    private IIconThemeState IconTheme => _iconTheme ??= ServiceProvider.GetService<IIconThemeState>()
                                                       ?? new IconThemeState(ServiceProvider.GetService<IUserPreferences>());

    /// <summary>
    /// The local fallback resolver shares IconTheme, so theme changes seen by this component also
    /// reach its resolver.
    /// </summary>
    private IIconResolver IconResolver => _iconResolver ??= ServiceProvider.GetService<IIconResolver>()
                                                            ?? new IconResolver(
                                                                IconTheme,
                                                                ServiceProvider.GetService<IIconProviderRegistry>()
                                                                    ?? new IconProviderRegistry(true));

    /// <summary>
    /// Resolved at most once per parameter set and shared by BuildRenderTree and
    /// OnAfterRenderAsync.
    /// </summary>
    private SxResolvedIcon ResolvedIcon => _resolvedIcon ??= IconResolver.Resolve(CreateIconRequest());

    public override Task SetParametersAsync(ParameterView parameters)
    {
        // TryGetValue checks only the incoming ParameterView, so a later update that omits Set
        // falls back to the provider parsed from Name.
        _hasExplicitSet = parameters.TryGetValue("Set", out string? _);
        _hasExplicitIconStyle = parameters.TryGetValue("IconStyle", out IconStyle _);
        // Cleared before base applies the new values, so the next resolve sees them.
        _resolvedIcon = null;

        return base.SetParametersAsync(parameters);
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The span is left empty here; its content is drawn by RenderLucideIconAsync after the
        // render.
        if (ResolvedIcon.Renderer == SxIconRenderer.Lucide)
        {
            __builder.OpenElement(0, "span");
            __builder.AddAttribute(1, "id", Id);
            __builder.AddAttribute(2, "data-sx-lucide", ResolvedIcon.DataAttributeValue);
            __builder.AddAttribute(3, "class", GetClass(ResolvedIcon));
            __builder.AddAttribute(4, "style", GetStyle(ResolvedIcon));
            __builder.AddAttribute(5, "title", Title);
            __builder.AddMultipleAttributes(6, AdditionalAttributes);
            __builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClick));
            // Adds a valueless marker attribute to the element.
            __builder.AddAttribute(8, "brinorex-blazor");
            // The key changes whenever any resolved field or visual parameter changes, so Blazor
            // replaces the element instead of patching it and discards content written into it by
            // JavaScript or markup.
            __builder.SetKey(GetRenderKey(ResolvedIcon));
            // Gives RenderLucideIconAsync the live element to draw into.
            __builder.AddElementReferenceCapture(9, __value => { _lucideHost = __value; });
            __builder.CloseElement();
            return;
        }

        if (ResolvedIcon.Renderer == SxIconRenderer.InlineSvg)
        {
            __builder.OpenElement(10, "span");
            __builder.AddAttribute(11, "id", Id);
            __builder.AddAttribute(12, "class", GetClass(ResolvedIcon, "sx-icon-inline-svg"));
            __builder.AddAttribute(13, "style", GetStyle(ResolvedIcon));
            __builder.AddAttribute(14, "title", Title);
            __builder.AddMultipleAttributes(15, AdditionalAttributes);
            __builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClick));
            __builder.AddAttribute(17, "brinorex-blazor");
            __builder.SetKey(GetRenderKey(ResolvedIcon));
            // Inserted as raw markup; a null SvgMarkup yields an empty span.
            __builder.AddMarkupContent(18, ResolvedIcon.SvgMarkup ?? "");
            __builder.CloseElement();
            return;
        }

        if (ResolvedIcon.Renderer == SxIconRenderer.Sprite)
        {
            __builder.OpenElement(19, "svg");
            __builder.AddAttribute(20, "id", Id);
            __builder.AddAttribute(21, "class", GetClass(ResolvedIcon, "sx-icon-sprite"));
            __builder.AddAttribute(22, "style", GetStyle(ResolvedIcon));
            __builder.AddAttribute(23, "title", Title);
            // Without a title the svg is hidden from assistive technology; with one it becomes
            // role img. Blazor omits attributes whose value is null, so only one of the two is
            // emitted.
            __builder.AddAttribute(24, "aria-hidden", GetSvgAriaHidden());
            __builder.AddAttribute(25, "role", GetSvgRole());
            __builder.AddMultipleAttributes(26, AdditionalAttributes);
            __builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClick));
            __builder.AddAttribute(28, "brinorex-blazor");
            __builder.SetKey(GetRenderKey(ResolvedIcon));
            __builder.OpenElement(29, "use");
            // Points the use element at the sprite symbol chosen by the resolver.
            __builder.AddAttribute(30, "href", ResolvedIcon.AssetPath);
            __builder.AddAttribute(31, "brinorex-blazor");
            __builder.CloseElement();
            __builder.CloseElement();
            return;
        }

        if (ResolvedIcon.Renderer == SxIconRenderer.Image)
        {
            __builder.OpenElement(32, "img");
            __builder.AddAttribute(33, "id", Id);
            __builder.AddAttribute(34, "src", ResolvedIcon.AssetPath);
            __builder.AddAttribute(35, "alt", GetImageAlt());
            __builder.AddAttribute(36, "class", GetClass(ResolvedIcon, "sx-icon-image"));
            __builder.AddAttribute(37, "style", GetStyle(ResolvedIcon));
            __builder.AddAttribute(38, "title", Title);
            __builder.AddMultipleAttributes(39, AdditionalAttributes);
            __builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClick));
            __builder.AddAttribute(41, "brinorex-blazor");
            __builder.SetKey(GetRenderKey(ResolvedIcon));
            __builder.CloseElement();
            return;
        }

        // Fallback for every other renderer kind: a bare i element whose look comes entirely from
        // its classes.
        __builder.OpenElement(42, "i");
        __builder.AddAttribute(43, "id", Id);
        __builder.AddAttribute(44, "class", GetClass(ResolvedIcon, null));
        __builder.AddAttribute(45, "style", GetStyle(ResolvedIcon));
        __builder.AddAttribute(46, "title", Title);
        __builder.AddMultipleAttributes(47, AdditionalAttributes);
        __builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClick));
        __builder.AddAttribute(49, "brinorex-blazor");
        __builder.SetKey(GetRenderKey(ResolvedIcon));
        __builder.CloseElement();
    }

    /// <summary>
    /// Builds class tokens in a fixed order; several entries may be null, such as a missing
    /// rendererClass, switch defaults or the tone class, and all are passed to CombineClass.
    /// </summary>
    private string GetClass(SxResolvedIcon resolvedIcon, string? rendererClass = null)
    {
        List<string> classNames = [rendererClass];

        if (!string.IsNullOrWhiteSpace(resolvedIcon.CssClass))
        {
            classNames.Add(resolvedIcon.CssClass);
        }

        // Font Awesome providers get its own animation classes, including Fade and Bounce.
        if (Animation != IconAnimation.None && IsFontAwesome(resolvedIcon))
        {
            classNames.Add(Animation switch
            {
                IconAnimation.Spin => "fa-spin",
                IconAnimation.Pulse => "fa-pulse",
                IconAnimation.Beat => "fa-beat",
                IconAnimation.Fade => "fa-fade",
                IconAnimation.Bounce => "fa-bounce",
                _ => null,
            });
        }

        // Other providers only have Spin, Pulse and Beat equivalents; Fade or Bounce add a null
        // entry, so no animation class.
        if (Animation != IconAnimation.None && !IsFontAwesome(resolvedIcon))
        {
            classNames.Add(Animation switch
            {
                IconAnimation.Spin => "sx-ani-spin",
                IconAnimation.Pulse => "sx-ani-pulse",
                IconAnimation.Beat => "sx-ani-beat",
                _ => null,
            });
        }

        // Rotation and flip use fa- class names for every provider, not only Font Awesome.
        if (Rotation != IconRotation.None)
        {
            classNames.Add(Rotation switch
            {
                IconRotation.Deg90 => "fa-rotate-90",
                IconRotation.Deg180 => "fa-rotate-180",
                IconRotation.Deg270 => "fa-rotate-270",
                _ => null,
            });
        }

        if (Flip != IconFlip.None)
        {
            classNames.Add(Flip switch
            {
                IconFlip.Horizontal => "fa-flip-horizontal",
                IconFlip.Vertical => "fa-flip-vertical",
                IconFlip.Both => "fa-flip-both",
                _ => null,
            });
        }

        // Derived from the enum name, e.g. Size16 gives "sx-icon--size16".
        classNames.Add("sx-icon--" + Size.ToString().ToLower());

        if (IsColorfulEnabled())
        {
            classNames.Add("sx-icon--colorful");
            // Null unless the effective tone is Contrast.
            classNames.Add(GetColorfulToneClass());
        }

        if (BackgroundShape != IconBackgroundShape.None)
        {
            // The generic background class is added along with the shape class; an unmapped shape
            // adds only the generic one.
            classNames.Add("sx-icon--background");
            classNames.Add(BackgroundShape switch
            {
                IconBackgroundShape.Circle => "sx-icon--background-circle",
                IconBackgroundShape.Rounded => "sx-icon--background-rounded",
                IconBackgroundShape.Square => "sx-icon--background-square",
                _ => null,
            });
        }

        if (Bordered)
        {
            classNames.Add("sx-icon--bordered");
        }

        return CombineClass(classNames.ToArray());
    }

    /// <summary>
    /// Combines an optional explicit color, e.g. Color "red" gives "color: red", with the colorful
    /// hue custom property.
    /// </summary>
    private string GetStyle(SxResolvedIcon resolvedIcon)
    {
        return CombineStyle(
            string.IsNullOrEmpty(Color)
                ? null
                : "color: " + Color,
            GetColorfulInlineStyle(resolvedIcon));
    }

    private string? GetColorfulInlineStyle(SxResolvedIcon resolvedIcon)
    {
        if (!IsColorfulEnabled())
        {
            return null;
        }

        // The hue depends only on the seed, so the same key gives the same hue on every render and
        // in every instance.
        var hue = GetStableHue(GetColorSeed(resolvedIcon));
        return $"--sx-icon-colorful-hue: {hue}";
    }

    /// <summary>
    /// Seed priority: own ColorKey, cascading key, resolved name, raw Name, then Id, and "sx-icon"
    /// when Id is null. Whitespace-only values are skipped.
    /// </summary>
    private string GetColorSeed(SxResolvedIcon resolvedIcon)
    {
        if (!string.IsNullOrWhiteSpace(ColorKey))
        {
            return ColorKey;
        }

        if (!string.IsNullOrWhiteSpace(CascadingColorKey))
        {
            return CascadingColorKey;
        }

        if (!string.IsNullOrWhiteSpace(resolvedIcon.Name))
        {
            return resolvedIcon.Name;
        }

        if (!string.IsNullOrWhiteSpace(Name))
        {
            return Name;
        }

        return Id ?? "sx-icon";
    }

    /// <summary>
    /// Monochrome tone turns colorful off even when the mode is explicitly Enabled.
    /// </summary>
    private bool IsColorfulEnabled()
    {
        return GetEffectiveColorfulMode() == IconColorfulMode.Enabled &&
               GetEffectiveColorfulTone() != IconColorfulTone.Monochrome;
    }

    /// <summary>
    /// Resolution order is parameter, then cascading context, then theme; any theme value other
    /// than Enabled becomes Disabled, so Inherit never escapes.
    /// </summary>
    private IconColorfulMode GetEffectiveColorfulMode()
    {
        if (Colorful != IconColorfulMode.Inherit)
        {
            return Colorful;
        }

        if (CascadingColorfulContext is { Mode: not IconColorfulMode.Inherit } context)
        {
            return context.Mode;
        }

        return IconTheme.ColorfulMode == IconColorfulMode.Enabled
            ? IconColorfulMode.Enabled
            : IconColorfulMode.Disabled;
    }

    /// <summary>
    /// Unlike the mode, tone has no theme fallback and defaults to Standard.
    /// </summary>
    private IconColorfulTone GetEffectiveColorfulTone()
    {
        if (ColorfulTone != IconColorfulTone.Inherit)
        {
            return ColorfulTone;
        }

        if (CascadingColorfulContext is { Tone: not IconColorfulTone.Inherit } context)
        {
            return context.Tone;
        }

        return IconColorfulTone.Standard;
    }

    private string? GetColorfulToneClass()
    {
        return GetEffectiveColorfulTone() == IconColorfulTone.Contrast
            ? "sx-icon--colorful-contrast"
            : null;
    }

    /// <summary>
    /// 32-bit FNV-1a over the seed's UTF-16 code units. Seed "a" hashes to 0xE40C292C, which is
    /// 3826002220, and 3826002220 % 360 gives hue 340.
    /// </summary>
    private static int GetStableHue(string seed)
    {
        // unchecked lets the multiplication wrap modulo 2^32.
        unchecked
        {
            const uint offset = 2166136261;
            const uint prime = 16777619;
            var hash = offset;

            foreach (var character in seed)
            {
                hash ^= character;
                hash *= prime;
            }

            // The remainder is 0 to 359, so the cast to int is never negative.
            return (int)(hash % 360);
        }
    }

    private string? GetImageAlt()
    {
        // Alt text falls back to Name when there is no title.
        return string.IsNullOrWhiteSpace(Title) ? Name : Title;
    }

    private string? GetSvgRole()
    {
        return string.IsNullOrWhiteSpace(Title) ? null : "img";
    }

    private string? GetSvgAriaHidden()
    {
        return string.IsNullOrWhiteSpace(Title) ? "true" : null;
    }

    /// <summary>
    /// Runs on every render, not just the first, because a changed render key replaces the host
    /// element and the new one must be drawn again. The call is discarded so the render does not
    /// wait; its failures are caught inside.
    /// </summary>
    protected override Task OnAfterRenderAsync(bool firstRender)
    {
        if (ResolvedIcon.Renderer == SxIconRenderer.Lucide)
        {
            _ = RenderLucideIconAsync(ResolvedIcon.DataAttributeValue);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Invokes Lucide icon rendering on the JavaScript side.
    /// </summary>
    /// <param name="iconName">Name of the icon to render.</param>
    private async Task RenderLucideIconAsync(string iconName)
    {
        // Skips calls after disposal and when there is no icon name to draw.
        if (_isDisposed || string.IsNullOrWhiteSpace(iconName))
        {
            return;
        }

        // Disconnected circuits, disposed runtimes and invalid interop states are ignored so a
        // failed draw never faults the component.
        try
        {
            await JS.InvokeVoidAsync("sx_icons.renderLucide", _lucideHost, iconName);
        }
        catch (JSDisconnectedException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Paired with the unsubscribe in Dispose.
    /// </summary>
    protected override void OnInitialized()
    {
        IconTheme.Changed += OnIconThemeChanged;
    }

    /// <summary>
    /// Releases component resources and unregisters event handlers.
    /// </summary>
    public void Dispose()
    {
        // Set first, so a Lucide call queued after this point returns early.
        _isDisposed = true;
        IconTheme.Changed -= OnIconThemeChanged;
    }

    #region Pro style overrides

    private void OnIconThemeChanged()
    {
        // Drops the cached icon so the rerender resolves against the new theme.
        _resolvedIcon = null;
        // InvokeAsync moves the rerender onto the renderer's context, since the theme event may
        // fire outside it.
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Explicit Set and IconStyle win over tokens parsed from Name. Name "fa-solid fa-house" alone
    /// gives name "house", provider "fontawesome", style "solid" and allows the pro override; plain
    /// "house" gives null provider and style and no override.
    /// </summary>
    private SxIconRequest CreateIconRequest()
    {
        var parsedName = ParseIconName(Name);
        var explicitStyleId = _hasExplicitIconStyle ? MapStyleId(IconStyle) : parsedName.StyleId;

        return new SxIconRequest
        {
            Name = parsedName.Name,
            ProviderId = _hasExplicitSet ? MapProviderId(Set) : parsedName.ProviderId,
            StyleId = explicitStyleId,
            AllowProStyleOverride = _hasExplicitIconStyle || explicitStyleId is not null,
        };
    }

    #endregion

    #region helper functions

    /// <summary>
    /// Case-insensitive prefix test on the resolved provider id.
    /// </summary>
    private static bool IsFontAwesome(SxResolvedIcon resolvedIcon)
    {
        return resolvedIcon.ProviderId.StartsWith("fontawesome", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Joins every resolved field and the visual parameters with colons, including the full SVG
    /// markup, so any change to them yields a new element key.
    /// </summary>
    private string GetRenderKey(SxResolvedIcon resolvedIcon)
    {
        return string.Join(
        ":",
        resolvedIcon.Renderer.ToString(),
        resolvedIcon.ProviderId ?? "",
        resolvedIcon.StyleId ?? "",
        resolvedIcon.Name,
        resolvedIcon.CssClass ?? "",
        resolvedIcon.DataAttributeValue ?? "",
        resolvedIcon.AssetPath ?? "",
        resolvedIcon.SvgMarkup ?? "",
        Size.ToString(),
        Animation.ToString(),
        Rotation.ToString(),
        Flip.ToString());
    }

    /// <summary>
    /// Aliases map case-insensitively, e.g. " Bi " gives "bootstrap"; unknown values are kept
    /// trimmed but with their original case, and blank gives null.
    /// </summary>
    private static string? MapProviderId(string set)
    {
        // Normalize provider aliases.
        var normalizedSet = set?.Trim();
        return normalizedSet?.ToLowerInvariant() switch
        {
            null or "" => null,
            "fa" or "fontawesome" => "fontawesome",
            "bi" or "bootstrap" or "bootstrap-icons" => "bootstrap",
            "lucide" => "lucide",
            _ => normalizedSet,
        };
    }

    /// <summary>
    /// Style tokens set the provider and style, with later ones winning, while fa-sharp
    /// accumulates; fa-prefixed icon tokens set the name, last one winning; any other token becomes
    /// the name only if none is set yet.
    /// </summary>
    private static ParsedIconName ParseIconName(string value)
    {
        // This keeps Font Awesome migration usable without making BrinoRex's own
        // icon API depend on FA markup. `<SxIcon Name="fa-solid fa-chart-row" />`
        // maps into the same request model as `Set="fontawesome" Name="chart-row"`.
        var trimmedValue = value?.Trim() ?? "";
        // Splits on spaces only, dropping empty entries.
        var tokens = trimmedValue.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tokens.Length == 0)
        {
            // Blank input gives an empty name with no provider or style.
            return new ParsedIconName("", null, null);
        }

        string? providerId = null;
        string? styleId = null;
        string? iconName = null;
        var isSharp = false;
        foreach (var token in tokens)
        {
            if (TryMapFontAwesomeStyleToken(token, out var tokenStyleId, out var tokenIsSharp))
            {
                providerId = "fontawesome";
                isSharp = isSharp || tokenIsSharp;
                styleId = tokenStyleId ?? styleId;
                continue;
            }

            if (TryStripFontAwesomeIconPrefix(token, out var strippedIconName))
            {
                providerId = "fontawesome";
                iconName = strippedIconName;
                continue;
            }

            iconName ??= token;
        }

        // The pattern binds tighter than &&, so this reads isSharp && (styleId is one of four).
        // "fa-sharp fa-solid fa-house" gives "sharp-solid"; fa-sharp with no style token leaves
        // the style null, and brands is unchanged.
        if (isSharp && styleId is "solid" or "regular" or "light" or "thin")
        {
            styleId = "sharp-" + styleId;
        }
        else if (isSharp && styleId == "duotone")
        {
            styleId = "sharp-duotone";
        }

        // With only style tokens, the whole input becomes the name, e.g. "fa-solid" gives name
        // "fa-solid", provider "fontawesome", style "solid".
        return new ParsedIconName(iconName ?? trimmedValue, providerId, styleId);
    }

    /// <summary>
    /// Strips fa- only from tokens that name an icon, e.g. "fa-chart-row" gives "chart-row",
    /// keeping the rest's case; a bare "fa-" returns false.
    /// </summary>
    private static bool TryStripFontAwesomeIconPrefix(string token, out string iconName)
    {
        iconName = "";
        var trimmed = token.Trim();
        if (!trimmed.StartsWith("fa-", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (TryMapFontAwesomeStyleToken(trimmed, out _, out _))
        {
            return false;
        }

        // Font Awesome utility classes are not stripped here: they describe
        // rendering options (size, border, animation, rotation, flip), not
        // which icon.
        if (IsFontAwesomeUtilityToken(trimmed))
        {
            return false;
        }

        iconName = trimmed[3..];
        return iconName.Length > 0;
    }

    /// <summary>
    /// Matching is case-insensitive after trimming; each recognized token returns true even when it
    /// only sets isSharp.
    /// </summary>
    private static bool TryMapFontAwesomeStyleToken(
        string token,
        out string? styleId,
        out bool isSharp)
    {
        styleId = null;
        isSharp = false;

        // Prefix tokens (`fa-solid`), short forms (`fas`) and bare style
        // names (`solid`) all select a style; `fa-sharp` marks the sharp
        // family.
        switch (token.Trim().ToLowerInvariant())
        {
            case "fa-sharp":
                isSharp = true;
                return true;
            case "fa-brands" or "fab" or "brands":
                styleId = "brands";
                return true;
            case "fa-solid" or "fas" or "solid":
                styleId = "solid";
                return true;
            case "far" or "fa-regular" or "regular":
                styleId = "regular";
                return true;
            case "fa-light" or "fal" or "light":
                styleId = "light";
                return true;
            case "fat" or "fa-thin" or "thin":
                styleId = "thin";
                return true;
            case "fad" or "fa-duotone" or "duotone":
                styleId = "duotone";
                return true;
            // The combined token sets the sharp style directly, without setting isSharp.
            case "fa-sharp-duotone":
                styleId = "sharp-duotone";
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Size multiples such as "fa-2x" or "fa-10x" pass because the text between "fa-" and the final
    /// x is all digits; "fa-x" fails the length check.
    /// </summary>
    private static bool IsFontAwesomeUtilityToken(string token)
    {
        // Utility tokens never carry an icon name; they describe rendering
        // options (size, border, bounce, rotation, flip). Stripping one of
        // these from a Name like `fa-solid fa-lg` would leave `lg` in the
        // icon name and the resolver would be asked for a non-existent
        // icon.
        var normalized = token.Trim().ToLowerInvariant();
        return normalized switch
        {
            "fa" or
            "fa-fw" or
            "fa-xs" or
            "fa-sm" or
            "fa-lg" or
            "fa-xl" or
            "fa-border" or
            "fa-bounce" or
            "fa-inverse" or
            "fa-spin" or
            "fa-beat" or
            "fa-fade" or
            "fa-pulse" or
            "fa-2xl" => true,
            _ => normalized.StartsWith("fa-", StringComparison.Ordinal) &&
                 ((normalized.EndsWith("x", StringComparison.Ordinal) &&
                   normalized.Length > 4 &&
                   normalized[3..^1].All(char.IsDigit)) ||
                  normalized.StartsWith("fa-rotate-", StringComparison.Ordinal) ||
                  normalized.StartsWith("fa-flip-", StringComparison.Ordinal)),
        };
    }

    /// <summary>
    /// Any unmapped value falls back to "regular".
    /// </summary>
    private static string? MapStyleId(IconStyle style)
    {
        // Style ids follow Font Awesome's style naming.
        return style switch
        {
            IconStyle.Solid => "solid",
            IconStyle.Regular => "regular",
            IconStyle.Light => "light",
            IconStyle.Thin => "thin",
            IconStyle.Duotone => "duotone",
            IconStyle.DuotoneRegular => "duotone-regular",
            IconStyle.DuotoneLight => "duotone-light",
            IconStyle.DuotoneThin => "duotone-thin",
            IconStyle.SharpSolid => "sharp-solid",
            IconStyle.SharpRegular => "sharp-regular",
            IconStyle.SharpLight => "sharp-light",
            IconStyle.SharpThin => "sharp-thin",
            IconStyle.SharpDuotone => "sharp-duotone",
            IconStyle.SharpDuotoneRegular => "sharp-duotone-regular",
            IconStyle.SharpDuotoneLight => "sharp-duotone-light",
            IconStyle.SharpDuotoneThin => "sharp-duotone-thin",
            IconStyle.Jelly => "jelly",
            IconStyle.JellyFill => "jelly-fill",
            IconStyle.JellyDuo => "jelly-duo",
            IconStyle.Slab => "slab",
            IconStyle.SlabPress => "slab-press",
            IconStyle.Chisel => "chisel",
            IconStyle.Etch => "etch",
            IconStyle.Whiteboard => "whiteboard",
            IconStyle.Thumbprint => "thumbprint",
            IconStyle.Graphite => "graphite",
            IconStyle.Utility => "utility",
            IconStyle.UtilityFill => "utility-fill",
            IconStyle.UtilityDuo => "utility-duo",
            IconStyle.NotDog => "notdog",
            IconStyle.NotDogDuo => "notdog-duo",
            _ => "regular",
        };
    }

    /// <summary>
    /// Outcome of ParseIconName; a null provider or style means Name did not specify one.
    /// </summary>
    private readonly record struct ParsedIconName(
        string Name,
        string? ProviderId,
        string? StyleId);

    #endregion
}
