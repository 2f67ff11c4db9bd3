/*
 * Turns filter descriptors into boolean expression trees over T and applies them. For IQueryable
 * sources each enabled filter becomes its own lambda and its own Where call; for in-memory
 * sequences all enabled filters are ANDed into one lambda that is compiled once. Both paths
 * resolve a dotted property path, pick a type-specific builder by descriptor subtype, and put null
 * checks for intermediate members in front of the result. A builder returning null means the
 * filter adds no condition, so incomplete or unresolvable filters widen the result rather than
 * narrow it.
 */
using System.Linq.Expressions;
using System.Reflection;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Applies filter descriptors to IQueryable using expression trees.
/// </summary>
public static class SxFilterApplier
{
    /// <summary>
    /// Applies filters to an IQueryable source.
    /// </summary>
    /// <typeparam name="T">The element type.</typeparam>
    /// <param name="source">The source queryable.</param>
    /// <param name="filters">The filters to apply.</param>
    /// <returns>The filtered queryable.</returns>
    public static IQueryable<T> ApplyTo<T>(IQueryable<T> source, IEnumerable<SxFilterDescriptor> filters)
    {
        // Filters are applied in enumeration order, and successive Where calls combine as a
        // logical AND.
        foreach (var filter in filters)
        {
            // Disabled filters stay in the collection but add no condition, so switching one off
            // keeps its settings.
            if (!filter.IsEnabled)
                continue;

            // Each call creates its own parameter, so every lambda stands alone.
            var expression = BuildExpression<T>(filter);
            // A null expression (unknown property, empty string value, unhandled descriptor
            // subtype) leaves the query unchanged rather than matching nothing.
            if (expression is not null)
            {
                source = source.Where(expression);
            }
        }
        return source;
    }

    /// <summary>
    /// Applies filters to a sequence using a single compiled predicate.
    /// </summary>
    public static IEnumerable<T> ApplyTo<T>(IEnumerable<T> source, IEnumerable<SxFilterDescriptor> filters)
    {
        // Materialised once because the filters are read twice, for the count and for building the
        // predicate.
        var filterList = filters.ToList();
        if (filterList.Count == 0)
            return source;

        // A null predicate, when every filter is disabled or unresolvable, returns the source
        // itself untouched.
        var predicate = BuildPredicate<T>(filterList);
        return predicate is null ? source : source.Where(predicate);
    }

    /// <summary>
    /// Builds x =&gt; guard &amp;&amp; condition for one filter, or null when the path does not
    /// resolve or the matching builder produces no condition.
    /// </summary>
    private static Expression<Func<T, bool>>? BuildExpression<T>(SxFilterDescriptor filter)
    {
        var parameter = Expression.Parameter(typeof(T), "x");
        // nullGuard covers only the intermediate segments of a dotted path; the final member's
        // nulls are handled by the type-specific builders.
        var property = GetPropertyExpression(parameter, filter.PropertyName, out var nullGuard);
        if (property is null)
            return null;

        // Descriptor subtypes not listed here fall to null and are ignored.
        Expression? body = filter switch
        {
            SxStringFilterDescriptor str => BuildStringExpression(property, str),
            SxNumericFilterDescriptor num => BuildNumericExpression(property, num),
            SxBooleanFilterDescriptor b => BuildBooleanExpression(property, b),
            SxEnumFilterDescriptor e => BuildEnumExpression(property, e),
            SxMultiValueFilterDescriptor m => BuildMultiValueExpression(property, m),
            _ => null
        };

        if (body is null)
            return null;

        // Add null check for intermediate properties
        if (nullGuard is not null)
        {
            // AndAlso short-circuits, so for "Address.City" the City access is not evaluated when
            // Address is null.
            body = Expression.AndAlso(nullGuard, body);
        }

        return Expression.Lambda<Func<T, bool>>(body, parameter);
    }

