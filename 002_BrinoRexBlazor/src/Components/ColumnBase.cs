using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Defines a column in an <see cref="SxDataGrid{TGridItem}"/>.
/// </summary>
/// <typeparam name="TGridItem">The type of data in the grid.</typeparam>
public abstract class SxColumnBase<TGridItem> : SxComponentBase, IDisposable
{
    /// <summary>
    /// Set once so a second Dispose call does not unregister the column from the grid again.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Guards against registering again, because OnParametersSet runs on every parent render.
    /// </summary>
    private bool _registered;

    /// <summary>
    /// Gets or sets the width of the column. Can be CSS value like "200px", "20%", "auto".
    /// </summary>
    [Parameter]
    public string? Width { get; set; }

    /// <summary>
    /// Gets or sets the minimum width of the column.
    /// </summary>
    [Parameter]
    public string? MinWidth { get; set; }

    /// <summary>
    /// Gets or sets the alignment of the column content.
    /// </summary>
    [Parameter]
    public DataGridAlign Align { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the column is sortable.
    /// If null, the column is sortable when a sort is defined.
    /// </summary>
    [Parameter]
    public bool? Sortable { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to sort initially by this column.
    /// </summary>
    [Parameter]
    public bool IsDefaultSortColumn { get; set; }

    /// <summary>
    /// Gets or sets the initial sort direction.
    /// </summary>
    [Parameter]
    public SortDirection InitialSortDirection { get; set; } = SortDirection.Ascending;

    /// <summary>
    /// Gets or sets the template for the column options popup.
    /// </summary>
    [Parameter]
    public RenderFragment? ColumnOptions { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether this column has an active filter applied.
    /// </summary>
    [Parameter]
    public bool? Filtered { get; set; }

    /// <summary>
    /// Gets or sets the filtering UI displayed for this column.
    /// </summary>
    [Parameter]
    public DataGridFilterMenuMode FilterMenuMode { get; set; }

    /// <summary>
    /// Gets or sets optional enum/boolean filter options.
    /// </summary>
    [Parameter]
    public IReadOnlyList<SxDataGridFilterOption>? FilterOptions { get; set; }

    /// <summary>
    /// Gets or sets an optional selector for values used by filtering when the value is not rendered directly.
    /// </summary>
    [Parameter]
    public Func<TGridItem, object?>? FilterValueSelector { get; set; }

    /// <summary>
    /// Gets the property path used to derive filtering metadata.
    /// </summary>
    public virtual string? FilterPropertyName { get; protected set; }

    /// <summary>
    /// Gets the property type used to derive filtering metadata.
    /// </summary>
    public virtual Type? FilterPropertyType { get; protected set; }

    /// <summary>
    /// Gets or sets the tooltip for the column header.
    /// </summary>
    [Parameter]
    public string? HeaderTooltip { get; set; }

    /// <summary>
    /// Gets or sets optional tooltip for cells in this column.
    /// </summary>
    [Parameter]
    public Func<TGridItem, string>? CellTooltip { get; set; }

    /// <summary>
    /// Gets or sets additional CSS class for the column header.
    /// </summary>
    [Parameter]
    public string? HeaderClass { get; set; }

    /// <summary>
    /// Gets or sets additional CSS class for cells in this column.
    /// </summary>
    [Parameter]
    public string? CellClass { get; set; }

    /// <summary>
    /// Gets or sets text to display in the exported header.
    /// If not set, uses <see cref="Title"/>.
    /// </summary>
    [Parameter]
    public string? ExportHeader { get; set; }

    /// <summary>
    /// Gets the calculated index of the column.
    /// </summary>
    public int Index { get; internal set; }

    /// <summary>
    /// Gets or sets a value indicating whether the column should be shown.
    /// </summary>
    [Parameter]
    public bool Visible { get; set; } = true;

    /// <summary>
    /// Gets or sets a value indicating whether this column is included in export operations.
    /// </summary>
    [Parameter]
    public bool Exportable { get; set; } = true;

    /// <summary>
    /// Gets or sets a value indicating whether rows are grouped by this column during export.
    /// </summary>
    [Parameter]
    public bool Grouped { get; set; }

    /// <summary>
    /// Gets or sets the header text used for exported group rows.
    /// If not set, uses <see cref="ExportHeader"/> or <see cref="Title"/>.
    /// </summary>
    [Parameter]
    public string? GroupHeader { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the column is pinned to the start of the grid.
    /// </summary>
    [Parameter]
    public bool PinStart { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the column is pinned to the end of the grid.
    /// </summary>
    [Parameter]
    public bool PinEnd { get; set; }

    /// <summary>
    /// Gets or sets the grid context this column belongs to.
    /// </summary>
    [CascadingParameter]
    internal SxGridContext<TGridItem>? Context { get; set; }

    /// <summary>
    /// Gets a value indicating whether this column can be sorted.
    /// </summary>
    public bool IsSortable => Sortable ?? SortBy != null;

    /// <summary>
    /// Gets a value indicating whether this column is sorted.
    /// </summary>
    public bool IsSorted => Context?.SortByColumn == this;

    /// <summary>
    /// Gets a value indicating whether this column is sorted ascending.
    /// </summary>
    public bool IsSortedAscending => IsSorted && (Context?.SortByAscending ?? true);

    /// <summary>
    /// Gets or sets the ISxGridSort used when this column is sorted.
    /// </summary>
    public abstract ISxGridSort<TGridItem>? SortBy { get; set; }

    /// <inheritdoc />
    protected override void OnInitialized()
    {
        base.OnInitialized();

        // Auto-generate ID if not provided
        if (string.IsNullOrEmpty(Id))
        {
            // The "N" format gives 32 hex digits with no hyphens, so the generated ID is a single
            // token.
            Id = $"sx-col-{Guid.NewGuid():N}";
        }
    }

    /// <inheritdoc />
    protected override void OnParametersSet()
    {
        base.OnParametersSet();

        // Register with grid only once when Context is first available
        if (!_registered && Context != null)
        {
            // Registration waits for the first parameter set with a cascaded context, not
            // OnInitialized. A column rendered outside a grid never registers.
            Context.RegisterColumn(this);
            _registered = true;
        }
    }

    internal abstract void CellContent(RenderTreeBuilder builder, TGridItem item);

    internal virtual void HeaderContent(RenderTreeBuilder builder)
    {
        builder.AddContent(0, Title);
    }

    internal virtual string? GetExportText(TGridItem item)
    {
        return null;
    }

    internal virtual object? GetGroupKey(TGridItem item)
    {
        // By default, grouping uses the export text as the key. Columns with no export text
        // therefore put every row in one null group.
        return GetExportText(item);
    }

    internal virtual string GetGroupText(object? key)
    {
        return key?.ToString() ?? string.Empty;
    }

    internal virtual string GetGridColumnDefinition()
    {
        // If width is specified, use it; otherwise use adaptive sizing
        if (!string.IsNullOrEmpty(Width))
        {
            // Width is returned verbatim as the grid track size. Any CSS track value works, for
            // example "200px" or "20%".
            return Width;
        }

        if (!string.IsNullOrEmpty(MinWidth))
        {
            // A MinWidth of "120px" gives "minmax(120px, 1fr)". The column shares the spare space
            // but never shrinks below 120px.
            return $"minmax({MinWidth}, 1fr)";
        }

        // With no Width or MinWidth, all such columns split the remaining space equally.
        return "1fr";
    }

    internal string GetAlignClass()
    {
        return Align switch
        {
            DataGridAlign.Center => "sx-datagrid-cell--center",
            DataGridAlign.End => "sx-datagrid-cell--end",
            _ => ""
        };
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (!_disposed)
        {
            _disposed = true;
            // Unregisters even if registration never happened. Context may still be null here, in
            // which case nothing is removed.
            Context?.UnregisterColumn(this);
            GC.SuppressFinalize(this);
        }
    }
}

/// <summary>
/// Column component with property binding support for strongly-typed data.
/// </summary>
/// <typeparam name="TGridItem">The type of data in the grid.</typeparam>
/// <typeparam name="TProp">The type of the property this column displays.</typeparam>
public class SxPropertyColumn<TGridItem, TProp> : SxColumnBase<TGridItem>
{
    private Expression<Func<TGridItem, TProp>>? _lastProperty;
    private Func<TGridItem, TProp>? _compiledProperty;
    private Func<TGridItem, string?>? _cellTextFunc;
    private ISxGridSort<TGridItem>? _sortBy;
    private string? _filterPropertyName;
    private Type? _filterPropertyType;

    /// <summary>
    /// Gets or sets the property expression for this column.
    /// </summary>
    [Parameter, EditorRequired]
    public Expression<Func<TGridItem, TProp>>? Property { get; set; }

    /// <summary>
    /// Gets or sets the format string to use when displaying the value.
    /// </summary>
    [Parameter]
    public string? Format { get; set; }

    /// <summary>
    /// Gets or sets a custom comparer used when sorting this column.
    /// </summary>
    [Parameter]
    public IComparer<TProp>? Comparer { get; set; }

    /// <inheritdoc />
    public override ISxGridSort<TGridItem>? SortBy
    {
        get => _sortBy;
        set => _sortBy = value;
    }

    /// <inheritdoc />
    public override string? FilterPropertyName
    {
        get => _filterPropertyName;
        protected set => _filterPropertyName = value;
    }

    /// <inheritdoc />
    public override Type? FilterPropertyType
    {
        get => _filterPropertyType;
        protected set => _filterPropertyType = value;
    }

    /// <inheritdoc />
    protected override void OnParametersSet()
    {
        base.OnParametersSet();

        // Only recompile if the property expression has changed
        if (Property != _lastProperty)
        {
            _lastProperty = Property;
            // Expression instances are compared by reference, so a lambda created anew on each
            // render recompiles every time. Property must be non-null here, or the null-forgiving
            // dereference throws.
            _compiledProperty = Property!.Compile();

            // Auto-generate title from property name if not provided
            if (string.IsNullOrEmpty(Title))
            {
                // The title is filled only while empty. After the first derivation, later changes
                // to Property keep the old title.
                Title = GetTitleFromExpression(Property);
            }

            // Create cell text function using stored delegate
            _cellTextFunc = CreateCellTextFunc();

            // Create default sortable functionality
            if (_sortBy == null)
            {
                // The default sort is built only once. If Property changes later, sorting still
                // uses the first expression.
                _sortBy = Comparer != null
                    ? SxGridSort<TGridItem>.ByAscending(Property, Comparer)
                    : SxGridSort<TGridItem>.ByAscending(Property, null);
            }

            // For item => item.Customer.Name this yields "Customer.Name". The walk stops at the
            // lambda parameter, which is not a MemberExpression.
            _filterPropertyName = GetPropertyNameFromExpression(Property);
            _filterPropertyType = typeof(TProp);
        }
    }

    /// <summary>
    /// Extracts the property name from a property expression.
    /// </summary>
    /// <param name="expression">The property expression.</param>
    /// <returns>The property name, or null if not a simple property expression.</returns>
    private static string? GetPropertyNameFromExpression(Expression<Func<TGridItem, TProp>> expression)
    {
        if (expression.Body is MemberExpression memberExpression)
        {
            // Handle simple property access like item.Name
            // Also handles nested properties like item.Customer.Name
            var names = new List<string>();
            Expression? current = memberExpression;

            while (current is MemberExpression memberExpr)
            {
                // The walk goes from the outermost member inward, so each name is prepended to
                // keep the path in source order.
                names.Insert(0, memberExpr.Member.Name);
                current = memberExpr.Expression;
            }

            return string.Join(".", names);
        }

        // Bodies that are not plain member access give no filter path. A cast such as x =>
        // (object)x.Id has a UnaryExpression body.
        return null;
    }

    internal override void CellContent(RenderTreeBuilder builder, TGridItem item)
    {
        var cellText = _cellTextFunc?.Invoke(item);
        builder.AddContent(0, cellText);
    }

    internal override string? GetExportText(TGridItem item)
    {
        return _cellTextFunc?.Invoke(item);
    }

    internal override object? GetGroupKey(TGridItem item)
    {
        // Before the first OnParametersSet nothing has been compiled, so every row falls into the
        // null group.
        if (_compiledProperty == null)
        {
            return null;
        }

        // The raw value is the key, so rows group by value equality. Values that format the same
        // but differ stay separate, and GetGroupText formats the key for display.
        return _compiledProperty(item);
    }

    internal override string GetGroupText(object? key)
    {
        if (key == null)
        {
            return string.Empty;
        }

        if (!string.IsNullOrEmpty(Format) && key is IFormattable formattable)
        {
            // A null provider means the current culture. For example, 1234.5 with "N2" shows as
            // "1,234.50" under en-US.
            return formattable.ToString(Format, null) ?? string.Empty;
        }

        return key.ToString() ?? string.Empty;
    }

    private Func<TGridItem, string?> CreateCellTextFunc()
    {
        // Use the stored compiled property directly
        var compiled = _compiledProperty!;

        if (!string.IsNullOrEmpty(Format))
        {
            return item =>
            {
                var value = compiled(item);
                // Values that are not IFormattable ignore Format and use ToString. A null value
                // yields null text.
                return value is IFormattable formattable ? formattable.ToString(Format, null) : value?.ToString();
            };
        }

        return item => compiled(item)?.ToString();
    }

    private static string? GetTitleFromExpression(Expression<Func<TGridItem, TProp>> expression)
    {
        if (expression.Body is MemberExpression memberExpression)
        {
            var member = memberExpression.Member;

            // Check for Display attribute
            var displayAttr = member.GetCustomAttribute<System.ComponentModel.DataAnnotations.DisplayAttribute>();
            if (displayAttr != null)
            {
                // This is the Display name, localized when a resource type is set. If the
                // attribute has no Name, the result is null and the member name is not used.
                return displayAttr.GetName() ?? displayAttr.Name;
            }

            return member.Name;
        }

        // Titles are derived only from direct member access. Any other expression leaves the title
        // empty.
        return null;
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
    }
}

/// <summary>
/// Column component with template support for custom cell rendering.
/// </summary>
/// <typeparam name="TGridItem">The type of data in the grid.</typeparam>
public class SxTemplateColumn<TGridItem> : SxColumnBase<TGridItem>
{
    private ISxGridSort<TGridItem>? _sortBy;

    /// <summary>
    /// Gets or sets the template for rendering cells in this column.
    /// </summary>
    [Parameter]
    public RenderFragment<TGridItem>? ChildContent { get; set; }

    /// <summary>
    /// Gets or sets the template for rendering the column header.
    /// </summary>
    [Parameter]
    public RenderFragment? HeaderTemplate { get; set; }

    /// <summary>
    /// Gets or sets the function for exporting the value as text.
    /// </summary>
    [Parameter]
    public Func<TGridItem, string?>? ExportText { get; set; }

    /// <inheritdoc />
    [Parameter]
    public override ISxGridSort<TGridItem>? SortBy
    {
        get => _sortBy;
        set => _sortBy = value;
    }

    internal override void CellContent(RenderTreeBuilder builder, TGridItem item)
    {
        if (ChildContent != null)
        {
            builder.AddContent(0, ChildContent(item));
        }
    }

    internal override void HeaderContent(RenderTreeBuilder builder)
    {
        if (HeaderTemplate != null)
        {
            builder.AddContent(0, HeaderTemplate);
        }
        else
        {
            base.HeaderContent(builder);
        }
    }

    internal override string? GetExportText(TGridItem item)
    {
        return ExportText?.Invoke(item);
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
    }
}
