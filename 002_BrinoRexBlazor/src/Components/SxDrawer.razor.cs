/*
 * Renders an edge-anchored drawer with an overlay, an optional header with a close button, a body
 * and an optional footer. After each render it calls a JavaScript teleportToBody function on its
 * container, unless PositioningMode is Absolute. The class and style builders feed both the render
 * tree and later syncContainerAttrs calls. JavaScript calls go first through an imported module
 * and, after a failure, through global SxDrawerPortal functions. Inside an app shell it reads
 * shell insets from JavaScript, applies them as container offsets and registers itself so layout
 * changes recompute them. DisposeAsync undoes the observation and the teleport.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using BrinoRex.Blazor.Models;
using System.Threading.Tasks;
using System.Globalization;

namespace BrinoRex.Blazor.Components
{
    public class SxDrawer : SxComponentBase, System.IAsyncDisposable
    {
        /// <summary>
        /// When this cascaded context is present and PositioningMode is not Absolute, IsInAppShell
        /// is true, which adds the in-shell class and the inset offsets.
        /// </summary>
        [CascadingParameter]
        private SxAppShellContext? _appShellContext { get; set; }

        /// <summary>
        /// Gets or sets whether the drawer is open.
        /// </summary>
        [Parameter]
        public bool IsOpen { get; set; }
        /// <summary>
        /// Event fired when the open state changes.
        /// </summary>
        [Parameter]
        public EventCallback<bool> IsOpenChanged { get; set; }
        /// <summary>
        /// Content rendered inside the drawer.
        /// </summary>
        [Parameter]
        public RenderFragment? ChildContent { get; set; }
        /// <summary>
        /// Gets or sets the header text.
        /// </summary>
        [Parameter]
        public string HeaderText { get; set; } = "";
        /// <summary>
        /// Content rendered in the drawer footer.
        /// </summary>
        [Parameter]
        public RenderFragment? Footer { get; set; }
        /// <summary>
        /// Gets or sets the edge anchoring the drawer panel.
        /// </summary>
        [Parameter]
        public DrawerPlacement Position { get; set; } = DrawerPlacement.Right;
        /// <summary>
        /// Gets or sets the panel width for horizontal drawers.
        /// </summary>
        [Parameter]
        public string Width { get; set; } = "320px";
        /// <summary>
        /// Gets or sets the panel height for vertical drawers.
        /// </summary>
        [Parameter]
        public string? Height { get; set; }
        /// <summary>
        /// Gets or sets how the overlay dims or hides background content.
        /// </summary>
        [Parameter]
        public SxDrawerOverlayMode OverlayMode { get; set; } = SxDrawerOverlayMode.Hidden;
        /// <summary>
        /// Gets or sets the CSS padding applied around the drawer body.
        /// </summary>
        [Parameter]
        public string? BodyPadding { get; set; }
        /// <summary>
        /// Gets or sets how the drawer is positioned relative to its parent.
        /// </summary>
        [Parameter]
        public SxDrawerPositioningMode PositioningMode { get; set; }
        /// <summary>
        /// Gets or sets the safe-surface behavior for the drawer panel.
        /// </summary>
        [Parameter]
        public SxSafeSurfaceMode SafeSurfaceMode { get; set; }
        /// <summary>
        /// Event fired when the drawer is opened.
        /// </summary>
        [Parameter]
        public EventCallback OnDrawerOpened { get; set; }
        /// <summary>
        /// Event fired when the drawer is closed.
        /// </summary>
        [Parameter]
        public EventCallback OnDrawerClosed { get; set; }

        /// <summary>
        /// Read by the class builder, the style builder and OnAfterRenderAsync, so it must agree
        /// across all three.
        /// </summary>
        private bool IsInAppShell => _appShellContext != null && PositioningMode != SxDrawerPositioningMode.Absolute;

        private string GetContainerClass()
        {
            // Enum names are lowercased into modifier classes. For example, Position Right gives
            // "sx-drawer--right" and OverlayMode Hidden gives "sx-drawer--overlay-hidden". Null
            // entries add no class.
            return CombineClass(
                "sx-drawer-container",
                "sx-drawer--" + Position.ToString().ToLower(),
                "sx-drawer--" + PositioningMode.ToString().ToLower(),
                "sx-drawer--overlay-" + OverlayMode.ToString().ToLower(),
                IsOpen ? "sx-is-open" : null,
                IsInAppShell ? "sx-drawer--in-shell" : null,
                Class);
        }

        private string GetContainerStyle()
        {
            // Offsets appear only after UpdateShellInsetsAsync has stored a non-null result.
            // InvariantCulture keeps a dot as the decimal separator, so 56.5 becomes "top: 56.5px"
            // even under a culture that writes 56,5.
            if (IsInAppShell && _shellInsets != null)
            {
                return CombineStyle(
                    $"top: {_shellInsets.Top.ToString(CultureInfo.InvariantCulture)}px",
                    $"left: {_shellInsets.Left.ToString(CultureInfo.InvariantCulture)}px",
                    $"right: {_shellInsets.Right.ToString(CultureInfo.InvariantCulture)}px",
                    $"bottom: {_shellInsets.Bottom.ToString(CultureInfo.InvariantCulture)}px");
            }
            // Outside a shell, or before insets arrive, no offset declarations are added.
            return CombineStyle();
        }

        private string GetOverlayClass()
        {
            // Transparent and Hidden each add their own modifier class. Any other OverlayMode
            // keeps only the base class.
            return CombineClass(
                "sx-drawer-overlay",
                OverlayMode == SxDrawerOverlayMode.Transparent ? "sx-drawer-overlay--transparent" : null,
                OverlayMode == SxDrawerOverlayMode.Hidden ? "sx-drawer-overlay--hidden" : null);
        }

        private string GetPanelClass()
        {
            // The rounded side of the safe surface follows the anchoring edge. A Position outside
            // the four named values falls back to AllRounded.
            var surfaceShape = Position switch
            {
                DrawerPlacement.Left => SxSafeSurfaceShape.LeftRounded,
                DrawerPlacement.Right => SxSafeSurfaceShape.RightRounded,
                DrawerPlacement.Top => SxSafeSurfaceShape.TopRounded,
                DrawerPlacement.Bottom => SxSafeSurfaceShape.BottomRounded,
                _ => SxSafeSurfaceShape.AllRounded,
            };

            return CombineClass(
                "sx-drawer-panel",
                "sx-safe-surface",
                GetSafeSurfaceShapeClass(surfaceShape),
                GetSafeSurfaceModeClass(SafeSurfaceMode));
        }

        private string GetBodyClass()
        {
            // The padding class is used only when BodyPadding is blank. Otherwise GetBodyStyle
            // writes an explicit padding, so the two never apply together.
            return CombineClass(
                "sx-drawer-body",
                GetTextSelectionContentClass(),
                string.IsNullOrWhiteSpace(BodyPadding) ? "sx-safe-surface__content" : null);
        }

        private string GetPanelStyle()
        {
            // Width applies only to Left and Right drawers, and Height only to Top and Bottom. For
            // example, Position Top with Width "320px" and Height null yields no size declaration.
            return CombineStyle(
                (Position == DrawerPlacement.Left || Position == DrawerPlacement.Right) && !string.IsNullOrEmpty(Width) ? "width: " + Width : null,
                (Position == DrawerPlacement.Top || Position == DrawerPlacement.Bottom) && !string.IsNullOrEmpty(Height) ? "height: " + Height : null);
        }

        private string GetBodyStyle()
        {
            // Whitespace-only padding counts as unset and yields an empty style, matching the
            // check in GetBodyClass.
            return string.IsNullOrWhiteSpace(BodyPadding)
                ? string.Empty
                : "padding: " + BodyPadding;
        }

        /// <summary>
        /// Shared by the overlay click and the header close button, and ignored while disabled.
        /// IsOpen is set locally first so the next render is closed even if the parent does not
        /// bind. Then the two-way binding callback runs before OnDrawerClosed.
        /// </summary>
        private async Task Close()
        {
            if (IsDisabled) return;
            IsOpen = false;
            await IsOpenChanged.InvokeAsync(false);
            await OnDrawerClosed.InvokeAsync();
        }

        [Inject] private IJSRuntime JSRuntime { get; set; } = default!;
        /// <summary>
        /// Captured from the container div. Every JavaScript call identifies this drawer by it.
        /// </summary>
        private ElementReference _containerRef;
        private IJSObjectReference? _jsModule;
        private bool _teleported;
        /// <summary>
        /// Once true it stays true, and every later JavaScript call uses the global SxDrawerPortal
        /// functions instead of the module.
        /// </summary>
        private bool _useGlobal;
        private bool _observing;
        private DotNetObjectReference<SxDrawer>? _dotNetRef;
        private ShellInsets? _shellInsets;
        /// <summary>
        /// The last IsOpen seen in OnParametersSetAsync, used to detect a closed-to-open
        /// transition.
        /// </summary>
        private bool _prevOpen;
        private DrawerPlacement _prevPosition;
        /// <summary>
        /// Set in OnParametersSetAsync and consumed and cleared by the next OnAfterRenderAsync.
        /// </summary>
        private bool _positionChanged;
        /// <summary>
        /// A per-instance id, so aria-labelledby points to this drawer's own title.
        /// </summary>
        private readonly string _drawerTitleId = "sx-drawer-title-" + System.Guid.NewGuid().ToString("N");

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The container is rendered even while closed. Open state shows only through the
            // sx-is-open class.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "id", Id);
            builder.AddAttribute(2, "class", GetContainerClass());
            builder.AddAttribute(3, "style", GetContainerStyle());
            builder.AddAttribute(4, "title", Title);
            builder.AddMultipleAttributes(5, AdditionalAttributes);
            builder.AddAttribute(6, "brinorex-blazor");
            builder.AddElementReferenceCapture(7, value => _containerRef = value);

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", GetOverlayClass());
            // Clicking the overlay closes the drawer through the same path as the close button.
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.AddAttribute(11, "aria-hidden", "true");
            builder.AddAttribute(12, "brinorex-blazor");
            builder.CloseElement();
            builder.AddMarkupContent(13, "\n    ");

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", GetPanelClass());
            builder.AddAttribute(16, "style", GetPanelStyle());
            builder.AddAttribute(17, "role", "dialog");
            // A null value omits the attribute, so aria-modal appears only when the overlay is not
            // Hidden.
            builder.AddAttribute(18, "aria-modal", OverlayMode != SxDrawerOverlayMode.Hidden ? "true" : null);
            // Set only when the header, and so the title element carrying this id, is rendered.
            builder.AddAttribute(19, "aria-labelledby", !string.IsNullOrEmpty(HeaderText) ? _drawerTitleId : null);
            builder.AddAttribute(20, "brinorex-blazor");

            if (!string.IsNullOrEmpty(HeaderText))
            {
                builder.OpenElement(21, "div");
                builder.AddAttribute(22, "class", "sx-drawer-header sx-safe-surface__content");
                builder.AddAttribute(23, "brinorex-blazor");

                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "id", _drawerTitleId);
                builder.AddAttribute(26, "class", "sx-drawer-title");
                builder.AddAttribute(27, "brinorex-blazor");
                builder.AddContent(28, HeaderText);
                builder.CloseElement();
                builder.AddMarkupContent(29, "\n                ");

                builder.OpenComponent<SxButton>(30);
                builder.AddComponentParameter(31, "Appearance", ButtonAppearance.Stealth);
                builder.AddComponentParameter(32, "IconStart", "xmark");
                // The button's color key is derived from the header text, title and id, plus the
                // fixed key "drawer.close".
                builder.AddComponentParameter(33, "Action", SxIconColorKey.From(HeaderText, Title, Id, "drawer.close"));
                builder.AddComponentParameter(34, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
                builder.CloseComponent();

                builder.CloseElement();
            }

            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", GetBodyClass());
            builder.AddAttribute(37, "style", GetBodyStyle());
            builder.AddAttribute(38, "brinorex-blazor");
            builder.AddContent(39, ChildContent);
            builder.CloseElement();

            if (Footer != null)
            {
                builder.OpenElement(40, "div");
                builder.AddAttribute(41, "class", "sx-drawer-footer sx-safe-surface__content");
                builder.AddAttribute(42, "brinorex-blazor");
                builder.AddContent(43, Footer);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// OnDrawerOpened fires only when IsOpen arrives true after being false. _prevOpen starts
        /// false, so a drawer first rendered open fires it once. Repeated parameter sets while open
        /// do not fire it again, and Close does not update _prevOpen.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            if (IsOpen && !_prevOpen)
            {
                await OnDrawerOpened.InvokeAsync();
            }
            _prevOpen = IsOpen;

            // A change is only flagged here. The transition reset runs after the next render, once
            // the DOM reflects the new edge.
            if (Position != _prevPosition)
            {
                _positionChanged = true;
                _prevPosition = Position;
            }
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                // On the first render the current Position becomes the baseline for later
                // comparisons.
                _prevPosition = Position;
            }

            // Teleport is attempted on each render until it succeeds, and never for Absolute
            // positioning.
            if (PositioningMode != SxDrawerPositioningMode.Absolute && !_teleported)
            {
                try
                {
                    if (_useGlobal)
                    {
                        await JSRuntime.InvokeVoidAsync("SxDrawerPortal.teleportToBody", _containerRef);
                    }
                    else
                    {
                        // The module is imported once and cached for all later calls and for
                        // disposal.
                        _jsModule ??= await JSRuntime.InvokeAsync<IJSObjectReference>(
                            "import", "./_content/BrinoRex.Blazor/js/sx-drawer.js");
                        await _jsModule.InvokeVoidAsync("teleportToBody", _containerRef);
                    }
                    _teleported = true;
                }
                catch
                {
                    // The first failure on the module path switches permanently to the global path
                    // and retries at once. If that also fails, _teleported stays false and the
                    // next render retries through the global path.
                    if (!_useGlobal)
                    {
                        _useGlobal = true;
                        _jsModule = null;
                        try
                        {
                            await JSRuntime.InvokeVoidAsync("SxDrawerPortal.teleportToBody", _containerRef);
                            _teleported = true;
                        }
                        catch { }
                    }
                }
            }

            // After a successful teleport, the current container class and style are pushed
            // through syncContainerAttrs on every render. Errors are swallowed.
            if (_teleported)
            {
                try
                {
                    var containerClass = GetContainerClass();
                    var containerStyle = GetContainerStyle();
                    if (_useGlobal)
                    {
                        await JSRuntime.InvokeVoidAsync("SxDrawerPortal.syncContainerAttrs",
                            _containerRef, containerClass, containerStyle);
                    }
                    else
                    {
                        // _jsModule is non-null here, because the module path sets _teleported
                        // only after the import succeeded.
                        await _jsModule!.InvokeVoidAsync("syncContainerAttrs",
                            _containerRef, containerClass, containerStyle);
                    }
                }
                catch { }
            }

            if (_positionChanged)
            {
                // Cleared before the call, so a failing reset is not retried on later renders.
                _positionChanged = false;
                try
                {
                    if (_useGlobal)
                    {
                        await JSRuntime.InvokeVoidAsync("SxDrawerPortal.resetPanelTransition", _containerRef);
                    }
                    else if (_jsModule != null)
                    {
                        await _jsModule.InvokeVoidAsync("resetPanelTransition", _containerRef);
                    }
                }
                catch { }
            }

            // Insets are refreshed on every render while in a shell and teleported. The layout
            // observer is registered only once.
            if (IsInAppShell && _teleported)
            {
                await UpdateShellInsetsAsync();

                if (!_observing)
                {
                    // One reference is created and reused across attempts. It is disposed in
                    // DisposeAsync.
                    _dotNetRef ??= DotNetObjectReference.Create(this);
                    try
                    {
                        if (_useGlobal)
                        {
                            await JSRuntime.InvokeVoidAsync("SxDrawerPortal.observeShellLayout",
                                _containerRef, _dotNetRef, nameof(HandleShellLayoutChange));
                        }
                        else
                        {
                            await _jsModule!.InvokeVoidAsync("observeShellLayout",
                                _containerRef, _dotNetRef, nameof(HandleShellLayoutChange));
                        }
                        // Set only after registration succeeds, so a failed attempt is retried on
                        // the next render.
                        _observing = true;
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Asks JavaScript for the shell insets. A null result keeps the previous offsets. On
        /// success it pushes the new class and style at once, so offsets apply without waiting for
        /// a render. Any exception is swallowed.
        /// </summary>
        private async Task UpdateShellInsetsAsync()
        {
            try
            {
                ShellInsets? insets;
                if (_useGlobal)
                {
                    insets = await JSRuntime.InvokeAsync<ShellInsets?>(
                        "SxDrawerPortal.calculateShellInsets");
                }
                else
                {
                    insets = await _jsModule!.InvokeAsync<ShellInsets?>(
                        "calculateShellInsets");
                }

                if (insets != null)
                {
                    _shellInsets = insets;
                    if (_teleported)
                    {
                        var containerClass = GetContainerClass();
                        var containerStyle = GetContainerStyle();
                        if (_useGlobal)
                        {
                            await JSRuntime.InvokeVoidAsync("SxDrawerPortal.syncContainerAttrs",
                                _containerRef, containerClass, containerStyle);
                        }
                        else
                        {
                            await _jsModule!.InvokeVoidAsync("syncContainerAttrs",
                                _containerRef, containerClass, containerStyle);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Invoked from JavaScript when the observed shell layout changes. InvokeAsync runs
        /// StateHasChanged on the renderer's dispatcher, because the callback may arrive outside
        /// it.
        /// </summary>
        [JSInvokable]
        public async Task HandleShellLayoutChange()
        {
            await UpdateShellInsetsAsync();
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Stops the observer before restoring the element and disposing the module. The .NET
        /// reference is released last, after JavaScript has been told to stop observing. Each step
        /// swallows its own errors so later steps still run.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (_observing)
            {
                try
                {
                    if (_useGlobal)
                    {
                        await JSRuntime.InvokeVoidAsync("SxDrawerPortal.unobserveShellLayout", _containerRef);
                    }
                    else
                    {
                        await _jsModule!.InvokeVoidAsync("unobserveShellLayout", _containerRef);
                    }
                }
                catch { }
            }

            if (_teleported)
            {
                try
                {
                    if (_useGlobal)
                    {
                        await JSRuntime.InvokeVoidAsync("SxDrawerPortal.restoreFromBody", _containerRef);
                    }
                    else
                    {
                        await _jsModule!.InvokeVoidAsync("restoreFromBody", _containerRef);
                    }
                }
                catch { }
            }

            if (_jsModule != null)
            {
                try { await _jsModule.DisposeAsync(); }
                catch { }
            }

            _dotNetRef?.Dispose();
        }

        /// <summary>
        /// Receives the JavaScript inset result. The values are used as pixel offsets for top,
        /// left, right and bottom.
        /// </summary>
        private sealed class ShellInsets
        {
            public double Top { get; set; }
            public double Left { get; set; }
            public double Right { get; set; }
            public double Bottom { get; set; }
        }
    }
}
