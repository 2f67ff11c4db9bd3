/*
 * Groups Items into a pivot table. Each item gets a row key from the row dimensions and a column
 * key from the column dimensions, items sharing both keys collect in one cell, and each measure
 * reduces a cell's items to a displayed value. Every render rebuilds the pivot, stores it in
 * _lastPivot and lays out the header rows and body inside an SxModelHost. The pivot model attached
 * to this grid reads its agent-facing properties from that last pivot, and ExportCsv writes the
 * same layout as CSV. Disposing detaches the model.
 */
using BrinoRex.AI.Abstractions.Capabilities;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

[SxAgentInteractive("Pivot grid")]
public class SxPivotGrid<TItem> : SxComponentBase, IDisposable
{
    /// <summary>
    /// Unique per instance; the last choice in EffectiveModelKey.
    /// </summary>
    private readonly string _fallbackModelKey = $"sx-pivot-grid:{Guid.NewGuid():N}";
    /// <summary>
    /// Model currently attached to this grid, either passed in through Model or created by
    /// CreatePivotGridModel.
    /// </summary>
    private SxPivotGridModel<TItem>? _pivotModel;
    /// <summary>
    /// Pivot from the latest BuildPivot. Cell lookups, CSV export and the agent counts all read it.
    /// </summary>
    private PivotResult? _lastPivot;

