using System;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// An entry shown by <see cref="SxScheduler"/> from Start to End; drags and resizes refer to it by Id.
/// </summary>
public sealed class SxSchedulerEvent
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Title { get; set; } = "";
    public string? Description { get; set; }
    public DateTime Start { get; set; }
    public DateTime End { get; set; }
    public string? Icon { get; set; }
    public bool Disabled { get; set; }
}
