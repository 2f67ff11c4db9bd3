/*
 * Provides a search box whose Value is passed in by the parent and reported back through
 * ValueChanged on every edit. Pressing Enter raises OnSearch with the current text, clearing
 * raises OnClear, and FocusAsync passes focus on to the held input reference. The adaptive icon
 * falls back to the start icon when none is given.
 */
using System;
using System.Threading.Tasks;
using Microsoft.JSInterop;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace BrinoRex.Blazor.Components
{
    public partial class SxSearch
    {
        [Parameter]
        public string Value { get; set; }

        [Parameter]
        public EventCallback<string> ValueChanged { get; set; }

        [Parameter]
        public string Label { get; set; }

        [Parameter]
        public string Placeholder { get; set; } = "Search";

        [Parameter]
        public string IconStart { get; set; } = "magnifying-glass";

        [Parameter]
        public IconStyle IconStyle { get; set; } = IconStyle.Regular;

        [Parameter]
        public bool HideIcon { get; set; }

        [Parameter]
        public SxInputAppearance Appearance { get; set; }

        [Parameter]
        public SxInputShape Shape { get; set; }

        [Parameter]
        public bool Borderless { get; set; }

        [Parameter]
        public bool Clearable { get; set; } = true;

        [Parameter]
        public bool Compact { get; set; }

        [Parameter]
        public bool Adaptive { get; set; }

        [Parameter]
        public string AdaptiveIcon { get; set; }

        [Parameter]
        public bool Autofocus { get; set; }

        [Parameter]
        public string AriaLabel { get; set; }

        [Parameter]
        public bool ReadOnly { get; set; }

        [Parameter]
        public bool Required { get; set; }

        [Parameter]
        public EventCallback OnClear { get; set; }

        [Parameter]
        public EventCallback<string> OnSearch { get; set; }

        [Parameter]
        public string AdaptiveTriggerAriaLabel { get; set; } = "Open search";

        [Parameter]
        public bool UseAmbientControlContext { get; set; } = true;

        [Parameter]
        public bool AiAssistEnabled { get; set; } = true;

        /// <summary>
        /// Never assigned in this class; while it is null, FocusAsync returns without doing
        /// anything.
        /// </summary>
        private SxInput _input;

        /// <summary>
        /// Focuses the search input
        /// </summary>
        public async ValueTask FocusAsync()
        {
            if (_input != null)
            {
                await _input.FocusAsync();
            }
        }

        private async Task HandleValueChanged(string newValue)
        {
            // Value is set before the callback, so the component keeps the new text even when no
            // parent handles ValueChanged.
            Value = newValue;
            // The updated Value is passed on, so a bound parent gets exactly the text the
            // component now holds.
            await ValueChanged.InvokeAsync(Value);
        }

        private async Task HandleKeyDown(KeyboardEventArgs e)
        {
            // Every other key is ignored, so OnSearch fires only on Enter and not while typing.
            if (e.Key == "Enter")
            {
                // A null Value is sent as an empty string, so OnSearch handlers never receive
                // null.
                await OnSearch.InvokeAsync(Value ?? "");
            }
        }

        private async Task HandleClear()
        {
            // Only raises the callback and leaves Value unchanged here.
            await OnClear.InvokeAsync();
        }

        private string GetAdaptiveIcon()
        {
            // A whitespace-only AdaptiveIcon counts as unset; for example "  " yields IconStart,
            // which defaults to magnifying-glass.
            return string.IsNullOrWhiteSpace(AdaptiveIcon) ? IconStart : AdaptiveIcon;
        }
    }
}
