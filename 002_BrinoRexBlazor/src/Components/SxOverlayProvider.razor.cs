/*
 * Renders the overlay stack held by IOverlayService. It reads the active overlays on
 * initialization, re-reads them on every StackChanged event, and unsubscribes in Dispose. Each
 * overlay gets a container carrying its z-index, an optional backdrop that can dismiss it, and its
 * content.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BrinoRex.Blazor.Components;

public class SxOverlayProvider : ComponentBase, IDisposable
{
    [Inject]
    private BrinoRex.Blazor.Services.IOverlayService OverlayService { get; set; } = default!;

    /// <summary>
    /// This snapshot is replaced as a whole whenever the stack changes, never edited in place.
    /// </summary>
    private IReadOnlyList<BrinoRex.Blazor.Services.OverlayRequest> _overlays = Array.Empty<BrinoRex.Blazor.Services.OverlayRequest>();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        foreach (var overlay in _overlays)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "sx-overlay-container");
            builder.AddAttribute(2, "style", $"z-index: {overlay.ZIndex};");
            builder.AddAttribute(3, "brinorex-blazor");
            // Keying by overlay id keeps each overlay's DOM and child components tied to the same
            // request when others are added or removed.
            builder.SetKey(overlay.Id);

            if (overlay.HasBackdrop)
            {
                builder.OpenElement(4, "div");
                builder.AddAttribute(5, "class", "sx-overlay-backdrop");
                // The lambda captures this iteration's overlay, so each backdrop dismisses only
                // its own request.
                builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnBackdropClick(overlay)));
                builder.AddAttribute(7, "brinorex-blazor");
                if (overlay.Backdrop != null)
                {
                    builder.AddContent(8, overlay.Backdrop);
                }
                builder.CloseElement();
            }

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "sx-overlay-content");
            builder.AddAttribute(11, "brinorex-blazor");
            builder.AddContent(12, overlay.Content);
            builder.CloseElement();

            builder.CloseElement();
        }
    }

    protected override void OnInitialized()
    {
        OverlayService.StackChanged += OnStackChanged;
        _overlays = OverlayService.GetActiveOverlays();
    }

    private void OnStackChanged()
    {
        // StackChanged may be raised outside the renderer's context, so the re-read and re-render
        // are dispatched through InvokeAsync.
        InvokeAsync(() =>
        {
            _overlays = OverlayService.GetActiveOverlays();
            StateHasChanged();
        });
    }

    private void OnBackdropClick(BrinoRex.Blazor.Services.OverlayRequest overlay)
    {
        // When CloseOnBackdropClick is false, a backdrop click is ignored.
        if (overlay.CloseOnBackdropClick)
        {
            OverlayService.DismissOverlay(overlay.Id);
        }
    }

    public void Dispose()
    {
        // Unsubscribing stops the service from calling this component after it has been disposed.
        OverlayService.StackChanged -= OnStackChanged;
    }
}
