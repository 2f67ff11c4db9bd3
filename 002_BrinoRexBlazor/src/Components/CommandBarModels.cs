/*
 * Immutable records pairing a command bar item key with its main-axis sizing strings and grow
 * factor.
 */
using System.Runtime.CompilerServices;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components;

public sealed record CommandBarItemLayout(
    string MinMainSize,
    string PreferredMainSize,
    string? MaxMainSize = null,
    double Grow = 0)
{
    /// <summary>
    /// Shared default: minimum and preferred sizes "auto", no maximum, zero grow.
    /// </summary>
    public static CommandBarItemLayout Content { get; } = new("auto", "auto");
}

public sealed record CommandBarItemPresentation(string Key, CommandBarItemLayout Layout);
