/*
 * Renders a dialog surface inside a full-viewport overlay element. Its open state comes from
 * either a Visible/VisibleChanged pair or a nullable Open/OpenChanged pair. After each render,
 * OnAfterRenderAsync asks a JS helper to move the overlay element under the document body. It
 * tries an imported ES module first and falls back to a global window bridge, then pushes the
 * current overlay class, style and keyboard settings to whichever helper is active. JS calls back
 * into HandleEscapeAsync through a DotNetObjectReference that DisposeAsync releases. The dismiss
 * button, the footer buttons, an overlay click and Escape all close through CloseAsync, which
 * notifies the binding callbacks and then raises OnDialogResult.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using BrinoRex.Blazor.Models;
using BrinoRex.Core;
using System;
using System.Threading.Tasks;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Dialog/Modal component
/// </summary>
public class SxDialog : SxComponentBase, IAsyncDisposable
{
    [Inject] private IBrinoRexLocalizer L { get; set; } = default!;
    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;

    /// <summary>
    /// Visible alone decides the open state only while neither Open nor OpenChanged is bound.
    /// </summary>
    [Parameter] public bool Visible { get; set; }
    [Parameter] public EventCallback<bool> VisibleChanged { get; set; }

    /// <summary>
    /// Two-way binding for dialog open state. Use together with <see cref="OpenChanged"/>.
    /// </summary>
    [Parameter] public bool? Open { get; set; }
    /// <summary>
    /// Event raised when <see cref="Open"/> changes. Use together with <see cref="Open"/> for two-way binding.
    /// </summary>
    [Parameter] public EventCallback<bool> OpenChanged { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    /// <summary>
    /// Body content. Prefer <see cref="Body"/>; falls back to <see cref="ChildContent"/> when unset.
    /// </summary>
    [Parameter] public RenderFragment? Body { get; set; }
    /// <summary>
    /// Footer content (legacy). When set, takes precedence over explicit primary/secondary actions.
    /// </summary>
    [Parameter] public RenderFragment? Footer { get; set; }
    /// <summary>
    /// Trailing footer actions. When set, takes precedence over <see cref="Footer"/>.
    /// </summary>
    [Parameter] public RenderFragment? Actions { get; set; }
    [Parameter] public RenderFragment? HeaderActions { get; set; }
    [Parameter] public ControlSize Size { get; set; } = ControlSize.Medium;
    [Parameter] public bool Hidden { get; set; }
    [Parameter] public bool Modal { get; set; } = true;
    [Parameter] public bool ShowDismiss { get; set; } = true;
    [Parameter] public bool CloseOnOverlayClick { get; set; }
    /// <summary>
    /// Traps Tab focus within the dialog while open (modal only). Default true.
    /// </summary>
    [Parameter] public bool TrapFocus { get; set; } = true;
    /// <summary>
    /// Closes the dialog when Escape is pressed while it is open.
    /// </summary>
    [Parameter] public bool CloseOnEscape { get; set; } = true;
    /// <summary>
    /// Renders resize handles on the dialog edges and corners.
    /// </summary>
    [Parameter] public bool Resizable { get; set; }
    /// <summary>
    /// Allows the dialog to be dragged.
    /// </summary>
    [Parameter] public bool Draggable { get; set; } = true;
    [Parameter] public string? Height { get; set; }
    [Parameter] public string? Width { get; set; }
    [Parameter] public string? DialogAriaLabel { get; set; }
    [Parameter] public string? DismissAriaLabel { get; set; }
    [Parameter] public string? PrimaryAction { get; set; }
    [Parameter] public string? SecondaryAction { get; set; }
    /// <summary>
    /// Safe-surface mode applied to the dialog surface.
    /// </summary>
    [Parameter] public SxSafeSurfaceMode SafeSurfaceMode { get; set; }
    [Parameter] public SxDialogOverlayEffect OverlayEffect { get; set; }
    /// <summary>
    /// When true, the body region fills available space and manages its own scrolling (IDE-style dialogs).
    /// </summary>
    [Parameter] public bool FillBody { get; set; }
    [Parameter] public EventCallback OnDialogOpened { get; set; }
    [Parameter] public EventCallback<DialogResult> OnDialogResult { get; set; }

    /// <summary>
    /// Each instance gets its own id (a GUID in "N" format, 32 hex digits with no hyphens), which
    /// ties the h3 title to the dialog's aria-labelledby.
    /// </summary>
    private readonly string _titleId = "sx-dlg-title-" + Guid.NewGuid().ToString("N");
    private ElementReference _overlayRef;
    private IJSObjectReference? _jsModule;
    private DotNetObjectReference<SxDialog>? _dotNetRef;
    /// <summary>
    /// Set by a pointerdown on the dialog surface, cleared by a pointerdown on the overlay, and
    /// consumed by the next overlay click. A press that starts inside the dialog and is released
    /// over the overlay therefore does not close it.
    /// </summary>
    private bool _pointerDownStartedInsideDialog;
    /// <summary>
    /// Becomes true only after a teleport call succeeds. While it is false, every render retries
    /// the move, and DisposeAsync only restores the element when it is true.
    /// </summary>
    private bool _teleported;
    /// <summary>
    /// Open state seen at the end of the previous render, compared against IsOpen to detect the
    /// transition to open.
    /// </summary>
    private bool _wasOpen;
    private const string DialogScriptVersion = "v2026_07_07_3";
    /// <summary>
    /// Once a failed module import or teleport switches this on, it stays on for the component's
    /// lifetime and every JS call goes through window.SxDialogPortal.
    /// </summary>
    private bool _useGlobal; // true if we should use window.SxDialogPortal

    /// <summary>
    /// Open binding counts as active when Open has a value or OpenChanged has a handler. A parent
    /// that only listens to OpenChanged still moves IsOpen onto Open-based logic.
    /// </summary>
    private bool UsesOpenBinding => Open.HasValue || OpenChanged.HasDelegate;

    /// <summary>
    /// With Open binding active, a null Open falls back to Visible. For example, Open=null with
    /// OpenChanged bound and Visible=true gives true.
    /// </summary>
    private bool IsOpen => UsesOpenBinding ? (Open ?? Visible) : Visible;
    private RenderFragment? EffectiveBody => Body ?? ChildContent;
    /// <summary>
    /// A non-null result here replaces the PrimaryAction/SecondaryAction buttons entirely.
    /// </summary>
    private RenderFragment? EffectiveFooter => Actions ?? Footer;

    /// <summary>True when dialog JS is available: global bridge or ES module loaded.</summary>
    private bool CanUseDialogJs => _useGlobal || _jsModule != null;

    /// <summary>
    /// Eight handle directions: four edges and four corners.
    /// </summary>
    private static readonly string[] ResizeHandleDirections = new[] { "n", "e", "s", "w", "ne", "nw", "se", "sw" };

    /// <summary>
    /// The overlay div is always emitted, even when closed, so _overlayRef stays bound for
    /// teleporting and syncing. Only the inner surface is conditional.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", Id);
        __builder.AddAttribute(2, "class", GetOverlayClass());
        __builder.AddAttribute(3, "style", GetOverlayStyle());
        // Splatted attributes come after id, class and style, so a caller's matching keys override
        // those three. The event handlers and marker added after it still take precedence.
        __builder.AddMultipleAttributes(4, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(AdditionalAttributes));
        __builder.AddAttribute(5, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, HandleOverlayClick));
        __builder.AddAttribute(6, "onpointerdown", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.PointerEventArgs>(this, HandleOverlayPointerDown));
        __builder.AddAttribute(7, "brinorex-blazor");
        __builder.AddElementReferenceCapture(8, (global::Microsoft.AspNetCore.Components.ElementReference __value) => _overlayRef = __value);
        // When Hidden is false, the surface stays in the DOM while closed, and only the overlay's
        // sx-is-open class changes. Hidden=true removes the surface whenever the dialog is closed.
        if (IsOpen || !Hidden)
        {
            __builder.OpenElement(9, "div");
            __builder.AddAttribute(10, "class", GetDialogClass());
            __builder.AddAttribute(11, "style", GetDialogStyle());
            __builder.AddAttribute(12, "role", "dialog");
            __builder.AddAttribute(13, "tabindex", "-1");
            __builder.AddAttribute(14, "aria-modal", Modal ? "true" : "false");
            __builder.AddAttribute(15, "aria-labelledby", _titleId);
            __builder.AddAttribute(16, "aria-label", GetDialogLabel());
            __builder.AddAttribute(17, "data-sx-dialog-draggable", ToLowerInvariantString(Draggable));
            __builder.AddAttribute(18, "data-sx-dialog-resizable", ToLowerInvariantString(Resizable));
            __builder.AddAttribute(19, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, HandleDialogClick));
            // Stopping click and pointerdown propagation at the surface keeps these events from
            // reaching the overlay handlers. That stop is what keeps clicks inside the dialog from
            // triggering close-on-overlay.
            global::Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 20, "onclick", true);
            __builder.AddAttribute(21, "onpointerdown", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.PointerEventArgs>(this, HandleDialogPointerDown));
            global::Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 22, "onpointerdown", true);
            __builder.AddAttribute(23, "brinorex-blazor");
            __builder.OpenElement(24, "div");
            __builder.AddAttribute(25, "class", "sx-dialog-header sx-safe-surface__content");
            __builder.AddAttribute(26, "brinorex-blazor");
            __builder.OpenElement(27, "h3");
            __builder.AddAttribute(28, "id", _titleId);
            __builder.AddAttribute(29, "class", "sx-dialog-title");
            __builder.AddAttribute(30, "brinorex-blazor");
            __builder.AddContent(31, Title);
            __builder.CloseElement();
            // The header actions container is only emitted when there is custom content or a
            // dismiss button to put in it.
            if (HeaderActions != null || ShowDismiss)
            {
            __builder.OpenElement(32, "div");
            __builder.AddAttribute(33, "class", "sx-dialog-header-actions");
            __builder.AddAttribute(34, "brinorex-blazor");
                if (HeaderActions != null)
                {
                    __builder.AddContent(35, HeaderActions);
                }
                if (ShowDismiss)
                {
                    __builder.OpenComponent<SxButton>(36);
                    __builder.AddComponentParameter(37, "Importance", (object?)(ButtonImportance.Quaternary));
                    __builder.AddComponentParameter(38, "Shape", (object?)(ButtonShape.Circular));
                    __builder.AddComponentParameter(39, "IconStart", (object?)("xmark"));
                    __builder.AddComponentParameter(40, "AriaLabel", (object?)(GetDismissLabel()));
                    __builder.AddComponentParameter(41, "Title", (object?)(GetDismissLabel()));
                    __builder.AddComponentParameter(42, "Action", (object?)(SxIconColorKey.From(new object?[] { Title, Id, "dialog.dismiss" })));
                    // The dismiss button closes with a null result, the same as an overlay click
                    // or Escape.
                    __builder.AddComponentParameter(43, "OnClick", (object?)(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, async _ => await CloseAsync())));
                    __builder.CloseComponent();
                }
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(44, "\n            ");
            __builder.OpenElement(45, "div");
            __builder.AddAttribute(46, "class", GetBodyClass());
            __builder.AddAttribute(47, "brinorex-blazor");
            __builder.AddContent(48, EffectiveBody);
            __builder.CloseElement();
            // The footer row appears if there is footer content or at least one non-empty action
            // label.
            if (EffectiveFooter != null || !string.IsNullOrEmpty(PrimaryAction) || !string.IsNullOrEmpty(SecondaryAction))
            {
            __builder.OpenElement(49, "div");
            __builder.AddAttribute(50, "class", "sx-dialog-footer sx-safe-surface__content");
            __builder.AddAttribute(51, "brinorex-blazor");
                if (EffectiveFooter != null)
                {
                    __builder.AddContent(52, EffectiveFooter);
                }
                else
                {
                    // The secondary button is emitted before the primary one. Each closes with the
                    // string "secondary" or "primary" as the DialogResult data.
                    if (!string.IsNullOrEmpty(SecondaryAction))
                    {
                        __builder.OpenComponent<SxButton>(53);
                        __builder.AddComponentParameter(54, "Importance", (object?)(ButtonImportance.Secondary));
                        __builder.AddComponentParameter(55, "OnClick", (object?)(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => CloseAsync("secondary"))));
                        __builder.AddAttribute(56, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                            __builder2.AddContent(57, SecondaryAction);
                        }));
                        __builder.CloseComponent();
                    }
                    if (!string.IsNullOrEmpty(PrimaryAction))
                    {
                        __builder.OpenComponent<SxButton>(58);
                        __builder.AddComponentParameter(59, "Importance", (object?)(ButtonImportance.Primary));
                        __builder.AddComponentParameter(60, "OnClick", (object?)(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => CloseAsync("primary"))));
                        __builder.AddAttribute(61, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                            __builder2.AddContent(62, PrimaryAction);
                        }));
                        __builder.CloseComponent();
                    }
                }
                __builder.CloseElement();
            }
            if (Resizable)
            {
                // Each handle carries its direction both in a modifier class and in a data
                // attribute, and aria-hidden keeps the handles out of the accessibility tree.
                foreach (var direction in ResizeHandleDirections)
                {
                    __builder.OpenElement(63, "div");
                    __builder.AddAttribute(64, "class", "sx-dialog-resize-handle sx-dialog-resize-handle--" + direction);
                    __builder.AddAttribute(65, "data-sx-dialog-resize-direction", direction);
                    __builder.AddAttribute(66, "aria-hidden", "true");
                    __builder.AddAttribute(67, "brinorex-blazor");
                    __builder.CloseElement();
                }
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    /// <summary>
    /// These overlay classes are also re-sent to JS after each render by SyncOverlayAttrsAsync. Any
    /// effect other than Glass falls back to the dim overlay, and the caller's Class is appended
    /// last.
    /// </summary>
    private string GetOverlayClass()
    {
        return CombineClass(
            "sx-dialog-overlay",
            "sx-dialog-overlay--viewport",
            IsOpen ? "sx-is-open" : null,
            Modal ? "sx-is-modal" : null,
            Hidden ? "sx-is-hidden" : null,
            OverlayEffect == SxDialogOverlayEffect.Glass ? "sx-dialog-overlay--glass" : "sx-dialog-overlay--dim",
            Class);
    }

    private string GetOverlayStyle()
    {
        return CombineStyle(Style);
    }

    /// <summary>
    /// The size modifier is the lowercased enum name, for example ControlSize.Medium gives
    /// "sx-dialog--medium".
    /// </summary>
    private string GetDialogClass()
    {
        return CombineClass(
            "sx-dialog",
            "sx-dialog--" + Size.ToString().ToLower(),
            Draggable ? "sx-dialog--draggable" : "sx-dialog--drag-disabled",
            Resizable ? "sx-dialog--resizable" : null,
            "sx-safe-surface",
            "sx-safe-surface--all-rounded",
            GetSafeSurfaceModeClass(SafeSurfaceMode));
    }

    private string GetBodyClass()
    {
        return CombineClass("sx-dialog-body", "sx-safe-surface__content", GetTextSelectionContentClass(), FillBody ? "sx-dialog-body--fill" : null);
    }

    /// <summary>
    /// Width and Height are passed through as raw CSS values, for example Width="40rem" yields
    /// "width: 40rem". Null or empty values are omitted.
    /// </summary>
    private string GetDialogStyle()
    {
        return CombineStyle(
            !string.IsNullOrEmpty(Width) ? "width: " + Width : null,
            !string.IsNullOrEmpty(Height) ? "height: " + Height : null);
    }

    /// <summary>
    /// Prefers DialogAriaLabel, then Title. Whitespace-only values count as missing, and a null
    /// result leaves the aria-label attribute off.
    /// </summary>
    private string? GetDialogLabel()
    {
        if (!string.IsNullOrWhiteSpace(DialogAriaLabel))
        {
            return DialogAriaLabel;
        }

        return string.IsNullOrWhiteSpace(Title) ? null : Title;
    }

    private string GetDismissLabel()
    {
        if (!string.IsNullOrWhiteSpace(DismissAriaLabel))
        {
            return DismissAriaLabel;
        }

        // Localized close text, with the titled variant receiving Title as its format argument.
        return string.IsNullOrWhiteSpace(Title) ? L["Dialog.Close"] : L["Dialog.CloseTitled", Title];
    }

    /// <summary>
    /// Produces lowercase "true"/"false" for data attributes, where bool.ToString() would give
    /// "True"/"False".
    /// </summary>
    private static string ToLowerInvariantString(bool value)
    {
        return value ? "true" : "false";
    }

    /// <summary>
    /// Does nothing when the component is disabled. It writes the local parameter values so IsOpen
    /// reads false right away, then awaits VisibleChanged, OpenChanged and finally OnDialogResult
    /// in that order, passing result through as Data.
    /// </summary>
    public async Task CloseAsync(object? result = null)
    {
        if (IsDisabled)
        {
            return;
        }
        // The binding mode is captured before any writes, and Open is only assigned when Open
        // binding was already active. Assigning it unconditionally would give Open a value and
        // switch a Visible-only dialog to Open-based logic.
        var usesOpen = UsesOpenBinding;
        Visible = false;
        if (usesOpen)
        {
            Open = false;
        }
        if (VisibleChanged.HasDelegate)
        {
            await VisibleChanged.InvokeAsync(false);
        }
        if (OpenChanged.HasDelegate)
        {
            await OpenChanged.InvokeAsync(false);
        }
        await OnDialogResult.InvokeAsync(new DialogResult { Data = result });
    }

    private async Task HandleOverlayClick()
    {
        // The flag is read and reset first, so it affects only this one click.
        var startedInsideDialog = _pointerDownStartedInsideDialog;
        _pointerDownStartedInsideDialog = false;

        if (IsDisabled || startedInsideDialog)
        {
            return;
        }

        // A modal dialog closes on overlay click only if CloseOnOverlayClick is set, while a
        // non-modal one always closes.
        if (Modal && !CloseOnOverlayClick)
        {
            return;
        }

        await CloseAsync();
    }

    private void HandleOverlayPointerDown()
    {
        _pointerDownStartedInsideDialog = false;
    }

    private void HandleDialogPointerDown()
    {
        _pointerDownStartedInsideDialog = true;
    }

    [JSInvokable]
    public async Task HandleEscapeAsync()
    {
        if (IsDisabled || !CloseOnEscape || !IsOpen)
        {
            return;
        }

        await CloseAsync();
        await InvokeAsync(StateHasChanged);
    }

    private void HandleDialogClick()
    {
        // No-op: clicks inside the dialog must not bubble to the overlay;
        // stopPropagation on the dialog element prevents close-on-overlay.
    }

    /// <summary>
    /// The teleport is attempted on every render until it succeeds, not only on the first render,
    /// so a render that cannot reach JS yet is retried later.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!_teleported)
        {
            try
            {
                if (!_useGlobal)
                {
                    if (_jsModule == null)
                    {
                        // The module is imported once, with DialogScriptVersion appended as a
                        // query string and the path resolved through
                        // BrinoRexJsModulePaths.ForHost.
                        _jsModule = await JSRuntime.InvokeAsync<IJSObjectReference>(
                            "import",
                            BrinoRexJsModulePaths.ForHost("./_content/BrinoRex.Blazor/js/sx-dialog.js" + $"?{DialogScriptVersion}"));
                    }
                    await _jsModule.InvokeVoidAsync("teleportToBody", _overlayRef);
                }
                else
                {
                    await JSRuntime.InvokeVoidAsync("SxDialogPortal.teleportToBody", _overlayRef);
                }
                _teleported = true;
            }
            catch
            {
                // In server prerender or when JS not loaded, teleport helpers may be unavailable.
                // Fall back to the global helper if module load failed; otherwise render inline.
                if (!_useGlobal)
                {
                    // Switches permanently to the global bridge and drops the module reference
                    // before retrying the teleport once through window.SxDialogPortal.
                    _useGlobal = true;
                    _jsModule = null; // avoid using a possibly-stale module
                    try
                    {
                        await JSRuntime.InvokeVoidAsync("SxDialogPortal.teleportToBody", _overlayRef);
                        _teleported = true;
                    }
                    catch
                    {
                        // Give up; remain with inline rendering.
                    }
                }
            }
        }

        // Syncing after every render keeps the teleported overlay's class, style and keyboard
        // options in step with parameter changes.
        if (CanUseDialogJs)
        {
            await SyncOverlayAttrsAsync();
            await SyncKeyboardAsync();
        }

        // Raised only on the transition to open, not after every render while open.
        if (IsOpen != _wasOpen)
        {
            _wasOpen = IsOpen;
            if (_wasOpen)
            {
                await OnDialogOpened.InvokeAsync();
            }
        }
    }

    private async Task SyncOverlayAttrsAsync()
    {
        if (!CanUseDialogJs) return;
        try
        {
            if (_useGlobal)
            {
                // The overlay class and style are recomputed here and sent to JS for the overlay
                // element.
                await JSRuntime.InvokeVoidAsync("SxDialogPortal.syncAttrs", _overlayRef, GetOverlayClass(), GetOverlayStyle());
            }
            else
            {
                await _jsModule!.InvokeVoidAsync("syncAttrs", _overlayRef, GetOverlayClass(), GetOverlayStyle());
            }
        }
        catch { }
    }

    private async Task SyncKeyboardAsync()
    {
        if (!CanUseDialogJs) return;
        try
        {
            // The reference is created once and reused on later syncs, so JS keeps one callback
            // target until DisposeAsync disposes it.
            _dotNetRef ??= DotNetObjectReference.Create(this);
            // The focus trap is requested only for modal dialogs, even when TrapFocus is true.
            var trapFocus = TrapFocus && Modal;
            if (_useGlobal)
            {
                await JSRuntime.InvokeVoidAsync("SxDialogPortal.syncDialogKeyboard", _overlayRef, _dotNetRef, IsOpen, trapFocus, CloseOnEscape);
            }
            else
            {
                await _jsModule!.InvokeVoidAsync("syncDialogKeyboard", _overlayRef, _dotNetRef, IsOpen, trapFocus, CloseOnEscape);
            }
        }
        catch { }
    }

    /// <summary>
    /// Runs in a fixed order: release keyboard handling, move the overlay back from the body,
    /// dispose the module, then dispose the .NET reference. The first two steps need the module or
    /// bridge still usable, and each JS call swallows its exception so later steps still run.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (CanUseDialogJs)
        {
            try
            {
                if (_useGlobal)
                    await JSRuntime.InvokeVoidAsync("SxDialogPortal.releaseDialogKeyboard", _overlayRef);
                else
                    await _jsModule!.InvokeVoidAsync("releaseDialogKeyboard", _overlayRef);
            }
            catch { }
        }
        if (_teleported)
        {
            try
            {
                if (_useGlobal)
                {
                    await JSRuntime.InvokeVoidAsync("SxDialogPortal.restoreFromBody", _overlayRef);
                }
                else
                {
                    await _jsModule!.InvokeVoidAsync("restoreFromBody", _overlayRef);
                }
            }
            catch { }
        }
        if (_jsModule != null)
        {
            try { await _jsModule.DisposeAsync(); } catch { }
        }
        _dotNetRef?.Dispose();
        _dotNetRef = null;
    }
}
