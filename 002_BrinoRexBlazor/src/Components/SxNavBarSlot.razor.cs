using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Declaratively contributes arbitrary content to NavBar leading, center, or trailing zones.
/// </summary>
public class SxNavBarSlot : ComponentBase, IDisposable
{
    /// <summary>
    /// The key is random per instance, so each slot registers and clears only its own entry in the
    /// notifier.
    /// </summary>
    private readonly string _slotKey = $"slot-{Guid.NewGuid():N}";
    private RenderFragment? _wrapper;
    private object? _lastContentKey;
    private int? _lastGroupIndex;
    private int? _lastGroupPriority;
    private NavBarSlotGroupPriorityMode _lastGroupPriorityMode;
    private NavBarSlotZone? _registeredZone;
    private int _registeredGroupIndex;
    private bool _registered;

    [CascadingParameter]
    private SxNavBarSlotNotifier? Notifier { get; set; }

    /// <summary>Gets or sets the intended NavBar zone. Leave empty for RenderFragment placement.</summary>
    [Parameter]
    public NavBarSlotZone? Zone { get; set; }

    /// <summary>Gets or sets the rendering conditions within a NavBar shell.</summary>
    [Parameter]
    public NavBarSlotShow Show { get; set; }

    /// <summary>Gets or sets the slot content.</summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>Gets or sets the leading or trailing group index. Zero is immediately adjacent to navigation.</summary>
    [Parameter]
    public int GroupIndex { get; set; }

    /// <summary>Gets or sets the group preparation order. Lower values prepare earlier.</summary>
    [Parameter]
    public int? GroupPriority { get; set; }

    /// <summary>Gets or sets how the snapshots required by cascading group priority are obtained.</summary>
    [Parameter]
    public NavBarSlotGroupPriorityMode GroupPriorityMode { get; set; }

    /// <summary>
    /// Gets or sets a value that changes only when rebuilding the cached wrapper is valid. RenderFragment captures
    /// are intentionally retained across ordinary parameter synchronization so caller-side state stays attached.
    /// </summary>
    [Parameter]
    public object? ContentKey { get; set; }

    private bool IsInShell => Notifier is not null;

    /// <summary>
    /// Inside a shell, a zoned slot renders inline only when Show is Always; otherwise its content
    /// goes through the notifier. Outside a shell, InShell hides the content.
    /// </summary>
    private bool ShouldRenderInline =>
        Zone.HasValue && IsInShell
            ? Show == NavBarSlotShow.Always
            : Show == NavBarSlotShow.Always ||
              Show == NavBarSlotShow.InShell && IsInShell ||
              Show != NavBarSlotShow.InShell && !IsInShell;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (ShouldRenderInline)
        {
            builder.AddContent(0, ChildContent);
        }
    }

    /// <inheritdoc />
    protected override void OnParametersSet()
    {
        if (Zone.HasValue && IsInShell)
        {
            var normalizedGroupIndex = GetEffectiveGroupIndex(Zone.Value);
            // A change of zone or effective group index clears the old registration first, so the
            // content is never left registered in two places.
            if (_registered && (_registeredZone != Zone.Value || _registeredGroupIndex != normalizedGroupIndex))
            {
                ClearRegisteredSlot();
            }

            var registrationChanged = !_registered;
            // A null ContentKey never forces a rebuild, so the wrapper and its captured fragment
            // are kept until the key or the group settings change.
            if (ContentKey is not null && !object.Equals(_lastContentKey, ContentKey))
            {
                _lastContentKey = ContentKey;
                registrationChanged = true;
            }

            if (_lastGroupIndex != normalizedGroupIndex || _lastGroupPriority != GroupPriority ||
                _lastGroupPriorityMode != GroupPriorityMode)
            {
                _lastGroupIndex = normalizedGroupIndex;
                _lastGroupPriority = GroupPriority;
                _lastGroupPriorityMode = GroupPriorityMode;
                registrationChanged = true;
            }

            if (registrationChanged)
            {
                // The wrapper cascades the Notifier again as a fixed value, so nested slots inside
                // the moved content still find the shell.
                _wrapper = builder =>
                {
                    if (Notifier is null)
                    {
                        ChildContent?.Invoke(builder);
                        return;
                    }

                    builder.OpenComponent<CascadingValue<SxNavBarSlotNotifier>>(0);
                    builder.AddAttribute(1, "Value", Notifier);
                    builder.AddAttribute(2, "IsFixed", value: true);
                    builder.AddAttribute(3, "ChildContent", (RenderFragment)(childBuilder =>
                                                                       ChildContent?.Invoke(childBuilder)));
                    builder.CloseComponent();
                };
                // Notifier is not null here because IsInShell was checked above.
                Notifier!.SetSlot(Zone.Value, normalizedGroupIndex, _slotKey, _wrapper, GroupPriority, GroupPriorityMode);
                _registeredZone = Zone.Value;
                _registeredGroupIndex = normalizedGroupIndex;
                _registered = true;
            }

            return;
        }

        // Leaving the shell, or clearing Zone, removes any earlier registration.
        if (_registered)
        {
            ClearRegisteredSlot();
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        ClearRegisteredSlot();
    }

    private int GetEffectiveGroupIndex(NavBarSlotZone zone)
    {
        var usesIndependentGroup = zone is NavBarSlotZone.Left or NavBarSlotZone.Right;
        // Only the left and right zones keep separate groups (the nav bar renders each group as
        // its own island); negative indexes are clamped to 0, and every other zone always uses
        // group 0.
        return usesIndependentGroup ? Math.Max(0, GroupIndex) : 0;
    }

    private void ClearRegisteredSlot()
    {
        if (_registeredZone.HasValue)
        {
            // ClearSlot is safe to call when nothing is registered, and it uses the recorded zone
            // and index, not the current parameters.
            Notifier?.ClearSlot(_registeredZone.Value, _registeredGroupIndex, _slotKey);
        }

        _registered = false;
        _registeredZone = null;
        _registeredGroupIndex = 0;
    }
}
