using Microsoft.AspNetCore.Components;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// One island of slot content in a nav bar zone: its index in the zone (0 is the default group),
/// its priority when space runs out (null: the slot's default), and the composed content.
/// </summary>
public sealed record SxNavBarSlotGroup(int Index, int? Priority, RenderFragment? Content);
