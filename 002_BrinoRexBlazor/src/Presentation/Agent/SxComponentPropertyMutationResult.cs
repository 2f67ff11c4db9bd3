namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// One property change for a live component: the resolved property id and value, and what the
/// caller asked for before resolution (an alias, a label, an option text).
/// </summary>
public sealed record SxComponentPropertyMutation(
	string PropertyId,
	string? Value,
	string? RequestedProperty = null,
	string? RequestedValue = null);

/// <summary>
/// Outcome of applying property mutations to a live component: the mutations applied and the
/// component's property descriptors afterwards.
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
		IReadOnlyList<SxComponentPropertyMutationDescriptor>? properties = null)
		=> new(false, error, componentName, route, [], properties ?? []);
}
