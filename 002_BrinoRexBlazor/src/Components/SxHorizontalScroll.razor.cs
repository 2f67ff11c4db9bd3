/*
 * Renders a horizontally scrolling strip between two chevron buttons. Clicking a button calls
 * ScrollToPrevious or ScrollToNext, which pass a fixed signed distance, Speed and Easing to the JS
 * function sx_layout.scrollHorizontal, together with the captured inner content element. View
 * selects a modifier class. FlippersHiddenFromAtia decides whether the buttons are exposed to
 * assistive technology and keyboard focus.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System;
using System.Threading.Tasks;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// SxHorizontalScroll component.
/// </summary>
public class SxHorizontalScroll : SxComponentBase
{
    /// <summary>
    /// Filled by the reference capture when the content div renders; this is the element the JS
    /// call scrolls.
    /// </summary>
    private ElementReference _scrollContainer;

    [Inject] private IJSRuntime JS { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", Id);
        __builder.AddAttribute(2, "class", GetClass());
        __builder.AddAttribute(3, "style", GetStyle());
        __builder.AddAttribute(4, "title", Title);
        __builder.AddMultipleAttributes(5, AdditionalAttributes);
        __builder.AddAttribute(6, "brinorex-blazor");
        __builder.OpenElement(7, "button");
        __builder.AddAttribute(8, "type", "button");
        __builder.AddAttribute(9, "class", "sx-scroll-flipper sx-flipper-prev");
        // Created with this component as receiver, so the component re-renders after the click
        // handler completes.
        __builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ScrollToPrevious));
        // A null value leaves aria-hidden off entirely, so the buttons are hidden only when the
        // flag is set. In that same case tabindex -1 keeps them out of the tab order; otherwise 0
        // keeps them in it.
        __builder.AddAttribute(11, "aria-hidden", FlippersHiddenFromAtia ? "true" : null);
        __builder.AddAttribute(12, "tabindex", FlippersHiddenFromAtia ? "-1" : "0");
        __builder.AddAttribute(13, "brinorex-blazor");
        __builder.OpenComponent<SxIcon>(14);
        __builder.AddComponentParameter(15, "Name", "chevron-left");
        // The two icons' color keys differ only in the final "previous" or "next" argument.
        __builder.AddComponentParameter(16, "ColorKey", SxIconColorKey.From(Title, Id, View, "previous"));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(17, "\n    \n    ");
        __builder.OpenElement(18, "div");
        __builder.AddAttribute(19, "class", "sx-scroll-content");
        __builder.AddAttribute(20, "brinorex-blazor");
        // The reference only becomes usable once this div has rendered, which is always before a
        // button can be clicked.
        __builder.AddElementReferenceCapture(21, __value => _scrollContainer = __value);
        __builder.AddContent(22, ChildContent);
        __builder.CloseElement();
        __builder.AddMarkupContent(23, "\n\n    ");
        __builder.OpenElement(24, "button");
        __builder.AddAttribute(25, "type", "button");
        __builder.AddAttribute(26, "class", "sx-scroll-flipper sx-flipper-next");
        __builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ScrollToNext));
        __builder.AddAttribute(28, "aria-hidden", FlippersHiddenFromAtia ? "true" : null);
        __builder.AddAttribute(29, "tabindex", FlippersHiddenFromAtia ? "-1" : "0");
        __builder.AddAttribute(30, "brinorex-blazor");
        __builder.OpenComponent<SxIcon>(31);
        __builder.AddComponentParameter(32, "Name", "chevron-right");
        __builder.AddComponentParameter(33, "ColorKey", SxIconColorKey.From(Title, Id, View, "next"));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// Gets or sets the ChildContent of the component.
    /// </summary>

    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Gets or sets the Easing of the component.
    /// </summary>

    [Parameter] public ScrollEasing Easing { get; set; }

    /// <summary>
    /// Gets or sets the scroll speed in milliseconds. Default is 600ms.
    /// </summary>
    [Parameter] public int Speed { get; set; } = 600;

    /// <summary>
    /// Gets or sets the View of the component.
    /// </summary>
    [Parameter] public HorizontalScrollView View { get; set; }

    /// <summary>
    /// Gets or sets whether the scroll flippers should be hidden from assistive technologies.
    /// </summary>
    [Parameter] public bool FlippersHiddenFromAtia { get; set; }

    private string GetClass()
    {
        // The View member name is lower-cased, so each view maps to its own "sx-scroll--" modifier
        // class.
        var classes = new[]
        {
            "sx-horizontal-scroll",
            $"sx-scroll--{View.ToString().ToLower()}"
        };

        return CombineClass(classes);
    }

    private string GetStyle()
    {
        // No inline style of its own is supplied; the result rests entirely on CombineStyle.
        var styles = new string[] { };

        return CombineStyle(styles);
    }

    /// <summary>
    /// Scrolls the content to the left by a fixed distance.
    /// </summary>
    public async Task ScrollToPrevious()
    {
        // A negative distance moves left; both directions use the same magnitude of 300.
        await ScrollHorizontal(-300);
    }

    /// <summary>
    /// Scrolls the content to the right by a fixed distance.
    /// </summary>
    public async Task ScrollToNext()
    {
        await ScrollHorizontal(300);
    }

    private async Task ScrollHorizontal(int distance)
    {
        // Every exception from the interop call is swallowed, so a failed scroll leaves the
        // content where it was and the click raises nothing.
        try
        {
            // Easing is sent as its integer value, so the script must number the easings the same
            // way. Speed is the duration in milliseconds.
            await JS.InvokeVoidAsync("sx_layout.scrollHorizontal",
                _scrollContainer,
                distance,
                Speed,
                (int)Easing);
        }
        catch (Exception)
        {
            // Handle scroll errors silently
        }
    }
}
