/*
 * Converts free-text filter input into a descriptor chosen by the property's type, after
 * unwrapping Nullable<T>. Booleans accept a fixed word list and return null otherwise; numeric
 * input is tried as a range, then as an optional comparison operator plus a number; enum input is
 * tried as a member name, then as a defined integer. Numeric and enum input that fits none of
 * these falls back to a string descriptor, and every other type is parsed as a string pattern
 * marked with = and *.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Parses filter input strings into filter descriptors.
/// </summary>
public static class SxFilterParser
{
    // Numeric comparison: >100, <50, >=100, <=50, 100-199
    private static readonly Regex RangePattern = new(@"^(-?\d+\.?\d*)\s*-\s*(-?\d+\.?\d*)$", RegexOptions.Compiled);
    /// <summary>
    /// The operator group is optional: "100" leaves it empty and "=100" captures "=", both mapping
    /// to Equals. Numbers may be negative and fractional, as in "&gt;= -2.5".
    /// </summary>
    private static readonly Regex ComparisonPattern = new(@"^(>=|<=|>|<|=|!=)?\s*(-?\d+\.?\d*)$", RegexOptions.Compiled);

    /// <summary>
    /// Parses a filter input string based on the property type.
    /// </summary>
    /// <param name="input">The user input string.</param>
    /// <param name="propertyType">The property type to parse for.</param>
    /// <param name="propertyName">The property name the filter applies to.</param>
    /// <returns>A filter descriptor or null if parsing fails.</returns>
    public static SxFilterDescriptor? Parse(string? input, Type propertyType, string propertyName)
    {
        if (string.IsNullOrWhiteSpace(input))
            return null;

        input = input.Trim();
        // Unwrapping means int? is parsed exactly like int.
        var type = Nullable.GetUnderlyingType(propertyType) ?? propertyType;

        // Boolean
        if (type == typeof(bool))
        {
            return ParseBoolean(input, propertyName);
        }

        // Numeric types
        if (IsNumericType(type))
        {
            return ParseNumeric(input, propertyName);
        }

        // Enum
        if (type.IsEnum)
        {
            return ParseEnum(input, type, propertyName);
        }

        // Default to string
        return ParseString(input, propertyName);
    }

    private static SxStringFilterDescriptor ParseString(string input, string propertyName)
    {
        // Checked in order: "=abc" is Equals "abc", "abc*" is StartsWith "abc", "*abc" is EndsWith
        // "abc", "*abc*" is Contains "abc", and unmarked text is Contains for the whole input.
        var mode = StringFilterMode.Contains;
        var value = input;

        // Exact match: =value
        if (input.StartsWith('='))
        {
            mode = StringFilterMode.Equals;
            // Input of just "=" leaves an empty value, which the applier turns into no condition.
            value = input[1..];
        }
        // Starts with: value*
        else if (input.EndsWith('*') && !input.StartsWith('*'))
        {
            mode = StringFilterMode.StartsWith;
            value = input[..^1];
        }
        // Ends with: *value
        else if (input.StartsWith('*') && !input.EndsWith('*'))
        {
            mode = StringFilterMode.EndsWith;
            value = input[1..];
        }
        // Contains: *value*
        else if (input.StartsWith('*') && input.EndsWith('*') && input.Length > 2)
        {
            // A lone "*" or "**" fails the length test and stays a Contains search for that
            // literal text.
            mode = StringFilterMode.Contains;
            value = input[1..^1];
        }

        return new SxStringFilterDescriptor
        {
            PropertyName = propertyName,
            Value = value,
            Mode = mode
        };
    }

    /// <summary>
    /// Range is tried before the comparison form; input matching neither, such as "10k", becomes a
    /// string filter.
    /// </summary>
    private static SxFilterDescriptor? ParseNumeric(string input, string propertyName)
    {
        // Range: 100-199
        var rangeMatch = RangePattern.Match(input);
        // Invariant culture fixes '.' as the decimal separator whatever the current culture.
        if (rangeMatch.Success &&
            double.TryParse(rangeMatch.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var lower) &&
            double.TryParse(rangeMatch.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var upper))
        {
            return new SxNumericFilterDescriptor
            {
                PropertyName = propertyName,
                Operator = NumericFilterOperator.Range,
                LowerBound = lower,
                UpperBound = upper
            };
        }

        // Comparison: >100, <50, 100, =100
        var comparisonMatch = ComparisonPattern.Match(input);
        if (comparisonMatch.Success)
        {
            var opStr = comparisonMatch.Groups[1].Value;
            if (double.TryParse(comparisonMatch.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            {
                var op = opStr switch
                {
                    ">" => NumericFilterOperator.GreaterThan,
                    ">=" => NumericFilterOperator.GreaterThanOrEqual,
                    "<" => NumericFilterOperator.LessThan,
                    "<=" => NumericFilterOperator.LessThanOrEqual,
                    "!=" => NumericFilterOperator.NotEquals,
                    _ => NumericFilterOperator.Equals
                };

                return new SxNumericFilterDescriptor
                {
                    PropertyName = propertyName,
                    Operator = op,
                    Value = value
                };
            }
        }

        // Try as string match (for numbers that might have letters)
        return ParseString(input, propertyName);
    }

    private static SxBooleanFilterDescriptor? ParseBoolean(string input, string propertyName)
    {
        // Lowercasing lets "TRUE" and "Yes" match; the non-Latin words in the list are unaffected
        // by it.
        var lower = input.ToLowerInvariant();
        bool? value = lower switch
        {
            "true" or "yes" or "1" or "是" or "真" => true,
            "false" or "no" or "0" or "假" or "否" => false,
            _ => null
        };

        if (value.HasValue)
        {
            return new SxBooleanFilterDescriptor
            {
                PropertyName = propertyName,
                Value = value.Value
            };
        }

        // Unrecognised words return null, unlike the numeric and enum paths, which fall back to a
        // string filter.
        return null;
    }

    private static SxFilterDescriptor? ParseEnum(string input, Type enumType, string propertyName)
    {
        if (Enum.TryParse(enumType, input, ignoreCase: true, out var result))
        {
            return new SxEnumFilterDescriptor
            {
                PropertyName = propertyName,
                Value = result,
                EnumType = enumType
            };
        }

        // Try numeric
        if (int.TryParse(input, out var intValue) && Enum.IsDefined(enumType, intValue))
        {
            // Integer input is accepted here only when it is a defined member of the enum.
            return new SxEnumFilterDescriptor
            {
                PropertyName = propertyName,
                Value = Enum.ToObject(enumType, intValue),
                EnumType = enumType
            };
        }

        // The string descriptor is later matched against the member's ToString text by the
        // applier.
        return ParseString(input, propertyName);
    }

    /// <summary>
    /// Only these eleven primitive types count as numeric; char, DateTime and others go to enum or
    /// string handling.
    /// </summary>
    private static bool IsNumericType(Type type)
    {
        return type == typeof(byte) || type == typeof(sbyte) ||
               type == typeof(short) || type == typeof(ushort) ||
               type == typeof(int) || type == typeof(uint) ||
               type == typeof(long) || type == typeof(ulong) ||
               type == typeof(float) || type == typeof(double) ||
               type == typeof(decimal);
    }
}
