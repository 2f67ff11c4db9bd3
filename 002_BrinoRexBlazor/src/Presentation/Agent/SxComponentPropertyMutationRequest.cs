namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// Every field is optional; a request may name any subset of component, route, task and values.
/// </summary>
public sealed record SxComponentPropertyMutationRequest(
	string? ComponentName = null,
	string? Route = null,
	string? Task = null,
	IReadOnlyDictionary<string, string>? PropertyValues = null);

/// <summary>
/// One property value to set on a live component; <see cref="PropertyId"/> is the descriptor id,
/// RequestedProperty/RequestedValue what the caller asked for before resolution (an alias, a label).
/// </summary>
public sealed record SxComponentPropertyMutation(
	string PropertyId,
	string? Value,
	string? RequestedProperty = null,
	string? RequestedValue = null);

/// <summary>
/// Outcome of a mutation request: which mutations were applied, and the component's properties
/// afterwards (its schema, when nothing was asked to change).
/// </summary>
public sealed record SxComponentPropertyMutationResult(
	bool Succeeded,
	string? Error,
	string? ComponentName,
	string? Route,
	IReadOnlyList<SxComponentPropertyMutation> Mutations,
	IReadOnlyList<SxComponentPropertyMutationDescriptor> Properties)
{
	public static SxComponentPropertyMutationResult Failed(
		string error,
		string? componentName,
		string? route,
		IReadOnlyList<SxComponentPropertyMutationDescriptor>? properties = null) =>
		new(false, error, componentName, route, Array.Empty<SxComponentPropertyMutation>(),
			properties ?? Array.Empty<SxComponentPropertyMutationDescriptor>());
}
