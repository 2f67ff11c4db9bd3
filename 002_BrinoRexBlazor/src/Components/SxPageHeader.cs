/*
 * Shows a page heading in one of two ways, depending on whether an SxNavBarSlotNotifier is
 * cascaded in. Every parameter update sends Title, Subtitle and Icon to the title notifier if one
 * is present. Inside a shell, the component then renders nothing and instead pushes its actions
 * and description as fragments into the notifier's Right and Bottom slots. Outside a shell, it
 * renders its own section with icon, title, actions, subtitle and description. Dispose undoes the
 * header and slot registrations so the shell stops showing this page's content once it is removed.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components
{
    public class SxPageHeader : ComponentBase, IDisposable
    {
        /// <summary>
        /// Cascaded by a surrounding shell; whether it is present decides between slot-filling mode
        /// and self-rendering mode.
        /// </summary>
        [CascadingParameter] private SxNavBarSlotNotifier? Notifier { get; set; }
        /// <summary>
        /// Independent of Notifier, so the title is still reported when the component renders its
        /// own markup.
        /// </summary>
        [CascadingParameter] private SxPageTitleNotifier? TitleNotifier { get; set; }

        [Parameter] public string Title { get; set; } = "";
        [Parameter] public string? Icon { get; set; }
        [Parameter] public string? Subtitle { get; set; }
        [Parameter] public string? Description { get; set; }
        [Parameter] public RenderFragment? Actions { get; set; }

        /// <summary>
        /// Evaluated on each use, so the mode follows the current cascaded value rather than one
        /// fixed at first render.
        /// </summary>
        private bool IsInShell => Notifier != null;
        /// <summary>
        /// Description seen on the last shell update; comparing against it avoids rebuilding the
        /// fragment, so repeated updates with the same text keep the same delegate instance.
        /// </summary>
        private string? _lastDescription;
        private RenderFragment? _descriptionFragment;
        /// <summary>
        /// Built once and reused; it reads Notifier and Actions when invoked rather than capturing
        /// them, so later changes to Actions still show without a rebuild.
        /// </summary>
        private RenderFragment? _actionsWrapper;

        protected override void OnParametersSet()
        {
            // Runs before the shell check, so pages outside a shell still publish their title.
            TitleNotifier?.SetHeader(Title, Subtitle, Icon);

            if (!IsInShell)
            {
                return;
            }

            // Nothing here ever fills the Center zone; clearing it on each update keeps it empty
            // while this header is active.
            Notifier!.ClearSlot(NavBarSlotZone.Center);

            if (Actions != null)
            {
                if (_actionsWrapper == null)
                {
                    // Created only on the first update that has Actions, so every later update
                    // hands SetSlot the same delegate instance.
                    _actionsWrapper = builder =>
                    {
                        // If no notifier is cascaded when the fragment renders, the actions are
                        // emitted directly without the cascading wrapper.
                        if (Notifier == null)
                        {
                            Actions?.Invoke(builder);
                            return;
                        }

                        // Wrap in a cascading value so the actions keep access to the notifier
                        builder.OpenComponent<CascadingValue<SxNavBarSlotNotifier>>(0);
                        builder.AddAttribute(1, "Value", Notifier);
                        // IsFixed tells Blazor the value will not change, so descendants do not
                        // subscribe to updates of it.
                        builder.AddAttribute(2, "IsFixed", true);
                        builder.AddAttribute(3, "ChildContent", (RenderFragment)(childBuilder =>
                        {
                            Actions?.Invoke(childBuilder);
                        }));
                        builder.CloseComponent();
                    };
                }
                // The Right slot is set again on every parameter update, not only when Actions
                // changes.
                Notifier.SetSlot(NavBarSlotZone.Right, _actionsWrapper);
            }
            else
            {
                // Clearing here removes actions left over from an earlier update that did supply
                // Actions.
                Notifier.ClearSlot(NavBarSlotZone.Right);
            }

            // Logic for Description vs Subtitle
            // If Subtitle exists, the Bottom slot is cleared and Description is dropped.
            // If only Description exists, it takes the Bottom slot.
            if (!string.IsNullOrWhiteSpace(Subtitle))
            {
                Notifier.ClearSlot(NavBarSlotZone.Bottom);
            }
            else
            {
                // String comparison by value: null to "" counts as a change, while the same text
                // again skips the rebuild.
                if (_lastDescription != Description)
                {
                    _lastDescription = Description;
                    if (!string.IsNullOrWhiteSpace(Description))
                    {
                        // Copied into a local so the fragment keeps the text it was built with,
                        // independent of later parameter values.
                        var desc = Description;
                        _descriptionFragment = builder =>
                        {
                            builder.OpenComponent<SxTypography>(0);
                            builder.AddAttribute(1, nameof(SxTypography.Variant), TypographyVariant.Caption);
                            builder.AddAttribute(2, "Style", "color: var(--sx-page-header-description-color)");
                            builder.AddAttribute(3, nameof(SxTypography.ChildContent), (RenderFragment)(b => b.AddContent(0, desc)));
                            builder.CloseComponent();
                        };
                    }
                    else
                    {
                        _descriptionFragment = null;
                    }
                }

                // Checked separately from the rebuild, so the slot is set or cleared on every
                // update even when the cached fragment is reused.
                if (!string.IsNullOrWhiteSpace(Description))
                {
                    Notifier!.SetSlot(NavBarSlotZone.Bottom, _descriptionFragment);
                }
                else
                {
                    Notifier!.ClearSlot(NavBarSlotZone.Bottom);
                }
            }
        }

        /// <summary>
        /// Clears everything this component may have published: the title through ClearHeader, and
        /// all three slots when a notifier is present.
        /// </summary>
        public void Dispose()
        {
            // Passes the same three parameter values that were last sent to SetHeader in
            // OnParametersSet.
            TitleNotifier?.ClearHeader(Title, Subtitle, Icon);

            if (Notifier != null)
            {
                Notifier.ClearSlot(NavBarSlotZone.Center);
                Notifier.ClearSlot(NavBarSlotZone.Bottom);
                Notifier.ClearSlot(NavBarSlotZone.Right);
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            if (IsInShell)
            {
                // If in Shell, we do NOT render anything ourselves.
                // We only sync the fragments to the notifier in OnParametersSet.
                return;
            }

            // Standalone layout: a section with no gutter wrapping a medium-padded box, with the
            // title row first and the optional subtitle and description below it.
            __builder.OpenComponent<SxSection>(0);
            __builder.AddComponentParameter(1, "Background", "var(--sx-page-header-background)");
            __builder.AddComponentParameter(2, "GutterSize", ControlSize.None);
            __builder.AddAttribute(3, "ChildContent", (RenderFragment)(sectionBuilder =>
            {
                sectionBuilder.OpenComponent<SxPageBox>(4);
                sectionBuilder.AddComponentParameter(5, "PaddingSize", ControlSize.Medium);
                sectionBuilder.AddAttribute(6, "ChildContent", (RenderFragment)(boxBuilder =>
                {
                    boxBuilder.OpenElement(7, "div");
                    boxBuilder.AddAttribute(8, "class", "sx-page-header-title-row");
                    boxBuilder.AddAttribute(9, "brinorex-blazor");
                    // The icon appears only for a non-blank name; its color key is derived from
                    // the title, subtitle and icon together.
                    if (!string.IsNullOrWhiteSpace(Icon))
                    {
                        boxBuilder.OpenComponent<SxIcon>(10);
                        boxBuilder.AddComponentParameter(11, "Name", Icon);
                        boxBuilder.AddComponentParameter(12, "Size", IconSize.Size16);
                        boxBuilder.AddComponentParameter(13, "ColorKey", SxIconColorKey.From(Title, Subtitle, Icon));
                        boxBuilder.CloseComponent();
                    }
                    boxBuilder.OpenComponent<SxTypography>(14);
                    boxBuilder.AddComponentParameter(15, "Variant", TypographyVariant.H3);
                    boxBuilder.AddAttribute(16, "ChildContent", (RenderFragment)(b => b.AddContent(17, Title)));
                    boxBuilder.CloseComponent();
                    // Outside a shell, the actions stay in the title row next to the heading
                    // instead of going to a slot.
                    if (Actions != null)
                    {
                        boxBuilder.OpenElement(18, "div");
                        boxBuilder.AddAttribute(19, "class", "sx-page-header-actions");
                        boxBuilder.AddAttribute(20, "brinorex-blazor");
                        boxBuilder.AddContent(21, Actions);
                        boxBuilder.CloseElement();
                    }
                    boxBuilder.CloseElement();

                    if (!string.IsNullOrWhiteSpace(Subtitle))
                    {
                        boxBuilder.OpenComponent<SxTypography>(22);
                        boxBuilder.AddComponentParameter(23, "Variant", TypographyVariant.Caption);
                        boxBuilder.AddAttribute(24, "ChildContent", (RenderFragment)(b => b.AddContent(25, Subtitle)));
                        boxBuilder.CloseComponent();
                    }

                    // Unlike the shell path, Description is shown here alongside Subtitle, as Body
                    // text rather than Caption.
                    if (!string.IsNullOrWhiteSpace(Description))
                    {
                        boxBuilder.OpenComponent<SxTypography>(26);
                        boxBuilder.AddComponentParameter(27, "Variant", TypographyVariant.Body);
                        boxBuilder.AddAttribute(28, "ChildContent", (RenderFragment)(b => b.AddContent(29, Description)));
                        boxBuilder.CloseComponent();
                    }
                }));
                sectionBuilder.CloseComponent();
            }));
            __builder.CloseComponent();
        }
    }
}
