/*
 * Places a discovery group at an index; order defaults to zero.
 */
using BrinoRex.Core.Discovery;

namespace BrinoRex.Blazor.Components.App;

public sealed record SxDiscoveryGroupSlot(
    int Index,
    DiscoveryGroup Group,
    int Order = 0,
    string? Key = null);
