using System;
using System.Collections.Generic;
using System.Linq;

namespace BrinoRex.Blazor.Desktop;

/// <summary>
/// The user's desktop arrangement: one or more pages (overview screens), each an
/// ordered list of <see cref="WidgetInstance"/>s in free positions, plus the id of
/// the active page. Serialized to JSON and stored through the browser's
/// <c>LocalStorageDesktopLayoutStore</c> so the arrangement survives a reload and a
/// browser restart. This is a per-user concern — BrinoRex doesn't synchronize it.
/// <para>
/// Pure data with no behaviour beyond cloning; validation lives in
/// <see cref="DesktopLayoutEditor"/>. Versioned so a future format change can be
/// migrated rather than misread.
/// </para>
/// </summary>
public sealed class DesktopLayout
{
    /// <summary>Format version. Bump on breaking changes to the serialized shape.</summary>
    public int Version { get; set; } = 1;

    /// <summary>The overview screens, in order. Always at least one after normalize.</summary>
    public List<DesktopPageState> Pages { get; set; } = new();

    /// <summary>
    /// Per-profile-shape widget arrangements, keyed by <see cref="DesktopProfile.ShapeKey"/>
    /// (orientation-agnostic), mapping widget id → [column,row,columnSpan,rowSpan].
    /// <see cref="DesktopLayoutEditor"/> swaps the arrangement in when the active
    /// device shape changes and stashes the current one under the old shape, so each
    /// shape keeps its own layout in one desktop. Keyed by shape only — not device —
    /// so switching between devices of the same shape (e.g. iPhone 12 Pro ↔ 13 mini)
    /// keeps one layout, and orientation never splits the layout in two. Within a
    /// shape, <see cref="DesktopLayoutEditor.ArrangeOrientations"/> moves widgets between
    /// the device's own width-family cohorts (portrait set ⇆ landscape set). Empty until
    /// something is arranged; the active shape always lives in <see cref="Pages"/>.
    /// </summary>
    public Dictionary<string, Dictionary<string, int[]>> Arrangements { get; set; } = new();

    /// <summary>
    /// Per-profile-shape complete layouts — every page and its arrangements as they
    /// stood while that shape was active — keyed by <see cref="DesktopProfile.ShapeKey"/>,
    /// mirroring <see cref="Arrangements"/> for <em>all</em> shapes. Where
    /// <see cref="Arrangements"/> only remembers which widgets sat where, this keeps
    /// each shape's whole desktop (which screens exist, which widgets each holds, and
    /// the active screen), which is what <c>DesktopLayoutEditor.ApplyShapeLayout</c>
    /// swaps in wholesale on a shape change — so the shape you had gives its layout back
    /// after you flip away and back. Because it's keyed by shape (not device), switching
    /// to any device of the same shape resumes the same layout and only a different shape
    /// brings a different one. Absent for a shape that has never been active.
    /// <para>
    /// Distinct from <see cref="DesktopLayoutEditor.Captures"/>: a capture is a standalone named
    /// save <em>to play from</em>, persisted separately (localStorage) and not touched when you
    /// switch shapes. This entry is only the <em>working copy</em> a device shape edits,
    /// and it <em>is</em> kept in
    /// sync — <c>DesktopLayoutEditor.SaveCapture</c> re-stashes this entry to match a saved capture,
    /// so each shape's working copy and its capture never drift apart.
    /// </para>
    /// </summary>
    public Dictionary<string, DesktopLayoutSnapshot> ShapeLayouts { get; set; } = new();

    /// <summary>The id of the desktop page currently shown, if any page is added.</summary>
    public string? ActivePageId { get; set; }

    /// <summary>A deep copy of this layout.</summary>
    public DesktopLayout Clone() => new()
    {
        Version = Version,
        Pages = ClonePages(Pages),
        ActivePageId = ActivePageId,
        Arrangements = CloneArrangements(Arrangements),
        ShapeLayouts = ShapeLayouts.ToDictionary(kv => kv.Key, kv => kv.Value.Clone(), StringComparer.Ordinal),
    };

    /// <summary>Copies the live desktop (pages, arrangements, active page) into a snapshot.</summary>
    internal DesktopLayoutSnapshot CaptureSnapshot() => new()
    {
        ActivePageId = ActivePageId,
        Arrangements = CloneArrangements(Arrangements),
        Pages = ClonePages(Pages),
    };

