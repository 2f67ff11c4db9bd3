/*
 * Tracks render fragments that are registered into navbar zones, grouped first by an integer group
 * index and then by a string key. Every add, change or removal calls the callback given to the
 * constructor, and a call that changes nothing stays silent. Readers then pull composed content
 * per zone or per group. Entries render in the order they were first registered. A group's
 * priority is the highest one any of its entries declares. A zone's priority mode is taken from
 * the earliest entry whose mode is not DefaultGroupFirst.
 */
using Microsoft.AspNetCore.Components;

namespace BrinoRex.Blazor.Components;

public sealed class SxNavBarSlotNotifier
{
    /// <summary>
    /// Key used by the public SetSlot, ClearSlot and GetSlot overloads, which all work on group 0.
    /// </summary>
    private const string DefaultSlotKey = "__default";

    private readonly Action _onSlotsChanged;
    /// <summary>
    /// Maps zone to group index to entries. ClearSlot removes groups and zones that become empty,
    /// but an entry whose content is null still keeps its group and zone in the map.
    /// </summary>
    private readonly Dictionary<NavBarSlotZone, Dictionary<int, List<SlotEntry>>> _slots = new();
    /// <summary>
    /// Counter stamped onto each new entry. Updating an existing entry keeps its old stamp, so the
    /// order reflects when a key was first registered.
    /// </summary>
    private long _nextSequence;

    public SxNavBarSlotNotifier(Action onSlotsChanged)
    {
        _onSlotsChanged = onSlotsChanged;
    }

    public void SetSlot(NavBarSlotZone zone, RenderFragment? content)
    {
        SetSlot(zone, 0, DefaultSlotKey, content, groupPriority: null, NavBarSlotGroupPriorityMode.DefaultGroupFirst);
    }

    /// <summary>
    /// Adds an entry for a new key, or updates the existing one, then notifies. Content is compared
    /// by reference, so passing a new RenderFragment delegate for the same markup still counts as a
    /// change and fires the callback.
    /// </summary>
    internal void SetSlot(
        NavBarSlotZone zone,
        int groupIndex,
        string slotKey,
        RenderFragment? content,
        int? groupPriority,
        NavBarSlotGroupPriorityMode groupPriorityMode)
    {
        var zoneSlots = GetOrCreateZoneSlots(zone);
        if (!zoneSlots.TryGetValue(groupIndex, out var groupSlots))
        {
            groupSlots = new List<SlotEntry>();
            zoneSlots[groupIndex] = groupSlots;
        }

        // Ordinal key match. Because an entry is only added when none matches, each group holds at
        // most one entry per key.
        var existing = groupSlots.FirstOrDefault(entry => string.Equals(entry.SlotKey, slotKey, StringComparison.Ordinal));
        if (existing is null)
        {
            groupSlots.Add(new SlotEntry(slotKey, content, groupPriority, groupPriorityMode, _nextSequence++));
            _onSlotsChanged();
            return;
        }

        // Nothing differs from the stored entry, so the callback is skipped.
        if (ReferenceEquals(existing.Content, content) &&
            existing.GroupPriority == groupPriority &&
            existing.GroupPriorityMode == groupPriorityMode)
        {
            return;
        }

        existing.Content = content;
        existing.GroupPriority = groupPriority;
        existing.GroupPriorityMode = groupPriorityMode;
        _onSlotsChanged();
    }

    public void ClearSlot(NavBarSlotZone zone)
    {
        ClearSlot(zone, 0, DefaultSlotKey);
    }

    /// <summary>
    /// Removes the entry for the key, prunes the group and then the zone if they are left empty,
    /// and notifies only when something was actually removed.
    /// </summary>
    internal void ClearSlot(NavBarSlotZone zone, int groupIndex, string slotKey)
    {
        if (!_slots.TryGetValue(zone, out var zoneSlots) || !zoneSlots.TryGetValue(groupIndex, out var groupSlots))
        {
            return;
        }

        if (groupSlots.RemoveAll(entry => string.Equals(entry.SlotKey, slotKey, StringComparison.Ordinal)) <= 0)
        {
            return;
        }

        if (groupSlots.Count == 0)
        {
            zoneSlots.Remove(groupIndex);
        }

        if (zoneSlots.Count == 0)
        {
            _slots.Remove(zone);
        }

        _onSlotsChanged();
    }

    /// <summary>
    /// Returns group 0 only. If several keys are set in that group, their contents come back
    /// combined into one fragment.
    /// </summary>
    public RenderFragment? GetSlot(NavBarSlotZone zone)
    {
        return GetSlotGroupContent(zone, 0);
    }

