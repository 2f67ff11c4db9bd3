/*
 * Renders one tree node and its visible children, building each level by hand with
 * RenderTreeBuilder and nesting further SxTreeItem instances. Tree-wide settings and callbacks
 * arrive as a cascading SxTreeContext. Each item copies that context with Level raised by one and
 * cascades the copy to its children, so depth comes from nesting alone. Clicks, keys, the chevron
 * and the checkbox change the item data and then notify the context's callbacks, or the item's own
 * EventCallback parameters when no context cascades. After rendering, an item registers an agent
 * affordance once and takes browser focus when the context carries a new focus request for its id.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.AI.Abstractions;
using BrinoRex.Blazor.Models;
using BrinoRex.Core;
using System.Globalization;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Hierarchical tree item that supports expandable nodes and nested trees.
/// </summary>
[SxAgentInteractive("Tree item")]
public class SxTreeItem : SxComponentBase, IDisposable
{
    /// <summary>
    /// Bare attribute added to each element this component builds; the literal markup spans for the
    /// guide lines spell the same name inline, so a rename must be made in both places.
    /// </summary>
    private const string ScopeAttribute = "brinorex-blazor";

    /// <summary>
    /// Context passed down to child items, rebuilt in OnParametersSet with Level plus one; it stays
    /// unchanged (null at first) while no context cascades in.
    /// </summary>
    private SxTreeContext? _childContext;
    private ElementReference _itemRef;
    /// <summary>
    /// Last FocusRequestVersion this item acted on; comparing against it means each focus request
    /// moves focus once rather than on every later render.
    /// </summary>
    private int _observedFocusRequestVersion;

    /// <summary>
    /// The tree item data to render.
    /// </summary>
    [Parameter]
    public SxTree.SxTreeItemData Item { get; set; } = new();

    /// <summary>
    /// Event callback fired when the expanded state changes.
    /// </summary>
    [Parameter]
    public EventCallback<SxTree.SxTreeItemData> OnExpandedChange { get; set; }

    /// <summary>
    /// Event callback fired when the selected state changes.
    /// </summary>
    [Parameter]
    public EventCallback<SxTree.SxTreeItemData> OnSelectedChange { get; set; }

    /// <summary>
    /// Event callback fired when the checked state changes.
    /// </summary>
    [Parameter]
    public EventCallback<SxTree.SxTreeItemData> OnCheckedChange { get; set; }

    /// <summary>
    /// When null, the item stands alone: level 0, no guide lines, no lazy loading, no focus
    /// movement, and events go to its own callback parameters.
    /// </summary>
    [CascadingParameter]
    private SxTreeContext? _context { get; set; }

    [Inject] private IBrinoRexLocalizer L { get; set; } = default!;

    /// <summary>
    /// Zero for a root item; feeds data-level, the one-based aria-level and the flat-mode style
    /// variables.
    /// </summary>
    private int Level => _context?.Level ?? 0;

    private bool IsFlat => _context?.IndentMode == TreeIndentMode.Flat;

    private bool IsVirtualized => _context?.IsVirtualized ?? false;

    private bool CanRenderChildren => _context?.RenderChildren ?? true;

    /// <summary>
    /// Guide lines appear only in Normal indent mode; with no context both conditions fail and this
    /// is false.
    /// </summary>
    private bool ShowLine => (_context?.ShowGuideLines ?? false)
        && _context?.IndentMode == TreeIndentMode.Normal;

    private bool ShowHorizontalLine => _context?.ShowHorizontalLines ?? true;

    /// <summary>
    /// True when children already exist or can be fetched, which needs both the item's own
    /// permission and a loader on the context; when false no chevron icon and no aria-expanded are
    /// rendered.
    /// </summary>
    private bool CanToggle => Item.Children.Any()
        || (Item.CanLoadChildren && _context?.LazyLoadItems != null);

    /// <summary>
    /// While a filter is active and ExpandFilteredBranches is set, branches render open without
    /// touching Item.IsExpanded, so the stored state is kept once the filter clears. The context is
    /// known non-null here because HasFilter was true.
    /// </summary>
    private bool IsExpandedForRender => Item.IsExpanded
        || ((_context?.HasFilter ?? false) && _context.ExpandFilteredBranches);

    /// <summary>
    /// Walks the whole subtree on each render, so a selected item at any depth marks every ancestor
    /// row.
    /// </summary>
    private bool IsSelectedBranch => Item.IsSelected || HasSelectedDescendant(Item);

    /// <summary>
    /// Looks only one level down, unlike IsSelectedBranch: a selected grandchild makes
    /// IsSelectedBranch true but leaves this false.
    /// </summary>
    private bool IsSelectedFrameRoot => IsExpandedForRender
        && Item.Children.Any()
        && (Item.IsSelected || Item.Children.Any(child => child.IsSelected));

    private bool IsItemDisabled => IsDisabled || Item.Disabled;

    /// <summary>
    /// Roving tab stop: once the context names an active item, only that item gets tabindex 0 and
    /// the rest get -1; with no active id every enabled item can be tabbed to.
    /// </summary>
    private bool IsActiveTreeItem => _context is null
        || _context.ActiveItemId is null
        || _context.ActiveItemId == Item.Id;

    private int TreeItemTabIndex => IsItemDisabled || !IsActiveTreeItem ? -1 : 0;

    /// <summary>
    /// Read only when the affordance is registered on first render, so a later text change does not
    /// relabel it.
    /// </summary>
    private string EffectiveAgentLabel => string.IsNullOrWhiteSpace(AgentLabel) ? Item.Text : AgentLabel;

    private string ExpandIconName => _context?.ExpandIcon ?? "caret-down";

    private string CollapseIconName => _context?.CollapseIcon ?? "caret-down";

    /// <summary>
    /// Depends on CollapseIcon alone: with only ExpandIcon set, the single-icon branch keeps the
    /// same icon and only the sx-is-expanded class changes between states.
    /// </summary>
    private bool HasCustomIconPair => !string.IsNullOrEmpty(_context?.CollapseIcon);

    /// <summary>
    /// Sequence numbers are fixed constants per call site that Blazor uses to match frames between
    /// renders; any new frame needs its own unused constant.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", CombineClass("sx-tree-item-wrapper", IsItemDisabled ? "sx-is-disabled" : null, IsFlat ? "sx-tree-item-wrapper--flat" : null, IsVirtualized ? "sx-tree-item-wrapper--virtualized" : null, IsFlat ? "sx-flat-hierarchy-item" : null, IsFlat && Item.IsExpanded && Item.Children.Any() ? "sx-flat-hierarchy-parent" : null, IsFlat && Item.IsSelected ? "sx-flat-hierarchy-item--active" : null, IsSelectedBranch ? "sx-tree-item-wrapper--selected-branch" : null, IsSelectedFrameRoot ? "sx-tree-item-wrapper--selected-frame" : null));
        builder.AddAttribute(3, "style", ItemStyle());
        builder.AddAttribute(4, "title", Title);
        builder.AddAttribute(5, "data-level", Level);
        // A null value makes Blazor leave the attribute out, so data-show-line appears only when
        // guide lines are on.
        builder.AddAttribute(6, "data-show-line", ShowLine ? "true" : null);
        builder.AddAttribute(7, "role", "treeitem");
        builder.AddAttribute(8, "aria-level", Level + 1);
        builder.AddAttribute(9, "aria-selected", Item.IsSelected ? "true" : "false");
        // Left out for leaves that cannot toggle, so they are not exposed as collapsible.
        builder.AddAttribute(10, "aria-expanded", CanToggle ? (IsExpandedForRender ? "true" : "false") : null);
        builder.AddAttribute(11, "aria-disabled", IsItemDisabled ? "true" : null);
        builder.AddAttribute(12, "tabindex", TreeItemTabIndex);
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleSelect));
        builder.AddAttribute(14, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDown));
        // Added after the explicit attributes, so Blazor lets these extra attributes override id,
        // class, role and the others set above.
        builder.AddMultipleAttributes(15, GetWrapperAttributes());
        builder.AddAttribute(16, ScopeAttribute);
        // Captured so OnAfterRenderAsync can focus this wrapper when a focus request names this
        // item.
        builder.AddElementReferenceCapture(17, value => _itemRef = value);

        // Vertical line for the normal IDE-style hierarchy.
        if (ShowLine && Item.IsExpanded && Item.Children.Any())
        {
            builder.AddMarkupContent(18, "<span class=\"sx-tree-item__line-vertical\" aria-hidden=\"true\" brinorex-blazor></span>");
        }

        if (ShowLine && ShowHorizontalLine && Level > 0)
        {
            builder.AddMarkupContent(19, "<span class=\"sx-tree-item__line-horizontal\" aria-hidden=\"true\" brinorex-blazor></span>");
        }

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", CombineClass("sx-tree-item", IsFlat ? "sx-flat-hierarchy-row" : null, Item.IsSelected ? "sx-is-selected" : null, IsFlat && Item.IsSelected ? "sx-flat-hierarchy-row--active" : null));
        builder.AddAttribute(22, ScopeAttribute);

        // Chevron / Expand button
        builder.OpenElement(23, "span");
        // Rendered for every item, empty when CanToggle is false; stopping propagation keeps the
        // wrapper's onclick from also selecting the row.
        builder.AddAttribute(24, "class", $"sx-tree-item__chevron {(IsExpandedForRender ? "sx-is-expanded" : "")} {(HasCustomIconPair ? "sx-has-icon-pair" : "")}");
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleToggle));
        builder.AddEventStopPropagationAttribute(26, "onclick", true);
        builder.AddAttribute(27, ScopeAttribute);
        if (CanToggle)
        {
            if (HasCustomIconPair)
            {
                var iconName = IsExpandedForRender ? ExpandIconName : CollapseIconName;
                builder.OpenComponent<SxIcon>(28);
                builder.AddComponentParameter(29, "Name", iconName);
                builder.AddComponentParameter(30, "Size", IconSize.Size12);
                builder.AddComponentParameter(31, "IconStyle", IconStyle.Regular);
                builder.AddComponentParameter(32, "ColorKey", GetItemColorKey(iconName));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<SxIcon>(33);
                builder.AddComponentParameter(34, "Name", ExpandIconName);
                builder.AddComponentParameter(35, "Size", IconSize.Size12);
                builder.AddComponentParameter(36, "IconStyle", IconStyle.Regular);
                builder.AddComponentParameter(37, "ColorKey", GetItemColorKey(ExpandIconName));
                builder.CloseComponent();
            }
        }
        builder.CloseElement();

        if (_context?.ShowCheckboxes == true)
        {
            // Null means mixed: the input gets the sx-is-mixed class and aria-checked "mixed",
            // while its checked attribute stays false.
            var checkState = GetCheckState(Item);
            builder.OpenElement(38, "input");
            builder.AddAttribute(39, "class", CombineClass("sx-tree-item__checkbox", checkState is null ? "sx-is-mixed" : null));
            builder.AddAttribute(40, "type", "checkbox");
            builder.AddAttribute(41, "checked", checkState == true);
            builder.AddAttribute(42, "aria-label", string.Format(L["Tree.CheckItem"], Item.Text));
            builder.AddAttribute(43, "aria-checked", checkState is null ? "mixed" : checkState == true ? "true" : "false");
            builder.AddAttribute(44, "disabled", IsItemDisabled);
            builder.AddAttribute(45, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleCheckChanged));
            // Stops the click from reaching the wrapper, so ticking the box does not also select
            // the row.
            builder.AddEventStopPropagationAttribute(46, "onclick", true);
            builder.AddAttribute(47, ScopeAttribute);
            builder.CloseElement();
        }

        // A context menu replaces the plain icon; the item icon is then drawn inside the menu
        // trigger instead.
        if (_context?.ItemContextMenu is not null)
        {
            builder.AddContent(48, RenderItemContextMenu());
        }
        else if (!string.IsNullOrEmpty(Item.Icon))
        {
            builder.OpenComponent<SxIcon>(49);
            builder.AddComponentParameter(50, "Name", Item.Icon);
            builder.AddComponentParameter(51, "IconStyle", IconStyle.Regular);
            builder.AddComponentParameter(52, "Class", "sx-tree-item__icon");
            builder.AddComponentParameter(53, "ColorKey", GetItemColorKey(Item.Icon));
            builder.CloseComponent();
        }

        // Start and AfterIcon both render here, before the label; End renders after the label
        // below.
        if (_context?.ItemActions is not null && _context.ItemActionsPlacement is TreeItemActionsPlacement.Start or TreeItemActionsPlacement.AfterIcon)
        {
            builder.AddContent(54, RenderItemActions());
        }

        // Label
        builder.OpenElement(55, "span");
        builder.AddAttribute(56, "class", "sx-tree-item__text");
        builder.AddAttribute(57, ScopeAttribute);
        builder.AddContent(58, Item.Text);
        builder.CloseElement();

        if (_context?.ItemActions is not null && _context.ItemActionsPlacement == TreeItemActionsPlacement.End)
        {
            builder.AddContent(59, RenderItemActions());
        }
        builder.CloseElement();

        // Child items
        if (CanRenderChildren && IsExpandedForRender && Item.Children.Any())
        {
            // IsFixed is false because OnParametersSet builds a new context object each time, and
            // children must pick up the replacement.
            builder.OpenComponent<CascadingValue<SxTreeContext?>>(60);
            builder.AddComponentParameter(61, "Value", _childContext);
            builder.AddComponentParameter(62, "IsFixed", false);
            builder.AddComponentParameter(63, "ChildContent", (RenderFragment)(childBuilder =>
            {
                childBuilder.OpenElement(64, "div");
                childBuilder.AddAttribute(65, "class", CombineClass("sx-tree-item__children", IsFlat ? "sx-flat-hierarchy-children" : null));
                childBuilder.AddAttribute(66, "role", "group");
                // Stops child clicks and keys bubbling to this row, which would select (or move
                // focus from) every ancestor in turn.
                childBuilder.AddEventStopPropagationAttribute(67, "onclick", true);
                childBuilder.AddEventStopPropagationAttribute(108, "onkeydown", true);
                childBuilder.AddAttribute(68, ScopeAttribute);
                // Hidden children are skipped by IsChildVisible. Keying on Id keeps each child
                // component, with its focus version and agent registration, tied to its data when
                // siblings reorder or drop out; ids must be unique among siblings, since duplicate
                // keys make Blazor throw.
                foreach (var child in Item.Children.Where(IsChildVisible))
                {
                    childBuilder.OpenComponent<SxTreeItem>(69);
                    childBuilder.AddComponentParameter(70, "Item", child);
                    childBuilder.SetKey(child.Id);
                    childBuilder.CloseComponent();
                }
                childBuilder.CloseElement();
            }));
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Wraps the context's ItemActions template for this item. AfterIcon gets the after-icon class
    /// and every other placement the end class; clicks inside are stopped so action buttons do not
    /// select the row.
    /// </summary>
    private RenderFragment RenderItemActions() => builder =>
    {
        var placementClass = _context?.ItemActionsPlacement == TreeItemActionsPlacement.AfterIcon
            ? "sx-tree-item__actions--after-icon"
            : "sx-tree-item__actions--end";
        var class_ = CombineClass("sx-tree-item__actions", placementClass);
        builder.OpenElement(71, "span");
        builder.AddAttribute(72, "class", class_);
        builder.AddEventStopPropagationAttribute(73, "onclick", true);
        builder.AddAttribute(74, ScopeAttribute);
        builder.AddContent(75, _context?.ItemActions?.Invoke(Item));
        builder.CloseElement();
    };

    /// <summary>
    /// Hosts a menu button whose trigger shows the item icon, if any, plus a dots icon, and whose
    /// content is the context's ItemContextMenu template. Click and keydown are stopped at the host
    /// so menu use neither selects the row nor runs tree keyboard navigation; a disabled item gets
    /// a non-focusable trigger.
    /// </summary>
    private RenderFragment RenderItemContextMenu() => builder =>
    {
        var disabled = IsItemDisabled;
        builder.OpenElement(76, "span");
        builder.AddAttribute(77, "class", "sx-tree-item__context-host");
        builder.AddEventStopPropagationAttribute(78, "onclick", true);
        builder.AddEventStopPropagationAttribute(79, "onkeydown", true);
        builder.AddAttribute(80, ScopeAttribute);
        builder.OpenComponent<SxMenuButton>(81);
        builder.AddComponentParameter(82, "Placement", MenuPlacement.Bottom);
        builder.AddComponentParameter(83, "Alignment", MenuAlignment.Start);
        builder.AddComponentParameter(84, "Class", "sx-tree-item__context-menu");
        builder.AddComponentParameter(85, "Disabled", disabled);
        builder.AddComponentParameter(86, "StopPropagation", true);
        builder.AddComponentParameter(87, "Trigger", (RenderFragment)(triggerBuilder =>
        {
            var menuIcon = _context?.ItemContextMenuIcon ?? "ellipsis-vertical";
            triggerBuilder.OpenElement(88, "span");
            triggerBuilder.AddAttribute(89, "class", CombineClass("sx-tree-item__context-trigger", string.IsNullOrEmpty(Item.Icon) ? "sx-tree-item__context-trigger--iconless" : null));
            triggerBuilder.AddAttribute(90, "role", "button");
            triggerBuilder.AddAttribute(91, "tabindex", disabled ? "-1" : "0");
            triggerBuilder.AddAttribute(92, "aria-label", string.Format(L["Tree.MoreActions"], Item.Text));
            triggerBuilder.AddAttribute(93, "aria-disabled", disabled ? "true" : null);
            triggerBuilder.AddAttribute(94, ScopeAttribute);
            if (!string.IsNullOrEmpty(Item.Icon))
            {
                triggerBuilder.OpenComponent<SxIcon>(95);
                triggerBuilder.AddComponentParameter(96, "Name", Item.Icon);
                triggerBuilder.AddComponentParameter(97, "IconStyle", IconStyle.Regular);
                triggerBuilder.AddComponentParameter(98, "Class", "sx-tree-item__context-trigger-icon");
                triggerBuilder.AddComponentParameter(99, "ColorKey", GetItemColorKey(Item.Icon));
                triggerBuilder.CloseComponent();
            }
            triggerBuilder.OpenComponent<SxIcon>(100);
            triggerBuilder.AddComponentParameter(101, "Name", menuIcon);
            triggerBuilder.AddComponentParameter(102, "IconStyle", IconStyle.Regular);
            triggerBuilder.AddComponentParameter(103, "Size", IconSize.Size12);
            triggerBuilder.AddComponentParameter(104, "Class", "sx-tree-item__context-trigger-dots");
            triggerBuilder.AddComponentParameter(105, "ColorKey", GetItemColorKey(menuIcon));
            triggerBuilder.CloseComponent();
            triggerBuilder.CloseElement();
        }));
        builder.AddComponentParameter(106, "ChildContent", (RenderFragment)(contentBuilder =>
        {
            contentBuilder.AddContent(107, _context?.ItemContextMenu?.Invoke(Item));
        }));
        builder.CloseComponent();
        builder.CloseElement();
    };

    /// <summary>
    /// In flat mode emits CSS variables describing depth; for example Level 2 gives 3 segments, a
    /// segment block of "33.333%", rail opacity "0.36" and "36%". Invariant culture keeps the
    /// decimal separator a dot under any locale. Virtualized items outside flat mode get only the
    /// level variable, and other items pass an empty string to CombineStyle.
    /// </summary>
    private string ItemStyle()
    {
        var style = "";

        if (_context?.IndentMode == TreeIndentMode.Flat)
        {
            var segments = Level + 1;
            var segmentBlock = string.Create(
                CultureInfo.InvariantCulture,
                $"{100.0 / segments:0.###}%");
            const double railOpacity = 0.36;
            var railOpacityValue = string.Create(CultureInfo.InvariantCulture, $"{railOpacity:0.###}");
            var railOpacityPercent = string.Create(CultureInfo.InvariantCulture, $"{railOpacity * 100:0.#}%");
            style += $"--sx-flat-hierarchy-level: {Level};" +
                     $"--sx-flat-hierarchy-depth: {Level};" +
                     $"--sx-flat-hierarchy-segments: {segments};" +
                     $"--sx-flat-hierarchy-segment-block: {segmentBlock};" +
                     $"--sx-flat-hierarchy-rail-opacity: {railOpacityValue};" +
                     $"--sx-flat-hierarchy-rail-opacity-percent: {railOpacityPercent};";
        }
        else if (IsVirtualized)
        {
            style += string.Create(CultureInfo.InvariantCulture, $"--sx-tree-virtual-level:{Level};");
        }
        return CombineStyle(style);
    }

    private string GetItemColorKey(string iconName)
        => SxIconColorKey.From(Item.Id, Item.Text, iconName);

    /// <summary>
    /// Depth-first search that returns on the first selected descendant found.
    /// </summary>
    private static bool HasSelectedDescendant(SxTree.SxTreeItemData item)
    {
        foreach (var child in item.Children)
        {
            if (child.IsSelected || HasSelectedDescendant(child))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Flips IsExpanded first, then loads children only when expanding an item that has none, a
    /// loader exists and no load is in flight. The loading flag blocks a second concurrent load if
    /// the user toggles again during the await. The finally resets the flag even when the loader
    /// throws; the exception then propagates and no notification is sent. A loader returning
    /// nothing leaves the item empty, so the next expand loads again.
    /// </summary>
    private async Task HandleToggle()
    {
        if (IsItemDisabled)
            return;

        var isExpanded = !Item.IsExpanded;
        Item.IsExpanded = isExpanded;

        if (isExpanded && Item.Children.Count == 0)
        {
            if (_context?.LazyLoadItems is not null && !Item.IsLoadingChildren)
            {
                Item.IsLoadingChildren = true;
                try
                {
                    var children = await _context.LazyLoadItems(Item);
                    Item.Children.AddRange(children);
                }
                finally
                {
                    Item.IsLoadingChildren = false;
                }
            }
        }

        // Notify parent tree
        if (_context is not null)
            await _context.OnExpandedChange.InvokeAsync(Item);
        else
            await OnExpandedChange.InvokeAsync(Item);
    }

    /// <summary>
    /// With a context, ActivateItem runs and completes before OnSelectedChange is raised; without
    /// one only the item's own callback fires.
    /// </summary>
    private async Task HandleSelect()
    {
        if (IsItemDisabled)
            return;

        if (_context is not null)
        {
            if (_context.ActivateItem is not null)
                await _context.ActivateItem(Item);

            await _context.OnSelectedChange.InvokeAsync(Item);
        }
        else
        {
            await OnSelectedChange.InvokeAsync(Item);
        }
    }

    private async Task HandleCheckChanged(ChangeEventArgs e)
    {
        if (IsItemDisabled)
            return;

        // The browser may deliver a bool or a string; a string is parsed, so "True" counts as
        // checked, while null or anything unparsable counts as unchecked.
        var isChecked = e.Value is bool checkedValue
            ? checkedValue
            : bool.TryParse(e.Value?.ToString(), out var parsed) && parsed;

        SetChecked(Item, isChecked);

        if (_context is not null)
            await _context.OnCheckedChange.InvokeAsync(Item);
        else
            await OnCheckedChange.InvokeAsync(Item);
    }

    /// <summary>
    /// Enter and Space select. ArrowRight expands a collapsed item that can toggle and ArrowLeft
    /// collapses an expanded one; otherwise both, like Up, Down, Home and End, go to the context's
    /// MoveFocus. Other keys are ignored, and nothing happens without a MoveFocus handler.
    /// </summary>
    private async Task HandleKeyDown(KeyboardEventArgs e)
    {
        if (IsItemDisabled)
            return;

        switch (e.Key)
        {
            case "Enter":
            case " ":
            case "Spacebar":
                await HandleSelect();
                break;
            case "ArrowRight":
                if (CanToggle && !Item.IsExpanded)
                    await HandleToggle();
                else if (_context?.MoveFocus is not null)
                    await _context.MoveFocus(Item, e.Key);
                break;
            case "ArrowLeft":
                if (CanToggle && Item.IsExpanded)
                    await HandleToggle();
                else if (_context?.MoveFocus is not null)
                    await _context.MoveFocus(Item, e.Key);
                break;
            case "ArrowDown":
            case "ArrowUp":
            case "Home":
            case "End":
                if (_context?.MoveFocus is not null)
                    await _context.MoveFocus(Item, e.Key);
                break;
        }
    }

    /// <summary>
    /// With no visibility predicate every child is shown.
    /// </summary>
    private bool IsChildVisible(SxTree.SxTreeItemData item)
        => _context?.IsItemVisible?.Invoke(item) ?? true;

    /// <summary>
    /// With cascading on, a parent's state is derived from its children and its own IsChecked is
    /// ignored: children true,true give true; true,false give null; a mixed child also gives null,
    /// being neither all true nor all false. Leaves, childless parents and non-cascading trees
    /// return the stored value.
    /// </summary>
    private bool? GetCheckState(SxTree.SxTreeItemData item)
    {
        if (_context?.CascadeCheckState != true || item.Children.Count == 0)
            return item.IsChecked;

        var states = item.Children.Select(GetCheckState).ToArray();
        if (states.All(state => state == true))
            return true;

        if (states.All(state => state == false))
            return false;

        return null;
    }

    /// <summary>
    /// With cascading on, writes the same value through the whole subtree, so the derived parent
    /// state then agrees; otherwise only this item changes.
    /// </summary>
    private void SetChecked(SxTree.SxTreeItemData item, bool isChecked)
    {
        item.IsChecked = isChecked;

        if (_context?.CascadeCheckState == true)
        {
            foreach (var child in item.Children)
                SetChecked(child, isChecked);
        }
    }

    /// <summary>
    /// Starts from a copy of Item.Attributes and lets AdditionalAttributes win per key, compared
    /// ordinally, leaving Item.Attributes unmodified. Returns null when neither source has entries.
    /// </summary>
    private IReadOnlyDictionary<string, object?>? GetWrapperAttributes()
    {
        if (Item.Attributes is null || Item.Attributes.Count == 0)
            return AdditionalAttributes?.ToDictionary(
                attribute => attribute.Key,
                attribute => attribute.Value,
                StringComparer.Ordinal);

        var attributes = new Dictionary<string, object?>(Item.Attributes, StringComparer.Ordinal);
        if (AdditionalAttributes is not null)
            foreach (var attribute in AdditionalAttributes)
                attributes[attribute.Key] = attribute.Value;

        return attributes;
    }

    /// <summary>
    /// The affordance is registered on first render only, and its action goes through InvokeAsync
    /// so HandleSelect runs on the component's dispatcher. The observed version is stored before
    /// awaiting focus, so a render during the await does not focus again.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            TryRegisterAgentAffordance(
                () => new ValueTask(InvokeAsync(HandleSelect)),
                idPrefix: "sx-tree-item",
                label: EffectiveAgentLabel,
                risk: BrinoRexToolRiskLevel.Safe);
        }

        if (_context is not null
            && _context.FocusRequestVersion != _observedFocusRequestVersion
            && _context.FocusRequestItemId == Item.Id)
        {
            _observedFocusRequestVersion = _context.FocusRequestVersion;
            await _itemRef.FocusAsync();
        }
    }

    /// <summary>
    /// Builds a fresh child context on every parameter set, copying each field unchanged except
    /// Level, which grows by one; root settings therefore reach every depth.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (_context is not null)
        {
            _childContext = new SxTreeContext(
                indentMode: _context.IndentMode,
                showGuideLines: _context.ShowGuideLines,
                showHorizontalLines: _context.ShowHorizontalLines,
                level: _context.Level + 1,
                expandIcon: _context.ExpandIcon,
                collapseIcon: _context.CollapseIcon,
                onExpandedChange: _context.OnExpandedChange,
                onSelectedChange: _context.OnSelectedChange,
                onCheckedChange: _context.OnCheckedChange,
                itemActions: _context.ItemActions,
                itemActionsPlacement: _context.ItemActionsPlacement,
                itemContextMenu: _context.ItemContextMenu,
                itemContextMenuIcon: _context.ItemContextMenuIcon,
                lazyLoadItems: _context.LazyLoadItems,
                isItemVisible: _context.IsItemVisible,
                hasFilter: _context.HasFilter,
                expandFilteredBranches: _context.ExpandFilteredBranches,
                showCheckboxes: _context.ShowCheckboxes,
                cascadeCheckState: _context.CascadeCheckState,
                isVirtualized: _context.IsVirtualized,
                renderChildren: _context.RenderChildren,
                activeItemId: _context.ActiveItemId,
                focusRequestItemId: _context.FocusRequestItemId,
                focusRequestVersion: _context.FocusRequestVersion,
                moveFocus: _context.MoveFocus,
                activateItem: _context.ActivateItem
            );
        }
    }

    /// <inheritdoc />
    public void Dispose() => DisposeAgentAffordance();
}
