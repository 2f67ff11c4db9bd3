using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using BrinoRex.Core;

namespace BrinoRex.Core.Icons;

/// <summary>How a resolved icon is drawn.</summary>
public enum SxIconRenderer
{
    /// <summary>An &lt;i&gt; element whose CSS classes draw the glyph (Font Awesome, Bootstrap Icons).</summary>
    FontClass,
    /// <summary>A span the Lucide script fills with an SVG.</summary>
    Lucide,
    InlineSvg,
    Sprite,
    Image,
}

/// <summary>What a component asks for: a name, optionally a provider and a style.</summary>
public sealed class SxIconRequest
{
    public string Name { get; init; } = "";
    public string? ProviderId { get; init; }
    public string? StyleId { get; init; }
    /// <summary>True when the component chose its style; otherwise the theme's style applies.</summary>
    public bool AllowProStyleOverride { get; init; }
}

/// <summary>What to render for a request.</summary>
public sealed class SxResolvedIcon
{
    public SxIconRenderer Renderer { get; init; }
    public string ProviderId { get; init; } = "";
    public string? StyleId { get; init; }
    public string Name { get; init; } = "";
    public string? CssClass { get; init; }
    public string? DataAttributeValue { get; init; }
    public string? AssetPath { get; init; }
    public string? SvgMarkup { get; init; }
}

/// <summary>Turns a name and style into a rendering for one icon set.</summary>
public interface IIconProvider
{
    string Id { get; }
    SxResolvedIcon Resolve(string name, string? styleId);
}

public interface IIconProviderRegistry
{
    void Register(IIconProvider provider);
    bool TryGet(string providerId, out IIconProvider provider);
}

public interface IIconResolver
{
    SxResolvedIcon Resolve(SxIconRequest request);
}

/// <summary>
/// Icon sets by id (case-insensitive). With <c>registerBuiltIns</c> it knows Font Awesome,
/// Bootstrap Icons and Lucide.
/// </summary>
public sealed class IconProviderRegistry : IIconProviderRegistry
{
    private readonly Dictionary<string, IIconProvider> _providers = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();

    public IconProviderRegistry(bool registerBuiltIns)
    {
        if (!registerBuiltIns) return;
        // No style: solid, the free package's set that holds every icon (its regular set holds only some).
        Register(new FontClassIconProvider("fontawesome", (name, style) => $"fa-{style ?? "solid"} fa-{name}"));
        Register(new FontClassIconProvider("bootstrap", (name, _) => $"bi bi-{name}"));
        Register(new LucideIconProvider());
    }

    public void Register(IIconProvider provider)
    {
        ArgumentNullException.ThrowIfNull(provider);
        lock (_gate) _providers[provider.Id] = provider;
    }

    public bool TryGet(string providerId, out IIconProvider provider)
    {
        lock (_gate) return _providers.TryGetValue(providerId ?? "", out provider!);
    }

    private sealed class FontClassIconProvider(string id, Func<string, string?, string> cssClass) : IIconProvider
    {
        public string Id => id;

        public SxResolvedIcon Resolve(string name, string? styleId) => new()
        {
            Renderer = SxIconRenderer.FontClass,
            ProviderId = id,
            StyleId = styleId,
            Name = name,
            CssClass = cssClass(name, styleId),
        };
    }

    private sealed class LucideIconProvider : IIconProvider
    {
        public string Id => "lucide";

        public SxResolvedIcon Resolve(string name, string? styleId) => new()
        {
            Renderer = SxIconRenderer.Lucide,
            ProviderId = Id,
            Name = name,
            CssClass = "sx-icon-lucide",
            DataAttributeValue = name,
        };
    }
}

/// <summary>
/// Resolves a request against the theme's defaults: the request's provider, else the theme's;
/// the request's own style when it chose one, else the theme's. An unknown provider falls back to
/// the theme's provider, then to Font Awesome.
/// </summary>
public sealed class IconResolver : IIconResolver
{
    private readonly IIconThemeState _theme;
    private readonly IIconProviderRegistry _registry;

    public IconResolver(IIconThemeState theme, IIconProviderRegistry registry)
    {
        _theme = theme;
        _registry = registry;
    }

    public SxResolvedIcon Resolve(SxIconRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var style = request.AllowProStyleOverride ? request.StyleId : _theme.StyleId ?? request.StyleId;

        foreach (var id in new[] { request.ProviderId, _theme.ProviderId, IconThemeState.DefaultProviderId })
        {
            if (!string.IsNullOrWhiteSpace(id) && _registry.TryGet(id, out var provider))
                return provider.Resolve(request.Name, style);
        }

        return new SxResolvedIcon
        {
            Renderer = SxIconRenderer.FontClass,
            ProviderId = request.ProviderId ?? "",
            StyleId = style,
            Name = request.Name,
            CssClass = request.Name,
        };
    }
}

public static class IconServiceCollectionExtensions
{
    /// <summary>Registers the icon theme (per user), the icon set registry and the resolver.</summary>
    public static IServiceCollection AddBrinoRexIconSystem(this IServiceCollection services)
    {
        services.TryAddSingleton<IIconProviderRegistry>(_ => new IconProviderRegistry(true));
        services.TryAddScoped<IIconThemeState>(sp => new IconThemeState(sp.GetService<IUserPreferences>()));
        services.TryAddScoped<IIconResolver, IconResolver>();
        return services;
    }
}