    /// <summary>
    /// Entries registered with null content do not count, so a zone that holds only such entries
    /// reports false.
    /// </summary>
    public bool HasSlot(NavBarSlotZone zone)
    {
        return _slots.TryGetValue(zone, out var zoneSlots) &&
               zoneSlots.Values.Any(groupSlots => groupSlots.Any(entry => entry.Content is not null));
    }

    /// <summary>
    /// Groups come back in ascending index order. A group whose entries all have null content is
    /// dropped, so its index is missing from the result.
    /// </summary>
    public IReadOnlyList<SxNavBarSlotGroup> GetSlotGroups(NavBarSlotZone zone)
    {
        if (!_slots.TryGetValue(zone, out var zoneSlots))
        {
            return Array.Empty<SxNavBarSlotGroup>();
        }

        return zoneSlots
            .OrderBy(pair => pair.Key)
            .Select(pair => new SxNavBarSlotGroup(
                pair.Key,
                GetGroupPriority(pair.Value),
                ComposeGroupContent(pair.Value)))
            .Where(group => group.Content is not null)
            .ToArray();
    }

    /// <summary>
    /// Scans all entries in registration order and takes the first mode that is not
    /// DefaultGroupFirst. If every entry uses DefaultGroupFirst, FirstOrDefault yields the enum's
    /// default value.
    /// </summary>
    public NavBarSlotGroupPriorityMode GetSlotGroupPriorityMode(NavBarSlotZone zone)
    {
        if (!_slots.TryGetValue(zone, out var zoneSlots))
        {
            return NavBarSlotGroupPriorityMode.DefaultGroupFirst;
        }

        return zoneSlots.Values
            .SelectMany(groupSlots => groupSlots)
            .OrderBy(entry => entry.Sequence)
            .Select(entry => entry.GroupPriorityMode)
            .FirstOrDefault(mode => mode != NavBarSlotGroupPriorityMode.DefaultGroupFirst);
    }

    private Dictionary<int, List<SlotEntry>> GetOrCreateZoneSlots(NavBarSlotZone zone)
    {
        if (!_slots.TryGetValue(zone, out var zoneSlots))
        {
            zoneSlots = new Dictionary<int, List<SlotEntry>>();
            _slots[zone] = zoneSlots;
        }

        return zoneSlots;
    }

    private RenderFragment? GetSlotGroupContent(NavBarSlotZone zone, int groupIndex)
    {
        if (!_slots.TryGetValue(zone, out var zoneSlots) || !zoneSlots.TryGetValue(groupIndex, out var groupSlots))
        {
            return null;
        }

        return ComposeGroupContent(groupSlots);
    }

    /// <summary>
    /// Highest non-null priority, or null when none is set; for example, priorities 3, null and 7
    /// give 7.
    /// </summary>
    private static int? GetGroupPriority(IEnumerable<SlotEntry> groupSlots)
    {
        var priorities = groupSlots
            .Where(entry => entry.GroupPriority.HasValue)
            .Select(entry => entry.GroupPriority!.Value)
            .ToArray();
        return priorities.Length == 0 ? null : priorities.Max();
    }

    /// <summary>
    /// Skips null content and orders the rest by sequence. A single entry is returned as its own
    /// delegate, so reference comparisons upstream still hold. Two or more entries are wrapped in a
    /// new delegate that renders each one in turn, and a new wrapper is built on every call.
    /// </summary>
    private static RenderFragment? ComposeGroupContent(IReadOnlyCollection<SlotEntry> groupSlots)
    {
        var entries = groupSlots
            .Where(entry => entry.Content is not null)
            .OrderBy(entry => entry.Sequence)
            .ToArray();

        if (entries.Length == 0)
        {
            return null;
        }

        if (entries.Length == 1)
        {
            return entries[0].Content;
        }

        return builder =>
        {
            foreach (var entry in entries)
            {
                entry.Content?.Invoke(builder);
            }
        };
    }

    /// <summary>
    /// Mutable record of one registration. The key and sequence are fixed at creation, while the
    /// content and priority settings are overwritten in place by SetSlot.
    /// </summary>
    private sealed class SlotEntry
    {
        public SlotEntry(
            string slotKey,
            RenderFragment? content,
            int? groupPriority,
            NavBarSlotGroupPriorityMode groupPriorityMode,
            long sequence)
        {
            SlotKey = slotKey;
            Content = content;
            GroupPriority = groupPriority;
            GroupPriorityMode = groupPriorityMode;
            Sequence = sequence;
        }

        public string SlotKey { get; }

        public RenderFragment? Content { get; set; }

        public int? GroupPriority { get; set; }

        public NavBarSlotGroupPriorityMode GroupPriorityMode { get; set; }

        public long Sequence { get; }
    }
}
