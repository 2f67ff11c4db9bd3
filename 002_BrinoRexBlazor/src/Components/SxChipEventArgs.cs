/*
 * Wraps the chip item an event refers to, fixed once constructed.
 */
namespace BrinoRex.Blazor.Components;

public sealed class SxChipEventArgs
{
    public SxChipEventArgs(SxChipItem item)
    {
        Item = item;
    }

    public SxChipItem Item { get; }
}
