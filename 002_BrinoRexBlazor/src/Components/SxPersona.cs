/*
 * Shows a person as an avatar next to up to three lines of text. Parameters are translated for
 * SxAvatar: the string ImageSize becomes an optional integer size, and PresenceStatus becomes an
 * AvatarPresence. Each text line is emitted only when it is non-empty. Color reaches the text
 * through a CSS custom property on the outer element rather than through a style on each line.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components
{
    public class SxPersona : SxComponentBase
    {
        [Parameter] public string? Name { get; set; }
        [Parameter] public string? Image { get; set; }
        [Parameter] public string? ImageAlt { get; set; }
        [Parameter] public string? ImageSize { get; set; } // Parsed to int
        [Parameter] public string? SecondaryText { get; set; }
        [Parameter] public string? TertiaryText { get; set; }
        [Parameter] public PresenceStatus Status { get; set; } = PresenceStatus.Unknown;
        [Parameter] public string? Color { get; set; }

        /// <summary>
        /// Accepts plain integers only: "48" gives 48, while "48px", an empty string or null give
        /// null, and that null is what CustomSize receives.
        /// </summary>
        private int? ParseImageSize()
        {
            if (int.TryParse(ImageSize, out var val))
                return val;
            return null;
        }

        /// <summary>
        /// Unknown, and any status not listed here, fall through to None.
        /// </summary>
        private AvatarPresence MapStatusToPresence()
        {
            return Status switch
            {
                PresenceStatus.Available => AvatarPresence.Online,
                PresenceStatus.Busy => AvatarPresence.Busy,
                PresenceStatus.Away => AvatarPresence.Away,
                PresenceStatus.DoNotDisturb => AvatarPresence.DoNotDisturb,
                PresenceStatus.Offline => AvatarPresence.Offline,
                _ => AvatarPresence.None
            };
        }

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "id", Id);
            __builder.AddAttribute(2, "class", CombineClass("sx-persona"));
            // Color becomes the --sx-persona-text-color custom property; when Color is null or
            // empty, null is passed to CombineStyle in its place.
            __builder.AddAttribute(3, "style", CombineStyle(!string.IsNullOrEmpty(Color) ? $"--sx-persona-text-color: {Color}" : null));
            __builder.AddAttribute(4, "title", Title);
            __builder.AddMultipleAttributes(5, AdditionalAttributes);
            __builder.AddAttribute(6, "brinorex-blazor");

            __builder.OpenComponent<SxAvatar>(7);
            __builder.AddComponentParameter(8, "Src", Image);
            __builder.AddComponentParameter(9, "Name", Name);
            __builder.AddComponentParameter(10, "Alt", ImageAlt);
            __builder.AddComponentParameter(11, "CustomSize", ParseImageSize());
            __builder.AddComponentParameter(12, "Presence", MapStatusToPresence());
            __builder.CloseComponent();
            __builder.AddMarkupContent(13, "\n    \n    ");

            // The details container is always emitted, even when all three text values are empty.
            __builder.OpenElement(14, "div");
            __builder.AddAttribute(15, "class", "sx-persona-details");
            __builder.AddAttribute(16, "brinorex-blazor");
            // IsNullOrEmpty rather than IsNullOrWhiteSpace, so text made only of spaces still
            // renders as a row.
            if (!string.IsNullOrEmpty(Name))
            {
                __builder.OpenElement(17, "div");
                __builder.AddAttribute(18, "class", "sx-persona-name");
                __builder.AddAttribute(19, "brinorex-blazor");
                __builder.AddContent(20, Name);
                __builder.CloseElement();
            }
            if (!string.IsNullOrEmpty(SecondaryText))
            {
                __builder.OpenElement(21, "div");
                __builder.AddAttribute(22, "class", "sx-persona-secondary");
                __builder.AddAttribute(23, "brinorex-blazor");
                __builder.AddContent(24, SecondaryText);
                __builder.CloseElement();
            }
            if (!string.IsNullOrEmpty(TertiaryText))
            {
                __builder.OpenElement(25, "div");
                __builder.AddAttribute(26, "class", "sx-persona-tertiary");
                __builder.AddAttribute(27, "brinorex-blazor");
                __builder.AddContent(28, TertiaryText);
                __builder.CloseElement();
            }
            __builder.CloseElement();

            __builder.CloseElement();
        }
    }
}
