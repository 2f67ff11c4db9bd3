/*
 * Builds the CSS class list and the inline style for a section that wraps ChildContent. Modifier
 * classes come from lowercased enum names and boolean flags, and the style joins an optional
 * background with the Style value.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;

namespace BrinoRex.Blazor.Components
{
    public partial class SxSection
    {
        [Parameter]
        public RenderFragment ChildContent { get; set; }

        [Parameter]
        public string TitleText { get; set; }

        [Parameter]
        public Orientation Orientation { get; set; }

        [Parameter]
        public string Background { get; set; }

        [Parameter]
        public bool Bleed { get; set; }

        [Parameter]
        public ControlSize GutterSize { get; set; } = ControlSize.Medium;

        [Parameter]
        public bool Fill { get; set; }

        private string GetClass()
        {
            // Enum names become lowercase modifiers, so GutterSize Medium gives
            // sx-section--gutter-medium; flags that are off pass null.
            return CombineClass(
                "sx-section",
                $"sx-section--{Orientation.ToString().ToLower()}",
                $"sx-section--gutter-{GutterSize.ToString().ToLower()}",
                Bleed ? "sx-is-bleed" : null,
                Fill ? "sx-is-fill" : null
            );
        }

        private string GetStyle()
        {
            var styles = new List<string>();
            // Background is added first, so a background declaration inside Style comes later and
            // takes precedence.
            if (!string.IsNullOrEmpty(Background))
                styles.Add($"background: {Background};");
            if (!string.IsNullOrEmpty(Style))
                styles.Add(Style);
            // Joins with a space and returns an empty string when neither value is set.
            return string.Join(" ", styles);
        }
    }
}
