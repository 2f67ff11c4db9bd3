/*
 * Pairs a property name, which must be set, with its sort direction.
 */
namespace BrinoRex.Blazor.Components;

public readonly struct SxSortedProperty
{
    public required string PropertyName { get; init; }
    public SortDirection Direction { get; init; }
}
