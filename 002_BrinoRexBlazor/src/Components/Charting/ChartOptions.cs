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
}
