namespace BrinoRex.Blazor.Components;

/// <summary>
/// What a virtual collection row template gets: the item, its index in the whole collection,
/// whether item actions are deferred while the view is moving, and the row key.
/// </summary>
public readonly record struct SxVirtualCollectionItemContext<TItem>(
    TItem Item,
    int Index,
    bool DeferItemActions,
    string Key);
