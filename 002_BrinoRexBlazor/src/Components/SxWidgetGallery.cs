/*
 * Renders a right-side drawer that lists the registry's widget definitions as buttons and reports
 * the clicked definition's id through OnPick. The drawer's visibility is driven by IsOpen and
 * IsOpenChanged. A missing or empty registry shows a localized empty message instead of the grid.
 * The component subscribes to the localizer's Changed event on init and unsubscribes in Dispose,
 * re-rendering when the locale changes.
 */
#pragma warning disable CS1591
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Desktop;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components
{
    /// <summary>
    /// Slide-over drawer that lists every widget currently registered in the
    /// shell's <see cref="ISxWidgetRegistry"/>. Clicking a tile fires
    /// <see cref="OnPick"/> with the picked definition id; the shell is
    /// responsible for adding the widget to the canvas and closing the drawer.
    /// </summary>
    public class SxWidgetGallery : SxComponentBase, IDisposable
    {
        /// <summary>Two-way flag controlling the drawer's visibility.</summary>
        [Parameter] public bool IsOpen { get; set; }
        /// <summary>
        /// Forwarded to the drawer so a close from inside it reaches the parent's two-way binding.
        /// </summary>
        [Parameter] public EventCallback<bool> IsOpenChanged { get; set; }

        /// <summary>Registry to enumerate.</summary>
        [Parameter] public ISxWidgetRegistry Registry { get; set; }

        /// <summary>Fires with the picked definition id. The shell handler
        /// is responsible for <c>AddWidget</c> + <c>SetDrawerOpen(false)</c>.</summary>
        [Parameter] public EventCallback<string> OnPick { get; set; }

        [Inject] private IBrinoRexLocalizer L { get; set; } = default!;

        /// <summary>
        /// A null Registry reads as an empty list, so it falls into the same empty-state branch as
        /// a registry with no definitions.
        /// </summary>
        private IReadOnlyList<SxWidgetDefinition> Definitions
            => Registry?.Definitions ?? Array.Empty<SxWidgetDefinition>();

        protected override void OnInitialized()
        {
            // Must be paired with the removal in Dispose, or the localizer keeps a reference to
            // this component after it leaves the page.
            L.Changed += OnLocaleChanged;
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<SxDrawer>(0);
            builder.AddComponentParameter(1, "IsOpen", IsOpen);
            builder.AddComponentParameter(2, "IsOpenChanged", EventCallback.Factory.Create<bool>(this, IsOpenChanged));
            builder.AddComponentParameter(3, "Position", DrawerPlacement.Right);
            builder.AddComponentParameter(4, "HeaderText", L["SxWidgetGallery.Title"]);
            builder.AddComponentParameter(5, "Width", "22rem");
            // Passed as a method group, so the grid is rebuilt from Definitions every time the
            // drawer renders its content.
            builder.AddAttribute(6, "ChildContent", (RenderFragment)RenderDrawerContent);
            builder.CloseComponent();
        }

        private void RenderDrawerContent(RenderTreeBuilder builder)
        {
            // The empty state returns early, so the grid markup is never emitted for zero
            // definitions.
            if (Definitions.Count == 0)
            {
                builder.OpenElement(7, "div");
                builder.AddAttribute(8, "class", "sx-widget-gallery__empty");
                builder.AddAttribute(9, "brinorex-blazor");
                builder.OpenComponent<SxTypography>(10);
                builder.AddComponentParameter(11, "Variant", TypographyVariant.Body);
                builder.AddAttribute(12, "ChildContent",
                    (RenderFragment)(content => content.AddContent(13, L["SxWidgetGallery.Empty"])));
                builder.CloseComponent();
                builder.CloseElement();
                return;
            }

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "sx-widget-gallery__grid");
            builder.AddAttribute(16, "brinorex-blazor");
            // Tiles carry no key, so on re-render Blazor matches them by position; reordering the
            // registry reuses elements in order.
            foreach (var entry in Definitions)
            {
                // For example, a localized "Add" and a DisplayName of "Clock" give the accessible
                // label "Add: Clock".
                var label = L["SxWidgetGallery.Add"] + ": " + entry.DisplayName;
                builder.OpenElement(17, "button");
                builder.AddAttribute(18, "type", "button");
                builder.AddAttribute(19, "class", "sx-widget-gallery__item");
                builder.AddAttribute(20, "aria-label", label);
                builder.AddAttribute(21, "data-sx-agent-label", label);
                builder.AddAttribute(22, "data-sx-widget-action", "add");
                builder.AddAttribute(23, "data-sx-widget-definition-id", entry.Id);
                builder.AddAttribute(24, "data-sx-widget-display-name", entry.DisplayName);
                builder.AddAttribute(25, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => Pick(entry.Id)));
                builder.AddAttribute(26, "brinorex-blazor");

                builder.OpenElement(27, "span");
                builder.AddAttribute(28, "class", "sx-widget-gallery__icon");
                builder.AddAttribute(29, "brinorex-blazor");
                builder.OpenComponent<SxIcon>(30);
                builder.AddComponentParameter(31, "Name",
                    string.IsNullOrEmpty(entry.Icon) ? "table-cells-large" : entry.Icon);
                builder.AddComponentParameter(32, "Size", IconSize.Size24);
                builder.CloseComponent();
                builder.CloseElement();

                builder.AddMarkupContent(33, "\n");

                builder.OpenElement(34, "span");
                builder.AddAttribute(35, "class", "sx-widget-gallery__text");
                builder.AddAttribute(36, "brinorex-blazor");
                builder.OpenElement(37, "span");
                builder.AddAttribute(38, "class", "sx-widget-gallery__name");
                builder.AddAttribute(39, "brinorex-blazor");
                builder.AddContent(40, entry.DisplayName);
                builder.CloseElement();
                if (!string.IsNullOrEmpty(entry.Description))
                {
                    builder.OpenElement(41, "span");
                    builder.AddAttribute(42, "class", "sx-widget-gallery__desc");
                    builder.AddAttribute(43, "brinorex-blazor");
                    builder.AddContent(44, entry.Description);
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
        }

        /// <summary>
        /// InvokeAsync dispatches the re-render onto the renderer's context, since Changed may be
        /// raised outside it.
        /// </summary>
        private void OnLocaleChanged() => InvokeAsync(StateHasChanged);

        private async Task Pick(string definitionId)
        {
            // With no handler attached, a click does nothing.
            if (!OnPick.HasDelegate) return;
            await OnPick.InvokeAsync(definitionId);
        }

        public void Dispose()
        {
            L.Changed -= OnLocaleChanged;
        }
    }
}
