/*
 * Shows a widget definition's preview in a centered modal over a backdrop, but only while IsOpen
 * is true and Definition is set. The body shows the definition's RenderPeek output, or its Render
 * output when RenderPeek is null. After each render, a JS interaction is attached to the dialog
 * element and tracked by a key built from the definition id and the instance id. It is re-attached
 * when that key changes and torn down when the modal closes. Closing only raises
 * IsOpenChanged(false); the parent must clear IsOpen. Disposal unsubscribes from locale changes
 * and releases the interaction and the JS module, ignoring disconnection errors.
 */
#pragma warning disable CS1591
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using BrinoRex.Blazor.Desktop;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components
{
    /// <summary>
    /// Centered widget preview. Renders the definition's <c>RenderPeek</c>
    /// delegate (or falls back to the full <c>Render</c>) inside a centered
    /// modal with backdrop.
    /// </summary>
    public class SxWidgetPeek : SxComponentBase, IAsyncDisposable
    {
        /// <summary>Two-way flag controlling the modal's visibility.</summary>
        [Parameter] public bool IsOpen { get; set; }
        [Parameter] public EventCallback<bool> IsOpenChanged { get; set; }

        /// <summary>Widget type being previewed.</summary>
        [Parameter] public SxWidgetDefinition Definition { get; set; }

        /// <summary>Desktop instance id (if this preview belongs to a pinned widget).</summary>
        [Parameter] public string InstanceId { get; set; }

        /// <summary>Instance settings for widgets that need host-provided configuration.</summary>
        [Parameter] public IReadOnlyDictionary<string, string> Settings { get; set; }

        [Inject] private IJSRuntime JS { get; set; } = default!;
        [Inject] private IServiceProvider Services { get; set; } = default!;
        [Inject] private NavigationManager Nav { get; set; } = default!;
        [Inject] private IBrinoRexLocalizer L { get; set; } = default!;

        /// <summary>
        /// Filled by the element reference capture during render, so it is only usable in
        /// OnAfterRenderAsync.
        /// </summary>
        private ElementReference _peekRef;
        /// <summary>
        /// Imported lazily on the first attach and reused for later attachments until disposal.
        /// </summary>
        private IJSObjectReference? _module;
        private IJSObjectReference? _interaction;
        /// <summary>
        /// Key of the definition and instance the current _interaction belongs to; it is null
        /// whenever _interaction is null.
        /// </summary>
        private string? _attachedKey;

        protected override void OnInitialized()
        {
            L.Changed += OnLocaleChanged;
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Runs after every render, so closing the modal or clearing Definition tears down any
            // live interaction.
            if (!IsOpen || Definition is null)
            {
                await DisposeInteractionAsync();
                return;
            }

            // For example, Id "clock" with InstanceId "w1" gives "clock:w1", and a null InstanceId
            // gives "clock:".
            var key = Definition.Id + ":" + InstanceId;
            // When the same key is already attached, re-renders such as a locale change skip
            // re-attaching.
            if (_interaction is not null && string.Equals(_attachedKey, key, StringComparison.Ordinal))
                return;

            // If import or attach fails, _interaction stays null with no key, so the next render
            // tries again.
            try
            {
                // Releases the interaction for the previous key before attaching to the newly
                // rendered dialog.
                await DisposeInteractionAsync();
                _module ??= await JS.InvokeAsync<IJSObjectReference>(
                    "import", "./_content/BrinoRex.Blazor/js/sx-widget-peek.js");
                _interaction = await _module.InvokeAsync<IJSObjectReference>("attach", _peekRef);
                _attachedKey = key;
            }
            catch (JSDisconnectedException) { }
            catch (JSException) { }
            catch (InvalidOperationException) { }
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // When closed or when there is no definition, nothing is rendered, and _peekRef keeps
            // its last captured value.
            if (IsOpen && Definition is not null)
            {
                var title = Definition.GetDisplayName(L);

                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "sx-widget-peek__backdrop");
                builder.AddAttribute(2, "role", "presentation");
                // A click on the backdrop closes the modal.
                builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
                builder.AddAttribute(4, "brinorex-blazor");

                builder.OpenElement(5, "div");
                builder.AddAttribute(6, "class", "sx-widget-peek");
                builder.AddAttribute(7, "role", "dialog");
                builder.AddAttribute(8, "aria-modal", "true");
                builder.AddAttribute(9, "aria-label", title);
                // Clicks inside the dialog stop here, so they never reach the backdrop's close
                // handler.
                builder.AddEventStopPropagationAttribute(10, "onclick", true);
                builder.AddAttribute(11, "brinorex-blazor");
                builder.AddElementReferenceCapture(12, value => _peekRef = value);

                builder.OpenElement(13, "div");
                builder.AddAttribute(14, "class", "sx-widget-peek__bar");
                builder.AddAttribute(15, "brinorex-blazor");

                builder.OpenElement(16, "div");
                builder.AddAttribute(17, "class", "sx-widget-peek__heading");
                builder.AddAttribute(18, "brinorex-blazor");
                // The heading icon is skipped when Icon is null, empty or whitespace.
                if (!string.IsNullOrWhiteSpace(Definition.Icon))
                {
                    builder.OpenComponent<SxIcon>(19);
                    builder.AddComponentParameter(20, "Name", Definition.Icon);
                    builder.AddComponentParameter(21, "Size", IconSize.Size16);
                    builder.AddComponentParameter(22, "Class", "sx-widget-peek__heading-icon");
                    builder.CloseComponent();
                }
                builder.OpenComponent<SxTypography>(23);
                builder.AddComponentParameter(24, "Variant", TypographyVariant.Title);
                builder.AddComponentParameter(25, "Class", "sx-widget-peek__title");
                builder.AddAttribute(26, "ChildContent", (RenderFragment)(content => content.AddContent(27, title)));
                builder.CloseComponent();
                builder.CloseElement();

                builder.AddMarkupContent(28, "\n");

                builder.OpenElement(29, "div");
                builder.AddAttribute(30, "class", "sx-widget-peek__actions");
                builder.AddAttribute(31, "brinorex-blazor");
                // The full-page button appears only when a route is set.
                if (!string.IsNullOrEmpty(Definition.FullPageRoute))
                {
                    builder.OpenComponent<SxButton>(32);
                    builder.AddComponentParameter(33, "Appearance", ButtonAppearance.Accent);
                    builder.AddComponentParameter(34, "Shape", ButtonShape.Rounded);
                    builder.AddComponentParameter(35, "Size", ControlSize.Small);
                    builder.AddComponentParameter(36, "IconStart", "arrow-up-right-from-square");
                    builder.AddComponentParameter(37, "OnClick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, OpenFullPageAsync));
                    builder.AddAttribute(38, "ChildContent",
                        (RenderFragment)(content => content.AddContent(39, L["SxWidgetPeek.OpenFullPage"])));
                    builder.CloseComponent();
                }
                builder.OpenComponent<SxButton>(40);
                builder.AddComponentParameter(41, "Appearance", ButtonAppearance.Stealth);
                builder.AddComponentParameter(42, "Shape", ButtonShape.Circular);
                builder.AddComponentParameter(43, "Size", ControlSize.Small);
                builder.AddComponentParameter(44, "IconStart", "xmark");
                builder.AddComponentParameter(45, "IconOnly", true);
                builder.AddComponentParameter(46, "AriaLabel", L["SxDesktop.ClosePreview"]);
                builder.AddComponentParameter(47, "Title", L["SxDesktop.ClosePreview"]);
                builder.AddComponentParameter(48, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
                builder.CloseComponent();
                builder.CloseElement();

                builder.CloseElement();

                builder.AddMarkupContent(49, "\n");

                builder.OpenElement(50, "div");
                builder.AddAttribute(51, "class", "sx-widget-peek__body");
                builder.AddAttribute(52, "brinorex-blazor");
                // InstanceId when this definition was opened from a pinned
                // widget; empty when peeking a picker entry.
                var peekCtx = new WidgetInstanceContext(
                    InstanceId ?? string.Empty,
                    Definition.ExpandedSize,
                    Settings);
                // The preview is rendered at the definition's ExpandedSize with the given
                // Settings, whichever delegate is chosen.
                builder.AddContent(53, (Definition.RenderPeek ?? Definition.Render).Invoke(peekCtx));
                builder.CloseElement();

                builder.AddMarkupContent(54,
                    "\n<span class=\"sx-widget-peek__resize-handle\" aria-hidden=\"true\" brinorex-blazor></span>");

                builder.CloseElement();
                builder.CloseElement();
            }
        }

        private void OnLocaleChanged() => InvokeAsync(StateHasChanged);

        private async Task CloseAsync()
        {
            // With no handler, close is a no-op, because the component never changes IsOpen
            // itself.
            if (IsOpenChanged.HasDelegate)
                await IsOpenChanged.InvokeAsync(false);
        }

        private async Task OpenFullPageAsync()
        {
            // The route is read before closing, since the parent may clear Definition in response
            // to the close.
            var route = Definition?.FullPageRoute;
            await CloseAsync();
            // The modal still closes even when there is no route to follow.
            if (string.IsNullOrEmpty(route)) return;
            // Prefer the app's ISxNavigationService when one is registered.
            // Fall back to bare NavigationManager otherwise.
            var shell = Services.GetService(typeof(BrinoRex.Blazor.Services.ISxNavigationService))
                         as BrinoRex.Blazor.Services.ISxNavigationService;
            if (shell is not null)
                await shell.NavigateToAsync(route);
            else
                Nav.NavigateTo(route);
        }

        private async ValueTask DisposeInteractionAsync()
        {
            // Nothing is attached, so there is nothing to release.
            if (_interaction is null) return;
            try
            {
                await _interaction.InvokeVoidAsync("dispose");
            }
            catch (JSDisconnectedException) { }
            catch (JSException) { }
            catch (InvalidOperationException) { }
            finally
            {
                // The state is cleared in finally, so a failed JS dispose still leaves the
                // component ready for a fresh attach.
                _interaction = null;
                _attachedKey = null;
            }
        }

        public async ValueTask DisposeAsync()
        {
            // Unsubscribes first so a late locale change cannot schedule a render on a disposed
            // component.
            L.Changed -= OnLocaleChanged;
            await DisposeInteractionAsync();
            // The module exists only if an attach was attempted at least once.
            if (_module is not null)
            {
                try { await _module.DisposeAsync(); }
                catch (JSDisconnectedException) { }
                catch (JSException) { }
                catch (InvalidOperationException) { }
            }
        }
    }
}
