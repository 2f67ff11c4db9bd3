using System;
using System.Collections.Generic;
using System.Linq;

namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// Describes a route that the agent can navigate to or recognize as an application page.
/// </summary>
/// <param name="Route">App-relative route such as <c>/my-page</c>.</param>
/// <param name="DisplayName">Human-facing page name used in prompts and responses.</param>
/// <param name="PageId">Optional component or tab identifier for exact page-registration matches.</param>
/// <param name="IconName">Optional BrinoRex icon name for diagnostics and responses.</param>
/// <param name="Aliases">Additional human-facing names or ids that can identify this page.</param>
public sealed record SxAgentNavigablePage(
    string Route,
    string DisplayName,
    string? PageId = null,
    string? IconName = null,
    IReadOnlyList<string>? Aliases = null);

/// <summary>
/// Live-add catalog of routes known to the agent presentation system.
/// </summary>
public sealed class SxAgentNavigablePageCatalog : ISxAgentNavigablePageCatalog
{
    private readonly object _gate = new();
    private readonly List<SxAgentNavigablePage> _pages = new();

    public IReadOnlyList<SxAgentNavigablePage> Pages
    {
        get
        {
            lock (_gate)
            {
                return [.. _pages];
            }
        }
    }

    public void Add(SxAgentNavigablePage page)
    {
        ArgumentNullException.ThrowIfNull(page);

        var route = NormalizeRoute(page.Route);
        // Pages with no usable route or display name are dropped silently rather than rejected.
        if (route is null || string.IsNullOrWhiteSpace(page.DisplayName))
            return;

        var normalized = page with
        {
            Route = route,
            DisplayName = page.DisplayName.Trim(),
            PageId = string.IsNullOrWhiteSpace(page.PageId) ? null : page.PageId.Trim(),
            IconName = string.IsNullOrWhiteSpace(page.IconName) ? null : page.IconName.Trim(),
            Aliases = NormalizeAliases(page.Aliases, page.DisplayName)
        };

        lock (_gate)
        {
            // A page counts as duplicate when route and PageId match case-insensitively, with a
            // null PageId equal to null; the first one added wins.
            if (_pages.Any(existing => string.Equals(existing.Route, normalized.Route, StringComparison.OrdinalIgnoreCase)
                                       && string.Equals(existing.PageId ?? "", normalized.PageId ?? "", StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            _pages.Add(normalized);
        }
    }

    internal static string? NormalizeRoute(string? route)
    {
        if (string.IsNullOrWhiteSpace(route))
            return null;

        var normalized = route.Trim();
        // Only the fragment after '#' is cut off; a '?' query string stays part of the route.
        var queryIndex = normalized.IndexOf('#');
        if (queryIndex >= 0)
            normalized = normalized[..queryIndex];

        if (!normalized.StartsWith("/", StringComparison.Ordinal))
            normalized = "/" + normalized;

        // A single trailing slash is dropped except on the root, e.g. " my-page/#top" becomes
        // "/my-page" and "/" stays "/".
        if (normalized.Length > 1 && normalized.EndsWith("/", StringComparison.Ordinal))
            normalized = normalized[..^1];

        return normalized;
    }

    private static IReadOnlyList<string> NormalizeAliases(IReadOnlyList<string>? aliases, string displayName)
    {
        // The display name leads the list, so it is always the first alias and survives
        // de-duplication over differently cased aliases.
        var values = new List<string> { displayName };
        if (aliases is not null)
            values.AddRange(aliases);

        return values
            .Where(alias => !string.IsNullOrWhiteSpace(alias))
            .Select(alias => alias.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }
}