    /// <summary>
    /// Same per-filter steps as BuildExpression, but every body shares one parameter so they can be
    /// joined into a single lambda; filters A and B give x =&gt; A &amp;&amp; B, compiled once per
    /// call rather than per element.
    /// </summary>
    private static Func<T, bool>? BuildPredicate<T>(List<SxFilterDescriptor> filters)
    {
        var parameter = Expression.Parameter(typeof(T), "x");
        Expression? combinedBody = null;

        foreach (var filter in filters)
        {
            if (!filter.IsEnabled)
                continue;

            // Unresolvable paths are skipped, not treated as false.
            var property = GetPropertyExpression(parameter, filter.PropertyName, out var nullGuard);
            if (property is null)
                continue;

            Expression? body = filter switch
            {
                SxStringFilterDescriptor str => BuildStringExpression(property, str),
                SxNumericFilterDescriptor num => BuildNumericExpression(property, num),
                SxBooleanFilterDescriptor b => BuildBooleanExpression(property, b),
                SxEnumFilterDescriptor e => BuildEnumExpression(property, e),
                SxMultiValueFilterDescriptor m => BuildMultiValueExpression(property, m),
                _ => null
            };

            if (body is null)
                continue;

            if (nullGuard is not null)
            {
                body = Expression.AndAlso(nullGuard, body);
            }

            // Bodies nest to the left: three filters give (A && B) && C, so later conditions run
            // only when earlier ones pass.
            combinedBody = combinedBody is null
                ? body
                : Expression.AndAlso(combinedBody, body);
        }

        if (combinedBody is null)
            return null;

        return Expression.Lambda<Func<T, bool>>(combinedBody, parameter).Compile();
    }

    /// <summary>
    /// Resolves a dotted path one segment at a time against the current expression's type, matching
    /// public instance properties regardless of case. For "A.B.C" the result is x.A.B.C with
    /// nullGuard x.A != null &amp;&amp; x.A.B != null.
    /// </summary>
    private static Expression? GetPropertyExpression(Expression parameter, string propertyName, out Expression? nullGuard)
    {
        nullGuard = null;
        Expression current = parameter;

        // Support nested properties like "Address.City"
        var parts = propertyName.Split('.');
        for (int i = 0; i < parts.Length; i++)
        {
            var property = current.Type.GetProperty(parts[i], BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property is null)
            {
                // Any unknown segment aborts the whole path and discards the guard built so far,
                // so callers never receive a partial guard.
                nullGuard = null;
                return null;
            }

            current = Expression.Property(current, property);

            // Add null check for intermediate properties (not the last one)
            if (i < parts.Length - 1)
            {
                // Only reference types and Nullable<T> get a guard; a plain struct cannot be null.
                if (!current.Type.IsValueType || Nullable.GetUnderlyingType(current.Type) != null)
                {
                    var nullCheck = Expression.NotEqual(current, Expression.Constant(null, current.Type));
                    nullGuard = nullGuard is null ? nullCheck : Expression.AndAlso(nullGuard, nullCheck);
                }
            }
        }

        return current;
    }

    /// <summary>
    /// Builds notNull &amp;&amp; comparison over a string view of the property, or returns null to
    /// skip the filter when the value is null or empty or no parameterless ToString exists.
    /// </summary>
    private static Expression? BuildStringExpression(Expression property, SxStringFilterDescriptor filter)
    {
        // An empty value yields no condition, so the filter is skipped instead of matching every
        // non-null row.
        if (string.IsNullOrEmpty(filter.Value))
            return null;

        // Handle different string types
        Expression stringExpression = property;

        // If property is not a string, convert to string
        if (property.Type != typeof(string))
        {
            // For nullable types
            if (Nullable.GetUnderlyingType(property.Type) != null)
            {
                var hasValue = Expression.Property(property, "HasValue");
                var value = Expression.Property(property, "Value");
                var toStringMethod = value.Type.GetMethod("ToString", Type.EmptyTypes);

                if (toStringMethod is not null)
                {
                    var convertedValue = Expression.Call(value, toStringMethod);
                    // For Nullable<T> this is x.HasValue ? x.Value.ToString() : null, so a missing
                    // value becomes a null string and fails the notNull check below.
                    stringExpression = Expression.Condition(
                        hasValue,
                        convertedValue,
                        Expression.Constant(null, typeof(string))
                    );
                }
                else
                {
                    return null;
                }
            }
            else
            {
                // For non-nullable types
                var toStringMethod = property.Type.GetMethod("ToString", Type.EmptyTypes);
                if (toStringMethod is not null)
                {
                    // Value types are converted directly; reference types get x == null ? null :
                    // x.ToString() so ToString is never called on null.
                    stringExpression = property.Type.IsValueType
                        ? Expression.Call(property, toStringMethod)
                        : (Expression)Expression.Condition(
                            Expression.Equal(property, Expression.Constant(null, property.Type)),
                            Expression.Constant(null, typeof(string)),
                            Expression.Call(property, toStringMethod));
                }
                else
                {
                    return null;
                }
            }
        }

        // Null check for string
        var notNull = Expression.NotEqual(stringExpression, Expression.Constant(null, typeof(string)));

        // Build comparison
        var filterValue = Expression.Constant(filter.Value, typeof(string));
        // Every mode compares ordinally ignoring case, so "abc" matches "ABC" but no
        // culture-specific equivalences apply.
        var comparisonType = Expression.Constant(StringComparison.OrdinalIgnoreCase);

        // Any mode not listed, including Contains itself, falls to the Contains call.
        Expression? comparison = filter.Mode switch
        {
            StringFilterMode.Equals => BuildStringEqualsExpression(stringExpression, filterValue, comparisonType),
            StringFilterMode.StartsWith => BuildStringMethodExpression(stringExpression, "StartsWith", filterValue, comparisonType),
            StringFilterMode.EndsWith => BuildStringMethodExpression(stringExpression, "EndsWith", filterValue, comparisonType),
            _ => BuildStringMethodExpression(stringExpression, "Contains", filterValue, comparisonType)
        };

        // The null test comes first so the instance method is not called on a null string.
        return Expression.AndAlso(notNull, comparison);
    }

