/*
 * Wraps a tool registry so the normal assistant can neither list nor look up diagnostics or
 * app-owned UI automation tools. Listing and lookup by name share one hide test, so a tool missing
 * from GetTools also resolves to null through Find. The wrapper keeps no state. It re-queries the
 * inner registry and re-filters on every call.
 */
using Microsoft.Extensions.AI;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;

namespace BrinoRex.Blazor.Services;

/// <summary>
/// Hides diagnostics and app-owned UI automation tools from the normal
/// assistant's tool surface.
/// </summary>
internal static class DiagnosticsUiToolSurfaceFilter
{
    /// <summary>
    /// Names are compared ignoring case, so "Navigate-To-Page" is blocked as well.
    /// </summary>
    private static readonly string[] BlockedToolNames =
    {
        "run-diagnostics-ui-task",
        "get-agent-operating-context",
        "navigate-to-page",
        "list-virtual-input-targets",
        "get-virtual-input-interaction-map",
        "execute-virtual-input-action",
        "execute-virtual-input-sequence",
    };

    /// <summary>
    /// A tool is hidden if any one of its capability domains matches an entry here, ignoring case.
    /// </summary>
    private static readonly string[] BlockedDomains =
    {
        "diagnostics-ui-operator",
        "diagnostics",
    };

    /// <summary>
    /// This gives the same result as WithoutAppOwnedUiAutomation, whose filter already includes the
    /// diagnostics name and domain checks.
    /// </summary>
    public static IBrinoRexToolRegistry? WithoutDiagnosticsUiAutomation(IBrinoRexToolRegistry? registry)
    {
        return WithoutAppOwnedUiAutomation(registry);
    }

    /// <summary>
    /// Filters app-owned UI automation affordances out of the normal assistant
    /// surface. Read-only tools with an activation route stay visible.
    /// </summary>
    public static IBrinoRexToolRegistry? WithoutAppOwnedUiAutomation(IBrinoRexToolRegistry? registry)
    {
        // A null registry yields null rather than a wrapper around nothing.
        return registry is null ? null : new FilteredToolSurface(registry);
    }

    private static bool IsDiagnosticsUiAutomationTool(BrinoRexToolDefinition definition)
    {
        return BlockedToolNames.Any(name => string.Equals(definition.Name, name, StringComparison.OrdinalIgnoreCase)) ||
            definition.CapabilityDomains.Any(domain => BlockedDomains.Any(blocked => string.Equals(domain, blocked, StringComparison.OrdinalIgnoreCase)));
    }

    private static bool IsAppOwnedUiAutomationTool(BrinoRexToolDefinition definition)
    {
        // Under the last clause, a writable tool with a nonblank activation route is hidden. A
        // read-only tool with a route stays visible.
        return definition.SideEffect == BrinoRexAgentSideEffect.AppOwnedAutomation ||
            definition.CapabilityKind == BrinoRexAgentCapabilityKind.VirtualInputAction ||
            (!definition.IsReadOnly && !string.IsNullOrWhiteSpace(definition.ActivationRoute));
    }

    private static bool ShouldHideFromNormalAssistant(BrinoRexToolDefinition definition)
    {
        return IsDiagnosticsUiAutomationTool(definition) || IsAppOwnedUiAutomationTool(definition);
    }

    private sealed class FilteredToolSurface(IBrinoRexToolRegistry inner) : IBrinoRexToolRegistry
    {
        public IReadOnlyList<BrinoRexToolDefinition> GetTools(BrinoRexAgentTurnInput input)
        {
            // The filtered sequence is copied into an array, so callers get a snapshot taken at
            // call time.
            return inner.GetTools(input)
                .Where(definition => !ShouldHideFromNormalAssistant(definition))
                .ToArray();
        }

        public BrinoRexToolDefinition? Find(string toolName)
        {
            var definition = inner.Find(toolName);
            // A hidden tool returns null exactly like an unknown name, so callers cannot tell the
            // two cases apart.
            return definition is null || ShouldHideFromNormalAssistant(definition) ? null : definition;
        }
    }
}
