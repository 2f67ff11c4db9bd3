/*
 * Holds one sparkline data point: a numeric value and an optional label.
 */
namespace BrinoRex.Blazor.Components;

public sealed class SxSparklinePoint
{
    public double Value { get; set; }

    public string? Label { get; set; }
}
