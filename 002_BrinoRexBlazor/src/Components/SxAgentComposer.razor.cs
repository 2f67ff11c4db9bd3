/*
 * Carries submitted composer text together with an optional agent steer mode.
 */
using BrinoRex.AI.Abstractions;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Omitting Mode gives the enum's zero value.
/// </summary>
public sealed record SxAgentComposerSubmit(
    string Text,
    BrinoRexAgentSteerMode Mode = default);
