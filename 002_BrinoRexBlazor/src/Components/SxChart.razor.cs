/*
 * Renders a wrapper div exposed as an image to assistive technology, plus an inner host div that a
 * JavaScript chart module draws into. BuildRenderTree captures an ElementReference to the host.
 * OnAfterRenderAsync runs once that element exists in the DOM; it imports the module and calls its
 * renderChart function with the host, OptionJson and Theme.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace BrinoRex.Blazor.Components
{
    /// <summary>
    /// Container that renders a chart from JSON options through a JavaScript module.
    /// </summary>
    public class SxChart : SxComponentBase
    {
        private const string ScopeAttribute = "brinorex-blazor";

        #region SxChart_Injections
        [Inject] private IJSRuntime JS { get; set; } = null!;
        #endregion SxChart_Injections

        #region SxChart_Bindings
        [Parameter] public string? OptionJson { get; set; }
        [Parameter] public string? Theme { get; set; }
        [Parameter] public string? AriaLabel { get; set; }
        #endregion SxChart_Bindings

        #region SxChart_Fields
        /// <summary>
        /// Filled by the reference capture during rendering; it only points at a real element after
        /// rendering completes, which is why the JS call is made in OnAfterRenderAsync.
        /// </summary>
        private ElementReference _containerRef;
        /// <summary>
        /// Holds the imported module once the first render has loaded it.
        /// </summary>
        private IJSObjectReference? _chartModule;
        #endregion SxChart_Fields

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "id", Id);
            builder.AddAttribute(2, "class", CombineClass("sx-chart-wrapper", IsDisabled ? "sx-is-disabled" : null));
            builder.AddAttribute(3, "style", Style);
            builder.AddAttribute(4, "title", Title);
            builder.AddAttribute(5, "role", "img");
            builder.AddAttribute(6, "aria-label", AriaLabel);
            builder.AddMultipleAttributes(7, AdditionalAttributes);
            builder.AddAttribute(8, ScopeAttribute);

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "sx-chart-host");
            // Hidden from assistive technology, so only the wrapper's img role and AriaLabel
            // describe the chart.
            builder.AddAttribute(11, "aria-hidden", "true");
            builder.AddAttribute(12, ScopeAttribute);
            builder.AddElementReferenceCapture(13, reference => _containerRef = reference);
            builder.CloseElement();

            builder.CloseElement();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Runs only on the first render and only if OptionJson is non-empty at that moment;
            // later renders never call the module again.
            if (firstRender && !string.IsNullOrEmpty(OptionJson))
            {
                // The path points at static assets served under this library's _content folder.
                var module = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/BrinoRex.Blazor/js/sx-charts.js");
                _chartModule = module;
                await _chartModule.InvokeVoidAsync("renderChart", _containerRef, OptionJson, Theme);
            }
        }
    }
}
