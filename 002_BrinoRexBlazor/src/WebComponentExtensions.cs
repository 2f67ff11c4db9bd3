/*
 * Registers five Blazor components as browser custom elements with sx- tag names, so plain HTML
 * can host them.
 */
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Components.WebComponents;
using BrinoRex.Blazor.Components.Extended;
using BrinoRex.Blazor.Components.Layout;

namespace BrinoRex.Blazor;

public static class WebComponentExtensions
{
    /// <summary>
    /// Call this at startup on the root component configuration; custom element names must contain
    /// a hyphen.
    /// </summary>
    public static void RegisterBrinoRexWebComponents(this IJSComponentConfiguration components)
    {
        components.RegisterCustomElement<SxButtonWC>("sx-button");
        components.RegisterCustomElement<SxIcon>("sx-icon");
        components.RegisterCustomElement<SxInput>("sx-input");
        components.RegisterCustomElement<SxSwitch>("sx-switch");
        components.RegisterCustomElement<SxCard>("sx-card");
    }
}
