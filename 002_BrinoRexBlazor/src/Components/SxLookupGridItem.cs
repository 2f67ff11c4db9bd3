namespace BrinoRex.Blazor.Components;

/// <summary>
/// One row of an <see cref="SxLookupGrid"/>. Fields holds the cells of the extra columns by column key.
/// </summary>
public sealed class SxLookupGridItem
{
    public string Value { get; set; } = "";

    public string Label { get; set; } = "";

    public string? Description { get; set; }

    public string? Icon { get; set; }

    public bool Disabled { get; set; }

    public IReadOnlyDictionary<string, string?> Fields { get; set; } = new Dictionary<string, string?>();
}
