/*
 * Exposes the live agent object registry to agents as a capability bundle. AgentObjectCapabilities
 * offers one state and two read-only actions, all of which render registry descriptors as plain
 * text. AgentObjectCapabilityRootInitializer registers that class with the capability registry
 * through a reflection-based provider when the app root initializes. The attributes supply the
 * names and the shared domain under which these members are published.
 */
namespace BrinoRex.Blazor.Presentation.Agent;

using System.Linq;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.AI.Runtime.Capabilities;
using BrinoRex.Blazor.Services;

/// <summary>
/// Exposes the live AI-native object registry as a first-class agent capability.
/// </summary>
[SxAgentObject(
    "Agent Objects",
    Name = "agentObjects",
    Description = "Global live AI-native object discovery capability bundle.")]
public sealed class AgentObjectCapabilities
{
    /// <summary>
    /// This domain string is shared by the state and both actions so they are grouped under one
    /// domain.
    /// </summary>
    internal const string AgentObjectsDomain = "agent-objects";
    private readonly IBrinoRexAgentObjectRegistry _registry;

    public AgentObjectCapabilities(IBrinoRexAgentObjectRegistry registry)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
    }

    /// <summary>
    /// The state and the list action produce identical text, re-read from the registry on every
    /// access.
    /// </summary>
    [SxAgentState("Summary of currently live AI-native objects.", Name = "available-agent-objects", Domain = AgentObjectsDomain)]
    public string AvailableAgentObjects => FormatObjects(_registry.ListObjects());

    [SxAgentAction("List currently live AI-native objects and their exposed action/state members.", Name = "list-agent-objects", Domain = AgentObjectsDomain, ReadOnly = true)]
    public string ListAgentObjects() => FormatObjects(_registry.ListObjects());

    [SxAgentAction("Find one live AI-native object by script name, type name, route, display name, or fuzzy display query.", Name = "find-agent-object", Domain = AgentObjectsDomain, ReadOnly = true)]
    public string FindAgentObject(string query)
    {
        // The registry decides how the query matches. A miss becomes a message that echoes the
        // query, so callers always get text back.
        var agentObject = _registry.FindObject(query);
        return agentObject is null
            ? $"No live AI-native object matched '{query}'."
            : FormatObject(agentObject);
    }

    private static string FormatObjects(IReadOnlyList<BrinoRexAgentObjectDescriptor> objects)
    {
        // An empty registry gives a fixed sentence rather than a header with a zero count.
        if (objects.Count == 0)
        {
            return "No live AI-native objects are currently available.";
        }

        var lines = objects.Select(FormatObject);
        // The output is a header with the count, then one block per object separated by a blank
        // line, for example "Live AI-native objects (2)" followed by two blocks.
        return $"Live AI-native objects ({objects.Count}){Environment.NewLine}{Environment.NewLine}{string.Join(Environment.NewLine + Environment.NewLine, lines)}";
    }

    private static string FormatObject(BrinoRexAgentObjectDescriptor agentObject)
    {
        // A blank or whitespace route is shown as "none".
        var route = string.IsNullOrWhiteSpace(agentObject.Route) ? "none" : agentObject.Route;
        var actions = MemberNames(agentObject, "action");
        var states = MemberNames(agentObject, "state");
        return string.Join(Environment.NewLine,
            agentObject.Name,
            $"  display: {agentObject.DisplayName}",
            $"  type: {agentObject.TypeName}",
            $"  route: {route}",
            $"  description: {agentObject.Description}",
            $"  actions: {actions}",
            $"  states: {states}");
    }

    private static string MemberNames(BrinoRexAgentObjectDescriptor agentObject, string kind)
    {
        // Kind is compared ordinally and case-sensitively, so only members whose kind is exactly
        // "action" or "state" are listed. When none match, "-" is shown.
        var names = agentObject.Members
            .Where(member => string.Equals(member.Kind, kind, StringComparison.Ordinal))
            .Select(member => member.Name)
            .ToArray();
        return names.Length == 0 ? "-" : string.Join(", ", names);
    }
}

/// <summary>
/// Registers the reflection capability backed by the live AI-native object registry.
/// </summary>
public sealed class AgentObjectCapabilityRootInitializer : ISxAppRootInitializer
{
    private readonly IBrinoRexAgentCapabilityRegistry _registry;

    public AgentObjectCapabilityRootInitializer(IBrinoRexAgentCapabilityRegistry registry)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
    }

    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // The activation marks the capability as always available, with no required route and
        // AgentObjectCapabilities as the owner type.
        var activation = new BrinoRexAgentCapabilityActivation(
            AlwaysAvailable: true,
            RequiresRoute: null,
            OwnerType: typeof(AgentObjectCapabilities));
        // Registration happens synchronously, so the method returns an already completed task.
        _registry.Register(new ReflectionCapabilityProvider(typeof(AgentObjectCapabilities), activation));
        return Task.CompletedTask;
    }
}