    /// <summary>Swaps the provided desktop state into this live layout.</summary>
    internal void ApplySnapshot(DesktopLayoutSnapshot snapshot)
    {
        // Fails fast on a null snapshot, before any field of the live layout is touched, so a bad
        // call never leaves it half-replaced.
        ArgumentNullException.ThrowIfNull(snapshot);

        // Every collection is copied rather than shared, so later edits to the live layout cannot
        // reach back into the stored snapshot, and edits to the snapshot cannot reach the live
        // desktop.
        ActivePageId = snapshot.ActivePageId;
        Arrangements = CloneArrangements(snapshot.Arrangements);
        Pages = ClonePages(snapshot.Pages);
        // A snapshot with no pages would leave the desktop with nothing to show, so one fresh
        // empty page is added and made active. This keeps the rule that Pages holds at least one
        // entry.
        if (Pages.Count == 0)
        {
            Pages.Add(new DesktopPageState());
            ActivePageId = Pages[0].PageId;
        }
    }

    /// <summary>
    /// Deep-copies each page and its widgets, but the page id and title are carried over as they
    /// are. A clone therefore keeps the same ids, and ActivePageId still resolves against the
    /// copied pages.
    /// </summary>
    internal static List<DesktopPageState> ClonePages(IEnumerable<DesktopPageState> pages) =>
        pages.Select(p => new DesktopPageState
        {
            PageId = p.PageId,
            Title = p.Title,
            Widgets = p.Widgets.Select(CloneWidget).ToList(),
        }).ToList();

    /// <summary>
    /// Settings gets its own dictionary, so editing a cloned widget's settings leaves the source
    /// untouched. A null Settings stays null and is not replaced by an empty dictionary.
    /// </summary>
    internal static WidgetInstance CloneWidget(WidgetInstance widget) => new()
    {
        InstanceId = widget.InstanceId,
        DefinitionId = widget.DefinitionId,
        DisplayName = widget.DisplayName,
        Size = widget.Size,
        Column = widget.Column,
        Row = widget.Row,
        PreviewPolicyOverride = widget.PreviewPolicyOverride,
        Settings = widget.Settings is null ? null : new Dictionary<string, string>(widget.Settings),
    };

    /// <summary>
    /// Both the outer map and each inner map are rebuilt with ordinal comparers, and every int[] is
    /// cloned. Without the array copy, the live layout and a snapshot would share and mutate the
    /// same position array.
    /// </summary>
    internal static Dictionary<string, Dictionary<string, int[]>> CloneArrangements(
        Dictionary<string, Dictionary<string, int[]>> arrangements) =>
        arrangements.ToDictionary(
            kv => kv.Key,
            kv => kv.Value.ToDictionary(e => e.Key, e => (int[])e.Value.Clone(), StringComparer.Ordinal),
            StringComparer.Ordinal);
}

/// <summary>A complete desktop state: pages, active page, and per-shape arrangements.</summary>
public sealed class DesktopLayoutSnapshot
{
    /// <summary>
    /// Same shape as the live fields on DesktopLayout, so ApplySnapshot and CaptureSnapshot can
    /// copy field for field.
    /// </summary>
    public string? ActivePageId { get; set; }

    public List<DesktopPageState> Pages { get; set; } = new();

    public Dictionary<string, Dictionary<string, int[]>> Arrangements { get; set; } = new();

    /// <summary>
    /// Deep copy through the same helpers DesktopLayout uses, so clones of snapshots and of live
    /// layouts follow one copying rule.
    /// </summary>
    internal DesktopLayoutSnapshot Clone() => new()
    {
        ActivePageId = ActivePageId,
        Arrangements = DesktopLayout.CloneArrangements(Arrangements),
        Pages = DesktopLayout.ClonePages(Pages),
    };
}

/// <summary>
/// One overview screen of the desktop: an ordered list of placed widgets. Deliberately
/// small today but kept as its own type so per-screen metadata (background, name, …)
/// can land without a breaking change to <see cref="DesktopLayout"/>.
/// </summary>
public sealed class DesktopPageState
{
    /// <summary>Stable, DOM-safe id. Defaulted so a caller doesn't need to invent one.</summary>
    public string PageId { get; set; } = Guid.NewGuid().ToString("N");

    public string? Title { get; set; }

    public List<WidgetInstance> Widgets { get; set; } = new();
}
