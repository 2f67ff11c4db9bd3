/*
 * Adapts the capability registry to the tool interfaces. Every query rebuilds the tool definitions
 * from the registry's current descriptors through ToTool, so registry changes show up on the next
 * call without any cache. ExecuteAsync finds the descriptor, resolves an owner, converts the JSON
 * arguments into a dictionary, invokes the capability and stamps the call's id and a tool name on
 * the result. The owner is tried in this order: the descriptor's bound owner, then the activator,
 * and only without an activator the ambient run scope or the constructor's provider.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;

namespace BrinoRex.AI.Runtime.Capabilities;

/// <summary>
/// The capability registry seen as tools: every capability becomes a tool of the same name, and a
/// tool call runs the capability on its owner (the bound owner, the one the activator resolves, or
/// the service of the owner type, from the run's scope when one is pushed).
/// </summary>
public sealed class BrinoRexCapabilityToolSurface : IBrinoRexToolRegistry, IBrinoRexToolExecutor, IBrinoRexAgentCapabilityExporter
{
    /// <summary>
    /// Used for capabilities with no parameter schema, so such a tool still declares an object
    /// schema with no properties.
    /// </summary>
    private static readonly JsonElement EmptySchema = JsonSerializer.SerializeToElement(new { type = "object", properties = new { } });

    private readonly IBrinoRexAgentCapabilityRegistry _registry;
    private readonly IBrinoRexAgentCapabilityActivator? _activator;
    private readonly IServiceProvider? _services;

    public BrinoRexCapabilityToolSurface(
        IBrinoRexAgentCapabilityRegistry registry,
        IBrinoRexAgentCapabilityActivator? activator = null,
        IServiceProvider? services = null)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _activator = activator;
        _services = services;
    }

    public IReadOnlyList<BrinoRexToolDefinition> ExportTools() => _registry.All().Select(ToTool).ToArray();

    /// <summary>
    /// The turn input is ignored; every capability is offered on every turn.
    /// </summary>
    public IReadOnlyList<BrinoRexToolDefinition> GetTools(BrinoRexAgentTurnInput input) => ExportTools();

    public BrinoRexToolDefinition? Find(string toolName) =>
        _registry.Find(toolName) is { } descriptor ? ToTool(descriptor) : null;

    public async ValueTask<BrinoRexToolResult> ExecuteAsync(BrinoRexToolCall call, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(call);
        var descriptor = _registry.Find(call.ToolName);
        // An unknown name and a descriptor without an invoker both come back as failed results,
        // not exceptions.
        if (descriptor is null)
            return Fail(call, $"Unknown tool '{call.ToolName}'.", "NotFound");
        if (descriptor.Invoke is null)
            return Fail(call, $"Capability '{descriptor.Name}' cannot be invoked.", "NotInvocable");

        var owner = descriptor.BoundOwner;
        if (owner is null)
        {
            // With an activator present, its answer is final: if it returns null, no
            // service-provider fallback is tried.
            owner = _activator is not null
                ? await _activator.ResolveOwnerAsync(descriptor, cancellationToken).ConfigureAwait(false)
                : (BrinoRexAgentRunScope.Current ?? _services)?.GetService(descriptor.Activation.OwnerType);
        }

        // A static class is abstract and sealed in metadata, so a null owner is accepted for it
        // because its invoker needs no instance.
        if (owner is null && !IsStaticOwner(descriptor))
            return Fail(call, "capability owner unavailable", "ExecutionFailed");

        // The argument values passed on are JsonElement copies, or null; how they are converted is
        // left to the descriptor's invoker.
        var result = await descriptor.Invoke(owner, ToArguments(call.Arguments), cancellationToken).ConfigureAwait(false);
        // Id is always the call's id, and the tool name keeps whatever the invoker set, falling
        // back to the descriptor's name when it is empty.
        return result with
        {
            Id = call.Id,
            ToolName = string.IsNullOrEmpty(result.ToolName) ? descriptor.Name : result.ToolName,
        };
    }

    /// <summary>Tool form of a capability descriptor.</summary>
    public static BrinoRexToolDefinition ToTool(BrinoRexAgentCapabilityDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        // The description falls back to the name, and a parameters schema is serialized into a
        // JsonElement, with EmptySchema used when there is none.
        return new BrinoRexToolDefinition(
            descriptor.Name,
            descriptor.Description ?? descriptor.Name,
            descriptor.ParametersSchema is null ? EmptySchema : JsonSerializer.SerializeToElement(descriptor.ParametersSchema))
        {
            IsReadOnly = descriptor.IsReadOnly,
            RiskLevel = descriptor.Risk,
            RequiresPermission = descriptor.RequiresPermission || descriptor.Semantics.RequiresUserVisibleConfirmation,
            SideEffect = descriptor.Semantics.SideEffect,
            CapabilityKind = descriptor.Kind,
            ActivationRoute = descriptor.Activation.AlwaysAvailable ? null : descriptor.Activation.RequiresRoute,
            CapabilityDomains = string.IsNullOrWhiteSpace(descriptor.Domain) ? Array.Empty<string>() : new[] { descriptor.Domain! },
            PlanningRole = descriptor.PlanningRole,
        };
    }

    /// <summary>Tool-call arguments as the dictionary capability invokers read (values stay <see cref="JsonNode"/>s).</summary>
    public static IReadOnlyDictionary<string, object?> ToArguments(JsonObject? arguments)
    {
        // Keys ignore case, so an invoker looking up "query" finds "Query". A JSON null becomes a
        // null entry and every other value becomes a JsonElement.
        var result = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        if (arguments is null)
            return result;
        foreach (var pair in arguments)
            result[pair.Key] = pair.Value is null ? null : JsonSerializer.SerializeToElement(pair.Value);
        return result;
    }

    /// <summary>
    /// Static classes are emitted as abstract sealed types, which is how a capability on a static
    /// owner type is recognised.
    /// </summary>
    private static bool IsStaticOwner(BrinoRexAgentCapabilityDescriptor descriptor) =>
        descriptor.Activation.OwnerType.IsAbstract && descriptor.Activation.OwnerType.IsSealed;

    private static BrinoRexToolResult Fail(BrinoRexToolCall call, string error, string code) =>
        new(call.Id, call.ToolName, false) { Error = error, ErrorCode = code };
}
