using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using BrinoRex.AI.Abstractions;

namespace BrinoRex.AI.Runtime.Agents;

/// <summary>Why a package was rejected.</summary>
public enum BrinoRexAgentDefinitionPackageError
{
    /// <summary>The text is not a JSON object.</summary>
    InvalidJson,
    /// <summary>The package names a format version this app does not read.</summary>
    UnsupportedVersion,
    /// <summary>The package has no agents array.</summary>
    MissingAgents,
    /// <summary>An agent entry lacks its id or name, or a field has the wrong shape.</summary>
    InvalidAgent,
}

/// <summary>What to do with an incoming agent whose id the directory already holds.</summary>
public enum BrinoRexAgentImportConflictMode
{
    /// <summary>Keep the existing agent; the incoming one is not imported.</summary>
    Skip,
    /// <summary>Replace the existing agent with the incoming one.</summary>
    Overwrite,
    /// <summary>Import the incoming agent under a free "&lt;id&gt;-&lt;n&gt;" id.</summary>
    Rename,
}

/// <summary>The outcome of an import: ids saved as they came, ids skipped, and ids saved under a new id.</summary>
public sealed record BrinoRexAgentImportReport(
    IReadOnlyList<string> Imported,
    IReadOnlyList<string> Skipped,
    IReadOnlyList<(string FromId, string ToId)> Renamed);

/// <summary>
/// The portable JSON package of agent definitions: <c>{"version":1,"agents":[…]}</c>. Definitions
/// carry provider/model ids only, never keys; ownership (scope) does not travel, so imported
/// agents are personal.
/// </summary>
public static class BrinoRexAgentDefinitionPackage
{
    /// <summary>The package format version this app writes and reads.</summary>
    public const int CurrentVersion = 1;

    /// <summary>The agents a package holds, or the reason it was rejected.</summary>
    public sealed record ParseResult(bool Success, BrinoRexAgentDefinitionPackageError? Error, IReadOnlyList<BrinoRexAgentDefinition> Agents);

    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string Export(IEnumerable<BrinoRexAgentDefinition> definitions)
    {
        var agents = new JsonArray();
        foreach (var definition in definitions)
        {
            var node = JsonSerializer.SerializeToNode(definition, Options)!.AsObject();
            node.Remove("scope");
            node.Remove("scopeId");
            agents.Add(node);
        }

        return new JsonObject { ["version"] = CurrentVersion, ["agents"] = agents }.ToJsonString(Options);
    }

    public static ParseResult Parse(string? json)
    {
        JsonObject? root;
        try
        {
            root = string.IsNullOrWhiteSpace(json) ? null : JsonNode.Parse(json) as JsonObject;
        }
        catch (JsonException)
        {
            root = null;
        }

        if (root is null)
            return Fail(BrinoRexAgentDefinitionPackageError.InvalidJson);

        if (root["version"] is not JsonValue version || !version.TryGetValue<int>(out var number) || number != CurrentVersion)
            return Fail(BrinoRexAgentDefinitionPackageError.UnsupportedVersion);

        if (root["agents"] is not JsonArray entries)
            return Fail(BrinoRexAgentDefinitionPackageError.MissingAgents);

        var agents = new List<BrinoRexAgentDefinition>(entries.Count);
        foreach (var entry in entries)
        {
            BrinoRexAgentDefinition? definition;
            try
            {
                definition = entry is JsonObject ? entry.Deserialize<BrinoRexAgentDefinition>(Options) : null;
            }
            catch (JsonException)
            {
                definition = null;
            }

            if (definition is null || string.IsNullOrWhiteSpace(definition.AgentId) || string.IsNullOrWhiteSpace(definition.Name))
                return Fail(BrinoRexAgentDefinitionPackageError.InvalidAgent);

            agents.Add(definition with { Scope = BrinoRexAgentDefinitionScope.Personal, ScopeId = null });
        }

        return new ParseResult(true, null, agents);
    }

    /// <summary>Saves the agents in order, settling each id the directory already holds by <paramref name="mode"/>.</summary>
    public static async Task<BrinoRexAgentImportReport> ImportAsync(
        IBrinoRexAgentDirectory directory,
        IReadOnlyList<BrinoRexAgentDefinition> agents,
        BrinoRexAgentImportConflictMode mode,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(directory);
        var imported = new List<string>();
        var skipped = new List<string>();
        var renamed = new List<(string, string)>();
        foreach (var agent in agents)
        {
            if (await directory.GetAsync(agent.AgentId, cancellationToken) is null || mode == BrinoRexAgentImportConflictMode.Overwrite)
            {
                await directory.SaveAsync(agent, cancellationToken);
                imported.Add(agent.AgentId);
            }
            else if (mode == BrinoRexAgentImportConflictMode.Skip)
            {
                skipped.Add(agent.AgentId);
            }
            else
            {
                var index = 2;
                while (await directory.GetAsync($"{agent.AgentId}-{index}", cancellationToken) is not null)
                    index++;
                var newId = $"{agent.AgentId}-{index}";
                await directory.SaveAsync(agent with { AgentId = newId }, cancellationToken);
                renamed.Add((agent.AgentId, newId));
            }
        }

        return new BrinoRexAgentImportReport(imported, skipped, renamed);
    }

    private static ParseResult Fail(BrinoRexAgentDefinitionPackageError error) => new(false, error, Array.Empty<BrinoRexAgentDefinition>());
}
