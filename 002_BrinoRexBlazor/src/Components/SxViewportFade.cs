/*
 * Wraps child content in a div and lays an overlay of edge spans on top of it to draw fades on the
 * chosen sides. The Edges flags decide which spans and modifier classes appear, and the Strength,
 * Size and SurfaceColor parameters become a class and CSS variables. When AutoDetect is on, the
 * component imports a JavaScript module after rendering and attaches it to the root element. It
 * does this once per instance. On disposal it detaches and releases the module.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using BrinoRex.Blazor.Models;

namespace BrinoRex.Blazor.Components;

public class SxViewportFade : SxComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = default!;

    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public SxViewportFadeEdges Edges { get; set; } = SxViewportFadeEdges.All;
    [Parameter] public SxViewportFadeStrength Strength { get; set; }
    [Parameter] public string? Size { get; set; }
    [Parameter] public string? SurfaceColor { get; set; }
    [Parameter] public bool WrapContent { get; set; } = true;
    [Parameter] public bool AutoDetect { get; set; } = true;

    /// <summary>
    /// Set through the element reference capture during rendering. It is used by both the attach
    /// call and the detach call.
    /// </summary>
    private ElementReference _rootRef;
    private IJSObjectReference? _module;
    /// <summary>
    /// Stops the module from being attached again on later renders. It stays false after a failed
    /// attempt, so the next render tries again.
    /// </summary>
    private bool _attached;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", GetClass());
        builder.AddAttribute(3, "style", GetFadeStyle());
        builder.AddAttribute(4, "title", Title);
        builder.AddMultipleAttributes(5, AdditionalAttributes);
        builder.AddAttribute(6, "brinorex-blazor");
        builder.AddElementReferenceCapture(7, value => _rootRef = value);

        if (WrapContent)
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "sx-viewport-fade__content");
            builder.AddAttribute(10, "brinorex-blazor");
            builder.AddContent(11, ChildContent);
            builder.CloseElement();
        }
        else
        {
            builder.AddContent(12, ChildContent);
        }

        // With Edges set to None, no overlay is rendered. OnAfterRenderAsync also skips attaching
        // in that case.
        if (Edges != SxViewportFadeEdges.None)
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "sx-viewport-fade__overlay");
            builder.AddAttribute(15, "aria-hidden", "true");
            builder.AddAttribute(16, "brinorex-blazor");
            // Each flag is checked on its own, so a combined value such as Top | Bottom renders
            // two edge spans.
            if (Edges.HasFlag(SxViewportFadeEdges.Top))
                builder.AddMarkupContent(17, "<span class=\"sx-viewport-fade__edge sx-viewport-fade__edge--top\" brinorex-blazor></span>");
            if (Edges.HasFlag(SxViewportFadeEdges.Right))
                builder.AddMarkupContent(18, "<span class=\"sx-viewport-fade__edge sx-viewport-fade__edge--right\" brinorex-blazor></span>");
            if (Edges.HasFlag(SxViewportFadeEdges.Bottom))
                builder.AddMarkupContent(19, "<span class=\"sx-viewport-fade__edge sx-viewport-fade__edge--bottom\" brinorex-blazor></span>");
            if (Edges.HasFlag(SxViewportFadeEdges.Left))
                builder.AddMarkupContent(20, "<span class=\"sx-viewport-fade__edge sx-viewport-fade__edge--left\" brinorex-blazor></span>");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Class names come from lowercased enum names, and each edge flag that is set adds its own
    /// modifier.
    /// </summary>
    private string GetClass() => CombineClass(
        "sx-viewport-fade",
        $"sx-viewport-fade--{Strength.ToString().ToLowerInvariant()}",
        AutoDetect ? "sx-viewport-fade--auto" : null,
        Edges.HasFlag(SxViewportFadeEdges.Top) ? "sx-viewport-fade--top" : null,
        Edges.HasFlag(SxViewportFadeEdges.Right) ? "sx-viewport-fade--right" : null,
        Edges.HasFlag(SxViewportFadeEdges.Bottom) ? "sx-viewport-fade--bottom" : null,
        Edges.HasFlag(SxViewportFadeEdges.Left) ? "sx-viewport-fade--left" : null);

    /// <summary>
    /// Falls back to default CSS variables when no value is given. For example, Size "24px" gives
    /// "--sx-viewport-fade-size: 24px".
    /// </summary>
    private string GetFadeStyle() => CombineStyle(
        $"--sx-viewport-fade-size: {Size ?? "var(--sx-viewport-fade-size-default)"}",
        $"--sx-viewport-fade-source-color: {SurfaceColor ?? "var(--sx-viewport-fade-source-color-default)"}");

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Does nothing when detection is off, when there are no edges, or when the module is
        // already attached. These checks run on every render, not only the first.
        if (!AutoDetect || Edges == SxViewportFadeEdges.None || _attached)
            return;

        try
        {
            // The module is imported only once, and the reference is reused if a later attach
            // attempt follows a failure.
            _module ??= await JS.InvokeAsync<IJSObjectReference>(
                "import", "./_content/BrinoRex.Blazor/js/sx-viewport-fade.js");
            // Any exception from the import or from attach is caught and ignored, so rendering
            // continues without auto-detection.
            await _module.InvokeVoidAsync("attach", _rootRef);
            _attached = true;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Skipped when the import never succeeded. Detach runs only if attach succeeded. Failures
    /// during cleanup are swallowed, so disposal does not throw from these calls.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_module is null)
            return;

        try
        {
            if (_attached)
                await _module.InvokeVoidAsync("detach", _rootRef);
            await _module.DisposeAsync();
        }
        catch (Exception)
        {
        }
    }
}
