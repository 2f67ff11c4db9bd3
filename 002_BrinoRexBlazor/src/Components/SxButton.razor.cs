/*
 * Renders a button-like control: an anchor when Href is non-empty, otherwise a native button,
 * followed by an SxTooltip when tooltip text can be resolved. Shape, size and adaptive mode come
 * from this component's parameters, or from a cascaded command-bar or nav-bar context when
 * UseAmbientControlContext allows it. The command-bar context takes precedence over the nav-bar
 * context. Inner content is wrapped in a cascading icon color key and an SxIconColorScope, and
 * shows either a spinner or the icons and child content. After each render, adaptive mode lazily
 * imports a JS module and initializes, refreshes or tears down its behaviour on the captured
 * element, and DisposeAsync undoes that. Clicks from the DOM and from the agent affordance
 * registered on the first render both pass through HandleClick.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using System.Diagnostics.CodeAnalysis;

namespace BrinoRex.Blazor.Components;

[SxAgentInteractive("Clickable button")]
public class SxButton : SxComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Recomputed in every SetParametersAsync call from whether the caller passed IconStyle in that
    /// parameter set. When false, SxIcon is rendered with no IconStyle parameter at all, rather
    /// than with this component's Regular default.
    /// </summary>
    private bool _hasExplicitIconStyle;
    /// <summary>
    /// Fixed per instance: a GUID in "N" format, which is 32 hex digits with no hyphens. It becomes
    /// the element id only when no Id is given and a tooltip needs an anchor.
    /// </summary>
    private readonly string _tooltipAnchorId = $"sx-button-tooltip-anchor-{Guid.NewGuid():N}";
    /// <summary>
    /// Refreshed by the element reference capture on each render, and passed to every adaptive JS
    /// call.
    /// </summary>
    private ElementReference _buttonRef;
    /// <summary>
    /// Imported on the first render that needs adaptive mode, reused on later renders, and disposed
    /// in DisposeAsync.
    /// </summary>
    private IJSObjectReference? _buttonModule;
    /// <summary>
    /// True between a successful initAdaptive call and the matching disposeAdaptive call. It
    /// decides whether a render calls initAdaptive or refreshAdaptive, and whether disposeAdaptive
    /// is needed at all.
    /// </summary>
    private bool _adaptiveInitialized;
    /// <summary>
    /// Checked at the start of OnAfterRenderAsync, so a render finishing after disposal does no JS
    /// work and registers no agent affordance.
    /// </summary>
    private bool _disposed;

    [Inject]
    private IServiceProvider ServiceProvider { get; set; } = default!;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Parameter]
    public EventCallback<MouseEventArgs> OnClick { get; set; }

    [Parameter]
    public SxButtonType Type { get; set; } = SxButtonType.Button;

    [Parameter]
    public ButtonAppearance Appearance { get; set; } = ButtonAppearance.Neutral;

    [Parameter]
    public ButtonImportance Importance { get; set; } = ButtonImportance.None;

    [Parameter]
    public ButtonShape Shape { get; set; } = ButtonShape.Square;

    [Parameter]
    public ControlSize Size { get; set; } = ControlSize.Medium;

    [Parameter]
    public string? IconStart { get; set; }

    [Parameter]
    public string? IconEnd { get; set; }

    [Parameter]
    public RenderFragment? IconStartContent { get; set; }

    [Parameter]
    public RenderFragment? IconEndContent { get; set; }

    [Parameter]
    public IconStyle IconStyle { get; set; } = IconStyle.Regular;

    [Parameter]
    public bool IconOnly { get; set; }

    [Parameter]
    public string? AriaLabel { get; set; }

    [Parameter]
    public string? Href { get; set; }

    [Parameter]
    public string? Target { get; set; }

    [Parameter]
    public string? LoadingText { get; set; }

    [Parameter]
    public string? Tooltip { get; set; }

    [Parameter]
    public TooltipPosition TooltipPosition { get; set; } = TooltipPosition.Auto;

    [Parameter]
    public int TooltipDelay { get; set; } = 300;

    [Parameter]
    public int TooltipHideDelay { get; set; } = 150;

    [Parameter]
    public bool Fluid { get; set; }

    [Parameter]
    public bool Adaptive { get; set; }

    [Parameter]
    public bool AllowTextAbbreviation { get; set; } = true;

    [Parameter]
    public bool? Pressed { get; set; }

    [Parameter]
    public string? Action { get; set; }

    [Parameter]
    public bool Autofocus { get; set; }

    [Parameter]
    public string? BackgroundColor { get; set; }

    [Parameter]
    public string? Color { get; set; }

    [Parameter]
    public bool Required { get; set; }

    [Parameter]
    public bool StopPropagation { get; set; }

    [Parameter]
    public string? Value { get; set; }

    /// <summary>
    /// When false, shape, size and adaptive mode come only from this component's own parameters,
    /// and cascaded bar contexts are ignored.
    /// </summary>
    [Parameter]
    public bool UseAmbientControlContext { get; set; } = true;

    [CascadingParameter]
    private SxNavBarControlContext? NavBarControlContext { get; set; }

    [CascadingParameter]
    private SxCommandBarControlContext? CommandBarControlContext { get; set; }

    [CascadingParameter]
    private SxTooltipContext? TooltipContext { get; set; }

    private bool IsLink => !string.IsNullOrEmpty(Href);
    private bool HasStartIcon => !string.IsNullOrEmpty(IconStart) || IconStartContent is not null;
    private bool HasEndIcon => !string.IsNullOrEmpty(IconEnd) || IconEndContent is not null;
    private bool HasAnyIcon => HasStartIcon || HasEndIcon;
    /// <summary>
    /// Icon-only means explicitly requested, or at least one icon and no child content. For
    /// example, IconStart="add" with no ChildContent counts as icon-only.
    /// </summary>
    private bool IsEffectivelyIconOnly => IconOnly || (ChildContent is null && HasAnyIcon);
    private string? EffectiveTooltipContent
    {
        // An explicit Tooltip, after trimming, wins. A null, empty or whitespace-only Tooltip
        // falls through to the cascaded context, which is given Title and then AriaLabel, or
        // AgentLabel when AriaLabel is null. With neither source the result is null, and no
        // SxTooltip is rendered.
        get
        {
            var explicitTooltip = NormalizeTooltip(Tooltip);
            return explicitTooltip ?? TooltipContext?.ResolveContent(Title, AriaLabel ?? AgentLabel);
        }
    }
    private bool HasSxTooltip => EffectiveTooltipContent is not null;
    /// <summary>
    /// An explicit Id is always kept. The generated id is used only when a tooltip exists, so the
    /// element id and the tooltip's AnchorId always match.
    /// </summary>
    private string? EffectiveElementId => Id ?? (HasSxTooltip ? _tooltipAnchorId : null);
    /// <summary>
    /// The native title attribute is dropped whenever a custom tooltip renders or a tooltip context
    /// cascades, so no browser tooltip appears beside the custom one. The same condition switches
    /// the additional attributes to the variant without a native title.
    /// </summary>
    private string? NativeTitle => HasSxTooltip || TooltipContext is not null ? null : Title;
    private IEnumerable<KeyValuePair<string, object?>>? EffectiveAdditionalAttributes =>
        HasSxTooltip || TooltipContext is not null
            ? GetAdditionalAttributesWithoutNativeTitle()
            : AdditionalAttributes;
    /// <summary>
    /// Context values replace the parameters. Only the parameter delays are clamped to zero or
    /// more: TooltipDelay = -50 yields 0, and a context delay is passed through unchanged.
    /// </summary>
    private TooltipPosition EffectiveTooltipPosition => TooltipContext?.Position ?? TooltipPosition;
    private int EffectiveTooltipDelay => TooltipContext?.ShowDelay ?? Math.Max(0, TooltipDelay);
    private int EffectiveTooltipHideDelay => TooltipContext?.HideDelay ?? Math.Max(0, TooltipHideDelay);

    /// <summary>
    /// "  Save  " becomes "Save", while null, "" and "   " become null.
    /// </summary>
    private static string? NormalizeTooltip(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    /// <summary>
    /// The placeholder span is added only in adaptive mode with child content, and only when
    /// abbreviation is allowed or there is no icon to fall back to. Adaptive mode with an icon,
    /// text and AllowTextAbbreviation = false adds no span.
    /// </summary>
    private bool ShouldRenderAdaptiveTextFallback =>
        EffectiveAdaptive && ChildContent is not null && (AllowTextAbbreviation || !HasAnyIcon);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The anchor branch uses sequence numbers 0–20 and the button branch uses 21–43. Changing
        // Href between empty and non-empty therefore replaces the element instead of patching it,
        // and the tooltip numbers 44–49 follow either branch.
        if (IsLink)
        {
            builder.OpenElement(0, "a");
            builder.AddAttribute(1, "id", EffectiveElementId);
            // Anchors have no disabled attribute. A disabled link instead loses its href, has its
            // default click action prevented, and reports aria-disabled="true".
            builder.AddAttribute(2, "href", IsDisabled ? null : Href);
            builder.AddAttribute(3, "target", Target);
            builder.AddAttribute(4, "class", GetClass());
            builder.AddAttribute(5, "style", GetStyle());
            builder.AddAttribute(6, "title", NativeTitle);
            builder.AddAttribute(7, "accesskey", AccessKey);
            builder.AddAttribute(8, "tabindex", TabIndex);
            builder.AddAttribute(9, "aria-label", AriaLabel);
            builder.AddAttribute(10, "aria-busy", Loading ? "true" : "false");
            builder.AddAttribute(11, "aria-disabled", IsDisabled ? "true" : "false");
            builder.AddAttribute(12, "aria-pressed", GetAriaPressed());
            builder.AddAttribute(13, "data-sx-allow-text-abbreviation", GetAllowTextAbbreviationAttribute());
            // The click goes to HandleClick rather than directly to OnClick, so the disabled check
            // also runs at click time.
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleClick));
            builder.AddEventPreventDefaultAttribute(15, "onclick", IsDisabled);
            builder.AddEventStopPropagationAttribute(16, "onclick", StopPropagation);
            // Added after the explicit attributes, so a caller-supplied attribute with the same
            // name, such as class or style, takes precedence in Blazor's attribute merging.
            builder.AddMultipleAttributes(17, EffectiveAdditionalAttributes);
            // A valueless marker attribute, also set on every inner span and on the spinner
            // markup.
            builder.AddAttribute(18, "brinorex-blazor");
            builder.AddElementReferenceCapture(19, value => _buttonRef = value);
            builder.AddContent(20, RenderContent());
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(21, "button");
            builder.AddAttribute(22, "id", EffectiveElementId);
            // The enum name is lowercased, so SxButtonType.Submit renders as type="submit".
            builder.AddAttribute(23, "type", Type.ToString().ToLower());
            builder.AddAttribute(24, "class", GetClass());
            builder.AddAttribute(25, "style", GetStyle());
            builder.AddAttribute(26, "title", NativeTitle);
            builder.AddAttribute(27, "accesskey", AccessKey);
            builder.AddAttribute(28, "tabindex", TabIndex);
            // Blazor omits a boolean attribute whose value is false, so autofocus, disabled and
            // required appear only when true.
            builder.AddAttribute(29, "autofocus", Autofocus);
            builder.AddAttribute(30, "disabled", IsDisabled);
            builder.AddAttribute(31, "required", Required);
            builder.AddAttribute(32, "value", Value);
            builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleClick));
            builder.AddEventStopPropagationAttribute(34, "onclick", StopPropagation);
            builder.AddAttribute(35, "aria-busy", Loading ? "true" : "false");
            builder.AddAttribute(36, "aria-disabled", IsDisabled ? "true" : "false");
            builder.AddAttribute(37, "aria-label", AriaLabel);
            builder.AddAttribute(38, "aria-pressed", GetAriaPressed());
            builder.AddAttribute(39, "data-sx-allow-text-abbreviation", GetAllowTextAbbreviationAttribute());
            builder.AddMultipleAttributes(40, EffectiveAdditionalAttributes);
            builder.AddAttribute(41, "brinorex-blazor");
            builder.AddElementReferenceCapture(42, value => _buttonRef = value);
            builder.AddContent(43, RenderContent());
            builder.CloseElement();
        }

        // The tooltip is rendered as a sibling after the element, not inside it, and finds the
        // element through EffectiveElementId.
        if (HasSxTooltip)
        {
            builder.OpenComponent<SxTooltip>(44);
            builder.AddComponentParameter(45, nameof(SxTooltip.AnchorId), EffectiveElementId);
            builder.AddComponentParameter(46, nameof(SxTooltip.Content), EffectiveTooltipContent);
            builder.AddComponentParameter(47, nameof(SxTooltip.Position), EffectiveTooltipPosition);
            builder.AddComponentParameter(48, nameof(SxTooltip.Delay), EffectiveTooltipDelay);
            builder.AddComponentParameter(49, nameof(SxTooltip.HideDelay), EffectiveTooltipHideDelay);
            builder.CloseComponent();
        }
    }

    public override Task SetParametersAsync(ParameterView parameters)
    {
        // ParameterView holds only the parameters the parent supplied in this pass. The check must
        // run before the base call, which assigns the properties and goes on to render.
        _hasExplicitIconStyle = parameters.TryGetValue<IconStyle>(nameof(IconStyle), out _);

        return base.SetParametersAsync(parameters);
    }

    private async Task HandleClick(MouseEventArgs e)
    {
        // Rechecked at click time, so a click that arrives after the button becomes disabled is
        // ignored. Without an OnClick delegate, a click does nothing.
        if (IsDisabled)
            return;

        if (OnClick.HasDelegate)
            await OnClick.InvokeAsync(e);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_disposed)
            return;

        if (firstRender)
        {
            // Registered once, on the first render. The callback marshals onto the renderer's
            // dispatcher through InvokeAsync and passes an empty MouseEventArgs, so agent clicks
            // obey the same disabled rule as user clicks.
            TryRegisterAgentAffordance(
                () => new ValueTask(InvokeAsync(() => HandleClick(new MouseEventArgs()))),
                "sx-button");
        }

        try
        {
            if (EffectiveAdaptive)
            {
                // Imports the module only once. If the import throws, the field stays null and the
                // next render tries again.
                _buttonModule ??= await JS.InvokeAsync<IJSObjectReference>(
                    "import",
                    "./_content/BrinoRex.Blazor/js/sx-button.js");

                if (_buttonModule is null)
                    return;

                // The first adaptive render calls initAdaptive, and later renders call
                // refreshAdaptive on the possibly changed element.
                if (_adaptiveInitialized)
                {
                    await _buttonModule.InvokeVoidAsync("refreshAdaptive", _buttonRef);
                }
                else
                {
                    await _buttonModule.InvokeVoidAsync("initAdaptive", _buttonRef);
                    _adaptiveInitialized = true;
                }
            }
            else if (_adaptiveInitialized && _buttonModule is not null)
            {
                await _buttonModule.InvokeVoidAsync("disposeAdaptive", _buttonRef);
                _adaptiveInitialized = false;
            }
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
    /// Each color becomes one declaration when it is non-empty. For example, BackgroundColor="#333"
    /// with no Color passes only "background-color: #333" to CombineStyle.
    /// </summary>
    private string? GetStyle() =>
        CombineStyle(
            !string.IsNullOrEmpty(BackgroundColor) ? $"background-color: {BackgroundColor}" : null,
            !string.IsNullOrEmpty(Color) ? $"color: {Color}" : null);

    /// <summary>
    /// Example with Importance = Primary, default shape and size, child content and no context: the
    /// tokens are "sx-btn", "sx-btn--importance sx-btn--importance-primary", "sx-btn--square" and
    /// "sx-btn--medium". Every other entry is null.
    /// </summary>
    private string GetClass()
    {
        var isContentOnly = ChildContent is not null;
        var isIconOnly = IconOnly || (!isContentOnly && HasAnyIcon);
        var effectiveShape = GetEffectiveShape();
        var effectiveSize = GetEffectiveSize();
        var effectiveAdaptive = EffectiveAdaptive;

        return CombineClass(
            "sx-btn",
            GetVisualClass(),
            $"sx-btn--{effectiveShape.ToString().ToLower()}",
            $"sx-btn--{effectiveSize.ToString().ToLower()}",
            isIconOnly ? "sx-btn--icon-only" : null,
            effectiveAdaptive ? "sx-btn--adaptive" : null,
            effectiveAdaptive && AllowTextAbbreviation ? "sx-btn--adaptive-abbreviation" : null,
            effectiveAdaptive && !HasAnyIcon ? "sx-btn--adaptive-text-only" : null,
            Loading ? "sx-is-loading" : null,
            Pressed == true ? "sx-is-pressed" : null,
            Fluid ? "sx-btn--fluid" : null,
            IsLink ? "sx-btn--link" : null);
    }

    /// <summary>
    /// Adaptive = true always wins. Otherwise the command-bar context's AdaptiveControls value is
    /// used whenever it is non-null, even when it is false, and it hides the nav-bar value. With no
    /// context, the result is false.
    /// </summary>
    private bool EffectiveAdaptive => Adaptive || (UseAmbientControlContext && (CommandBarControlContext?.AdaptiveControls ?? NavBarControlContext?.AdaptiveControls ?? false));

    /// <summary>
    /// Same precedence for shape, and for size in GetEffectiveSize: command-bar context, then
    /// nav-bar context, then the Shape parameter.
    /// </summary>
    private ButtonShape GetEffectiveShape()
    {
        if (!UseAmbientControlContext)
            return Shape;

        return CommandBarControlContext?.ControlShape ?? NavBarControlContext?.ControlShape ?? Shape;
    }

    private ControlSize GetEffectiveSize()
    {
        if (!UseAmbientControlContext)
            return Size;

        return CommandBarControlContext?.ControlSize ?? NavBarControlContext?.ControlSize ?? Size;
    }

    /// <summary>
    /// A null Pressed omits aria-pressed entirely, so only buttons given a Pressed value are
    /// exposed as toggles.
    /// </summary>
    private string? GetAriaPressed() =>
        Pressed switch
        {
            null => null,
            true => "true",
            false => "false"
        };

    private string GetAllowTextAbbreviationAttribute() => AllowTextAbbreviation ? "true" : "false";

    /// <summary>
    /// A non-None Importance overrides Appearance. For example, Importance = Secondary gives
    /// "sx-btn--importance sx-btn--importance-secondary" whatever the Appearance is.
    /// </summary>
    private string GetVisualClass() =>
        Importance != ButtonImportance.None
            ? $"sx-btn--importance sx-btn--importance-{Importance.ToString().ToLowerInvariant()}"
            : GetAppearanceClass();

    /// <summary>
    /// Link maps to "sx-btn--appearance-link", which is a different class from the "sx-btn--link"
    /// added for Href. Other values are lowercased, so Accent gives "sx-btn--accent".
    /// </summary>
    private string GetAppearanceClass() =>
        Appearance switch
        {
            ButtonAppearance.NeutralOutline => "sx-btn--neutral-outline",
            ButtonAppearance.Link => "sx-btn--appearance-link",
            _ => $"sx-btn--{Appearance.ToString().ToLowerInvariant()}"
        };

    private RenderFragment RenderContent() => builder =>
    {
        // A named cascading value with IsFixed false, so descendants are notified again when the
        // derived color key changes between renders.
        builder.OpenComponent<CascadingValue<string>>(0);
        builder.AddComponentParameter(1, nameof(CascadingValue<string>.Name), "SxIconColorKey");
        builder.AddComponentParameter(2, nameof(CascadingValue<string>.Value), GetIconColorKey());
        builder.AddComponentParameter(3, nameof(CascadingValue<string>.IsFixed), false);
        builder.AddComponentParameter(4, nameof(CascadingValue<string>.ChildContent), (RenderFragment)(keyBuilder =>
        {
            keyBuilder.OpenComponent<SxIconColorScope>(5);
            keyBuilder.AddComponentParameter(6, nameof(SxIconColorScope.Context), GetIconColorfulContext());
            keyBuilder.AddComponentParameter(7, nameof(SxIconColorScope.ChildContent), (RenderFragment)(scopedBuilder =>
            {
                // While loading, the spinner and optional LoadingText replace all icons and child
                // content.
                if (Loading)
                {
                    scopedBuilder.AddMarkupContent(8, "<span class=\"sx-btn-spinner\" brinorex-blazor></span>");

                    if (!string.IsNullOrEmpty(LoadingText))
                    {
                        scopedBuilder.OpenElement(9, "span");
                        scopedBuilder.AddAttribute(10, "class", "sx-btn-loading-text");
                        scopedBuilder.AddAttribute(11, "brinorex-blazor");
                        scopedBuilder.AddContent(12, LoadingText);
                        scopedBuilder.CloseElement();
                    }
                }
                else
                {
                    if (IconStartContent is not null)
                    {
                        scopedBuilder.OpenElement(13, "span");
                        scopedBuilder.AddAttribute(14, "class", "sx-btn-icon-start");
                        scopedBuilder.AddAttribute(15, "brinorex-blazor");
                        scopedBuilder.AddContent(16, IconStartContent);
                        scopedBuilder.CloseElement();
                    }
                    else if (!string.IsNullOrEmpty(IconStart))
                    {
                        // IconStyle is forwarded only when the caller set it explicitly. Otherwise
                        // SxIcon gets no IconStyle parameter, and the end icon follows the same
                        // rule.
                        if (_hasExplicitIconStyle)
                        {
                            scopedBuilder.OpenComponent<SxIcon>(17);
                            scopedBuilder.AddComponentParameter(18, nameof(SxIcon.Name), IconStart);
                            scopedBuilder.AddComponentParameter(19, nameof(SxIcon.IconStyle), IconStyle);
                            scopedBuilder.AddComponentParameter(20, nameof(SxIcon.Class), "sx-btn-icon-start");
                            scopedBuilder.CloseComponent();
                        }
                        else
                        {
                            scopedBuilder.OpenComponent<SxIcon>(21);
                            scopedBuilder.AddComponentParameter(22, nameof(SxIcon.Name), IconStart);
                            scopedBuilder.AddComponentParameter(23, nameof(SxIcon.Class), "sx-btn-icon-start");
                            scopedBuilder.CloseComponent();
                        }
                    }

                    if (ChildContent is not null)
                    {
                        scopedBuilder.OpenElement(24, "span");
                        scopedBuilder.AddAttribute(25, "class", "sx-btn-content");
                        scopedBuilder.AddAttribute(26, "brinorex-blazor");
                        scopedBuilder.AddContent(27, ChildContent);
                        scopedBuilder.CloseElement();
                    }

                    if (ShouldRenderAdaptiveTextFallback)
                    {
                        // An empty, aria-hidden span. Its presence is governed by
                        // ShouldRenderAdaptiveTextFallback.
                        scopedBuilder.AddMarkupContent(28, "<span class=\"sx-btn-adaptive-text\" aria-hidden=\"true\" brinorex-blazor></span>");
                    }

                    if (IconEndContent is not null)
                    {
                        scopedBuilder.OpenElement(29, "span");
                        scopedBuilder.AddAttribute(30, "class", "sx-btn-icon-end");
                        scopedBuilder.AddAttribute(31, "brinorex-blazor");
                        scopedBuilder.AddContent(32, IconEndContent);
                        scopedBuilder.CloseElement();
                    }
                    else if (!string.IsNullOrEmpty(IconEnd))
                    {
                        if (_hasExplicitIconStyle)
                        {
                            scopedBuilder.OpenComponent<SxIcon>(33);
                            scopedBuilder.AddComponentParameter(34, nameof(SxIcon.Name), IconEnd);
                            scopedBuilder.AddComponentParameter(35, nameof(SxIcon.IconStyle), IconStyle);
                            scopedBuilder.AddComponentParameter(36, nameof(SxIcon.Class), "sx-btn-icon-end");
                            scopedBuilder.CloseComponent();
                        }
                        else
                        {
                            scopedBuilder.OpenComponent<SxIcon>(37);
                            scopedBuilder.AddComponentParameter(38, nameof(SxIcon.Name), IconEnd);
                            scopedBuilder.AddComponentParameter(39, nameof(SxIcon.Class), "sx-btn-icon-end");
                            scopedBuilder.CloseComponent();
                        }
                    }
                }
            }));
            keyBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    };

    private string GetIconColorKey()
    {
        // Combines the button's identifying values (Action, Value, Title, Id, Href, the icon names
        // and AriaLabel) into the key cascaded to the icons.
        return SxIconColorKey.From(Action, Value, Title, Id, Href, IconStart, IconEnd, AriaLabel);
    }

    private SxIconColorfulContext? GetIconColorfulContext()
    {
        // The Contrast context is chosen for Primary importance, or for Accent appearance when no
        // importance is set. Importance = Secondary with Appearance = Accent yields null, matching
        // GetVisualClass, where importance overrides appearance.
        return Importance == ButtonImportance.Primary
            || (Importance == ButtonImportance.None && Appearance == ButtonAppearance.Accent)
                ? SxIconColorfulContext.Contrast
                : null;
    }

    public async ValueTask DisposeAsync()
    {
        // Set first so a render already in flight stops at the OnAfterRenderAsync guard. The agent
        // affordance is released even when no module was ever imported.
        _disposed = true;
        DisposeAgentAffordance();

        if (_buttonModule is null)
            return;

        try
        {
            // disposeAdaptive runs only after initAdaptive, and always before the module itself is
            // disposed. Interop failures are swallowed because the runtime or circuit may already
            // be gone.
            if (_adaptiveInitialized)
            {
                await _buttonModule.InvokeVoidAsync("disposeAdaptive", _buttonRef);
            }

            await _buttonModule.DisposeAsync();
        }
        catch (JSDisconnectedException)
        {
        }
        catch (JSException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }
}
