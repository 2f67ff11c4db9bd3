/*
 * Describes a splitter bar double-click: bar position, orientation, the raw mouse event and both
 * panel sizes as strings.
 */
namespace BrinoRex.Blazor.Components;

using System;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Components;

public sealed class SxSplitterBarDoubleClickEventArgs : EventArgs
{
    public double Position { get; init; }
    public StackOrientation Orientation { get; init; }
    /// <summary>
    /// Omitting this initializer leaves an empty MouseEventArgs instead of null.
    /// </summary>
    public MouseEventArgs MouseEventArgs { get; init; } = new();
    public string? Panel1Size { get; init; }
    public string? Panel2Size { get; init; }
}
