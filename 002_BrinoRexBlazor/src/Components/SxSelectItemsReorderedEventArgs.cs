/*
 * Reports a select reorder: the moved item, its old and new index, an item list and whether the
 * keyboard triggered it.
 */
using Microsoft.AspNetCore.Components;
using System;
using System.Collections.Generic;

namespace BrinoRex.Blazor.Components;

public sealed class SxSelectItemsReorderedEventArgs<TValue> : EventArgs
{
    public required TValue Item { get; init; }
    public required int OldIndex { get; init; }
    public required int NewIndex { get; init; }
    public required IReadOnlyList<TValue> Items { get; init; }
    /// <summary>
    /// Not marked required, so it is false when an initializer omits it.
    /// </summary>
    public bool IsKeyboard { get; init; }
}
