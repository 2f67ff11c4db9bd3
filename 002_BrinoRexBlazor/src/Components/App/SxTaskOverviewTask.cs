/*
 * Describes a tab's task: its entries, active route and index, and last activation time.
 */
using System;
using System.Collections.Generic;

namespace BrinoRex.Blazor.Components.App;

public sealed record SxTaskOverviewTask(
    string TabId,
    string Title,
    string? Subtitle,
    string IconName,
    string? ActiveRoute,
    int ActiveIndex,
    DateTime LastActivated,
    IReadOnlyList<SxTaskOverviewEntry> Entries)
{
    /// <summary>
    /// Read from Entries on each access.
    /// </summary>
    public int StackCount => Entries.Count;
}
