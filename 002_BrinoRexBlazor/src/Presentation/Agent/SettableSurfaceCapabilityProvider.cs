/*
 * Turns each entry of a settable surface into two agent capabilities: a set-<slug> action that
 * writes a string value and a value-<slug> query that reads it back. GetCapabilities rebuilds the
 * list from the surface on every call, and each descriptor's Invoke delegate calls its captured
 * entry directly. When an owner scope is given, listing and both invocations check the ambient
 * AgentRunScope and refuse during another scope's run. Exceptions from an entry's getter or setter
 * come back as failed tool results.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;

namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// Surfaces the <see cref="ISxAgentSettableSurface"/> as agent capabilities via the
/// pluggable <see cref="IBrinoRexAgentCapabilityRegistry"/> — the agent framework no
/// longer knows this source; it is just another provider. Each settable entry yields a
/// <c>set-&lt;slug&gt;</c> mutation and a <c>value-&lt;slug&gt;</c> query, both delegating
/// to the surface, so no capability closes over a model type. A new settable value
/// is one registered entry and never touches the agent.
/// </summary>
public sealed class SettableSurfaceCapabilityProvider : IBrinoRexAgentCapabilityProvider
{
    private readonly ISxAgentSettableSurface _surface;
    /// <summary>
    /// A null owner turns the foreign-run check off, so such a provider serves every run.
    /// </summary>
    private readonly IServiceProvider? _ownerScope;

    public SettableSurfaceCapabilityProvider(ISxAgentSettableSurface surface,
        IServiceProvider? ownerScope = null)
    {
        _surface = surface ?? throw new ArgumentNullException(nameof(surface));
        _ownerScope = ownerScope;
    }

    public IReadOnlyList<BrinoRexAgentCapabilityDescriptor> GetCapabilities()
    {
        // Cross-user safety: a root-owned provider in a shared cached registry must
        // not expose this owner's values (or accept writes) during another user's run.
        if (IsForeignRunActive()) return Array.Empty<BrinoRexAgentCapabilityDescriptor>();

        var entries = _surface.Current();
        // An empty surface yields the shared empty array and builds no activation.
        if (entries.Count == 0) return Array.Empty<BrinoRexAgentCapabilityDescriptor>();

        // Marks every descriptor as always available with no required route, owned by the
        // surface's runtime type.
        var activation = new BrinoRexAgentCapabilityActivation(true, null, _surface.GetType());
        // Each entry adds exactly two descriptors, so this capacity is exact.
        var capabilities = new List<BrinoRexAgentCapabilityDescriptor>(entries.Count * 2);
        foreach (var entry in entries)
        {
            // A non-blank Id is used verbatim; otherwise the Label is converted with ToKebab.
            var slug = !string.IsNullOrWhiteSpace(entry.Id)
                ? entry.Id!
                : BrinoRexAgentCapabilityNaming.ToKebab(entry.Label);
            capabilities.Add(BuildSetDescriptor(entry, slug, activation));
            capabilities.Add(BuildValueDescriptor(entry, slug, activation));
        }
        return capabilities;
    }

    private bool IsForeignRunActive()
    {
        // Only a foreign scope counts: with no current run scope, or with this owner's scope
        // current, the check passes.
        if (_ownerScope is null) return false;
        var current = AgentRunScope.Current;
        return current is not null && !ReferenceEquals(current, _ownerScope);
    }

    private BrinoRexAgentCapabilityDescriptor BuildSetDescriptor(
        SxAgentSettableEntry entry, string slug, BrinoRexAgentCapabilityActivation activation)
    {
        // For example, slug theme-color gives set-theme-color here and value-theme-color for the
        // query.
        var name = $"set-{slug}";
        return new BrinoRexAgentCapabilityDescriptor(
            name: name,
            description: entry.Description,
            kind: BrinoRexAgentCapabilityKind.Action,
            inputSchema: BuildValueSchema(),
            riskLevel: entry.Risk,
            requiresConfirmation: entry.Risk >= BrinoRexToolRiskLevel.Medium,
            activation: activation)
        {
            Semantics = new BrinoRexAgentCapabilitySemantics
            {
                SideEffect = BrinoRexAgentSideEffect.LocalMutation,
                RequiresUserVisibleConfirmation = entry.Risk >= BrinoRexToolRiskLevel.Medium
            },
            Invoke = (_, args, _) => InvokeSetAsync(entry, name, args)
        };
    }

    private BrinoRexAgentCapabilityDescriptor BuildValueDescriptor(
        SxAgentSettableEntry entry, string slug, BrinoRexAgentCapabilityActivation activation)
    {
        var name = $"value-{slug}";
        return new BrinoRexAgentCapabilityDescriptor(
            name: name,
            description: entry.Description,
            kind: BrinoRexAgentCapabilityKind.Query,
            activation: activation)
        {
            IsReadOnly = true,
            Semantics = new BrinoRexAgentCapabilitySemantics
            {
                SideEffect = BrinoRexAgentSideEffect.None,
                IsIdempotent = true
            },
            Invoke = (_, _, _) => InvokeValueAsync(entry, name)
        };
    }

    /// <summary>
    /// A new schema object per call, requiring one string property named value.
    /// </summary>
    private static JsonObject BuildValueSchema() => new()
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            ["value"] = new JsonObject { ["type"] = "string" }
        },
        ["required"] = new JsonArray("value")
    };

    private async ValueTask<BrinoRexToolResult> InvokeSetAsync(
        SxAgentSettableEntry entry, string name, IReadOnlyDictionary<string, object?> args)
    {
        // The guard is repeated here because a descriptor listed earlier can still be invoked
        // after a different run has become current.
        if (IsForeignRunActive())
            return new BrinoRexToolResult(
                string.Empty, name, Succeeded: false)
            { Error = "capability owner unavailable", ErrorCode = "ExecutionFailed" };
        try
        {
            var value = ReadValueArgument(args);
            // The summary reports the entry's label, not the value that was written.
            await entry.SetValueAsync(value).ConfigureAwait(false);
            return new BrinoRexToolResult(string.Empty, name, Succeeded: true)
            {
                Summary = entry.Label
            };
        }
        catch (Exception ex)
        {
            return new BrinoRexToolResult(string.Empty, name, Succeeded: false)
            {
                Error = ex.Message,
                ErrorCode = "ExecutionFailed"
            };
        }
    }

    private async ValueTask<BrinoRexToolResult> InvokeValueAsync(SxAgentSettableEntry entry, string name)
    {
        if (IsForeignRunActive())
            return new BrinoRexToolResult(
                string.Empty, name, Succeeded: false)
            { Error = "capability owner unavailable", ErrorCode = "ExecutionFailed" };
        try
        {
            // The getter's string becomes the result's Summary.
            var value = entry.GetValue();
            return new BrinoRexToolResult(string.Empty, name, Succeeded: true)
            {
                Summary = value
            };
        }
        catch (Exception ex)
        {
            return new BrinoRexToolResult(string.Empty, name, Succeeded: false)
            {
                Error = ex.Message,
                ErrorCode = "ExecutionFailed"
            };
        }
    }

    private static string ReadValueArgument(IReadOnlyDictionary<string, object?>? args)
    {
        // Missing arguments, a missing key or a null value all become an empty string, so the
        // setter is still called.
        if (args == null || !args.TryGetValue("value", out var v) || v == null)
            return string.Empty;

        if (v is JsonValue jsonValue)
        {
            // A JSON string yields its raw text without quotes, while a number such as 42 falls
            // back to ToString and yields "42".
            return jsonValue.TryGetValue<string>(out var raw) ? raw : jsonValue.ToString();
        }
        // Objects and arrays are passed on as their JSON text.
        if (v is JsonNode jsonNode)
            return jsonNode.ToString();
        return v.ToString() ?? string.Empty;
    }
}
