/*
 * Reports new splitter panel sizes as numbers beside the configured size strings, plus position
 * and orientation, all set once through init.
 */
namespace BrinoRex.Blazor.Components;

using System;

public sealed class SxSplitterPanelSizesChangedEventArgs : EventArgs
{
    public double Position { get; init; }
    public StackOrientation Orientation { get; init; }
    public double Panel1Size { get; init; }
    public double Panel2Size { get; init; }
    public string? ConfiguredPanel1Size { get; init; }
    public string? ConfiguredPanel2Size { get; init; }
}
