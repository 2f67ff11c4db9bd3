/*
 * Immutable records describing one stack entry shown in the overview, and the tab and index pair
 * returned when popping.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Core;
using System;

namespace BrinoRex.Blazor.Components.App;

public sealed record SxTaskOverviewEntry(
    string PreviewKey,
    int Index,
    string Route,
    string Title,
    string Subtitle,
    string IconName,
    bool IsActive,
    bool IsDeferred);

public sealed record SxTaskOverviewEntrySelection(string TabId, int EntryIndex);
