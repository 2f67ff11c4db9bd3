/*
 * Defines an immutable value for an item slice and its layout.
 */
namespace BrinoRex.Blazor.Components;

/// <summary>
/// Record equality compares all five fields.
/// </summary>
public readonly record struct SxVirtualCollectionVisibleRange(
    int StartIndex,
    int Count,
    int TotalItemCount,
    int Columns,
    SxVirtualCollectionViewMode ViewMode);
