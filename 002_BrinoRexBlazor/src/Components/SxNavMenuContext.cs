/*
 * Bundles a navigation menu's shared settings and callbacks as read-only properties fixed at
 * construction, so one instance can be handed to the components of the menu.
 */
using Microsoft.AspNetCore.Components;
using BrinoRex.Blazor.Models;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// The last four parameters are optional and default to Truncate, two text lines, Normal indenting
/// and the OneLine layout.
/// </summary>
public sealed class SxNavMenuContext(
    NavigationManager navigationManager,
    bool reNavigate,
    bool collapsed,
    bool disabled,
    bool showIndentLine,
    int treeLevel,
    string filterText,
    EventCallback<SxNavMenuActionArgs> onAction,
    Func<bool, Task> setExpanded,
    NavMenuTextOverflow textOverflow = NavMenuTextOverflow.Truncate,
    int maxTextLines = 2,
    TreeIndentMode indentMode = TreeIndentMode.Normal,
    NavMenuItemLayout itemLayout = NavMenuItemLayout.OneLine)
{
    public NavigationManager NavigationManager { get; } = navigationManager;

    public bool ReNavigate { get; } = reNavigate;

    public bool IsCollapsed { get; } = collapsed;

    public bool IsDisabled { get; } = disabled;

    public bool ShowIndentLine { get; } = showIndentLine;

    /// <summary>
    /// Filled from the treeLevel constructor argument.
    /// </summary>
    public int Level { get; } = treeLevel;

    public string FilterText { get; } = filterText;

    public EventCallback<SxNavMenuActionArgs> OnAction { get; } = onAction;

    /// <summary>
    /// Stored exactly as given; this class only exposes it and never invokes it.
    /// </summary>
    public Func<bool, Task> SetExpanded { get; } = setExpanded;

    public NavMenuTextOverflow TextOverflow { get; } = textOverflow;

    public int MaxTextLines { get; } = maxTextLines;

    public TreeIndentMode IndentMode { get; } = indentMode;

    public NavMenuItemLayout ItemLayout { get; } = itemLayout;
}
