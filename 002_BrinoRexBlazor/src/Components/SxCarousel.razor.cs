/*
 * Shows one item at a time from a list, with previous and next buttons and a row of dot buttons
 * for jumping to any slide. BuildRenderTree clamps ActiveIndex into range to pick the current
 * item. It renders that item through ItemTemplate when one is given and through RenderDefaultItem
 * otherwise; an empty list shows a localized empty message. Previous, Next and every dot click go
 * through SetActive, which stores the new index and raises ActiveIndexChanged so a parent can bind
 * ActiveIndex two ways. Labels come from the injected localizer unless AriaLabel overrides the
 * root label.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Models;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components
{
    public class SxCarousel : SxComponentBase
    {
        private const string ScopeAttribute = "brinorex-blazor";

        /// <summary>
        /// A null list is treated as empty everywhere through EffectiveItems.
        /// </summary>
        [Parameter] public IReadOnlyList<SxCarouselItem>? Items { get; set; }
        [Parameter] public RenderFragment<SxCarouselItem>? ItemTemplate { get; set; }
        /// <summary>
        /// Zero-based. Out-of-range values are clamped when the current item is chosen, not
        /// rejected.
        /// </summary>
        [Parameter] public int ActiveIndex { get; set; }
        [Parameter] public EventCallback<int> ActiveIndexChanged { get; set; }
        [Parameter] public string? AriaLabel { get; set; }
        [Inject] private IBrinoRexLocalizer L { get; set; } = null!;

        private IReadOnlyList<SxCarouselItem> EffectiveItems => Items ?? Array.Empty<SxCarouselItem>();
        private string EffectiveAriaLabel => AriaLabel ?? L["Carousel.Label"];
        private string GetRootClass() => CombineClass("sx-carousel", IsDisabled ? "sx-is-disabled" : null);

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            var items = EffectiveItems;
            // Example: with 3 items, ActiveIndex 7 shows items[2] and -1 shows items[0]; with no
            // items, current stays null.
            var current = items.Count == 0 ? null : items[Math.Clamp(ActiveIndex, 0, items.Count - 1)];

            builder.OpenElement(0, "section");
            builder.AddAttribute(1, "id", Id);
            builder.AddAttribute(2, "class", GetRootClass());
            builder.AddAttribute(3, "style", CombineStyle());
            builder.AddAttribute(4, "title", Title);
            builder.AddAttribute(5, "aria-label", EffectiveAriaLabel);
            builder.AddMultipleAttributes(6, AdditionalAttributes);
            builder.AddAttribute(7, ScopeAttribute);

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "sx-carousel__viewport");
            builder.AddAttribute(10, ScopeAttribute);
            // The empty message takes precedence, so ItemTemplate is never called with null.
            if (current == null)
            {
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "sx-carousel__empty");
                builder.AddAttribute(13, ScopeAttribute);
                builder.AddContent(14, L["Carousel.Empty"]);
                builder.CloseElement();
            }
            else if (ItemTemplate != null)
            {
                builder.AddContent(15, ItemTemplate(current));
            }
            else
            {
                RenderDefaultItem(builder, current);
            }
            builder.CloseElement();

            // Controls appear only for two or more items; with zero or one item only the viewport
            // is rendered.
            if (items.Count > 1)
            {
                RenderControls(builder, items.Count);
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Renders the image only if ImageUrl is non-blank and the icon only if Icon is non-blank.
        /// The title heading is always rendered, and the description paragraph only when the
        /// description is non-blank.
        /// </summary>
        private void RenderDefaultItem(RenderTreeBuilder builder, SxCarouselItem item)
        {
            builder.OpenElement(16, "article");
            builder.AddAttribute(17, "class", "sx-carousel__item");
            builder.AddAttribute(18, ScopeAttribute);

            if (!string.IsNullOrWhiteSpace(item.ImageUrl))
            {
                builder.OpenElement(19, "img");
                builder.AddAttribute(20, "class", "sx-carousel__image");
                builder.AddAttribute(21, "src", item.ImageUrl);
                builder.AddAttribute(22, "alt");
                builder.AddAttribute(23, ScopeAttribute);
                builder.CloseElement();
            }

            if (!string.IsNullOrWhiteSpace(item.Icon))
            {
                builder.OpenComponent<SxIcon>(24);
                builder.AddComponentParameter(25, "Name", item.Icon);
                builder.AddComponentParameter(26, "Class", "sx-carousel__icon");
                builder.AddComponentParameter(27, "ColorKey", SxIconColorKey.From(item.Title, item.Icon));
                builder.CloseComponent();
            }

            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "sx-carousel__copy");
            builder.AddAttribute(30, ScopeAttribute);
            builder.OpenElement(31, "h3");
            builder.AddAttribute(32, ScopeAttribute);
            builder.AddContent(33, item.Title);
            builder.CloseElement();
            if (!string.IsNullOrWhiteSpace(item.Description))
            {
                builder.OpenElement(34, "p");
                builder.AddAttribute(35, ScopeAttribute);
                builder.AddContent(36, item.Description);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// count is the item count. Every control is disabled along with the component, and
        /// SetActive also ignores calls while disabled.
        /// </summary>
        private void RenderControls(RenderTreeBuilder builder, int count)
        {
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "sx-carousel__controls");
            builder.AddAttribute(39, ScopeAttribute);

            builder.OpenComponent<SxButton>(40);
            builder.AddComponentParameter(41, "IconStart", "chevron-left");
            builder.AddComponentParameter(42, "Shape", ButtonShape.Circular);
            builder.AddComponentParameter(43, "Appearance", ButtonAppearance.Stealth);
            builder.AddComponentParameter(44, "AriaLabel", L["Carousel.Previous"]);
            builder.AddComponentParameter(45, "Disabled", IsDisabled);
            builder.AddComponentParameter(46, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Previous));
            builder.CloseComponent();
            builder.AddMarkupContent(47, "\n            ");

            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "sx-carousel__dots");
            builder.AddAttribute(50, "role", "tablist");
            builder.AddAttribute(51, "aria-label", L["Carousel.Slides"]);
            builder.AddAttribute(52, ScopeAttribute);
            // One dot per item; the active dot and aria-selected compare against ActiveIndex as
            // given, not the clamped value.
            for (var i = 0; i < count; i++)
            {
                // A loop-local copy, so each click lambda captures its own index rather than the
                // shared counter, which would equal count by the time any click runs.
                var index = i;
                builder.OpenElement(53, "button");
                builder.AddAttribute(54, "type", "button");
                builder.AddAttribute(55, "class", index == ActiveIndex ? "sx-is-active" : null);
                // The localizer receives a one-based number, so the third dot is labelled with 3.
                builder.AddAttribute(56, "aria-label", L["Carousel.GoTo", index + 1]);
                builder.AddAttribute(57, "aria-selected", index == ActiveIndex ? "true" : "false");
                builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetActive(index)));
                builder.AddAttribute(59, "disabled", IsDisabled);
                builder.AddAttribute(60, ScopeAttribute);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(61, "\n            ");

            builder.OpenComponent<SxButton>(62);
            builder.AddComponentParameter(63, "IconStart", "chevron-right");
            builder.AddComponentParameter(64, "Shape", ButtonShape.Circular);
            builder.AddComponentParameter(65, "Appearance", ButtonAppearance.Stealth);
            builder.AddComponentParameter(66, "AriaLabel", L["Carousel.Next"]);
            builder.AddComponentParameter(67, "Disabled", IsDisabled);
            builder.AddComponentParameter(68, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Next));
            builder.CloseComponent();

            builder.CloseElement();
        }

        /// <summary>
        /// Wraps backwards. With 3 items and ActiveIndex 0, (0 - 1 + 3) % 3 = 2, the last slide.
        /// Adding Count keeps the operand non-negative, because C# % keeps the sign of the
        /// dividend.
        /// </summary>
        private Task Previous()
        {
            return SetActive(EffectiveItems.Count == 0 ? 0 : (ActiveIndex - 1 + EffectiveItems.Count) % EffectiveItems.Count);
        }

        private Task Next()
        {
            // Wraps forwards. With 3 items and ActiveIndex 2, (2 + 1) % 3 = 0, the first slide.
            return SetActive(EffectiveItems.Count == 0 ? 0 : (ActiveIndex + 1) % EffectiveItems.Count);
        }

        /// <summary>
        /// Does nothing while disabled or empty. Otherwise it clamps the index and writes it to
        /// ActiveIndex locally, so this component shows it even if no parent binds the value. It
        /// then passes the clamped value to ActiveIndexChanged.
        /// </summary>
        private async Task SetActive(int index)
        {
            if (IsDisabled || EffectiveItems.Count == 0)
            {
                return;
            }

            ActiveIndex = Math.Clamp(index, 0, EffectiveItems.Count - 1);
            await ActiveIndexChanged.InvokeAsync(ActiveIndex);
        }
    }
}
