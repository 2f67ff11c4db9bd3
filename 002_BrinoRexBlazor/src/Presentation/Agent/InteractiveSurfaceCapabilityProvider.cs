/*
 * Turns the current entries of an interactive surface into agent action descriptors, one per
 * entry, each named press- plus the entry id or, if the id is blank, its label in kebab case.
 * GetCapabilities rebuilds the list from the surface snapshot on every call, and each descriptor's
 * Invoke runs the entry's own delegate through InvokeEntryAsync. An optional owner scope is
 * compared with AgentRunScope.Current both when listing and when invoking, so while a run from
 * another scope is active the list is empty and calls return a failed result.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;

namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// Adapter that projects the ambient <see cref="ISxAgentInteractiveSurface"/> snapshot
/// into <see cref="BrinoRexAgentCapabilityDescriptor"/>s. Each surface entry becomes a
/// named action the agent can call to fire its <see cref="SxAgentInteractiveEntry.Invoke"/>;
/// risky entries (<see cref="SxAgentInteractiveEntry.Risk"/> &gt;= Medium) are flagged as
/// requiring user-visible confirmation.
///
/// <para>Surfaces are flat lists, so each invoke just dispatches to the entry's
/// delegate. While an agent run owned by another scope is active, no capabilities
/// are exposed and invocations fail.</para>
/// </summary>
public sealed class InteractiveSurfaceCapabilityProvider : IBrinoRexAgentCapabilityProvider
{
    private readonly ISxAgentInteractiveSurface _surface;
    private readonly IServiceProvider? _ownerScope;

    public InteractiveSurfaceCapabilityProvider(ISxAgentInteractiveSurface surface,
        IServiceProvider? ownerScope = null)
    {
        _surface = surface ?? throw new ArgumentNullException(nameof(surface));
        _ownerScope = ownerScope;
    }

    public IReadOnlyList<BrinoRexAgentCapabilityDescriptor> GetCapabilities()
    {
        if (IsForeignRunActive())
        {
            return Array.Empty<BrinoRexAgentCapabilityDescriptor>();
        }

        IReadOnlyList<SxAgentInteractiveEntry> entries = _surface.Current();
        if (entries.Count == 0)
        {
            return Array.Empty<BrinoRexAgentCapabilityDescriptor>();
        }

        // One activation, keyed to the surface's runtime type, is shared by every descriptor built
        // in this call.
        var activation = new BrinoRexAgentCapabilityActivation(true, null, _surface.GetType());
        var result = new List<BrinoRexAgentCapabilityDescriptor>(entries.Count);
        foreach (SxAgentInteractiveEntry entry in entries)
        {
            result.Add(BuildDescriptor(entry, activation));
        }

        return result;
    }

    private bool IsForeignRunActive()
    {
        // With no owner scope nothing counts as foreign, and no ambient run scope is not foreign
        // either.
        if (_ownerScope is null)
        {
            return false;
        }

        IServiceProvider? current = AgentRunScope.Current;
        return current is not null && !ReferenceEquals(current, _ownerScope);
    }

    private BrinoRexAgentCapabilityDescriptor BuildDescriptor(SxAgentInteractiveEntry entry,
        BrinoRexAgentCapabilityActivation activation)
    {
        // Example: Id "save" gives "press-save"; with a blank Id the label is passed through
        // ToKebab instead.
        string slug = !string.IsNullOrWhiteSpace(entry.Id) ? entry.Id : BrinoRexAgentCapabilityNaming.ToKebab(entry.Label);
        string name = $"press-{slug}";
        // Entries at Medium risk or above need confirmation both here and in the semantics,
        // compared by the enum's integer values; every entry is declared a write side effect.
        return new BrinoRexAgentCapabilityDescriptor(
            Name: name,
            Description: entry.Description,
            Kind: BrinoRexAgentCapabilityKind.Action,
            InputSchema: null,
            OutputSchema: null,
            Risk: entry.Risk,
            RequiresConfirmation: (int)entry.Risk >= (int)BrinoRexAgentRiskLevel.Medium,
            Activation: activation)
        {
            Semantics = new BrinoRexAgentCapabilitySemantics
            {
                SideEffect = BrinoRexAgentSideEffect.Write,
                RequiresUserVisibleConfirmation = (int)entry.Risk >= (int)BrinoRexAgentRiskLevel.Medium,
            },
            Invoke = (_, _, _) => InvokeEntryAsync(entry, name),
        };
    }

    private async ValueTask<BrinoRexToolResult> InvokeEntryAsync(SxAgentInteractiveEntry entry, string name)
    {
        // Checked again at call time, because the descriptor may have been listed before another
        // scope's run began.
        if (IsForeignRunActive())
        {
            return new BrinoRexToolResult(string.Empty, name, false)
            {
                Error = "capability owner unavailable",
                ErrorCode = "ExecutionFailed",
            };
        }

        try
        {
            await entry.Invoke().ConfigureAwait(false);
            return new BrinoRexToolResult(string.Empty, name, true)
            {
                Summary = entry.Label,
            };
        }
        catch (Exception ex)
        {
            // Any exception from the entry's delegate becomes a failed result carrying its message
            // instead of propagating.
            return new BrinoRexToolResult(string.Empty, name, false)
            {
                Error = ex.Message,
                ErrorCode = "ExecutionFailed",
            };
        }
    }
}