    /// <summary>
    /// Renders pivot grid markup inside a <c>&lt;SxModelHost&gt;</c> that supplies a
    /// <see cref="SxPivotGridModel{TItem}"/> to a <see cref="RenderFragment{TContext}"/> ChildContent.
    /// Callers holding a shared <see cref="SxPivotGridModel{TItem}"/> pass it through
    /// <see cref="Model"/>.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Built before the host opens, so every render regroups all items and notifies the
        // attached model.
        PivotResult pivot = BuildPivot();
        __builder.OpenComponent<SxModelHost<SxPivotGridModel<TItem>>>(0);
        __builder.AddComponentParameter(1, "Model", Model);
        __builder.AddComponentParameter(2, "ModelKey", EffectiveModelKey);
        // The factory builds a new model and attaches it to this grid; whether and when
        // SxModelHost calls it is decided by the host.
        __builder.AddComponentParameter(3, "ModelFactory",
            new Func<IServiceProvider, SxPivotGridModel<TItem>>(CreatePivotGridModel));
        // The body renders from the captured pivot and component state, not from the pivotModel
        // argument.
        __builder.AddAttribute(4, "ChildContent", (RenderFragment<SxPivotGridModel<TItem>>)((pivotModel) => (__builder3) =>
        {
            __builder3.OpenElement(5, "div");
            __builder3.AddAttribute(6, "id", Id);
            __builder3.AddAttribute(7, "class", GetRootClass());
            __builder3.AddAttribute(8, "style", CombineStyle());
            __builder3.AddAttribute(9, "title", Title);
            __builder3.AddAttribute(10, "role", "region");
            __builder3.AddAttribute(11, "aria-label", EffectiveAriaLabel);
            __builder3.AddMultipleAttributes(12, AdditionalAttributes);
            __builder3.AddAttribute(13, "brinorex-blazor", true);
            __builder3.OpenElement(14, "table");
            __builder3.AddAttribute(15, "class", "sx-pivot-grid__table");
            __builder3.AddAttribute(16, "brinorex-blazor", true);
            __builder3.OpenElement(17, "thead");
            __builder3.AddAttribute(18, "brinorex-blazor", true);
            __builder3.OpenElement(19, "tr");
            __builder3.AddAttribute(20, "brinorex-blazor", true);

            foreach (var dimension in EffectiveRows)
            {
                __builder3.OpenElement(21, "th");
                __builder3.AddAttribute(22, "class", "sx-pivot-grid__row-dimension");
                __builder3.AddAttribute(23, "scope", "col");
                // A header cell spans two rows whenever the measure header row at the next branch
                // is rendered; with no column dimensions and one measure there is a single header
                // row, so the span is 1.
                __builder3.AddAttribute(24, "rowspan", EffectiveColumns.Count == 0 && EffectiveMeasures.Count == 1 ? 1 : 2);
                __builder3.AddAttribute(25, "brinorex-blazor", true);
                __builder3.AddContent(26, dimension.Header);
                __builder3.CloseElement();
            }

            // With no row dimensions, one TotalHeader cell keeps the row-header column titled.
            if (EffectiveRows.Count == 0)
            {
                __builder3.OpenElement(27, "th");
                __builder3.AddAttribute(28, "class", "sx-pivot-grid__row-dimension");
                __builder3.AddAttribute(29, "scope", "col");
                __builder3.AddAttribute(30, "rowspan", EffectiveColumns.Count == 0 && EffectiveMeasures.Count == 1 ? 1 : 2);
                __builder3.AddAttribute(31, "brinorex-blazor", true);
                __builder3.AddContent(32, TotalHeader);
                __builder3.CloseElement();
            }

            // One group header per column axis, spanning one cell per measure. With no column
            // dimensions, there is a single axis labelled TotalHeader.
            foreach (PivotAxis column in pivot.Columns)
            {
                __builder3.OpenElement(33, "th");
                __builder3.AddAttribute(34, "class", "sx-pivot-grid__column-group");
                __builder3.AddAttribute(35, "scope", "col");
                __builder3.AddAttribute(36, "colspan", EffectiveMeasures.Count);
                __builder3.AddAttribute(37, "brinorex-blazor", true);
                __builder3.AddContent(38, column.Label);
                __builder3.CloseElement();
            }

            __builder3.CloseElement();

            // Same condition as the rowspan above; this row repeats the measure headers under each
            // column group.
            if (EffectiveColumns.Count > 0 || EffectiveMeasures.Count > 1)
            {
                __builder3.OpenElement(39, "tr");
                __builder3.AddAttribute(40, "brinorex-blazor", true);

                foreach (var column in pivot.Columns)
                {
                    foreach (var measure in EffectiveMeasures)
                    {
                        __builder3.OpenElement(41, "th");
                        __builder3.AddAttribute(42, "class", "sx-pivot-grid__measure");
                        __builder3.AddAttribute(43, "scope", "col");
                        __builder3.AddAttribute(44, "brinorex-blazor", true);
                        __builder3.AddContent(45, measure.Header);
                        __builder3.CloseElement();
                    }
                }

                __builder3.CloseElement();
            }

            __builder3.CloseElement();
            __builder3.AddMarkupContent(46, "\n                ");
            __builder3.OpenElement(47, "tbody");
            __builder3.AddAttribute(48, "brinorex-blazor", true);

            if (pivot.Rows.Count == 0)
            {
                __builder3.OpenElement(49, "tr");
                __builder3.AddAttribute(50, "brinorex-blazor", true);
                __builder3.OpenElement(51, "td");
                __builder3.AddAttribute(52, "class", "sx-pivot-grid__empty");
                // Spans the whole table width, with a minimum of 1. For example, 2 row dimensions,
                // 3 column groups and 2 measures give 8. With no items, pivot.Columns is empty, so
                // the span falls back to the row dimension count or 1.
                __builder3.AddAttribute(53, "colspan", Math.Max(1, EffectiveRows.Count + (pivot.Columns.Count * EffectiveMeasures.Count)));
                __builder3.AddAttribute(54, "brinorex-blazor", true);
                __builder3.AddContent(55, EmptyText);
                __builder3.CloseElement();
                __builder3.CloseElement();
            }
            else
            {
                foreach (var row in pivot.Rows)
                {
                    __builder3.OpenElement(56, "tr");
                    __builder3.AddAttribute(57, "brinorex-blazor", true);

                    // A row with no labels comes from the "__total" axis used when there are no
                    // row dimensions.
                    if (row.Labels.Count == 0)
                    {
                        __builder3.OpenElement(58, "th");
                        __builder3.AddAttribute(59, "class", "sx-pivot-grid__row-header");
                        __builder3.AddAttribute(60, "scope", "row");
                        __builder3.AddAttribute(61, "brinorex-blazor", true);
                        __builder3.AddContent(62, TotalHeader);
                        __builder3.CloseElement();
                    }
                    else
                    {
                        foreach (var label in row.Labels)
                        {
                            __builder3.OpenElement(63, "th");
                            __builder3.AddAttribute(64, "class", "sx-pivot-grid__row-header");
                            __builder3.AddAttribute(65, "scope", "row");
                            __builder3.AddAttribute(66, "brinorex-blazor", true);
                            __builder3.AddContent(67, label);
                            __builder3.CloseElement();
                        }
                    }

                    foreach (var column in pivot.Columns)
                    {
                        foreach (var measure in EffectiveMeasures)
                        {
                            __builder3.OpenElement(68, "td");
                            __builder3.AddAttribute(69, "class", "sx-pivot-grid__value");
                            __builder3.AddAttribute(70, "brinorex-blazor", true);
                            // A row and column combination that no item produced shows as an empty
                            // string.
                            __builder3.AddContent(71, GetPivotDisplayValue(row.Key, column.Key, measure));
                            __builder3.CloseElement();
                        }
                    }

                    __builder3.CloseElement();
                }
            }

            __builder3.CloseElement();
            __builder3.CloseElement();
            __builder3.CloseElement();
        }));
        __builder.CloseComponent();
    }


    [Parameter]
    public IEnumerable<TItem>? Items { get; set; }

    [Parameter]
    public IReadOnlyList<SxPivotDimension<TItem>>? Rows { get; set; }

    [Parameter]
    public IReadOnlyList<SxPivotDimension<TItem>>? Columns { get; set; }

    [Parameter]
    public IReadOnlyList<SxPivotMeasure<TItem>>? Measures { get; set; }

    [Parameter]
    public string AriaLabel { get; set; }

    [Parameter]
    public string TotalHeader { get; set; } = "Total";

    [Parameter]
    public string EmptyText { get; set; } = "No data";

    [Parameter]
    public SxPivotGridModel<TItem>? Model { get; set; }

    [Parameter]
    public string? ModelKey { get; set; }

    /// <summary>
    /// Each access copies Items into a new list, so BuildPivot enumerates Items twice, and every
    /// AgentSourceItemCount read enumerates it again.
    /// </summary>
    private IReadOnlyList<TItem> EffectiveItems => Items is null ? Array.Empty<TItem>() : Items.ToList();
    private IReadOnlyList<SxPivotDimension<TItem>> EffectiveRows => Rows ?? Array.Empty<SxPivotDimension<TItem>>();
    private IReadOnlyList<SxPivotDimension<TItem>> EffectiveColumns => Columns ?? Array.Empty<SxPivotDimension<TItem>>();
    /// <summary>
    /// Falls back to a single Count measure when Measures is null or empty, so at least one measure
    /// is always present and column spans are never 0. The fallback is a new instance on each
    /// access.
    /// </summary>
    private IReadOnlyList<SxPivotMeasure<TItem>> EffectiveMeasures => Measures is { Count: > 0 } ? Measures : new[] { SxPivotMeasure<TItem>.Count("Count") };
    private string EffectiveAriaLabel => AriaLabel ?? Title ?? "Pivot grid";
    /// <summary>
    /// ModelKey wins, then Id, then the per-instance fallback.
    /// </summary>
    private string EffectiveModelKey => ModelKey ?? Id ?? _fallbackModelKey;

    // ── Agent projection ──────────────────────────────────────────────────

    internal int AgentSourceItemCount => EffectiveItems.Count;

    /// <summary>
    /// Agent projections are recomputed from the current parameters on every read.
    /// </summary>
    internal IReadOnlyList<string> AgentRowDimensions =>
        EffectiveRows.Select(dimension => dimension.Header).ToList();

    internal IReadOnlyList<string> AgentColumnDimensions =>
        EffectiveColumns.Select(dimension => dimension.Header).ToList();

    internal IReadOnlyList<string> AgentMeasures =>
        EffectiveMeasures.Select(measure => measure.Header).ToList();

    /// <summary>
    /// Taken from the last built pivot, and 0 before the first build.
    /// </summary>
    internal int AgentPivotRowCount => _lastPivot?.Rows.Count ?? 0;
    internal int AgentPivotColumnGroupCount => _lastPivot?.Columns.Count ?? 0;

    protected override void OnInitialized()
    {
        base.OnInitialized();

        // Gives the grid a generated id when none is set, which EffectiveModelKey then uses unless
        // ModelKey is provided.
        if (string.IsNullOrEmpty(Id))
        {
            Id = $"sx-pivot-grid-{Guid.NewGuid():N}";
        }
    }

    protected override void OnParametersSet()
    {
        base.OnParametersSet();

        // A null Model leaves the current attachment as it is.
        if (Model is not null)
        {
            AttachPivotModel(Model);
        }
    }

    private SxPivotGridModel<TItem> CreatePivotGridModel(IServiceProvider services)
    {
        var owned = new SxPivotGridModel<TItem>();
        AttachPivotModel(owned);
        return owned;
    }

    /// <summary>
    /// The reference check avoids a detach and reattach, with their change notifications, when the
    /// same model comes in again. Otherwise the old model is released before the new one is
    /// attached.
    /// </summary>
    private void AttachPivotModel(SxPivotGridModel<TItem> model)
    {
        if (ReferenceEquals(_pivotModel, model))
        {
            return;
        }

        _pivotModel?.Detach(this);
        _pivotModel = model;
        _pivotModel?.Attach(this);
    }

    private PivotResult BuildPivot()
    {
        // Ordinal key lookup. TryAdd keeps the first axis seen for each key.
        var rowAxes = new Dictionary<string, PivotAxis>(StringComparer.Ordinal);
        var columnAxes = new Dictionary<string, PivotAxis>(StringComparer.Ordinal);
        var cells = new Dictionary<(string Row, string Column), List<TItem>>();

        foreach (var item in EffectiveItems)
        {
            var rowAxis = CreateAxis(EffectiveRows, item, TotalHeader);
            var columnAxis = CreateAxis(EffectiveColumns, item, TotalHeader);
            rowAxes.TryAdd(rowAxis.Key, rowAxis);
            columnAxes.TryAdd(columnAxis.Key, columnAxis);

            var cellKey = (rowAxis.Key, columnAxis.Key);
            if (!cells.TryGetValue(cellKey, out var cellItems))
            {
                cellItems = [];
                cells[cellKey] = cellItems;
            }

            cellItems.Add(item);
        }

        // With no items, both axes are empty, but the model is still notified.
        if (EffectiveItems.Count == 0)
        {
            _lastPivot = new PivotResult(Array.Empty<PivotAxis>(), Array.Empty<PivotAxis>(), cells);
            _pivotModel?.NotifyGridChanged();
            return _lastPivot;
        }

        // Axes are sorted by display label, case-insensitively under the current culture, not by
        // key or input order.
        var pivot = new PivotResult(
            rowAxes.Values.OrderBy(axis => axis.Label, StringComparer.CurrentCultureIgnoreCase).ToList(),
            columnAxes.Values.OrderBy(axis => axis.Label, StringComparer.CurrentCultureIgnoreCase).ToList(),
            cells);
        _lastPivot = pivot;
        _pivotModel?.NotifyGridChanged();
        return pivot;
    }

    private PivotAxis CreateAxis(IReadOnlyList<SxPivotDimension<TItem>> dimensions, TItem item, string fallback)
    {
        if (dimensions.Count == 0)
        {
            return new PivotAxis("__total", Array.Empty<string>(), fallback);
        }

        var labels = dimensions.Select(dimension => dimension.GetLabel(item)).ToList();
        var key = string.Join('\u001F', labels);
        var label = string.Join(" / ", labels);
        return new PivotAxis(key, labels, label);
    }

    /// <summary>
    /// Cells with no items return an empty string before the measure runs, so a Count column shows
    /// blank rather than 0 there.
    /// </summary>
    private string GetPivotDisplayValue(string rowKey, string columnKey, SxPivotMeasure<TItem> measure)
    {
        if (_lastPivot is null || !_lastPivot.Cells.TryGetValue((rowKey, columnKey), out var items))
        {
            return "";
        }

        return measure.FormatAggregate(measure.Aggregate(items));
    }

    /// <summary>
    /// Exports the current pivot as CSV text.
    /// </summary>
    public string ExportCsv()
    {
        // Uses what was last rendered, and builds a pivot only if none exists yet, which also
        // notifies the model.
        var pivot = _lastPivot ?? BuildPivot();
        var builder = new System.Text.StringBuilder();
        // Starts with the row dimension headers, or TotalHeader when there are none. Each value
        // column is titled by its column label alone when there is one measure, otherwise as the
        // label followed by the measure header.
        var header = EffectiveRows.Select(row => row.Header).DefaultIfEmpty(TotalHeader).ToList();
        foreach (var column in pivot.Columns)
        {
            foreach (var measure in EffectiveMeasures)
            {
                header.Add(EffectiveMeasures.Count == 1 ? column.Label : $"{column.Label} {measure.Header}");
            }
        }

        AppendCsvRow(builder, header);
        foreach (var row in pivot.Rows)
        {
            // The TotalHeader stands in for the label of the single total row.
            var values = row.Labels.Count == 0 ? new List<string> { TotalHeader } : row.Labels.ToList();
            foreach (var column in pivot.Columns)
            {
                foreach (var measure in EffectiveMeasures)
                {
                    values.Add(GetPivotDisplayValue(row.Key, column.Key, measure));
                }
            }

            AppendCsvRow(builder, values);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Joins the escaped values with commas and ends the row with AppendLine's line terminator.
    /// </summary>
    private static void AppendCsvRow(System.Text.StringBuilder builder, IEnumerable<string> values)
    {
        var first = true;
        foreach (var value in values)
        {
            if (!first)
            {
                builder.Append(',');
            }

            builder.Append(EscapeCsv(value));
            first = false;
        }

        builder.AppendLine();
    }

    /// <summary>
    /// Values that contain a quote, comma, CR or LF are wrapped in quotes with inner quotes
    /// doubled, so a,"b" becomes "a,""b""".
    /// </summary>
    private static string EscapeCsv(string value)
    {
        return value.Contains('"') || value.Contains(',') || value.Contains('\r') || value.Contains('\n')
            ? $"\"{value.Replace("\"", "\"\"")}\""
            : value;
    }

    private string GetRootClass()
        => CombineClass(
            "sx-pivot-grid",
            IsDisabled ? "sx-is-disabled" : null);

    /// <summary>
    /// Detach only clears the model if it still points at this grid.
    /// </summary>
    public void Dispose()
    {
        _pivotModel?.Detach(this);
        _pivotModel = null;
    }

    /// <summary>
    /// Key groups items, Labels fill one row-header cell per dimension, and Label is the joined
    /// display text.
    /// </summary>
    private readonly record struct PivotAxis(string Key, IReadOnlyList<string> Labels, string Label);
    private sealed record PivotResult(
        IReadOnlyList<PivotAxis> Rows,
        IReadOnlyList<PivotAxis> Columns,
        IReadOnlyDictionary<(string Row, string Column), List<TItem>> Cells);
}
