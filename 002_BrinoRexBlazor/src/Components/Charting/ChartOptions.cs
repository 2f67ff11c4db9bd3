using System.Reflection;

namespace BrinoRex.Blazor.Components.Charting;

/// <summary>
/// Merges a chart's series options (an anonymous object or a dictionary) into the option
/// dictionary that the chart script reads; top-level keys of the series options win.
/// </summary>
public static class ChartOptions
{
    public static void Merge(IDictionary<string, object?> target, object? source)
    {
        switch (source)
        {
            case null:
                return;
            case IDictionary<string, object?> dictionary:
                foreach (var (key, value) in dictionary)
                {
                    target[key] = value;
                }
                return;
        }

        foreach (var property in source.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (property.GetIndexParameters().Length == 0)
            {
                target[property.Name] = property.GetValue(source);
            }
        }
    }

    /// <summary>
    /// Maps tree nodes to name, value and children read from the given field names, for the
    /// hierarchical charts whose data uses other property names.
    /// </summary>
    internal static List<object?> MapNodes(System.Collections.IEnumerable nodes, string nameField, string valueField, string childrenField)
    {
        var result = new List<object?>();
        foreach (var node in nodes)
        {
            if (node is null)
            {
                result.Add(null);
                continue;
            }

            var mapped = new Dictionary<string, object?> { ["name"] = GetFieldValue(node, nameField) };
            var value = GetFieldValue(node, valueField);
            if (value != null)
            {
                mapped["value"] = value;
            }

            if (GetFieldValue(node, childrenField) is System.Collections.IEnumerable children and not string)
            {
                mapped["children"] = MapNodes(children, nameField, valueField, childrenField);
            }

            result.Add(mapped);
        }

        return result;
    }

    /// <summary>
    /// Reads a field from a dictionary or an object property.
    /// </summary>
    private static object? GetFieldValue(object node, string field)
    {
        if (node is System.Collections.IDictionary dict)
        {
            return dict.Contains(field) ? dict[field] : null;
        }

        return node.GetType().GetProperty(field, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)?.GetValue(node);
    }
}
