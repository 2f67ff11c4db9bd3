namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// Every field is optional; a request may name any subset of component, route, task and values.
/// </summary>
public sealed record SxComponentPropertyMutationRequest(
	string? ComponentName = null,
	string? Route = null,
	string? Task = null,
	IReadOnlyDictionary<string, string>? PropertyValues = null);
