/*
 * Renders one or more component variants for a model, choosing them by mode and by a presentation
 * environment that either comes from the parent or is observed from browser breakpoints through JS
 * interop. BuildRenderTree resolves the variants, wraps each in a keyed div and passes it to
 * DynamicComponent with a parameter dictionary cached per definition instance. After the first
 * render the component registers itself with the JS side, which then calls OnBreakpointChanged to
 * update the observed environment and trigger a rerender. DisposeAsync unregisters that observer
 * and releases the object reference.
 */
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using BrinoRex.Blazor.Presentation;

namespace BrinoRex.Blazor.Components;

public class SxAdaptiveView<TModel> : SxComponentBase, IAsyncDisposable
    where TModel : SxPresentationModel
{
    /// <summary>
    /// Used only while Id is null; keeps the first eight hex digits of a new Guid and stays fixed
    /// for the component's lifetime.
    /// </summary>
    private readonly string _generatedId = $"sx-adaptive-view-{Guid.NewGuid().ToString("N")[..8]}";
    private SxPresentationEnvironment _observedEnvironment = SxPresentationEnvironment.Default;
    /// <summary>
    /// Keyed by reference identity, so two definitions that compare equal by value still get
    /// separate cache entries.
    /// </summary>
    private readonly Dictionary<SxAdaptiveViewDefinition, CachedParameters> _parameterCache =
        new(DefinitionReferenceComparer.Instance);

    [Inject] private IJSRuntime JS { get; set; } = default!;

    [Parameter] public TModel? Model { get; set; }
    [Parameter] public IReadOnlyList<SxAdaptiveViewDefinition> Variants { get; set; } = Array.Empty<SxAdaptiveViewDefinition>();
    [Parameter] public SxAdaptiveViewMode Mode { get; set; }
    [Parameter] public string? SelectedVariantName { get; set; }
    [Parameter] public bool ObserveBreakpoints { get; set; } = true;
    [Parameter] public SxPresentationEnvironment? Environment { get; set; }
    [Parameter] public EventCallback<SxPresentationEnvironment> EnvironmentChanged { get; set; }
    [Parameter] public RenderFragment? EmptyContent { get; set; }

    private string _componentId => Id ?? _generatedId;
    /// <summary>
    /// A supplied Environment parameter wins; breakpoint updates still land in _observedEnvironment
    /// but do not affect rendering while it is set.
    /// </summary>
    private SxPresentationEnvironment EffectiveEnvironment => Environment ?? _observedEnvironment;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", _componentId);
        builder.AddAttribute(2, "class", GetRootClass());
        builder.AddAttribute(3, "style", CombineStyle(Array.Empty<string>()));
        builder.AddAttribute(4, "title", Title);
        builder.AddMultipleAttributes(5, AdditionalAttributes);
        builder.AddAttribute(6, "brinorex-blazor");

        if (Model is null)
        {
            builder.AddContent(7, EmptyContent);
        }
        else
        {
            // Materialized once so the empty check and the loop do not enumerate the resolver
            // twice.
            var variants = ResolveVariants().ToList();
            if (variants.Count == 0)
            {
                builder.AddContent(8, EmptyContent);
            }
            else
            {
                foreach (var variant in variants)
                {
                    builder.OpenElement(9, "div");
                    builder.AddAttribute(10, "class", GetVariantClass(variant));
                    builder.AddAttribute(11, "brinorex-blazor");
                    // Keying by name lets the renderer keep each variant's component instance when
                    // the set of rendered variants changes.
                    builder.SetKey(variant.Name);
                    builder.OpenComponent<DynamicComponent>(12);
                    builder.AddComponentParameter(13, "Type", variant.ComponentType);
                    builder.AddComponentParameter(14, "Parameters", CreateParameters(variant));
                    builder.CloseComponent();
                    builder.CloseElement();
                }
            }
        }

        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Registration happens once, on the first render; changing ObserveBreakpoints afterwards
        // neither registers nor unregisters.
        if (!firstRender || !ObserveBreakpoints)
            return;

        try
        {
            _selfRef = DotNetObjectReference.Create(this);
            await JS.InvokeVoidAsync(
                "sx_layout.observeBreakpoints",
                _componentId,
                _selfRef,
                null,
                false);
            // Set only after the JS call succeeds, so DisposeAsync unregisters only observers that
            // were actually registered.
            _hasBreakpointObserver = true;
        }
        catch
        {
            // Breakpoint observation is progressive enhancement only.
        }
    }

    [JSInvokable]
    public async Task OnBreakpointChanged(string breakpoint)
    {
        // Unrecognized breakpoint names are ignored; parsing ignores case.
        if (!Enum.TryParse<Breakpoint>(breakpoint, ignoreCase: true, out var parsed))
            return;

        var next = SxPresentationEnvironment.FromBreakpoint(parsed);
        // An unchanged environment skips both the callback and the rerender.
        if (next == _observedEnvironment)
            return;

        _observedEnvironment = next;

        if (EnvironmentChanged.HasDelegate)
            await EnvironmentChanged.InvokeAsync(next);

        // InvokeAsync marshals StateHasChanged onto the renderer's synchronization context, since
        // this method is entered from JS.
        await InvokeAsync(StateHasChanged);
    }

    private IEnumerable<SxAdaptiveViewDefinition> ResolveVariants()
    {
        if (Variants.Count == 0)
            return Array.Empty<SxAdaptiveViewDefinition>();

        // All renders every variant, Named renders at most one, and any other mode falls through
        // to automatic selection.
        return Mode switch
        {
            SxAdaptiveViewMode.All => Variants,
            SxAdaptiveViewMode.Named => ResolveNamedVariant(),
            _ => ResolveAutoVariant()
        };
    }

    private IEnumerable<SxAdaptiveViewDefinition> ResolveNamedVariant()
    {
        if (string.IsNullOrWhiteSpace(SelectedVariantName))
            return Array.Empty<SxAdaptiveViewDefinition>();

        var match = Variants.FirstOrDefault(variant =>
            string.Equals(variant.Name, SelectedVariantName, StringComparison.OrdinalIgnoreCase));

        // When no name matches, nothing is rendered and EmptyContent is shown.
        return match is null ? Array.Empty<SxAdaptiveViewDefinition>() : [match];
    }

    private IEnumerable<SxAdaptiveViewDefinition> ResolveAutoVariant()
    {
        var environment = EffectiveEnvironment;

        // Prefers the matching variant with the highest MinBreakpoint (a null minimum counts as
        // the enum's default value); on ties, a variant with a MaxBreakpoint sorts first because
        // it maps to 0.
        var candidate = Variants
            .Where(variant => variant.Matches(environment))
            .OrderByDescending(variant => variant.MinBreakpoint.GetValueOrDefault())
            .ThenBy(variant => variant.MaxBreakpoint is null ? 1 : 0)
            .FirstOrDefault();

        // When nothing matches, the first variant is the fallback, so automatic mode always
        // renders exactly one variant once Variants is non-empty.
        return candidate is null ? [Variants[0]] : [candidate];
    }

    private Dictionary<string, object?> CreateParameters(SxAdaptiveViewDefinition variant)
    {
        var environment = EffectiveEnvironment;
        // Returning the same dictionary instance while the model reference and environment are
        // unchanged avoids building new parameters for DynamicComponent on every render.
        if (_parameterCache.TryGetValue(variant, out var cached) &&
            ReferenceEquals(cached.Model, Model) &&
            cached.Environment == environment)
        {
            return cached.Parameters;
        }

        // Copies the variant's own parameters first, then sets Model, Environment and Variant, so
        // these three override same-named entries.
        var parameters = new Dictionary<string, object?>(variant.Parameters, StringComparer.Ordinal)
        {
            ["Model"] = Model,
            ["Environment"] = environment,
            ["Variant"] = variant
        };

        // On a cache miss, drops entries for definitions no longer in Variants; ToList snapshots
        // the keys so removal does not alter the collection being enumerated.
        foreach (var stale in _parameterCache.Keys
                     .Where(key => !Variants.Contains(key, DefinitionReferenceComparer.Instance))
                     .ToList())
        {
            _parameterCache.Remove(stale);
        }

        _parameterCache[variant] = new CachedParameters(Model, environment, parameters);
        return parameters;
    }

    private string? GetRootClass()
    {
        // For example, Mode All yields the classes "sx-adaptive-view sx-adaptive-view--all".
        return CombineClass(
            "sx-adaptive-view",
            $"sx-adaptive-view--{Mode.ToString().ToLowerInvariant()}",
            IsDisabled ? "sx-is-disabled" : null);
    }

    private string GetVariantClass(SxAdaptiveViewDefinition variant)
    {
        var rendererClass = variant.RendererKind is null
            ? null
            : $"sx-adaptive-view__variant--renderer-{SanitizeClassPart(variant.RendererKind)}";

        // The Where filter drops the renderer class when RendererKind is null.
        return string.Join(" ", new[]
        {
            "sx-adaptive-view__variant",
            $"sx-adaptive-view__variant--{SanitizeClassPart(variant.Name)}",
            rendererClass
        }.Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    /// <summary>
    /// Trims, lowercases and replaces every character other than a letter, digit or hyphen with a
    /// hyphen; for example " Side Panel" becomes "side-panel".
    /// </summary>
    private static string SanitizeClassPart(string value)
    {
        return new string(value
            .Trim()
            .ToLowerInvariant()
            .Select(ch => char.IsLetterOrDigit(ch) || ch == '-' ? ch : '-')
            .ToArray());
    }

    public async ValueTask DisposeAsync()
    {
        if (_hasBreakpointObserver)
        {
            try
            {
                await JS.InvokeVoidAsync("sx_layout.unobserveBreakpoints", _componentId);
            }
            catch
            {
                // Ignore runtime teardown race during circuit shutdown.
            }

            // The flag is cleared even when the JS call fails, so a second dispose does not call
            // unregister again.
            _hasBreakpointObserver = false;
        }

        // Disposed whether or not registration succeeded, since the reference is created before
        // the JS call.
        _selfRef?.Dispose();
    }

    private bool _hasBreakpointObserver;
    private DotNetObjectReference<SxAdaptiveView<TModel>>? _selfRef;

    /// <summary>
    /// Snapshot of the inputs that produced a cached parameter dictionary, compared on the next
    /// render to decide reuse.
    /// </summary>
    private readonly record struct CachedParameters(
        TModel? Model,
        SxPresentationEnvironment Environment,
        Dictionary<string, object?> Parameters);

    private sealed class DefinitionReferenceComparer : IEqualityComparer<SxAdaptiveViewDefinition>
    {
        public static readonly DefinitionReferenceComparer Instance = new();

        public bool Equals(SxAdaptiveViewDefinition? x, SxAdaptiveViewDefinition? y) =>
            ReferenceEquals(x, y);

        /// <summary>
        /// RuntimeHelpers.GetHashCode bypasses any overridden GetHashCode, keeping hashing
        /// consistent with the ReferenceEquals check above.
        /// </summary>
        public int GetHashCode(SxAdaptiveViewDefinition obj) =>
            RuntimeHelpers.GetHashCode(obj);
    }
}
