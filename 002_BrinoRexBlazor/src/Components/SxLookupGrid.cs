/*
 * Holds the lookup grid's parameters, localized defaults and per-instance state. Value and Open
 * are two-way pairs with ValueChanged and OpenChanged. Each Effective or Text property resolves a
 * null parameter to a localized default when it is read. _triggerId is unique per instance and
 * links the label to the trigger button.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// A compact lookup control with a button trigger and a grid for value selection.
/// </summary>
public partial class SxLookupGrid : SxComponentBase
{
    [Inject] private IBrinoRexLocalizer L { get; set; } = null!;

    [Parameter] public string? Label { get; set; }
    [Parameter] public string? Placeholder { get; set; }
    [Parameter] public string? SearchPlaceholder { get; set; }
    [Parameter] public string? EmptyText { get; set; }
    [Parameter] public string? AriaLabel { get; set; }
    [Parameter] public IReadOnlyList<SxLookupGridItem>? Items { get; set; }
    [Parameter] public IReadOnlyList<SxLookupGridColumn>? Columns { get; set; }
    [Parameter] public string? Value { get; set; }
    [Parameter] public EventCallback<string> ValueChanged { get; set; }
    [Parameter] public EventCallback<SxLookupGridItem> OnSelected { get; set; }
    [Parameter] public bool Open { get; set; }
    [Parameter] public EventCallback<bool> OpenChanged { get; set; }
    [Parameter] public bool Searchable { get; set; } = true;
    [Parameter] public bool CloseOnSelect { get; set; } = true;

    private readonly string _triggerId = $"sx-lookup-grid-{Guid.NewGuid():N}";
    private string? _searchText;

    private IReadOnlyList<SxLookupGridItem> EffectiveItems => Items ?? Array.Empty<SxLookupGridItem>();
    /// <summary>
    /// With null or empty Columns, a single "label" column is used; GetCellText maps it to
    /// item.Label.
    /// </summary>
    private IReadOnlyList<SxLookupGridColumn> EffectiveColumns =>
        Columns is { Count: > 0 }
            ? Columns
            : new[] { new SxLookupGridColumn { Key = "label", Header = L["LookupGrid.Label"] } };
    private string PlaceholderText => Placeholder ?? L["LookupGrid.Placeholder"];
    private string SearchPlaceholderText => SearchPlaceholder ?? L["LookupGrid.Search"];
    private string EmptyTextValue => EmptyText ?? L["LookupGrid.Empty"];
    /// <summary>
    /// Falls back from AriaLabel to Label, then to the localized label text. Both the trigger and
    /// the panel use it.
    /// </summary>
    private string EffectiveAriaLabel => AriaLabel ?? Label ?? L["LookupGrid.Label"];
}