    private static Expression BuildStringEqualsExpression(Expression property, Expression value, Expression comparisonType)
    {
        // string.Equals(string, StringComparison) - instance method
        var method = typeof(string).GetMethod("Equals", new[] { typeof(string), typeof(StringComparison) });
        return Expression.Call(property, method!, value, comparisonType);
    }

    private static Expression BuildStringMethodExpression(Expression property, string methodName, Expression value, Expression comparisonType)
    {
        // Looks up the (string, StringComparison) overload of StartsWith, EndsWith or Contains by
        // name.
        var method = typeof(string).GetMethod(methodName, new[] { typeof(string), typeof(StringComparison) });
        return Expression.Call(property, method!, value, comparisonType);
    }

    /// <summary>
    /// Converts the descriptor's double constants to the property's own numeric type so both
    /// operands of each operator share a type. For an int? property with "&gt;100" the result is
    /// x.HasValue &amp;&amp; x.Value &gt; 100.
    /// </summary>
    private static Expression? BuildNumericExpression(Expression property, SxNumericFilterDescriptor filter)
    {
        var propertyType = property.Type;
        var underlyingType = Nullable.GetUnderlyingType(propertyType);
        var isNullable = underlyingType is not null;
        var numericType = underlyingType ?? propertyType;

        Expression memberExpression = property;
        Expression? nullCheck = null;
        if (isNullable)
        {
            nullCheck = Expression.Property(property, "HasValue");
            memberExpression = Expression.Property(property, "Value");
        }

        // Build comparison
        Expression? comparison = null;

        // Range needs both bounds; with either missing no condition is built and the filter is
        // skipped. Both ends are inclusive, so 100-199 accepts 100 and 199.
        if (filter.Operator == NumericFilterOperator.Range)
        {
            // Range: LowerBound <= value <= UpperBound
            if (filter.LowerBound.HasValue && filter.UpperBound.HasValue)
            {
                // Convert.ChangeType rounds for integral targets, e.g. 99.6 becomes 100 for an int
                // property.
                var lower = Expression.Constant(Convert.ChangeType(filter.LowerBound.Value, numericType), numericType);
                var upper = Expression.Constant(Convert.ChangeType(filter.UpperBound.Value, numericType), numericType);

                var lowerCheck = Expression.GreaterThanOrEqual(memberExpression, lower);
                var upperCheck = Expression.LessThanOrEqual(memberExpression, upper);

                comparison = Expression.AndAlso(lowerCheck, upperCheck);
            }
        }
        else
        {
            // Simple comparison
            if (filter.Value.HasValue)
            {
                // A value outside the target type's range makes Convert.ChangeType throw
                // OverflowException.
                var valueExpr = Expression.Constant(Convert.ChangeType(filter.Value.Value, numericType), numericType);

                // Unlisted operators produce null, which skips the filter.
                comparison = filter.Operator switch
                {
                    NumericFilterOperator.Equals => Expression.Equal(memberExpression, valueExpr),
                    NumericFilterOperator.NotEquals => Expression.NotEqual(memberExpression, valueExpr),
                    NumericFilterOperator.GreaterThan => Expression.GreaterThan(memberExpression, valueExpr),
                    NumericFilterOperator.GreaterThanOrEqual => Expression.GreaterThanOrEqual(memberExpression, valueExpr),
                    NumericFilterOperator.LessThan => Expression.LessThan(memberExpression, valueExpr),
                    NumericFilterOperator.LessThanOrEqual => Expression.LessThanOrEqual(memberExpression, valueExpr),
                    _ => null
                };
            }
        }

        if (comparison is null)
            return null;

        // Add null check for nullable types
        if (nullCheck is not null)
        {
            // HasValue is tested before Value is read, so rows with no value match no operator,
            // NotEquals included.
            comparison = Expression.AndAlso(nullCheck, comparison);
        }

        return comparison;
    }

