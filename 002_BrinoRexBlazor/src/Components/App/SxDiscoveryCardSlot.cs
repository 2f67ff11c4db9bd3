/*
 * Fixed render fragment placed at an index, with optional order and key.
 */
using Microsoft.AspNetCore.Components;

namespace BrinoRex.Blazor.Components.App;

public sealed record SxDiscoveryCardSlot(
    int Index,
    RenderFragment Content,
    int Order = 0,
    string? Key = null);
