/*
 * Renders a toggle button whose pressed state lives in Value, flipping it on click and reporting
 * it through ValueChanged. Parameters and optional cascading command-bar, nav-bar and tooltip
 * contexts are combined into the button's CSS classes, attributes, icons and an optional SxTooltip
 * rendered beside it. Once rendered, adaptive mode is driven through a lazily imported JavaScript
 * module that is initialised, refreshed or torn down on each render, and disposed with the
 * component. An agent affordance is registered after the first render and removed again on
 * disposal.
 */
namespace BrinoRex.Blazor.Components;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using BrinoRex.AI.Abstractions.Capabilities;

/// <summary>
/// Toggle button component (checked / activated state).
/// Dot convention: sx-toggle-btn, sx-toggle-btn--{size}.
/// </summary>
[SxAgentInteractive("Toggle button")]
public class SxToggleButton : SxComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;

    private ElementReference _buttonRef;
    /// <summary>
    /// Unique per instance; used as the element id only when the caller sets no Id and a tooltip is
    /// shown, so SxTooltip has an anchor to target.
    /// </summary>
    private readonly string _tooltipAnchorId = $"sx-toggle-button-tooltip-anchor-{Guid.NewGuid():N}";
    /// <summary>
    /// Imported on the first adaptive render, reused by every later render, and disposed in
    /// DisposeAsync.
    /// </summary>
    private IJSObjectReference? _buttonModule;
    /// <summary>
    /// Records that initAdaptive has run, so later renders call refreshAdaptive instead, and
    /// turning adaptive off or disposing calls disposeAdaptive.
    /// </summary>
    private bool _adaptiveInitialized;
    /// <summary>
    /// Set at the start of DisposeAsync so a render that finishes afterwards starts no new JS work.
    /// </summary>
    private bool _disposed;
    private bool _hasExplicitIconStyle;

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Parameter]
    public string? Label { get; set; }

    [Parameter]
    public ButtonAppearance Appearance { get; set; } = ButtonAppearance.Neutral;

    [Parameter]
    public ButtonShape Shape { get; set; } = ButtonShape.Rounded;

    [Parameter]
    public ControlSize Size { get; set; } = ControlSize.Medium;

    [Parameter]
    public string? IconStart { get; set; }

    [Parameter]
    public string? IconEnd { get; set; }

    /// <summary>Optional; style of the start and end icons. Unset, the icons take SxIcon's default style.</summary>
    [Parameter]
    public IconStyle IconStyle { get; set; } = IconStyle.Regular;

    [Parameter]
    public bool IconOnly { get; set; } = false;

    [Parameter]
    public bool Fluid { get; set; } = false;

    /// <summary>Adaptive mode: text fits content; textless pill width follows control height.</summary>
    [Parameter]
    public bool Adaptive { get; set; } = false;

    /// <summary>Marks a label-only adaptive control as eligible for abbreviation; default <c>true</c> preserves prior behavior.</summary>
    [Parameter]
    public bool AllowTextAbbreviation { get; set; } = true;

    /// <summary>Whether to inherit command-bar adaptive controls.</summary>
    [Parameter]
    public bool UseAmbientControlContext { get; set; } = true;

    [Parameter]
    public bool StopPropagation { get; set; } = false;

    [Parameter] public bool Value { get; set; }

    /// <summary>
    /// With no delegate, Toggle still flips the local Value, but a parent that passes Value again
    /// on its next render overrides it.
    /// </summary>
    [Parameter] public EventCallback<bool> ValueChanged { get; set; }

    [Parameter]
    public string? AriaLabel { get; set; }

    [Parameter]
    public bool Autofocus { get; set; } = false;

    [Parameter]
    public string? Tooltip { get; set; }

    [Parameter]
    public TooltipPosition TooltipPosition { get; set; } = TooltipPosition.Auto;

    [Parameter]
    public int TooltipDelay { get; set; } = 300;

    [Parameter]
    public int TooltipHideDelay { get; set; } = 150;

    [CascadingParameter]
    private SxNavBarControlContext? NavBarControlContext { get; set; }

    [CascadingParameter]
    private SxCommandBarControlContext? CommandBarControlContext { get; set; }

    [CascadingParameter]
    private SxTooltipContext? TooltipContext { get; set; }

    private bool HasText => ChildContent != null || !string.IsNullOrEmpty(Label);
    private bool HasStartIcon => !string.IsNullOrEmpty(IconStart);
    private bool HasEndIcon => !string.IsNullOrEmpty(IconEnd);
    private bool HasAnyIcon => HasStartIcon || HasEndIcon;
    /// <summary>
    /// For example, IconStart set with no Label and no ChildContent counts as icon-only even when
    /// IconOnly is false.
    /// </summary>
    private bool IsEffectivelyIconOnly => IconOnly || (!HasText && HasAnyIcon);

    /// <summary>
    /// An explicit Tooltip is trimmed and wins; a whitespace-only one counts as unset. The fallback
    /// label uses ??, so an empty AriaLabel is passed as is rather than falling through to Label.
    /// </summary>
    private string? EffectiveTooltipContent =>
        NormalizeTooltip(Tooltip)
        ?? TooltipContext?.ResolveContent(Title, AriaLabel ?? Label ?? AgentLabel);

    private bool HasSxTooltip => EffectiveTooltipContent is not null;

    private string? EffectiveElementId =>
        Id ?? (HasSxTooltip ? _tooltipAnchorId : null);

    /// <summary>
    /// The native title is dropped whenever a tooltip context is present, even when it resolves no
    /// content, so Title then shows nowhere.
    /// </summary>
    private string? NativeTitle =>
        HasSxTooltip || TooltipContext is not null ? null : Title;

    /// <summary>
    /// Under the same condition as NativeTitle, a title among the splatted attributes is stripped
    /// too, so it cannot reintroduce the native popup.
    /// </summary>
    private IEnumerable<KeyValuePair<string, object>>? EffectiveAdditionalAttributes =>
        HasSxTooltip || TooltipContext is not null
            ? GetAdditionalAttributesWithoutNativeTitle()
            : AdditionalAttributes;

    private TooltipPosition EffectiveTooltipPosition =>
        TooltipContext?.Position ?? TooltipPosition;

    /// <summary>
    /// A context's delays replace the local ones outright; local values are clamped, e.g.
    /// TooltipDelay -50 becomes 0.
    /// </summary>
    private int EffectiveTooltipDelay =>
        TooltipContext?.ShowDelay ?? Math.Max(0, TooltipDelay);

    private int EffectiveTooltipHideDelay =>
        TooltipContext?.HideDelay ?? Math.Max(0, TooltipHideDelay);

    private static string? NormalizeTooltip(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// With abbreviation disabled, the fallback span is only rendered for text-only buttons, e.g.
    /// Label "Save" and no icons.
    /// </summary>
    private bool ShouldRenderAdaptiveTextFallback =>
        EffectiveAdaptive && HasText
        && (AllowTextAbbreviation || !HasAnyIcon);

    /// <summary>
    /// Checked on every parameter set: if a parent stops passing IconStyle, the flag goes false and
    /// icons return to SxIcon's default, though the property keeps its last value.
    /// </summary>
    public override Task SetParametersAsync(ParameterView parameters)
    {
        // As in SxButton: IconStyle is forwarded to SxIcon only when the caller set it.
        _hasExplicitIconStyle = parameters.TryGetValue<IconStyle>(nameof(IconStyle), out _);
        return base.SetParametersAsync(parameters);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "id", EffectiveElementId);
        builder.AddAttribute(2, "type", "button");
        builder.AddAttribute(3, "class", GetClass());
        builder.AddAttribute(4, "style", CombineStyle(Array.Empty<string>()));
        builder.AddAttribute(5, "title", NativeTitle);
        builder.AddAttribute(6, "accesskey", AccessKey);
        // The cast sends a null TabIndex through the object overload, which leaves the attribute
        // off instead of rendering an empty one.
        builder.AddAttribute(7, "tabindex", (object?)TabIndex);
        builder.AddAttribute(8, "autofocus", Autofocus);
        builder.AddAttribute(9, "disabled", IsDisabled);
        // Passed as strings because a bool false would drop the attribute, while aria-pressed must
        // read "false" when unpressed.
        builder.AddAttribute(10, "aria-pressed", Value ? "true" : "false");
        builder.AddAttribute(11, "aria-label", AriaLabel);
        builder.AddAttribute(12, "data-sx-allow-text-abbreviation", GetAllowTextAbbreviationAttribute());
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
        builder.AddEventStopPropagationAttribute(14, "onclick", StopPropagation);
        // Added after the fixed attributes, so a caller-supplied attribute with the same name,
        // such as class, replaces the computed one.
        builder.AddMultipleAttributes(15, EffectiveAdditionalAttributes);
        builder.AddAttribute(16, "brinorex-blazor");
        // The captured reference is what the JS module's initAdaptive, refreshAdaptive and
        // disposeAdaptive calls receive.
        builder.AddElementReferenceCapture(17, value => _buttonRef = value);

        // IsFixed false lets descendants pick up a new key when Label, Title, Id, icons or
        // AriaLabel change.
        builder.OpenComponent<CascadingValue<string>>(18);
        builder.AddComponentParameter(19, "Name", "SxIconColorKey");
        builder.AddComponentParameter(20, "Value", GetIconColorKey());
        builder.AddComponentParameter(21, "IsFixed", false);
        builder.AddComponentParameter(22, "ChildContent", (RenderFragment)(scope =>
        {
            scope.OpenComponent<SxIconColorScope>(23);
            scope.AddComponentParameter(24, "Context", GetIconColorfulContext());
            scope.AddAttribute(25, "ChildContent", (RenderFragment)(content =>
            {
                if (!string.IsNullOrEmpty(IconStart))
                {
                    content.OpenComponent<SxIcon>(26);
                    content.AddComponentParameter(27, "Name", IconStart);
                    if (_hasExplicitIconStyle) content.AddComponentParameter(28, "IconStyle", IconStyle);
                    content.AddComponentParameter(29, "Class", "sx-toggle-btn-icon-start");
                    content.CloseComponent();
                }

                // ChildContent takes precedence; Label is rendered only when no ChildContent is
                // given.
                if (ChildContent != null)
                {
                    content.OpenElement(30, "span");
                    content.AddAttribute(31, "class", "sx-toggle-btn-content sx-btn-content");
                    content.AddAttribute(32, "brinorex-blazor");
                    content.AddContent(33, ChildContent);
                    content.CloseElement();
                }
                else if (!string.IsNullOrEmpty(Label))
                {
                    content.OpenElement(34, "span");
                    content.AddAttribute(35, "class", "sx-toggle-btn-content sx-btn-content");
                    content.AddAttribute(36, "brinorex-blazor");
                    content.AddContent(37, Label);
                    content.CloseElement();
                }

                if (ShouldRenderAdaptiveTextFallback)
                {
                    // Static markup: an empty, aria-hidden placeholder that screen readers skip.
                    content.AddMarkupContent(38,
                        "<span class=\"sx-toggle-btn-adaptive-text sx-btn-adaptive-text\" aria-hidden=\"true\" brinorex-blazor></span>");
                }

                if (!string.IsNullOrEmpty(IconEnd))
                {
                    content.OpenComponent<SxIcon>(39);
                    content.AddComponentParameter(40, "Name", IconEnd);
                    if (_hasExplicitIconStyle) content.AddComponentParameter(41, "IconStyle", IconStyle);
                    content.AddComponentParameter(42, "Class", "sx-toggle-btn-icon-end");
                    content.CloseComponent();
                }
            }));
            scope.CloseComponent();
        }));
        builder.CloseComponent();

        builder.CloseElement();

        // Rendered as a sibling after the button, linked only through the shared element id.
        if (HasSxTooltip)
        {
            builder.OpenComponent<SxTooltip>(43);
            builder.AddComponentParameter(44, "AnchorId", EffectiveElementId);
            builder.AddComponentParameter(45, "Content", EffectiveTooltipContent);
            builder.AddComponentParameter(46, "Position", EffectiveTooltipPosition);
            builder.AddComponentParameter(47, "Delay", EffectiveTooltipDelay);
            builder.AddComponentParameter(48, "HideDelay", EffectiveTooltipHideDelay);
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Disabled buttons ignore clicks, including those routed through the agent affordance;
    /// otherwise the local value flips before the parent is told.
    /// </summary>
    private async Task Toggle()
    {
        if (IsDisabled) return;
        Value = !Value;
        if (ValueChanged.HasDelegate)
            await ValueChanged.InvokeAsync(Value);
    }

    private string GetClass()
    {
        bool iconOnly = IconOnly || (!HasText && HasAnyIcon);
        var shape = GetEffectiveShape();
        var size = GetEffectiveSize();
        var adaptive = EffectiveAdaptive;

        // For defaults with Value true, the non-null parts are sx-toggle-btn,
        // sx-toggle-btn--neutral, sx-toggle-btn--rounded, sx-toggle-btn--medium and sx-is-checked.
        return CombineClass(
            "sx-toggle-btn",
            GetAppearanceClass(),
            $"sx-toggle-btn--{shape.ToString().ToLower()}",
            $"sx-toggle-btn--{size.ToString().ToLower()}",
            iconOnly ? "sx-toggle-btn--icon-only" : null,
            Fluid ? "sx-toggle-btn--fluid" : null,
            adaptive ? "sx-toggle-btn--adaptive" : null,
            adaptive && AllowTextAbbreviation ? "sx-toggle-btn--adaptive-abbreviation" : null,
            adaptive && !HasAnyIcon ? "sx-toggle-btn--adaptive-text-only" : null,
            Value ? "sx-is-checked" : null,
            IsDisabled ? "sx-is-disabled" : null
        );
    }

    /// <summary>
    /// An explicit Adaptive always wins; otherwise the command-bar context is consulted before the
    /// nav bar, and "== true" makes a missing context or null setting count as off.
    /// </summary>
    private bool EffectiveAdaptive =>
        Adaptive || (UseAmbientControlContext && (CommandBarControlContext?.AdaptiveControls
            ?? NavBarControlContext?.AdaptiveControls) == true);

    /// <summary>
    /// Same precedence as size: command bar, then nav bar, then the component's own Shape; ambient
    /// contexts are ignored entirely when UseAmbientControlContext is false.
    /// </summary>
    private ButtonShape GetEffectiveShape() =>
        UseAmbientControlContext
            ? CommandBarControlContext?.ControlShape ?? NavBarControlContext?.ControlShape ?? Shape
            : Shape;

    private ControlSize GetEffectiveSize() =>
        UseAmbientControlContext
            ? CommandBarControlContext?.ControlSize ?? NavBarControlContext?.ControlSize ?? Size
            : Size;

    /// <summary>
    /// Only NeutralOutline and Link get hand-written names; any other value lowercases its enum
    /// name, e.g. Accent gives sx-toggle-btn--accent.
    /// </summary>
    private string GetAppearanceClass() => Appearance switch
    {
        ButtonAppearance.NeutralOutline => "sx-toggle-btn--neutral-outline",
        ButtonAppearance.Link => "sx-toggle-btn--appearance-link",
        _ => $"sx-toggle-btn--{Appearance.ToString().ToLowerInvariant()}"
    };

    private string GetIconColorKey() => SxIconColorKey.From(
        Label, Title, Id, IconStart, IconEnd, AriaLabel);

    private string GetAllowTextAbbreviationAttribute() =>
        AllowTextAbbreviation ? "true" : "false";

    /// <summary>
    /// Checked buttons always get Monochrome icons whatever the appearance; unchecked Accent
    /// buttons get Contrast, and every other case passes null.
    /// </summary>
    private SxIconColorfulContext? GetIconColorfulContext() =>
        Value
            ? SxIconColorfulContext.Monochrome
            : Appearance == ButtonAppearance.Accent
                ? SxIconColorfulContext.Contrast
                : null;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_disposed)
            return;

        if (firstRender)
        {
            // Registered once; the delegate goes through InvokeAsync so Toggle runs on the
            // renderer's synchronisation context when an agent triggers it.
            TryRegisterAgentAffordance(
                () => new ValueTask(InvokeAsync(Toggle)),
                "sx-toggle-btn");
        }

        // JS interop failures during teardown, such as a disconnected circuit, are swallowed so a
        // render never throws because the browser side is gone.
        try
        {
            if (EffectiveAdaptive)
            {
                // ??= imports the module only once; later adaptive renders reuse it.
                _buttonModule ??= await JS.InvokeAsync<IJSObjectReference>(
                    "import",
                    "./_content/BrinoRex.Blazor/js/sx-button.js");

                if (_buttonModule is null)
                    return;

                // Already initialised, so the element is only refreshed and the method returns
                // before initAdaptive could run twice.
                if (_adaptiveInitialized)
                {
                    await _buttonModule.InvokeVoidAsync("refreshAdaptive", _buttonRef);
                    return;
                }

                await _buttonModule.InvokeVoidAsync("initAdaptive", _buttonRef);
                _adaptiveInitialized = true;
            }
            else if (_adaptiveInitialized && _buttonModule is not null)
            {
                // Adaptive was switched off after being initialised, so the browser-side setup is
                // torn down and a later switch back on runs initAdaptive again.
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
    /// Marks the component disposed and removes the agent affordance before any JS work, since
    /// those steps need no module and must happen even if interop fails.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _disposed = true;
        DisposeAgentAffordance();

        if (_buttonModule is null)
            return;

        try
        {
            if (_adaptiveInitialized)
                await _buttonModule.InvokeVoidAsync("disposeAdaptive", _buttonRef);
            // Runs after disposeAdaptive, because that call needs the module still alive.
            await _buttonModule.DisposeAsync();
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
}
