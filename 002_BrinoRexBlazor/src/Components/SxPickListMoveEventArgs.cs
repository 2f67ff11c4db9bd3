/*
 * Reports a pick-list move, holding the direction and the list of items involved, both set once in
 * the constructor.
 */
using System.Collections.Generic;

namespace BrinoRex.Blazor.Components;

public sealed class SxPickListMoveEventArgs
{
    public SxPickListMoveEventArgs(SxPickListMoveDirection direction, IReadOnlyList<SxPickListItem> items)
    {
        Direction = direction;
        Items = items;
    }

    public SxPickListMoveDirection Direction { get; }

    public IReadOnlyList<SxPickListItem> Items { get; }
}
