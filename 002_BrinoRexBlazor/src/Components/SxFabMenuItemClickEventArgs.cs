/*
 * Wraps the SxFabMenuItem reported by a menu item click, fixed once constructed.
 */
namespace BrinoRex.Blazor.Components;

public sealed class SxFabMenuItemClickEventArgs
{
    public SxFabMenuItemClickEventArgs(SxFabMenuItem item)
    {
        Item = item;
    }

    public SxFabMenuItem Item { get; }
}
