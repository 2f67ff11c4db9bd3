/*
 * Holds an item, its old and new index, and a new sequence of items.
 */
namespace BrinoRex.Blazor.Components;

public class SortableListEventArgs<TItem>
{
    public int OldIndex { get; set; }

    public int NewIndex { get; set; }

    public TItem Item { get; set; }

    public IEnumerable<TItem> NewItems { get; set; }
}
