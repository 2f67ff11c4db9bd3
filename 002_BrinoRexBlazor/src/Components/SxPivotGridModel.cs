/*
 * Defines the dimension and measure descriptors that SxPivotGrid consumes, and the model that
 * exposes a grid's state and CSV export to agents. A dimension turns an item into a label string,
 * and a measure reduces a cell's items to one value and formats it. The abstract base declares the
 * agent state and action and forwards them to the Core members. The generic model implements those
 * members by reading its attached grid and returns empty or zero values while detached. It raises
 * a change notification on attach, on detach and on each pivot rebuild.
 */
using System.Globalization;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Models;
using BrinoRex.Blazor.Presentation;

namespace BrinoRex.Blazor.Components;

public sealed class SxPivotDimension<TItem>
{
    /// <summary>
    /// A new random key for each instance unless one is set.
    /// </summary>
    public string Key { get; set; } = Guid.NewGuid().ToString("N");

    public string Header { get; set; } = "";

    /// <summary>
    /// The default returns null, which formats to "", so every item falls into a single group
    /// labelled with an empty string.
    /// </summary>
    public Func<TItem, object?> Value { get; set; } = _ => null;

    public Func<object?, string>? FormatValue { get; set; }

    internal string GetLabel(TItem item)
    {
        return Format(Value(item));
    }

    /// <summary>
    /// FormatValue takes precedence; if it returns null, the raw value's ToString is used, then "".
    /// </summary>
    internal string Format(object? value)
    {
        return FormatValue?.Invoke(value) ?? value?.ToString() ?? "";
    }
}

public sealed class SxPivotMeasure<TItem>
{
    public string Key { get; set; } = Guid.NewGuid().ToString("N");

    public string Header { get; set; } = "";

    /// <summary>
    /// By default the measure counts the items in the cell.
    /// </summary>
    public Func<IEnumerable<TItem>, object?> Aggregate { get; set; } = items => items.Count();

    public string? Format { get; set; }

    public Func<object?, string>? FormatValue { get; set; }

    /// <summary>
    /// Always uses the key "count", whatever the header.
    /// </summary>
    public static SxPivotMeasure<TItem> Count(string header = "Count")
    {
        return new SxPivotMeasure<TItem>
        {
            Key = "count",
            Header = header,
            Aggregate = items => items.Count()
        };
    }

    /// <summary>
    /// Adds up the selected doubles. The boxed double result is IFormattable, so Format applies as
    /// a numeric format string under the current culture, for example "N2" turning 1234.5 into
    /// "1,234.50" in an English culture.
    /// </summary>
    public static SxPivotMeasure<TItem> Sum(
        string key,
        string header,
        Func<TItem, double> value,
        string? format = null)
    {
        return new SxPivotMeasure<TItem>
        {
            Key = key,
            Header = header,
            Aggregate = items => items.Sum(value),
            Format = format
        };
    }

    /// <summary>
    /// FormatValue wins. Next comes Format, which is used only for IFormattable values with a
    /// non-blank format string. Otherwise the value's ToString is used, or "" for null.
    /// </summary>
    internal string FormatAggregate(object? value)
    {
        if (FormatValue is not null)
        {
            return FormatValue(value);
        }

        if (value is IFormattable formattable && !string.IsNullOrWhiteSpace(Format))
        {
            return formattable.ToString(Format, CultureInfo.CurrentCulture);
        }

        return value?.ToString() ?? "";
    }
}

/// <summary>
/// Non-generic face of the model. Each public agent member reads a protected Core member that the
/// generic subclass supplies.
/// </summary>
[SxAgentObject("Pivot grid", Name = "pivotGrid", Description = "A pivot table grid with row dimensions, column dimensions, measures and CSV export.")]
public abstract class SxPivotGridModelBase : SxComponentModel
{
    protected abstract bool AttachedCore { get; }

    protected abstract int SourceItemCountCore { get; }

    protected abstract IReadOnlyList<string> RowDimensionsCore { get; }

    protected abstract IReadOnlyList<string> ColumnDimensionsCore { get; }

    protected abstract IReadOnlyList<string> MeasuresCore { get; }

    protected abstract int PivotRowCountCore { get; }

    protected abstract int PivotColumnGroupCountCore { get; }

