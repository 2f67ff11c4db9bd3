/*
 * Renders the current user's avatar by wrapping SxAvatar. It reads the injected ICurrentUser, lets
 * OverrideName and OverrideAvatarUrl take precedence, derives initials from the resolved name, and
 * forwards these along with the styling, status and click parameters to a single SxAvatar.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.Core.Identity;

namespace BrinoRex.Blazor.Components.Identity;

public class SxUserAvatar : ComponentBase
{
    [Parameter] public ControlSize Size { get; set; } = ControlSize.Medium;
    [Parameter] public AvatarShape Shape { get; set; }
    [Parameter] public AvatarPresence Presence { get; set; }
    [Parameter] public AvatarStatus Status { get; set; }
    [Parameter] public IReadOnlyList<AvatarStatusItem>? Statuses { get; set; }
    [Parameter] public string? OverrideName { get; set; }
    [Parameter] public string? OverrideAvatarUrl { get; set; }
    [Parameter] public EventCallback OnClick { get; set; }
    [Parameter] public string? Class { get; set; }
    [Parameter] public string? Style { get; set; }

    [Inject]
    private ICurrentUser User { get; set; } = default!;

    /// <summary>
    /// The "?" fallback keeps the name non-null when neither source has one, and yields initials
    /// "?".
    /// </summary>
    private string DisplayName => OverrideName ?? (User.DisplayName ?? "?");
    private string? AvatarUrl => OverrideAvatarUrl ?? User.AvatarUrl;

    /// <summary>
    /// Initials come from the shown name, so OverrideName is used when given.
    /// </summary>
    private string? ComputedInitials
    {
        get
        {
            var id = DisplayName;
            // An empty OverrideName is not null, so it wins the ?? chain and lands here, giving
            // null initials.
            if (string.IsNullOrEmpty(id)) return null;
            // For example, "mary-jane.smith" splits into three parts and gives "MS", "alice" gives
            // "A", and "--" gives no parts and null.
            var parts = id.Split(new[] { '-', '_', '.', ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return null;
            if (parts.Length == 1) return parts[0][0].ToString().ToUpper();
            return $"{parts[0][0]}{parts[parts.Length - 1][0]}".ToUpper();
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals so Blazor's diff can match frames across renders,
        // and new parameters need new constant numbers.
        builder.OpenComponent<SxAvatar>(0);
        builder.AddComponentParameter(1, "Name", DisplayName);
        builder.AddComponentParameter(2, "Initials", ComputedInitials);
        builder.AddComponentParameter(3, "Src", AvatarUrl);
        builder.AddComponentParameter(4, "Size", Size);
        builder.AddComponentParameter(5, "Shape", Shape);
        builder.AddComponentParameter(6, "Presence", Presence);
        builder.AddComponentParameter(7, "Status", Status);
        builder.AddComponentParameter(8, "Statuses", Statuses);
        builder.AddComponentParameter(9, "Class", Class);
        builder.AddComponentParameter(10, "Style", Style);
        builder.AddComponentParameter(11, "OnClick", OnClick);
        builder.CloseComponent();
    }
}
