/*
 * Renders a mock browser frame with a toolbar and a content area. The toolbar holds back, forward
 * and refresh buttons, an address input bound to Url, and a menu button. The content area shows
 * Url in an iframe, or an icon and a fixed paragraph when Url is null or empty. Editing the
 * address writes the new value into Url. Because the callback's receiver is this component, the
 * re-render that follows points the iframe at the new address.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BrinoRex.Blazor.Components;

public class SxBrowser : ComponentBase
{
    /// <summary>
    /// Marker attribute placed without a value on each element built through the builder. The raw
    /// paragraph markup writes it inline instead.
    /// </summary>
    private const string ScopeAttribute = "brinorex-blazor";

    [Parameter] public string? Class { get; set; }
    [Parameter] public string? Style { get; set; }
    /// <summary>
    /// This value drives both the input's Value and the iframe src. Its default is non-empty, so
    /// the iframe branch renders until the address is cleared.
    /// </summary>
    [Parameter] public string Url { get; set; } = "https://www.bing.com";

    private void Back() { }
    private void Forward() { }
    private void Refresh() { }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // This is plain concatenation, so a null Class leaves a trailing space, giving "sx-browser
        // ".
        builder.AddAttribute(1, "class", "sx-browser " + Class);
        builder.AddAttribute(2, "style", Style);
        builder.AddAttribute(3, ScopeAttribute);

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "sx-browser-toolbar");
        builder.AddAttribute(6, ScopeAttribute);

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "sx-browser-nav");
        builder.AddAttribute(9, ScopeAttribute);

        builder.OpenComponent<SxButton>(10);
        builder.AddComponentParameter(11, "Appearance", ButtonAppearance.Stealth);
        builder.AddComponentParameter(12, "IconStart", "arrow-left");
        // Each toolbar button gets an EventCallback bound to this component, so a click is
        // followed by a re-render of SxBrowser.
        builder.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Back));
        builder.CloseComponent();
        // Literal newline-and-space text nodes put whitespace between the sibling buttons in the
        // DOM.
        builder.AddMarkupContent(14, "\n            ");

        builder.OpenComponent<SxButton>(15);
        builder.AddComponentParameter(16, "Appearance", ButtonAppearance.Stealth);
        builder.AddComponentParameter(17, "IconStart", "arrow-right");
        builder.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Forward));
        builder.CloseComponent();
        builder.AddMarkupContent(19, "\n            ");

        builder.OpenComponent<SxButton>(20);
        builder.AddComponentParameter(21, "Appearance", ButtonAppearance.Stealth);
        builder.AddComponentParameter(22, "IconStart", "rotate");
        builder.AddComponentParameter(23, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Refresh));
        builder.CloseComponent();

        builder.CloseElement();
        builder.AddMarkupContent(24, "\n        ");

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "sx-browser-address");
        builder.AddAttribute(27, ScopeAttribute);
        builder.OpenComponent<SxInput>(28);
        builder.AddComponentParameter(29, "IconStart", "lock");
        builder.AddComponentParameter(30, "Class", "sx-address-input");
        builder.AddComponentParameter(31, "Value", Url);
        // Assigning Url is enough here. An EventCallback whose receiver is this component
        // re-renders it after the handler runs, so both the input Value and the iframe src pick up
        // the new address.
        builder.AddComponentParameter(32, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => { Url = value; }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(33, "\n        ");

        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "sx-browser-menu");
        builder.AddAttribute(36, ScopeAttribute);
        builder.OpenComponent<SxButton>(37);
        builder.AddComponentParameter(38, "Appearance", ButtonAppearance.Stealth);
        builder.AddComponentParameter(39, "IconStart", "ellipsis-vertical");
        // No OnClick is passed, so this button raises nothing in SxBrowser.
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(40, "\n    ");

        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "sx-browser-content");
        builder.AddAttribute(43, ScopeAttribute);
        // Both null and empty Url take the placeholder branch.
        if (!string.IsNullOrEmpty(Url))
        {
            builder.OpenElement(44, "iframe");
            // The address text goes to src exactly as typed or as set by the parent.
            builder.AddAttribute(45, "src", Url);
            builder.AddAttribute(46, "class", "sx-browser-iframe");
            builder.AddAttribute(47, ScopeAttribute);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "sx-browser-empty");
            builder.AddAttribute(50, ScopeAttribute);
            builder.OpenComponent<SxIcon>(51);
            builder.AddComponentParameter(52, "Name", "globe");
            // Regular: Font Awesome Free has no Light style, so a Light icon drew nothing.
            builder.AddComponentParameter(53, "IconStyle", IconStyle.Regular);
            // ColorKey receives the current Url together with a fixed tag.
            builder.AddComponentParameter(54, "ColorKey", SxIconColorKey.From(new object?[] { Url, "browser.empty" }));
            builder.CloseComponent();
            builder.AddMarkupContent(55, "\n                ");
            // Raw markup doesn't go through AddAttribute, so the brinorex-blazor marker is written
            // into the string to match the other elements.
            builder.AddMarkupContent(56, "<p brinorex-blazor>请输入网址</p>");
            builder.CloseElement();
        }
        builder.CloseElement();

        // Closes the outer sx-browser div opened at the top.
        builder.CloseElement();
    }
}
