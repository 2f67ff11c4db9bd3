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
	/// Null aliases become an empty case-insensitive dictionary, so readers never see null.
	/// </summary>
	public IReadOnlyDictionary<string, IReadOnlyList<string>> OptionAliases { get; init; } =
		OptionAliases ?? new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Same defaulting as aliases: null becomes an empty case-insensitive map keyed by option.
	/// </summary>
	public IReadOnlyDictionary<string, string> OptionDescriptions { get; init; } =
		OptionDescriptions ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}
