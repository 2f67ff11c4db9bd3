/*
 * Lets live components expose editable properties and have them set by id or label. Each component
 * registers an entry with a describe callback and an apply callback. ApplyAsync picks an entry and
 * resolves every requested key against its descriptors. It rejects unknown, read-only or disabled
 * properties before anything is applied, then hands the whole batch to the entry's apply callback.
 * Disposing a registration handle removes the entry, and both adding and removing raise Changed.
 */
using BrinoRex.AI.Abstractions;

namespace BrinoRex.Blazor.Presentation.Agent;

public sealed record SxComponentPropertyMutationEntry(
	string ComponentName,
	string? Route,
	Func<IReadOnlyList<SxComponentPropertyMutationDescriptor>> Describe,
	Func<IReadOnlyList<SxComponentPropertyMutation>, CancellationToken, ValueTask<SxComponentPropertyMutationResult>> ApplyAsync);

public sealed record SxComponentPropertyMutationDescriptor(
	string Id,
	string Label,
	string Type,
	string? CurrentValue,
	IReadOnlyList<string> Options,
	bool IsReadOnly,
	bool IsDisabled,
	string? Hint = null,
	string? Description = null,
	IReadOnlyDictionary<string, IReadOnlyList<string>>? OptionAliases = null,
	IReadOnlyDictionary<string, string>? OptionDescriptions = null)
{
	/// <summary>
	/// A null alias or description map becomes an empty case-insensitive dictionary, so readers
	/// need no null check.
	/// </summary>
	public IReadOnlyDictionary<string, IReadOnlyList<string>> OptionAliases { get; init; } =
		OptionAliases ?? new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);

	public IReadOnlyDictionary<string, string> OptionDescriptions { get; init; } =
		OptionDescriptions ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// The live components that registered their properties. A request goes to the most recently
/// registered component matching its name and route; property values are matched to descriptors
/// by id or label, ignoring case. With no values the result only describes the properties.
/// </summary>
public sealed class SxComponentPropertyMutationSurface : ISxComponentPropertyMutationSurface
{
	private readonly object _gate = new();
	private readonly List<SxComponentPropertyMutationEntry> _entries = new();

	public event Action? Changed;

	public IDisposable Register(SxComponentPropertyMutationEntry entry)
	{
		ArgumentNullException.ThrowIfNull(entry);
		lock (_gate)
			_entries.Add(entry);
		Changed?.Invoke();
		return new Registration(this, entry);
	}

	/// <summary>
	/// Reads a model's propertyJson: an object of property id to value, or an array of
	/// { "id"|"propertyId"|"name", "value" } items. Values become text; anything else gives no entries.
	/// </summary>
	public static IReadOnlyDictionary<string, string> ParsePropertyValuesJson(string? propertyJson)
	{
		var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		System.Text.Json.Nodes.JsonNode? root;
		// Blank input leaves root null, which falls to the empty case below. Malformed JSON
		// returns the empty map.
		try { root = string.IsNullOrWhiteSpace(propertyJson) ? null : System.Text.Json.Nodes.JsonNode.Parse(propertyJson); }
		catch (System.Text.Json.JsonException) { return values; }
		var pairs = root switch
		{
			System.Text.Json.Nodes.JsonObject obj => obj.Select(p => (Id: (string?)p.Key, Value: p.Value)),
			System.Text.Json.Nodes.JsonArray array => array.OfType<System.Text.Json.Nodes.JsonObject>()
				.Select(item => (Id: (item["id"] ?? item["propertyId"] ?? item["name"])?.ToString(), Value: item["value"])),
			_ => [],
		};
		foreach (var (id, value) in pairs)
		{
			// JSON null values and blank ids are dropped, and ids are trimmed. A later key
			// overwrites an earlier one, ignoring case. String values are kept unquoted, while
			// other values keep their JSON text, e.g. {"Size": 3, "Title": "Hi"} gives Size "3"
			// and Title "Hi".
			if (!string.IsNullOrWhiteSpace(id) && value is not null)
				values[id.Trim()] = value is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<string>(out var text) ? text : value.ToJsonString();
		}
		return values;
	}

	public IReadOnlyList<SxComponentPropertyMutationEntry> Current()
	{
		lock (_gate)
			return _entries.ToArray();
	}

	public async ValueTask<SxComponentPropertyMutationResult> ApplyAsync(
		SxComponentPropertyMutationRequest request,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(request);
		// A blank name or route matches any entry. Routes compare after trimming, so "/orders/"
		// matches "/orders".
		var entry = Current().LastOrDefault(e =>
			(string.IsNullOrWhiteSpace(request.ComponentName) || string.Equals(e.ComponentName, request.ComponentName.Trim(), StringComparison.OrdinalIgnoreCase))
			&& (string.IsNullOrWhiteSpace(request.Route) || string.Equals(TrimRoute(e.Route), TrimRoute(request.Route), StringComparison.OrdinalIgnoreCase)));
		if (entry is null)
		{
			return SxComponentPropertyMutationResult.Failed(
				"No live component matched the requested component or route.",
				request.ComponentName,
				request.Route);
		}

		var properties = entry.Describe();
		if (request.PropertyValues is not { Count: > 0 } values)
		{
			return new SxComponentPropertyMutationResult(true, null, entry.ComponentName, entry.Route,
				Array.Empty<SxComponentPropertyMutation>(), properties);
		}

		var mutations = new List<SxComponentPropertyMutation>(values.Count);
		foreach (var (key, value) in values)
		{
			// Ids are searched across all descriptors before labels, so a key equal to one
			// property's id and another's label resolves to the id.
			var property = properties.FirstOrDefault(p => string.Equals(p.Id, key, StringComparison.OrdinalIgnoreCase))
				?? properties.FirstOrDefault(p => string.Equals(p.Label, key, StringComparison.OrdinalIgnoreCase));
			if (property is null)
			{
				// The first bad key fails the whole request, and nothing has been applied yet,
				// because mutations reach the component only after this loop.
				return SxComponentPropertyMutationResult.Failed(
					$"'{entry.ComponentName}' has no property '{key}'.", entry.ComponentName, entry.Route, properties);
			}

			if (property.IsReadOnly || property.IsDisabled)
			{
				return SxComponentPropertyMutationResult.Failed(
					$"Property '{property.Label}' of '{entry.ComponentName}' cannot be changed.", entry.ComponentName, entry.Route, properties);
			}

			// RequestedProperty and RequestedValue stay null here; the key is recorded only as the
			// resolved descriptor id.
			mutations.Add(new SxComponentPropertyMutation(property.Id, value));
		}

		// Success, error text and the reported properties all come from the component's own apply
		// callback.
		return await entry.ApplyAsync(mutations, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Trims spaces, then trailing slashes, e.g. " /a/b// " gives "/a/b". Both "/" and null give
	/// "", so they match each other.
	/// </summary>
	private static string TrimRoute(string? route) => (route ?? string.Empty).Trim().TrimEnd('/');

	private void Remove(SxComponentPropertyMutationEntry entry)
	{
		bool removed;
		// Changed is raised outside the lock so handlers may call back into this surface.
		lock (_gate)
			removed = _entries.Remove(entry);
		if (removed)
			Changed?.Invoke();
	}

	private sealed class Registration(SxComponentPropertyMutationSurface owner, SxComponentPropertyMutationEntry entry) : IDisposable
	{
		private int _disposed;

		public void Dispose()
		{
			// The flag makes Dispose idempotent; only the first call removes the entry.
			if (Interlocked.Exchange(ref _disposed, 1) == 0)
				owner.Remove(entry);
		}
	}
}
