/*
 * Groups menu items for single or multi selection. Items register and unregister themselves with
 * the group. In single mode, choosing an item first unchecks every other registered single-mode
 * item and then checks the chosen one.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// SxMenuSelectionGroup 组件，菜单单选/多选分组容器。
/// </summary>
public partial class SxMenuSelectionGroup : SxComponentBase
{
    /// <summary>
    /// Holds the registered items in registration order; RegisterItem skips duplicates, so each
    /// item appears at most once.
    /// </summary>
    private readonly List<SxMenuItem> _items = new();

    /// <summary>
    /// 菜单分组容器内容。
    /// </summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// 菜单分组容器选择模式，默认 Single。
    /// </summary>
    [Parameter]
    public SxMenuSelectionMode Mode { get; set; } = SxMenuSelectionMode.Single;

    /// <summary>
    /// 分组无障碍标签。
    /// </summary>
    [Parameter]
    public string? AriaLabel { get; set; }

    /// <summary>
    /// 分组关联的标签元素 ID。
    /// </summary>
    [Parameter]
    public string? AriaLabelledBy { get; set; }

    /// <summary>
    /// Maps the enum's default value to Single, so an unset or default Mode still yields single
    /// selection.
    /// </summary>
    internal SxMenuSelectionMode EffectiveMode => Mode == default
        ? SxMenuSelectionMode.Single
        : Mode;

    internal void RegisterItem(SxMenuItem item)
    {
        if (!_items.Contains(item))
        {
            _items.Add(item);
        }
    }

    internal void UnregisterItem(SxMenuItem item)
    {
        _items.Remove(item);
    }

    internal async Task SelectSingleItemAsync(SxMenuItem selectedItem)
    {
        // Iterates over a snapshot, so the list can change while the awaited calls run without
        // breaking the loop. The Contains check skips items that were removed in the meantime.
        // Items whose own effective mode is not Single are left untouched.
        foreach (var item in _items.ToArray())
        {
            if (!ReferenceEquals(item, selectedItem)
                && _items.Contains(item)
                && item.EffectiveSelectionModeForGroup == SxMenuSelectionMode.Single)
            {
                await item.SetCheckedFromSelectionGroupAsync(false);
            }
        }

        // The chosen item is checked only if it is still registered and in single mode; otherwise
        // nothing is checked.
        if (_items.Contains(selectedItem)
            && selectedItem.EffectiveSelectionModeForGroup == SxMenuSelectionMode.Single)
        {
            await selectedItem.SetCheckedFromSelectionGroupAsync(true);
        }
    }
}
