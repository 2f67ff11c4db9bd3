/*
 * Holds a template rendered per group context, placed by group key and index.
 */
using Microsoft.AspNetCore.Components;

namespace BrinoRex.Blazor.Components.App;

public sealed record SxDiscoveryActionSlot(
    string GroupKey,
    int Index,
    RenderFragment<SxDiscoveryGroupContext> Content,
    int Order = 0,
    string? Key = null);
