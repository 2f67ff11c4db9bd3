/*
 * Renders a dropdown whose panel shows a hierarchy of items and supports either one selected id or
 * a set of ids, with two-way binding through the Changed callbacks. The trigger button toggles
 * Open. When the component is open and enabled, the panel renders each root item through the
 * recursive RenderNode, which nests children only for ids held in the expanded set. That set is
 * state local to the component. OnParametersSet seeds it from items flagged Expanded, and each
 * node's expander button flips it. Clicks on an option go through SelectNode. The trigger's text
 * and icon are found by walking the whole tree with Flatten and matching ids ordinally, so the
 * match is case-sensitive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Models;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components;

public class SxTreeSelect : SxComponentBase
{
    [Parameter] public string? Label { get; set; }
    [Parameter] public string? Placeholder { get; set; }
    [Parameter] public string? AriaLabel { get; set; }
    [Parameter] public IReadOnlyList<SxTreeSelectItem>? Items { get; set; }
    [Parameter] public string? SelectedId { get; set; }
    [Parameter] public EventCallback<string> SelectedIdChanged { get; set; }
    [Parameter] public IReadOnlyList<string>? SelectedIds { get; set; }
    [Parameter] public EventCallback<IReadOnlyList<string>> SelectedIdsChanged { get; set; }
    [Parameter] public bool Multiple { get; set; }
    [Parameter] public bool Open { get; set; }
    [Parameter] public EventCallback<bool> OpenChanged { get; set; }
    /// <summary>
    /// Applies only in single-selection mode. Multiple mode returns from SelectNode before this
    /// flag is read, so the panel stays open there.
    /// </summary>
    [Parameter] public bool CloseOnSelect { get; set; } = true;

    [Inject] private IBrinoRexLocalizer L { get; set; } = default!;

    /// <summary>
    /// A unique id for each instance, built from a GUID in "N" format, which is 32 hex digits with
    /// no dashes. The label's "for" attribute and the trigger button's "id" both use it, which
    /// links the two elements.
    /// </summary>
    private readonly string _triggerId = $"sx-tree-select-{Guid.NewGuid():N}";
    /// <summary>
    /// Ids of nodes whose children are currently shown. Comparison is ordinal, so "Root" and "root"
    /// are different nodes.
    /// </summary>
    private readonly HashSet<string> _expandedIds = new(StringComparer.Ordinal);
    private IReadOnlyList<SxTreeSelectItem> EffectiveItems => Items ?? Array.Empty<SxTreeSelectItem>();
    private string EffectiveAriaLabel => AriaLabel ?? Label ?? L["TreeSelect.Label"];
    /// <summary>
    /// Builds a new set from SelectedIds on every access. Adding to or removing from the returned
    /// set never changes the parameter itself.
    /// </summary>
    private HashSet<string> SelectedSet => (SelectedIds ?? Array.Empty<string>()).ToHashSet(StringComparer.Ordinal);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", GetRootClass());
        builder.AddAttribute(3, "style", CombineStyle());
        builder.AddAttribute(4, "title", Title);
        builder.AddMultipleAttributes(5, AdditionalAttributes);
        builder.AddAttribute(6, "brinorex-blazor");

        if (!string.IsNullOrWhiteSpace(Label))
        {
            builder.OpenElement(7, "label");
            builder.AddAttribute(8, "class", "sx-tree-select__label");
            builder.AddAttribute(9, "for", _triggerId);
            builder.AddAttribute(10, "brinorex-blazor");
            builder.AddContent(11, Label);
            builder.CloseElement();
        }

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "sx-tree-select__anchor");
        builder.AddAttribute(14, "brinorex-blazor");

        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "id", _triggerId);
        builder.AddAttribute(17, "type", "button");
        builder.AddAttribute(18, "class", "sx-tree-select__trigger");
        builder.AddAttribute(19, "aria-haspopup", "tree");
        builder.AddAttribute(20, "aria-expanded", Open ? "true" : "false");
        builder.AddAttribute(21, "disabled", IsDisabled);
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleOpen));
        builder.AddAttribute(23, "brinorex-blazor");

        builder.OpenElement(24, "span");
        builder.AddAttribute(25, "class", "sx-tree-select__value");
        builder.AddAttribute(26, "brinorex-blazor");
        // The selected item is only ever found in single mode. In multiple mode no value icon is
        // shown.
        var singleSelected = GetSingleSelectedItem();
        if (singleSelected is { Icon: { Length: > 0 } val })
        {
            builder.OpenComponent<SxIcon>(27);
            builder.AddComponentParameter(28, "Name", val);
            builder.AddComponentParameter(29, "Class", "sx-tree-select__value-icon");
            builder.AddComponentParameter(30, "ColorKey", SxIconColorKey.From(singleSelected.Text, val));
            builder.CloseComponent();
        }
        builder.OpenElement(31, "span");
        builder.AddAttribute(32, "class", "sx-tree-select__value-text");
        builder.AddAttribute(33, "brinorex-blazor");
        builder.AddContent(34, GetValueText());
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<SxIcon>(36);
        builder.AddComponentParameter(37, "Name", "chevron-down");
        builder.AddComponentParameter(38, "ColorKey", SxIconColorKey.From(Label, Placeholder, "tree-select"));
        builder.CloseComponent();
        builder.CloseElement();

        // The panel is left out of the tree entirely while the component is closed or disabled. A
        // disabled component that has Open set to true still shows no items.
        if (Open && !IsDisabled)
        {
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "sx-tree-select__panel");
            builder.AddAttribute(41, "role", "tree");
            builder.AddAttribute(42, "aria-label", EffectiveAriaLabel);
            builder.AddAttribute(43, "brinorex-blazor");
            foreach (var item in EffectiveItems)
            {
                builder.AddContent(44, RenderNode(item, 0));
            }
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// This method only adds ids. Nodes the user has expanded stay expanded across parameter
    /// updates. Any item whose Expanded flag is true is added again on each update.
    /// </summary>
    protected override void OnParametersSet()
    {
        foreach (var item in Flatten(EffectiveItems).Where(item => item.Expanded))
        {
            _expandedIds.Add(item.Id);
        }
    }

    private string GetRootClass() => CombineClass("sx-tree-select", Open ? "sx-is-open" : null, IsDisabled ? "sx-is-disabled" : null);

    /// <summary>
    /// Flips Open locally, then reports the new value, so the trigger responds even when the parent
    /// does not bind OpenChanged.
    /// </summary>
    private async Task ToggleOpen()
    {
        if (IsDisabled)
            return;

        Open = !Open;
        await OpenChanged.InvokeAsync(Open);
    }

    /// <summary>
    /// Each level adds 1 to the CSS variable used for indentation. A grandchild of a root item gets
    /// "--sx-tree-select-level:2;".
    /// </summary>
    private RenderFragment RenderNode(SxTreeSelectItem item, int level) => builder =>
    {
        var hasChildren = item.Children.Count > 0;

        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "sx-tree-select__node");
        builder.AddAttribute(47, "style", $"--sx-tree-select-level:{level};");
        builder.AddAttribute(48, "brinorex-blazor");

        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", GetNodeRowClass(item));
        builder.AddAttribute(51, "role", "treeitem");
        builder.AddAttribute(52, "aria-selected", IsSelected(item) ? "true" : "false");
        // Leaf rows pass null here, and Blazor then omits the attribute. Only rows that have
        // children announce an expanded state.
        builder.AddAttribute(53, "aria-expanded", hasChildren ? (IsExpanded(item) ? "true" : "false") : null);
        builder.AddAttribute(54, "brinorex-blazor");

        if (hasChildren)
        {
            builder.OpenElement(55, "button");
            builder.AddAttribute(56, "type", "button");
            builder.AddAttribute(57, "class", "sx-tree-select__expand");
            builder.AddAttribute(58, "aria-label", L["TreeSelect.Toggle"]);
            builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleExpanded(item)));
            builder.AddAttribute(60, "disabled", IsDisabled);
            builder.AddAttribute(61, "brinorex-blazor");
            builder.OpenComponent<SxIcon>(62);
            builder.AddComponentParameter(63, "Name", "caret-down");
            builder.AddComponentParameter(64, "Class", IsExpanded(item) ? "sx-is-expanded" : null);
            builder.AddComponentParameter(65, "ColorKey", SxIconColorKey.From(item.Text, "expand"));
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            // Leaf rows get an empty span in the expander's slot. This gives them the same element
            // structure as rows that have children.
            builder.AddMarkupContent(66, "<span class=\"sx-tree-select__expand-placeholder\" brinorex-blazor></span>");
        }

        builder.OpenElement(67, "button");
        builder.AddAttribute(68, "type", "button");
        builder.AddAttribute(69, "class", "sx-tree-select__option");
        builder.AddAttribute(70, "disabled", IsDisabled || item.Disabled);
        builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectNode(item)));
        builder.AddAttribute(72, "brinorex-blazor");

        if (Multiple)
        {
            builder.OpenComponent<SxIcon>(73);
            builder.AddComponentParameter(74, "Name", IsSelected(item) ? "square-check" : "square");
            builder.AddComponentParameter(75, "IconStyle", IsSelected(item) ? IconStyle.Solid : IconStyle.Regular);
            builder.AddComponentParameter(76, "Class", "sx-tree-select__check");
            builder.AddComponentParameter(77, "ColorKey", SxIconColorKey.From(item.Text, "check"));
            builder.CloseComponent();
        }

        if (!string.IsNullOrWhiteSpace(item.Icon))
        {
            builder.OpenComponent<SxIcon>(78);
            builder.AddComponentParameter(79, "Name", item.Icon);
            builder.AddComponentParameter(80, "Class", "sx-tree-select__icon");
            builder.AddComponentParameter(81, "ColorKey", SxIconColorKey.From(item.Text, item.Icon));
            builder.CloseComponent();
        }

        builder.OpenElement(82, "span");
        builder.AddAttribute(83, "class", "sx-tree-select__text");
        builder.AddAttribute(84, "brinorex-blazor");
        builder.AddContent(85, item.Text);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // Children of a collapsed node are not rendered at all. Their descendants are skipped even
        // if those descendants' own ids are in the expanded set.
        if (hasChildren && IsExpanded(item))
        {
            foreach (var child in item.Children)
            {
                builder.AddContent(86, RenderNode(child, level + 1));
            }
        }

        builder.CloseElement();
    };

    /// <summary>
    /// HashSet.Add returns false when the id is already present. That case removes the id instead,
    /// so one click expands and the next collapses.
    /// </summary>
    private async Task ToggleExpanded(SxTreeSelectItem item)
    {
        if (!_expandedIds.Add(item.Id))
            _expandedIds.Remove(item.Id);

        await Task.CompletedTask;
    }

    /// <summary>
    /// Disabled items are rejected here as well as through the button's disabled attribute.
    /// </summary>
    private async Task SelectNode(SxTreeSelectItem item)
    {
        if (IsDisabled || item.Disabled)
            return;

        if (Multiple)
        {
            // Toggles membership in a fresh copy. For example, with SelectedIds ["a","b"],
            // clicking "b" emits ["a"] and clicking "c" emits a list containing a, b and c.
            // SelectedIds is not assigned, so the new list shows up in rendering only once the
            // parent passes it back.
            var selected = SelectedSet;
            if (!selected.Add(item.Id))
                selected.Remove(item.Id);

            await SelectedIdsChanged.InvokeAsync(selected.ToArray());
            return;
        }

        // Single mode sets SelectedId locally before notifying. Clicking the already selected item
        // selects it again; it never clears the selection.
        SelectedId = item.Id;
        await SelectedIdChanged.InvokeAsync(item.Id);

        // Closing reports false through OpenChanged, the same path a trigger click uses.
        if (CloseOnSelect)
        {
            Open = false;
            await OpenChanged.InvokeAsync(false);
        }
    }

    private bool IsExpanded(SxTreeSelectItem item) => _expandedIds.Contains(item.Id);
    /// <summary>
    /// Multiple mode checks the id set, and single mode compares against SelectedId. A component
    /// switched between modes reads a different parameter.
    /// </summary>
    private bool IsSelected(SxTreeSelectItem item) => Multiple
        ? SelectedSet.Contains(item.Id)
        : string.Equals(SelectedId, item.Id, StringComparison.Ordinal);

    /// <summary>
    /// Drops the null entries. A selected, enabled row gets "sx-tree-select__row sx-is-selected".
    /// </summary>
    private string GetNodeRowClass(SxTreeSelectItem item) => string.Join(" ", new[]
    {
        "sx-tree-select__row",
        IsSelected(item) ? "sx-is-selected" : null,
        item.Disabled ? "sx-is-disabled" : null
    }.Where(value => !string.IsNullOrWhiteSpace(value)));

    /// <summary>
    /// Texts are joined in tree order, not in the order they were selected. If A has child B and
    /// "B" and "A" are both selected, the result is "A, B". Ids that match no item are ignored, and
    /// no match at all falls back to the placeholder.
    /// </summary>
    private string GetValueText()
    {
        var items = Flatten(EffectiveItems).ToArray();
        if (Multiple)
        {
            var selectedTexts = items
                .Where(item => SelectedSet.Contains(item.Id))
                .Select(item => item.Text)
                .ToArray();

            return selectedTexts.Length == 0 ? PlaceholderText : string.Join(", ", selectedTexts);
        }

        // Returns the first item in depth-first order whose id matches. If ids repeat, the
        // earliest node wins.
        return items.FirstOrDefault(item => string.Equals(item.Id, SelectedId, StringComparison.Ordinal))?.Text ?? PlaceholderText;
    }

    private SxTreeSelectItem? GetSingleSelectedItem() => Multiple
        ? null
        : Flatten(EffectiveItems).FirstOrDefault(item => string.Equals(item.Id, SelectedId, StringComparison.Ordinal));

    private string PlaceholderText => Placeholder ?? L["TreeSelect.Placeholder"];

    /// <summary>
    /// Walks the tree depth-first with each parent before its children. A root A with children B
    /// (which holds C) and D yields A, B, C, D.
    /// </summary>
    private static IEnumerable<SxTreeSelectItem> Flatten(IEnumerable<SxTreeSelectItem> items)
    {
        foreach (var item in items)
        {
            yield return item;
            foreach (var child in Flatten(item.Children))
                yield return child;
        }
    }
}
