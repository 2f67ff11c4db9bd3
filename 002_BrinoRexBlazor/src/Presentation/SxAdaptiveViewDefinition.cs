/*
 * Pairs a component type and its parameters with an optional breakpoint range, and reports whether
 * a presentation environment's breakpoint falls inside that range.
 */
using BrinoRex.Blazor.Components;

namespace BrinoRex.Blazor.Presentation;

public sealed record SxAdaptiveViewDefinition
{
    public SxAdaptiveViewDefinition(
        string name,
        Type componentType,
        Breakpoint? minBreakpoint = null,
        Breakpoint? maxBreakpoint = null,
        string? rendererKind = null,
        string? iconName = null,
        IReadOnlyDictionary<string, object?>? parameters = null)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("A view definition requires a name.", nameof(name));
        }

        Name = name;
        ComponentType = componentType ?? throw new ArgumentNullException(nameof(componentType));
        MinBreakpoint = minBreakpoint;
        MaxBreakpoint = maxBreakpoint;
        RendererKind = rendererKind;
        IconName = iconName;
        // A missing parameter map becomes an empty dictionary, so callers can read Parameters
        // without a null check.
        Parameters = parameters ?? new Dictionary<string, object?>();
    }

    public string Name { get; }

    public Type ComponentType { get; }

    public Breakpoint? MinBreakpoint { get; }

    public Breakpoint? MaxBreakpoint { get; }

    public string? RendererKind { get; }

    public string? IconName { get; }

    public IReadOnlyDictionary<string, object?> Parameters { get; }

    public bool Matches(SxPresentationEnvironment environment)
    {
        var breakpoint = environment.Breakpoint;
        // Both bounds are inclusive and either may be absent, and the check relies on Breakpoint's
        // ordering; with no bounds, every breakpoint matches.
        if (MinBreakpoint.HasValue && breakpoint < MinBreakpoint.Value)
        {
            return false;
        }

        return !MaxBreakpoint.HasValue || breakpoint <= MaxBreakpoint.Value;
    }
}
