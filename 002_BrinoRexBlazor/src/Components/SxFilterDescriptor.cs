namespace BrinoRex.Blazor.Components;

/// <summary>
/// Describes a filter for a column.
/// </summary>
public abstract class SxFilterDescriptor
{
    /// <summary>
    /// Gets the property name this filter applies to.
    /// </summary>
    public required string PropertyName { get; set; }

    /// <summary>
    /// Gets whether this filter is enabled.
    /// </summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// Gets the filter type identifier.
    /// </summary>
    public abstract SxFilterType FilterType { get; }
}

/// <summary>
/// String filter descriptor.
/// </summary>
public class SxStringFilterDescriptor : SxFilterDescriptor
{
    /// <summary>
    /// Gets or sets the filter value.
    /// </summary>
    public string? Value { get; set; }

    /// <summary>
    /// Gets or sets the filter mode.
    /// </summary>
    public StringFilterMode Mode { get; set; }

    /// <inheritdoc/>
    public override SxFilterType FilterType => SxFilterType.String;
}

/// <summary>
/// Numeric filter descriptor.
/// </summary>
public class SxNumericFilterDescriptor : SxFilterDescriptor
{
    /// <summary>
    /// Gets or sets the filter operator.
    /// </summary>
    public NumericFilterOperator Operator { get; set; }

    /// <summary>
    /// Gets or sets the filter value (for single-value operators).
    /// </summary>
    public double? Value { get; set; }

    /// <summary>
    /// Gets or sets the lower bound (for range operator).
    /// </summary>
    public double? LowerBound { get; set; }

    /// <summary>
    /// Gets or sets the upper bound (for range operator).
    /// </summary>
    public double? UpperBound { get; set; }

    /// <inheritdoc/>
    public override SxFilterType FilterType => SxFilterType.Numeric;
}

/// <summary>
/// Boolean filter descriptor.
/// </summary>
public class SxBooleanFilterDescriptor : SxFilterDescriptor
{
    /// <summary>
    /// Gets or sets the filter value.
    /// </summary>
    public bool Value { get; set; }

    /// <inheritdoc/>
    public override SxFilterType FilterType => SxFilterType.Boolean;
}

/// <summary>
/// Enum filter descriptor.
/// </summary>
public class SxEnumFilterDescriptor : SxFilterDescriptor
{
    /// <summary>
    /// Gets or sets the filter value.
    /// </summary>
    public object? Value { get; set; }

    /// <summary>
    /// Gets or sets the enum type.
    /// </summary>
    public Type? EnumType { get; set; }

    /// <inheritdoc/>
    public override SxFilterType FilterType => SxFilterType.Enum;
}

/// <summary>
/// Filter descriptor for set membership against selected values.
/// </summary>
public class SxMultiValueFilterDescriptor : SxFilterDescriptor
{
    /// <summary>
    /// Holds the selected values. A null entry stands for a null cell value.
    /// </summary>
    public IReadOnlyList<object?> Values { get; set; } = [];

    public override SxFilterType FilterType => SxFilterType.MultiValue;
}
