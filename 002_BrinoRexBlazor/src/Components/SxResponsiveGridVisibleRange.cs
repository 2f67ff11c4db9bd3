namespace BrinoRex.Blazor.Components;

/// <summary>
/// The items that <see cref="SxResponsiveGrid{TItem}"/> last handed to its virtualizer: the first item's index,
/// how many items the returned rows cover, the total item count and the column count in use.
/// </summary>
public readonly record struct SxResponsiveGridVisibleRange(int FirstItemIndex, int ItemCount, int TotalItemCount, int Columns);