    /// <summary>
    /// For bool? properties, rows whose value is null match neither true nor false.
    /// </summary>
    private static Expression? BuildBooleanExpression(Expression property, SxBooleanFilterDescriptor filter)
    {
        // Handle nullable bool
        if (Nullable.GetUnderlyingType(property.Type) is not null)
        {
            // For bool? - check HasValue and compare
            var hasValue = Expression.Property(property, "HasValue");
            var value = Expression.Property(property, "Value");
            var constant = Expression.Constant(filter.Value);
            var equal = Expression.Equal(value, constant);
            return Expression.AndAlso(hasValue, equal);
        }
        else
        {
            // For non-nullable bool
            var constant = Expression.Constant(filter.Value);
            return Expression.Equal(property, constant);
        }
    }

    /// <summary>
    /// Returns null, skipping the filter, when either the value or its enum type is missing.
    /// </summary>
    private static Expression? BuildEnumExpression(Expression property, SxEnumFilterDescriptor filter)
    {
        if (filter.Value is null || filter.EnumType is null)
            return null;

        var isNullable = Nullable.GetUnderlyingType(property.Type) is not null;
        // The constant is typed as EnumType, which must be the property's enum type (or the
        // Nullable's underlying type) or Expression.Equal throws.
        var constant = Expression.Constant(filter.Value, filter.EnumType);

        if (isNullable)
        {
            var hasValue = Expression.Property(property, "HasValue");
            var value = Expression.Property(property, "Value");
            var equal = Expression.Equal(value, constant);
            return Expression.AndAlso(hasValue, equal);
        }
        else
        {
            return Expression.Equal(property, constant);
        }
    }

    /// <summary>
    /// ORs one equality test per selected value. For an int? property with Values [1, null] the
    /// result is (x.HasValue &amp;&amp; x.Value == 1) || x == null.
    /// </summary>
    private static Expression? BuildMultiValueExpression(Expression property, SxMultiValueFilterDescriptor filter)
    {
        // An empty selection returns constant false, so unlike the other builders it excludes
        // every row instead of skipping the filter.
        if (filter.Values.Count == 0)
            return Expression.Constant(false);

        var propertyType = property.Type;
        var underlyingType = Nullable.GetUnderlyingType(propertyType);
        var isNullable = underlyingType is not null;
        var valueType = underlyingType ?? propertyType;

        Expression valueExpression = isNullable
            ? Expression.Property(property, "Value")
            : property;

        Expression? hasValueExpression = isNullable
            ? Expression.Property(property, "HasValue")
            : null;

        Expression? combined = null;
        foreach (var value in filter.Values)
        {
            Expression comparison;
            if (value is null)
            {
                // A null entry is compared with the property itself, not its Value, so it selects
                // rows whose property is null.
                comparison = Expression.Equal(property, Expression.Constant(null, propertyType));
            }
            else
            {
                // Converting to the underlying type first keeps both operands of the equality the
                // same type.
                var valueConstant = Expression.Constant(ConvertFilterValue(value, valueType), valueType);
                var equal = Expression.Equal(valueExpression, valueConstant);
                comparison = hasValueExpression is null
                    ? equal
                    : Expression.AndAlso(hasValueExpression, equal);
            }

            combined = combined is null
                ? comparison
                : Expression.OrElse(combined, comparison);
        }

        return combined ?? Expression.Constant(false);
    }

    /// <summary>
    /// Values already of the target type pass through; enum targets accept names ignoring case or
    /// numeric values; anything else goes through Convert.ChangeType, so "5" becomes 5 for an int
    /// target.
    /// </summary>
    private static object ConvertFilterValue(object value, Type targetType)
    {
        if (targetType.IsInstanceOfType(value))
            return value;

        if (targetType.IsEnum)
        {
            return value is string stringValue
                ? Enum.Parse(targetType, stringValue, ignoreCase: true)
                : Enum.ToObject(targetType, value);
        }

        return Convert.ChangeType(value, targetType);
    }
}
