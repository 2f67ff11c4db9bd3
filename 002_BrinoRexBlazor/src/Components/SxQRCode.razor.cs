/*
 * Renders an accessible wrapper and an empty inner container, then draws the QR code into that
 * container after rendering, through the JavaScript function sx_layout.generateQRCode. The wrapper
 * is exposed as an image labelled by AriaLabel or, failing that, by Value. The inner container is
 * hidden from assistive technology. Size and both colours are set as CSS custom properties on the
 * wrapper and also passed as arguments to the script.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Options;
using Microsoft.JSInterop;
using BrinoRex.Blazor.Components;



namespace BrinoRex.Blazor.Components;

public class SxQRCode : SxComponentBase
{
    [Parameter]
    public string Value { get; set; } = "";

    [Parameter]
    public string? AriaLabel { get; set; }

    [Parameter]
    public int Size { get; set; } = 128;

    [Parameter]
    public string BackgroundColor { get; set; } = "#ffffff";

    [Parameter]
    public string ForegroundColor { get; set; } = "#000000";

    [Inject]
    private IJSRuntime JSRuntime { get; set; } = default!;

    private ElementReference _container;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", CombineClass("sx-qrcode-wrapper", IsDisabled ? "sx-is-disabled" : null));
        builder.AddAttribute(3, "style", GetHostStyle());
        builder.AddAttribute(4, "title", Title);
        builder.AddAttribute(5, "role", "img");
        builder.AddAttribute(6, "aria-label", AriaLabel ?? Value);
        builder.AddMultipleAttributes(7, AdditionalAttributes);

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "sx-qrcode-container");
        builder.AddAttribute(10, "aria-hidden", "true");
        // OnAfterRenderAsync hands this captured reference to the script, so the container has to
        // exist in the render tree before that call.
        builder.AddElementReferenceCapture(11, reference => _container = reference);
        builder.CloseElement();

        builder.CloseElement();
    }

    private string GetHostStyle() => CombineStyle(
        $"--sx-qrcode-size: {Size}px",
        $"--sx-qrcode-bg: {BackgroundColor}",
        $"--sx-qrcode-fg: {ForegroundColor}",
        Style
    );

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs after every render, not just the first, so changes to Value, Size or the colours
        // are drawn again. An empty Value makes no script call at all.
        if (!string.IsNullOrEmpty(Value))
        {
            await JSRuntime.InvokeVoidAsync("sx_layout.generateQRCode", _container, Value, Size, ForegroundColor, BackgroundColor);
        }
    }
}
