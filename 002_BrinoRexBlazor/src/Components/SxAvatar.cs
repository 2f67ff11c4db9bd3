/*
 * Shows a person as a span with role "img", sized in pixels from CustomSize or Size. The span
 * holds a picture when Src is set, or else initials taken from Initials or from Name. A presence
 * dot, zero or more status markers and an optional SxBadge are added after it. Alt, then Name, is
 * the accessible label, and Title, then Name, is the tooltip.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// A person's picture, or their initials when there is none, with optional presence dot, status markers and badge.
/// </summary>
public class SxAvatar : SxComponentBase
{
    /// <summary>
    /// Name is used three ways: as the aria-label when Alt is unset, as the tooltip when Title is
    /// unset, and as the source of the initials.
    /// </summary>
    [Parameter] public string? Name { get; set; }
    [Parameter] public string? Initials { get; set; }
    [Parameter] public string? Src { get; set; }
    [Parameter] public string? Alt { get; set; }
    [Parameter] public ControlSize Size { get; set; } = ControlSize.Medium;
    /// <summary>Size in pixels; overrides <see cref="Size"/>.</summary>
    [Parameter] public int? CustomSize { get; set; }
    [Parameter] public AvatarShape Shape { get; set; } = AvatarShape.Circular;
    [Parameter] public AvatarPresence Presence { get; set; }
    [Parameter] public AvatarStatus Status { get; set; }
    [Parameter] public IReadOnlyList<AvatarStatusItem>? Statuses { get; set; }
    [Parameter] public string? Badge { get; set; }
    [Parameter] public BadgeAppearance BadgeAppearance { get; set; } = BadgeAppearance.Accent;
    [Parameter] public EventCallback OnClick { get; set; }

    /// <summary>First letters of the first and last word of the name, upper case; "?" without a name.</summary>
    public static string GetInitials(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "?";
        // A null separator splits on any whitespace, and RemoveEmptyEntries drops the gaps between
        // runs of it. So " ada   lovelace " gives "AL", "mary ann smith" gives "MS" and "cher"
        // gives "C". The blank check above makes sure at least one word exists, so words[0][0] is
        // always there.
        var words = name.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return words.Length == 1
            ? char.ToUpperInvariant(words[0][0]).ToString()
            : $"{char.ToUpperInvariant(words[0][0])}{char.ToUpperInvariant(words[^1][0])}";
    }

    /// <summary>
    /// CustomSize wins even when it is 0. Medium and any other size not listed fall to 32, and
    /// Large gives "width:48px" and "height:48px".
    /// </summary>
    private int Pixels => CustomSize ?? Size switch
    {
        ControlSize.XSmall => 20,
        ControlSize.Small => 24,
        ControlSize.Large => 48,
        ControlSize.XLarge => 64,
        _ => 32
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Label is null when both Alt and Name are null.
        var label = Alt ?? Name;
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "id", Id);
        // The shape name is lower-cased into the modifier, so Circular becomes
        // "sx-avatar--circular". The clickable modifier appears only when a handler is bound.
        builder.AddAttribute(2, "class", CombineClass("sx-avatar", $"sx-avatar--{Shape.ToString().ToLowerInvariant()}",
            OnClick.HasDelegate ? "sx-avatar--clickable" : null));
        builder.AddAttribute(3, "style", CombineStyle($"width:{Pixels}px", $"height:{Pixels}px"));
        builder.AddAttribute(4, "role", "img");
        builder.AddAttribute(5, "aria-label", label);
        builder.AddAttribute(6, "title", Title ?? Name);
        if (OnClick.HasDelegate) builder.AddAttribute(7, "onclick", OnClick);
        builder.AddMultipleAttributes(8, GetAdditionalAttributesWithoutNativeTitle());

        if (!string.IsNullOrEmpty(Src))
        {
            builder.OpenElement(9, "img");
            builder.AddAttribute(10, "class", "sx-avatar__image");
            builder.AddAttribute(11, "src", Src);
            // The alt text becomes "" when there is no label.
            builder.AddAttribute(12, "alt", label ?? "");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(13, "span");
            builder.AddAttribute(14, "class", "sx-avatar__initials");
            // An explicit Initials value is used unless it is blank; otherwise it is computed from
            // Name, which gives "?" when there is no name.
            builder.AddContent(15, string.IsNullOrWhiteSpace(Initials) ? GetInitials(Name) : Initials);
            builder.CloseElement();
        }

        // None draws no dot. Any other value gives its lower-cased name as a class modifier and
        // its plain name as the aria-label.
        if (Presence != AvatarPresence.None)
        {
            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", $"sx-avatar__presence sx-avatar__presence--{Presence.ToString().ToLowerInvariant()}");
            builder.AddAttribute(18, "aria-label", Presence.ToString());
            builder.CloseElement();
        }

        // The status list wins over the single status.
        var statuses = Statuses is { Count: > 0 } ? Statuses
            : Status != AvatarStatus.None ? new[] { AvatarStatusItem.Create(Status) } : Array.Empty<AvatarStatusItem>();
        // Each marker's tooltip is its Label, or the status name when it has no Label.
        foreach (var status in statuses)
        {
            builder.OpenElement(19, "span");
            builder.AddAttribute(20, "class", $"sx-avatar__status sx-avatar__status--{status.Status.ToString().ToLowerInvariant()}");
            builder.AddAttribute(21, "title", status.Label ?? status.Status.ToString());
            builder.CloseElement();
        }

        // The badge is drawn only for a non-empty text, and the class "sx-avatar__badge" is passed
        // on to the SxBadge.
        if (!string.IsNullOrEmpty(Badge))
        {
            builder.OpenComponent<SxBadge>(22);
            builder.AddComponentParameter(23, nameof(SxBadge.Appearance), BadgeAppearance);
            builder.AddComponentParameter(24, nameof(SxBadge.Content), Badge);
            builder.AddComponentParameter(25, nameof(SxBadge.Class), "sx-avatar__badge");
            builder.CloseComponent();
        }
        builder.CloseElement();
    }
}