    protected abstract Task<string> ExportCsvCoreAsync();

    [SxAgentState("Whether this model is attached to a live pivot grid", Name = "attached", Domain = "pivot-grid")]
    public bool Attached => AttachedCore;

    [SxAgentState("Number of source items currently available to the pivot grid", Name = "source-items", Domain = "pivot-grid")]
    public int SourceItemCount => SourceItemCountCore;

    [SxAgentState("Pivot row dimension headers", Name = "row-dimensions", Domain = "pivot-grid")]
    public IReadOnlyList<string> RowDimensions => RowDimensionsCore;

    [SxAgentState("Pivot column dimension headers", Name = "column-dimensions", Domain = "pivot-grid")]
    public IReadOnlyList<string> ColumnDimensions => ColumnDimensionsCore;

    [SxAgentState("Pivot measure headers", Name = "measures", Domain = "pivot-grid")]
    public IReadOnlyList<string> Measures => MeasuresCore;

    [SxAgentState("Number of rendered pivot rows", Name = "pivot-rows", Domain = "pivot-grid")]
    public int PivotRowCount => PivotRowCountCore;

    [SxAgentState("Number of rendered pivot column groups", Name = "pivot-column-groups", Domain = "pivot-grid")]
    public int PivotColumnGroupCount => PivotColumnGroupCountCore;

    /// <summary>
    /// Forwards to the subclass.
    /// </summary>
    [SxAgentAction("Export the rendered pivot grid as CSV text", Name = "export-csv", Domain = "pivot-grid", ReadOnly = true)]
    public Task<string> ExportCsvAsync()
    {
        return ExportCsvCoreAsync();
    }
}

[SxAgentObject("Pivot grid", Name = "pivotGrid", Description = "A pivot table grid with row dimensions, column dimensions, measures and CSV export.")]
public sealed class SxPivotGridModel<TItem> : SxPivotGridModelBase
{
    /// <summary>
    /// Grid currently feeding this model, or null while detached.
    /// </summary>
    private SxPivotGrid<TItem>? _grid;

    /// <summary>
    /// Overwrites any previous grid without detaching it; the grid side releases its old model in
    /// AttachPivotModel.
    /// </summary>
    public void Attach(SxPivotGrid<TItem> grid)
    {
        ArgumentNullException.ThrowIfNull(grid);
        _grid = grid;
        NotifyChanged();
    }

    /// <summary>
    /// Ignored unless the caller is the grid currently attached, so a grid being disposed cannot
    /// clear a newer attachment.
    /// </summary>
    internal void Detach(SxPivotGrid<TItem> grid)
    {
        if (!ReferenceEquals(_grid, grid))
        {
            return;
        }

        _grid = null;
        NotifyChanged();
    }

    /// <summary>
    /// Called from SxPivotGrid.BuildPivot on every rebuild.
    /// </summary>
    internal void NotifyGridChanged()
    {
        NotifyChanged();
    }

    protected override bool AttachedCore => _grid is not null;

    /// <summary>
    /// All state members read 0 or an empty list while no grid is attached.
    /// </summary>
    protected override int SourceItemCountCore => _grid?.AgentSourceItemCount ?? 0;

    protected override IReadOnlyList<string> RowDimensionsCore => _grid?.AgentRowDimensions ?? Array.Empty<string>();

    protected override IReadOnlyList<string> ColumnDimensionsCore => _grid?.AgentColumnDimensions ?? Array.Empty<string>();

    protected override IReadOnlyList<string> MeasuresCore => _grid?.AgentMeasures ?? Array.Empty<string>();

    protected override int PivotRowCountCore => _grid?.AgentPivotRowCount ?? 0;

    protected override int PivotColumnGroupCountCore => _grid?.AgentPivotColumnGroupCount ?? 0;

    /// <summary>
    /// When detached, RequireGrid throws before Task.FromResult runs, so the exception is raised by
    /// the call itself rather than through a faulted task.
    /// </summary>
    protected override Task<string> ExportCsvCoreAsync() => Task.FromResult(RequireGrid().ExportCsv());

    private SxPivotGrid<TItem> RequireGrid()
    {
        return _grid ?? throw new InvalidOperationException("The pivot-grid model is not attached to a live SxPivotGrid instance.");
    }
}
