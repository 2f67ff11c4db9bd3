/*
 * Bundles tree display settings, item callbacks, filter flags and focus state into one object.
 * Every value is set once in the constructor and exposed through get-only properties, so a
 * different setting needs a new instance. Only the first nine constructor arguments are required.
 */
using Microsoft.AspNetCore.Components;
using BrinoRex.Blazor.Models;

namespace BrinoRex.Blazor.Components;

public sealed class SxTreeContext
{
    /// <summary>
    /// Optional defaults: placement AfterIcon, context menu icon "ellipsis-vertical", and
    /// filtered-branch expansion, check cascading and child rendering on; everything else is false,
    /// null or zero.
    /// </summary>
    public SxTreeContext(
        TreeIndentMode indentMode,
        bool showGuideLines,
        bool showHorizontalLines,
        int level,
        string? expandIcon,
        string? collapseIcon,
        EventCallback<SxTree.SxTreeItemData> onExpandedChange,
        EventCallback<SxTree.SxTreeItemData> onSelectedChange,
        EventCallback<SxTree.SxTreeItemData> onCheckedChange,
        RenderFragment<SxTree.SxTreeItemData>? itemActions = null,
        TreeItemActionsPlacement itemActionsPlacement = TreeItemActionsPlacement.AfterIcon,
        RenderFragment<SxTree.SxTreeItemData>? itemContextMenu = null,
        string? itemContextMenuIcon = "ellipsis-vertical",
        System.Func<SxTree.SxTreeItemData, System.Threading.Tasks.Task<System.Collections.Generic.IEnumerable<SxTree.SxTreeItemData>>>? lazyLoadItems = null,
        System.Func<SxTree.SxTreeItemData, bool>? isItemVisible = null,
        bool hasFilter = false,
        bool expandFilteredBranches = true,
        bool showCheckboxes = false,
        bool cascadeCheckState = true,
        bool isVirtualized = false,
        bool renderChildren = true,
        string? activeItemId = null,
        string? focusRequestItemId = null,
        int focusRequestVersion = 0,
        System.Func<SxTree.SxTreeItemData, string, System.Threading.Tasks.Task>? moveFocus = null,
        System.Func<SxTree.SxTreeItemData, System.Threading.Tasks.Task>? activateItem = null)
    {
        IndentMode = indentMode;
        ShowGuideLines = showGuideLines;
        ShowHorizontalLines = showHorizontalLines;
        // Level is stored without a range check, so a negative value passes through unchanged.
        Level = level;
        ExpandIcon = expandIcon;
        CollapseIcon = collapseIcon;
        // EventCallback is a struct, so these three are never null; one left at its default simply
        // has no delegate to invoke.
        OnExpandedChange = onExpandedChange;
        OnSelectedChange = onSelectedChange;
        OnCheckedChange = onCheckedChange;
        ItemActions = itemActions;
        ItemActionsPlacement = itemActionsPlacement;
        ItemContextMenu = itemContextMenu;
        // The icon default applies only when the argument is omitted; passing null explicitly
        // stores null.
        ItemContextMenuIcon = itemContextMenuIcon;
        // The loader takes an item and returns a task yielding a sequence of items; it stays null
        // when not supplied.
        LazyLoadItems = lazyLoadItems;
        // The visibility predicate and HasFilter are separate inputs, so either can be set without
        // the other.
        IsItemVisible = isItemVisible;
        HasFilter = hasFilter;
        ExpandFilteredBranches = expandFilteredBranches;
        ShowCheckboxes = showCheckboxes;
        CascadeCheckState = cascadeCheckState;
        IsVirtualized = isVirtualized;
        RenderChildren = renderChildren;
        ActiveItemId = activeItemId;
        // The focus request id and its version number are stored as a pair; neither is checked
        // against the other.
        FocusRequestItemId = focusRequestItemId;
        FocusRequestVersion = focusRequestVersion;
        // MoveFocus takes an item and a string and returns a task; like ActivateItem, it is null
        // when the caller gives none, so users must check before invoking.
        MoveFocus = moveFocus;
        ActivateItem = activateItem;
    }

    public TreeIndentMode IndentMode { get; }
    public bool ShowGuideLines { get; }
    public bool ShowHorizontalLines { get; }
    public int Level { get; }
    public string? ExpandIcon { get; }
    public string? CollapseIcon { get; }
    public EventCallback<SxTree.SxTreeItemData> OnExpandedChange { get; }
    public EventCallback<SxTree.SxTreeItemData> OnSelectedChange { get; }
    public EventCallback<SxTree.SxTreeItemData> OnCheckedChange { get; }
    public RenderFragment<SxTree.SxTreeItemData>? ItemActions { get; }
    public TreeItemActionsPlacement ItemActionsPlacement { get; }
    public RenderFragment<SxTree.SxTreeItemData>? ItemContextMenu { get; }
    public string? ItemContextMenuIcon { get; }
    public System.Func<SxTree.SxTreeItemData, System.Threading.Tasks.Task<System.Collections.Generic.IEnumerable<SxTree.SxTreeItemData>>>? LazyLoadItems { get; }
    public System.Func<SxTree.SxTreeItemData, bool>? IsItemVisible { get; }
    public bool HasFilter { get; }
    public bool ExpandFilteredBranches { get; }
    public bool ShowCheckboxes { get; }
    public bool CascadeCheckState { get; }
    public bool IsVirtualized { get; }
    public bool RenderChildren { get; }
    public string? ActiveItemId { get; }
    public string? FocusRequestItemId { get; }
    public int FocusRequestVersion { get; }
    public System.Func<SxTree.SxTreeItemData, string, System.Threading.Tasks.Task>? MoveFocus { get; }
    public System.Func<SxTree.SxTreeItemData, System.Threading.Tasks.Task>? ActivateItem { get; }
}
