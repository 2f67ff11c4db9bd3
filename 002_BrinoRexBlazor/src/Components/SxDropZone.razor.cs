/*
 * Renders a keyboard-focusable drop target showing custom content, or by default an icon, a label
 * and an optional description. Drag enter and leave events adjust a depth counter so the dragging
 * state changes only when a drag first enters the zone or fully leaves it, and DraggingChanged
 * reports each change. A drop resets that state and forwards the event to OnDrop. While disabled,
 * every drag handler returns early. The label falls back to a localized string, and the aria-label
 * falls back to the label.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Models;
using BrinoRex.Core;
using System;
using System.Threading.Tasks;

namespace BrinoRex.Blazor.Components
{
    public class SxDropZone : SxComponentBase
    {
        private bool _isDragging;
        /// <summary>
        /// Counts dragenter events minus dragleave events, since moving over child elements raises
        /// paired leave and enter events.
        /// </summary>
        private int _dragDepth;

        /// <summary>
        /// A null Label uses the localized "DropZone.Label" text. An empty string is kept as given.
        /// </summary>
        private string EffectiveLabel => Label ?? L["DropZone.Label"];

        private string EffectiveAriaLabel => AriaLabel ?? EffectiveLabel;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "id", Id);
            builder.AddAttribute(2, "class", GetRootClass());
            builder.AddAttribute(3, "style", CombineStyle());
            builder.AddAttribute(4, "title", Title);
            builder.AddAttribute(5, "role", "button");
            // Disabled zones get -1 and leave the tab order. Otherwise TabIndex applies, or 0 when
            // unset.
            builder.AddAttribute(6, "tabindex", IsDisabled ? -1 : TabIndex.GetValueOrDefault());
            builder.AddAttribute(7, "aria-disabled", IsDisabled ? "true" : null);
            builder.AddAttribute(8, "aria-label", EffectiveAriaLabel);
            builder.AddAttribute(9, "ondragenter", EventCallback.Factory.Create<DragEventArgs>(this, HandleDragEnter));
            builder.AddAttribute(10, "ondragleave", EventCallback.Factory.Create<DragEventArgs>(this, HandleDragLeave));
            builder.AddAttribute(11, "ondragover", EventCallback.Factory.Create<DragEventArgs>(this, HandleDragOver));
            // Cancelling dragover is what lets the browser treat this element as a valid drop
            // target, so ondrop can fire.
            builder.AddEventPreventDefaultAttribute(12, "ondragover", true);
            builder.AddAttribute(13, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, HandleDrop));
            // Prevents the browser's default handling of the drop, such as opening a dropped file.
            builder.AddEventPreventDefaultAttribute(14, "ondrop", true);
            builder.AddMultipleAttributes(15, AdditionalAttributes);
            builder.AddAttribute(16, "brinorex-blazor");

            // ChildContent replaces the whole default content, icon and text included.
            if (ChildContent != null)
            {
                builder.AddContent(17, ChildContent);
            }
            else
            {
                builder.OpenElement(18, "div");
                builder.AddAttribute(19, "class", "sx-drop-zone__content");
                builder.AddAttribute(20, "brinorex-blazor");

                builder.OpenComponent<SxIcon>(21);
                builder.AddComponentParameter(22, "Name", Icon);
                builder.AddComponentParameter(23, "Class", "sx-drop-zone__icon");
                builder.AddComponentParameter(24, "ColorKey", SxIconColorKey.From(Label, Icon));
                builder.CloseComponent();
                builder.AddMarkupContent(25, "\n            ");

                builder.OpenElement(26, "div");
                builder.AddAttribute(27, "class", "sx-drop-zone__text");
                builder.AddAttribute(28, "brinorex-blazor");

                builder.OpenElement(29, "span");
                builder.AddAttribute(30, "class", "sx-drop-zone__label");
                builder.AddAttribute(31, "brinorex-blazor");
                builder.AddContent(32, EffectiveLabel);
                builder.CloseElement();

                // A blank or whitespace-only description renders no element.
                if (!string.IsNullOrWhiteSpace(Description))
                {
                    builder.OpenElement(33, "span");
                    builder.AddAttribute(34, "class", "sx-drop-zone__description");
                    builder.AddAttribute(35, "brinorex-blazor");
                    builder.AddContent(36, Description);
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        private string GetRootClass()
        {
            return CombineClass(
                "sx-drop-zone",
                _isDragging ? "sx-is-dragging" : null,
                IsDisabled ? "sx-is-disabled" : null);
        }

        private async Task HandleDragEnter(DragEventArgs args)
        {
            if (IsDisabled)
            {
                return;
            }

            // For example, entering the zone and then a child gives depth 1, then 2. Leaving the
            // zone for the child drops it to 1, so dragging stays on.
            _dragDepth++;
            await SetDraggingAsync(true);
        }

        /// <summary>
        /// A no-op handler. The needed work is the preventDefault registered alongside it.
        /// </summary>
        private Task HandleDragOver(DragEventArgs args)
        {
            return Task.CompletedTask;
        }

        private async Task HandleDragLeave(DragEventArgs args)
        {
            if (IsDisabled)
            {
                return;
            }

            // Clamped at zero so an unmatched dragleave cannot push the count negative and stall
            // later enters.
            _dragDepth = Math.Max(0, _dragDepth - 1);

            if (_dragDepth == 0)
            {
                await SetDraggingAsync(false);
            }
        }

        private async Task HandleDrop(DragEventArgs args)
        {
            if (IsDisabled)
            {
                return;
            }

            // The depth is reset outright, because a drop ends the drag without a matching
            // dragleave.
            _dragDepth = 0;
            await SetDraggingAsync(false);
            await OnDrop.InvokeAsync(args);
        }

        private async Task SetDraggingAsync(bool dragging)
        {
            // DraggingChanged is raised only on a real change, so repeated enters while dragging
            // do not fire it again.
            if (_isDragging == dragging)
            {
                return;
            }

            _isDragging = dragging;
            await DraggingChanged.InvokeAsync(dragging);
        }

        /// <summary>
        /// Content displayed inside the drop zone, replacing the default icon and text.
        /// </summary>
        [Parameter]
        public RenderFragment? ChildContent { get; set; }

        /// <summary>
        /// The icon displayed in the drop zone. Ignored when <see cref="ChildContent"/> is set.
        /// </summary>
        [Parameter]
        public string Icon { get; set; } = "cloud-arrow-up";

        /// <summary>
        /// The primary text displayed in the drop zone.
        /// </summary>
        [Parameter]
        public string? Label { get; set; }

        /// <summary>
        /// An optional secondary description displayed under the label.
        /// </summary>
        [Parameter]
        public string? Description { get; set; }

        /// <summary>
        /// The accessible label for the drop zone.
        /// </summary>
        [Parameter]
        public string? AriaLabel { get; set; }

        /// <summary>
        /// Called when an item is dropped onto the zone.
        /// </summary>
        [Parameter]
        public EventCallback<DragEventArgs> OnDrop { get; set; }

        /// <summary>
        /// Called when the zone enters or exits the dragging state.
        /// </summary>
        [Parameter]
        public EventCallback<bool> DraggingChanged { get; set; }

        /// <summary>
        /// Supplies the fallback label text used when Label is null.
        /// </summary>
        [Inject] private IBrinoRexLocalizer L { get; set; } = default!;
    }
}
