namespace BrinoRex.Blazor.Components;

/// <summary>
/// Manages filter state for a DataGrid instance.
/// </summary>
public class SxFilterState
{
    /// <summary>
    /// Keyed by property name, so each column holds at most one filter. Setting a new filter
    /// replaces the old one.
    /// </summary>
    private readonly Dictionary<string, SxFilterDescriptor> _filters = new();

    /// <summary>
    /// Gets all active filters.
    /// </summary>
    public IReadOnlyDictionary<string, SxFilterDescriptor> Filters => _filters;

    /// <summary>
    /// Gets the count of active filters.
    /// </summary>
    public int Count => _filters.Count;

    /// <summary>
    /// Event raised when filters change.
    /// </summary>
    public event Action? FiltersChanged;

    /// <summary>
    /// Sets a filter for a property.
    /// </summary>
    public void SetFilter(string propertyName, SxFilterDescriptor? filter)
    {
        if (filter is null)
        {
            // The change event fires only when a filter was actually removed.
            if (_filters.Remove(propertyName))
                FiltersChanged?.Invoke();
        }
        else
        {
            // Every set raises the change event, even when the same instance is set again.
            _filters[propertyName] = filter;
            FiltersChanged?.Invoke();
        }
    }

    /// <summary>
    /// Gets a filter for a property.
    /// </summary>
    public SxFilterDescriptor? GetFilter(string propertyName)
    {
        return _filters.GetValueOrDefault(propertyName);
    }

    /// <summary>
    /// Checks if a property has an active filter.
    /// </summary>
    public bool HasFilter(string propertyName)
    {
        return _filters.ContainsKey(propertyName);
    }

    /// <summary>
    /// Checks if a filter exists and is enabled.
    /// </summary>
    public bool IsFilterEnabled(string propertyName)
    {
        return _filters.TryGetValue(propertyName, out var filter) && filter.IsEnabled;
    }

    /// <summary>
    /// Toggles the enabled state of a filter.
    /// </summary>
    /// <returns>The new enabled state, or null if no filter exists.</returns>
    public bool? ToggleFilter(string propertyName)
    {
        if (_filters.TryGetValue(propertyName, out var filter))
        {
            // Toggling keeps the filter stored, so it can be turned back on later with its value
            // intact.
            filter.IsEnabled = !filter.IsEnabled;
            FiltersChanged?.Invoke();
            return filter.IsEnabled;
        }
        return null;
    }

    /// <summary>
    /// Explicitly sets a filter's enabled state.
    /// </summary>
    public void SetFilterEnabled(string propertyName, bool enabled)
    {
        // No event fires when the state is already the requested one.
        if (_filters.TryGetValue(propertyName, out var filter) && filter.IsEnabled != enabled)
        {
            filter.IsEnabled = enabled;
            FiltersChanged?.Invoke();
        }
    }

    /// <summary>
    /// Clears a filter for a property.
    /// </summary>
    public void ClearFilter(string propertyName)
    {
        if (_filters.Remove(propertyName))
            FiltersChanged?.Invoke();
    }

    /// <summary>
    /// Clears all filters.
    /// </summary>
    public void ClearAll()
    {
        if (_filters.Count > 0)
        {
            _filters.Clear();
            FiltersChanged?.Invoke();
        }
    }

    /// <summary>
    /// Gets all filters as a list.
    /// </summary>
    public IReadOnlyList<SxFilterDescriptor> ToList()
    {
        return _filters.Values.ToList();
    }
}
