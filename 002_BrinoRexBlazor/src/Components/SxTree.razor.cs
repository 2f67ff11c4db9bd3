using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using BrinoRex.Blazor.Models;

namespace BrinoRex.Blazor.Components
{
    /// <summary>
    /// Tree view with smooth expand/collapse animations, virtual scrolling, and hierarchical data support.
    /// </summary>
    public class SxTree : SxComponentBase
    {
        // ---- State fields ----
        private SxTreeContext _context = null!;
        private IReadOnlyList<SxTreeVisibleRow> _visibleRows = Array.Empty<SxTreeVisibleRow>();
        /// <summary>
        /// These fields track the last hashed row shape and count. They stay 0 while Virtualize is
        /// off.
        /// </summary>
        private int _virtualRowsFingerprint;
        private int _virtualRowsCount;
        private int _virtualRowsVersion;
        private string? _activeItemId;
        /// <summary>
        /// These fields hold the pending focus target and a counter that changes on every request,
        /// passed to items through the context.
        /// </summary>
        private string? _focusRequestItemId;
        private int _focusRequestVersion;

        // ---- Parameters ----

        /// <summary>
        /// The tree item data structure. Items with <see cref="SxTreeItemData.Children"/> will be rendered with child trees.
        /// </summary>
        [Parameter]
        public IEnumerable<SxTreeItemData>? Items { get; set; }

        /// <summary>
        /// Icon name for the expand state.
        /// </summary>
        [Parameter]
        public string? ExpandIcon { get; set; }

        /// <summary>
        /// Icon name for the collapse state (leaf nodes).
        /// </summary>
        [Parameter]
        public string? CollapseIcon { get; set; }

        /// <summary>
        /// Callback invoked when the expanded state of an item changes.
        /// </summary>
        [Parameter]
        public EventCallback<SxTreeItemData> OnExpandedChange { get; set; }

        /// <summary>
        /// Callback invoked when an item is clicked/selected.
        /// </summary>
        [Parameter]
        public EventCallback<SxTreeItemData> OnSelectedChange { get; set; }

        /// <summary>
        /// Callback invoked when checkbox state changes.
        /// </summary>
        [Parameter]
        public EventCallback<SxTreeItemData> OnCheckedChange { get; set; }

        /// <summary>
        /// Template for inline per-item action content (buttons, badges, etc.). Clicks inside this
        /// template do not trigger selection. Use with <see cref="ItemActionsPlacement"/>.
        /// </summary>
        [Parameter]
        public RenderFragment<SxTreeItemData>? ItemActions { get; set; }

        /// <summary>
        /// Where to place <see cref="ItemActions"/> relative to the item content.
        /// </summary>
        [Parameter]
        public TreeItemActionsPlacement ItemActionsPlacement { get; set; }

        /// <summary>
        /// Template for a per-row context menu. When supplied, each item renders a menu trigger that
        /// opens a <see cref="SxDropdown"/>. Clicks inside the menu do NOT trigger item selection.
        /// </summary>
        [Parameter]
        public RenderFragment<SxTreeItemData>? ItemContextMenu { get; set; }

        /// <summary>
        /// Icon shown on the per-row context menu trigger. Default is "ellipsis-vertical".
        /// </summary>
        [Parameter]
        public string ItemContextMenuIcon { get; set; } = "ellipsis-vertical";

        /// <summary>
        /// Optional callback to provide children for collapsed items when expanded. Useful for lazy loading.
        /// </summary>
        [Parameter]
        public Func<SxTreeItemData, Task<IEnumerable<SxTreeItemData>>>? LazyLoadItems { get; set; }

        /// <summary>
        /// Show checkboxes next to each tree item. Default is false.
        /// </summary>
        [Parameter]
        public bool ShowCheckboxes { get; set; }

        /// <summary>
        /// Enable cascading checkbox state: checking a parent checks all children; unchecking
        /// any child sets parent to indeterminate; checking all children checks parent. If false,
        /// checking a parent only checks the parent without cascading. Default is true.
        /// </summary>
        [Parameter]
        public bool CascadeCheckState { get; set; } = true;

        /// <summary>
        /// Current text used to filter the rendered tree. The tree does not render an input; bind an external search box.
        /// </summary>
        [Parameter]
        public string? FilterText { get; set; }

        /// <summary>
        /// Callback invoked when <see cref="FilterText"/> changes through two-way binding helpers.
        /// </summary>
        [Parameter]
        public EventCallback<string?> FilterTextChanged { get; set; }

        /// <summary>
        /// Custom predicate used to decide if an item matches the current filter. Child items remain visible
        /// while they match or when a descendant matches, keeping ancestors available.
        /// </summary>
        [Parameter]
        public Func<SxTreeItemData, string?, bool>? FilterPredicate { get; set; }

        /// <summary>
        /// Keep ancestors expanded while a filter is active so matching descendants are visible. Default is true.
        /// </summary>
        [Parameter]
        public bool ExpandFilteredBranches { get; set; } = true;

        /// <summary>
        /// Windows the visible tree rows through Blazor virtualization so large trees render only the rows near the viewport.
        /// </summary>
        [Parameter]
        public bool Virtualize { get; set; }

        /// <summary>
        /// Estimated row height used by <see cref="Virtualize"/>. Default is 38px.
        /// </summary>
        [Parameter]
        public float VirtualItemSize { get; set; } = 38;

        /// <summary>
        /// Number of virtual rows rendered above and below the visible viewport when <see cref="Virtualize"/> is enabled.
        /// </summary>
        [Parameter]
        public int OverscanCount { get; set; } = 8;

        /// <summary>
        /// Accessible label used for the tree element. Falls back to the agent label, then the Title.
        /// </summary>
        [Parameter]
        public string? AriaLabel { get; set; }

        /// <summary>
        /// Per-level indentation width for tree items. Overrides <c>--sx-tree-indent</c>.
        /// </summary>
        [Parameter]
        public string? IndentWidth { get; set; }

        /// <summary>Indicates whether rows use uniform or progressive indentation.</summary>
        [Parameter]
        public TreeIndentMode IndentMode { get; set; }

        /// <summary>Whether vertical connector rails should be rendered between branch levels.</summary>
        [Parameter]
        public bool ShowGuideLines { get; set; }

        /// <summary>Whether the hover/selected row boundary line should be rendered.</summary>
        [Parameter]
        public bool ShowHorizontalLines { get; set; } = true;

        /// <summary>Resolves the visible tree-level accessible label.</summary>
        private string? EffectiveAriaLabel => AriaLabel ?? AgentLabel ?? Title;

        private void RefreshContext()
        {
            // A new context is built on every call. It captures _activeItemId and the focus
            // request fields by value, so it must run after any of them change.
            _context = new SxTreeContext(
                IndentMode,
                ShowGuideLines,
                ShowHorizontalLines,
                level: 0,
                ExpandIcon,
                CollapseIcon,
                EventCallback.Factory.Create<SxTreeItemData>(this, NotifyExpandedChangeAsync),
                OnSelectedChange,
                OnCheckedChange,
                ItemActions,
                ItemActionsPlacement,
                ItemContextMenu,
                ItemContextMenuIcon,
                LazyLoadItems,
                IsItemVisible,
                HasFilter,
                ExpandFilteredBranches,
                ShowCheckboxes,
                CascadeCheckState,
                Virtualize,
                !Virtualize,
                _activeItemId,
                _focusRequestItemId,
                _focusRequestVersion,
                MoveFocusAsync,
                ActivateItemAsync);
        }

        private ValueTask<ItemsProviderResult<SxTreeVisibleRow>> ProvideRowsAsync(ItemsProviderRequest request)
        {
            var total = _visibleRows.Count;
            var start = Math.Clamp(request.StartIndex, 0, total);
            // start is clamped to total, so total - start is never negative. For example, with 100
            // rows, StartIndex 95 and Count 10, this returns 5 rows and reports a total of 100.
            var count = request.Count <= 0 ? 0 : Math.Min(request.Count, total - start);
            return ValueTask.FromResult(new ItemsProviderResult<SxTreeVisibleRow>(
                _visibleRows.Skip(start).Take(count).ToArray(),
                total));
        }

        private SxTreeContext CreateVirtualRowContext(int level)
        {
            return new SxTreeContext(
                IndentMode,
                ShowGuideLines,
                ShowHorizontalLines,
                level,
                ExpandIcon,
                CollapseIcon,
                EventCallback.Factory.Create<SxTreeItemData>(this, NotifyExpandedChangeAsync),
                OnSelectedChange,
                OnCheckedChange,
                ItemActions,
                ItemActionsPlacement,
                ItemContextMenu,
                ItemContextMenuIcon,
                LazyLoadItems,
                IsItemVisible,
                HasFilter,
                ExpandFilteredBranches,
                ShowCheckboxes,
                CascadeCheckState,
                isVirtualized: true,
                renderChildren: false,
                _activeItemId,
                _focusRequestItemId,
                _focusRequestVersion,
                MoveFocusAsync,
                ActivateItemAsync);
        }

        private IReadOnlyList<SxTreeVisibleRow> FlattenVisibleRows(IEnumerable<SxTreeItemData> roots)
        {
            var rows = new List<SxTreeVisibleRow>();
            // Roots are filtered the same way as in the non-virtual rendering path, so both modes
            // show the same top-level items.
            foreach (var item in roots.Where(IsItemVisible))
            {
                FlattenVisibleRows(item, 0, rows);
            }

            return rows;
        }

        private void FlattenVisibleRows(SxTreeItemData item, int level, List<SxTreeVisibleRow> rows)
        {
            rows.Add(new SxTreeVisibleRow(item, level));
            if (!ShouldRenderChildren(item))
            {
                return;
            }

            foreach (var child in item.Children.Where(IsItemVisible))
            {
                FlattenVisibleRows(child, level + 1, rows);
            }
        }

        private bool ShouldRenderChildren(SxTreeItemData item)
        {
            // Items that can only lazy-load and have no children loaded yet never add child rows.
            // While a filter is active and ExpandFilteredBranches is true, collapsed branches are
            // flattened as if they were expanded.
            return item.Children.Count > 0 && (item.IsExpanded || (HasFilter && ExpandFilteredBranches));
        }

        /// <summary>
        /// A filter made only of whitespace counts as no filter, so every item is visible.
        /// </summary>
        private bool HasFilter => !string.IsNullOrWhiteSpace(FilterText);

        private bool IsItemVisible(SxTreeItemData item)
        {
            if (!HasFilter)
            {
                return true;
            }

            // An item stays visible when it matches or any descendant matches, whether or not the
            // branch is expanded. The check walks the whole subtree on each call.
            return MatchesFilter(item) || item.Children.Any(IsItemVisible);
        }

        private bool MatchesFilter(SxTreeItemData item)
        {
            var filter = FilterText;
            if (string.IsNullOrWhiteSpace(filter))
            {
                return true;
            }

            if (FilterPredicate is not null)
            {
                // The predicate receives the filter text as the caller typed it, without trimming.
                return FilterPredicate(item, filter);
            }

            // The default match is a case-insensitive ordinal substring test on Text. The filter
            // is not trimmed, so leading or trailing spaces must match literally.
            return item.Text.Contains(filter!, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Represents a single tree node.
        /// </summary>
        public class SxTreeItemData
        {
            /// <summary>Unique identifier for the item. Defaults to a new GUID.</summary>
            public string Id { get; set; } = Guid.NewGuid().ToString();

            /// <summary>Text to display for the item.</summary>
            public string Text { get; set; } = "";

            /// <summary>Optional icon name to display (e.g. "folder", "file").</summary>
            public string? Icon { get; set; }

            /// <summary>Whether this item is expanded (children are visible).</summary>
            public bool IsExpanded { get; set; }

            /// <summary>Whether this item is selected.</summary>
            public bool IsSelected { get; set; }

            /// <summary>Whether this item is disabled and not clickable.</summary>
            public bool Disabled { get; set; }

            /// <summary>Checked state of this item; null means indeterminate.</summary>
            public bool? IsChecked { get; set; } = false;

            /// <summary>Whether children are currently being loaded (lazy load).</summary>
            public bool IsLoadingChildren { get; set; }

            /// <summary>Whether this item can load its children on expansion (lazy load).</summary>
            public bool CanLoadChildren { get; set; }

            /// <summary>Child items. Leave empty for leaf nodes.</summary>
            public List<SxTreeItemData> Children { get; set; } = new();

            /// <summary>Whether this item has children or can load children.</summary>
            public bool HasChildren => Children.Any() || CanLoadChildren;

            /// <summary>Additional HTML attributes to splat onto the item element.</summary>
            public IReadOnlyDictionary<string, object>? Attributes { get; set; }

            /// <summary>Arbitrary user data attached to this item.</summary>
            public object? Data { get; set; }
        }

        /// <summary>
        /// Level is 0 for roots and increases by one for each nesting step. It is used only by the
        /// virtualized path.
        /// </summary>
        private sealed record SxTreeVisibleRow(SxTreeItemData Item, int Level);

        // ---- Rendering ----

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "id", Id);
            builder.AddAttribute(2, "class", CombineClass("sx-tree"));
            builder.AddAttribute(3, "style", TreeStyle());
            builder.AddAttribute(4, "title", Title);
            builder.AddAttribute(5, "role", "tree");
            builder.AddAttribute(6, "aria-label", EffectiveAriaLabel);
            // Splatted attributes come after the fixed ones, so an entry with the same name, such
            // as class or role, replaces the value set above.
            builder.AddMultipleAttributes(7, AdditionalAttributes);
            builder.AddAttribute(8, "brinorex-blazor");
            builder.OpenComponent<CascadingValue<SxTreeContext>>(9);
            builder.AddComponentParameter(10, "Value", _context);
            // IsFixed is false so that a new _context from RefreshContext reaches the subscribed
            // items, including changes to the active item and focus requests.
            builder.AddComponentParameter(11, "IsFixed", false);
            builder.AddComponentParameter(12, "ChildContent", (RenderFragment)(content =>
            {
                // An empty row list takes the non-virtual path below, which renders no items, so
                // Virtualize is never created with zero rows.
                if (Virtualize && _visibleRows.Count > 0)
                {
                    content.OpenComponent<Microsoft.AspNetCore.Components.Web.Virtualization.Virtualize<SxTreeVisibleRow>>(13);
                    content.AddComponentParameter(14, "ItemsProvider", (ItemsProviderDelegate<SxTreeVisibleRow>)ProvideRowsAsync);
                    content.AddComponentParameter(15, "ItemSize", VirtualItemSize);
                    content.AddComponentParameter(16, "OverscanCount", OverscanCount);
                    content.AddComponentParameter(17, "ItemContent", (RenderFragment<SxTreeVisibleRow>)(row => rowBuilder =>
                    {
                        rowBuilder.OpenComponent<CascadingValue<SxTreeContext>>(18);
                        // Flattened rows lose their nesting, so each row gets its own context that
                        // carries its depth. renderChildrenRecursively is false there because
                        // children appear as separate rows.
                        rowBuilder.AddComponentParameter(19, "Value", CreateVirtualRowContext(row.Level));
                        rowBuilder.AddComponentParameter(20, "IsFixed", true);
                        rowBuilder.AddComponentParameter(21, "ChildContent", (RenderFragment)(itemBuilder =>
                        {
                            itemBuilder.OpenComponent<SxTreeItem>(22);
                            itemBuilder.AddComponentParameter(23, "Item", row.Item);
                            itemBuilder.SetKey(row.Item.Id);
                            itemBuilder.CloseComponent();
                        }));
                        rowBuilder.CloseComponent();
                    }));
                    content.AddComponentParameter(24, "Placeholder", (RenderFragment<PlaceholderContext>)(_ => placeholderBuilder =>
                    {
                        placeholderBuilder.AddMarkupContent(25, "<div class=\"sx-tree-item-wrapper sx-tree-item-wrapper--placeholder\" brinorex-blazor></div>");
                    }));
                    // Changing the key makes Blazor discard and recreate the Virtualize component,
                    // so it asks ProvideRowsAsync for rows again. Without this, an expand,
                    // collapse or filter change would keep showing the rows it fetched before.
                    content.SetKey(_virtualRowsVersion);
                    content.CloseComponent();
                    return;
                }

                if (Items is not null)
                {
                    foreach (var item in Items.Where(IsItemVisible))
                    {
                        content.OpenComponent<SxTreeItem>(26);
                        content.AddComponentParameter(27, "Item", item);
                        // Keys on sibling root items must be unique. Blazor throws if two roots
                        // share an Id.
                        content.SetKey(item.Id);
                        content.CloseComponent();
                    }
                }
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        protected override void OnParametersSet()
        {
            // Order matters: the active item is chosen from the fresh rows, the version hashes
            // those rows, and the context captures the resulting _activeItemId.
            _visibleRows = Items is null
                ? Array.Empty<SxTreeVisibleRow>()
                : FlattenVisibleRows(Items);
            EnsureActiveItem();
            UpdateVirtualRowsVersion();
            RefreshContext();
        }

        private void EnsureActiveItem()
        {
            if (_visibleRows.Count == 0)
            {
                _activeItemId = null;
                return;
            }

            // The active item is kept while it is still visible and enabled, so re-rendering does
            // not reset keyboard position.
            if (!string.IsNullOrEmpty(_activeItemId)
                && _visibleRows.Any(row => row.Item.Id == _activeItemId && !row.Item.Disabled))
            {
                return;
            }

            // Falls back to the first selected enabled row, then to the first enabled row. If
            // every row is disabled, the active item becomes null.
            _activeItemId = _visibleRows.FirstOrDefault(row => row.Item.IsSelected && !row.Item.Disabled)?.Item.Id
                ?? _visibleRows.FirstOrDefault(row => !row.Item.Disabled)?.Item.Id;
        }

        private async Task NotifyExpandedChangeAsync(SxTreeItemData item)
        {
            // The expand toggle has already changed the item, so rows are rebuilt before the
            // parent's OnExpandedChange runs and sees the new state.
            _visibleRows = Items is null
                ? Array.Empty<SxTreeVisibleRow>()
                : FlattenVisibleRows(Items);
            EnsureActiveItem();
            UpdateVirtualRowsVersion();
            RefreshContext();
            await OnExpandedChange.InvokeAsync(item);
            await InvokeAsync(StateHasChanged);
        }

        private Task ActivateItemAsync(SxTreeItemData item)
        {
            if (item.Disabled)
            {
                return Task.CompletedTask;
            }

            _activeItemId = item.Id;
            RefreshContext();
            return InvokeAsync(StateHasChanged);
        }

        private Task MoveFocusAsync(SxTreeItemData item, string key)
        {
            if (_visibleRows.Count == 0)
            {
                return Task.CompletedTask;
            }

            // If the event's item is not among the visible rows, navigation continues from the
            // active item. If neither is found, the index stays -1: ArrowDown then goes to the
            // first enabled row, and ArrowUp does nothing.
            var currentIndex = FindVisibleIndex(item.Id);
            if (currentIndex < 0)
            {
                currentIndex = FindVisibleIndex(_activeItemId);
            }

            var nextIndex = key switch
            {
                "ArrowDown" => FindNextFocusableIndex(currentIndex, 1),
                "ArrowUp" => FindNextFocusableIndex(currentIndex, -1),
                "Home" => FindNextFocusableIndex(-1, 1),
                "End" => FindNextFocusableIndex(_visibleRows.Count, -1),
                "ArrowLeft" => FindParentIndex(item),
                "ArrowRight" => FindNextFocusableIndex(currentIndex, 1),
                _ => currentIndex
            };

            if (nextIndex < 0 || nextIndex >= _visibleRows.Count)
            {
                return Task.CompletedTask;
            }

            var nextItem = _visibleRows[nextIndex].Item;
            // A disabled parent reached through ArrowLeft is not focused, and the call does
            // nothing.
            if (nextItem.Disabled)
            {
                return Task.CompletedTask;
            }

            _activeItemId = nextItem.Id;
            _focusRequestItemId = nextItem.Id;
            // The version changes even when the same item is requested twice in a row. This lets a
            // repeated focus request on one id be told apart from the previous one.
            _focusRequestVersion++;
            RefreshContext();
            return InvokeAsync(StateHasChanged);
        }

        private int FindNextFocusableIndex(int startIndex, int direction)
        {
            for (var index = startIndex + direction; index >= 0 && index < _visibleRows.Count; index += direction)
            {
                if (!_visibleRows[index].Item.Disabled)
                {
                    return index;
                }
            }

            // When no enabled row exists in that direction, the start index is kept if it is a
            // real row, so focus stays put. Otherwise -1 tells the caller to do nothing.
            return startIndex >= 0 && startIndex < _visibleRows.Count ? startIndex : -1;
        }

        private int FindParentIndex(SxTreeItemData item)
        {
            if (Items is null)
            {
                return -1;
            }

            // The parent is searched in the full tree, not just the visible rows. If the parent is
            // a root-less item, is filtered out or is collapsed away, the result is -1 and
            // ArrowLeft does nothing.
            var parent = FindParent(Items, item.Id);
            return parent is null ? -1 : FindVisibleIndex(parent.Id);
        }

        private int FindVisibleIndex(string? itemId)
        {
            if (string.IsNullOrEmpty(itemId))
            {
                return -1;
            }

            for (var index = 0; index < _visibleRows.Count; index++)
            {
                if (_visibleRows[index].Item.Id == itemId)
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// Depth-first search that returns the first parent holding a child with that id. With
        /// duplicate ids, later parents are never reached.
        /// </summary>
        private static SxTreeItemData? FindParent(IEnumerable<SxTreeItemData> items, string childId)
        {
            foreach (var item in items)
            {
                if (item.Children.Any(child => child.Id == childId))
                {
                    return item;
                }

                var nestedParent = FindParent(item.Children, childId);
                if (nestedParent is not null)
                {
                    return nestedParent;
                }
            }

            return null;
        }

        /// <summary>
        /// Bumps _virtualRowsVersion only when the visible row shape changes: ids, levels,
        /// expanded, selected and disabled flags, and child counts. Changes to Text, Icon or
        /// IsChecked alone do not recreate the virtualized list. When virtualization is off, the
        /// stored fingerprint and count are reset but the version is not, so turning it back on
        /// bumps the version.
        /// </summary>
        private void UpdateVirtualRowsVersion()
        {
            if (!Virtualize)
            {
                _virtualRowsCount = 0;
                _virtualRowsFingerprint = 0;
                return;
            }

            var hash = new HashCode();
            foreach (var row in _visibleRows)
            {
                hash.Add(row.Item.Id, StringComparer.Ordinal);
                hash.Add(row.Level);
                hash.Add(row.Item.IsExpanded);
                hash.Add(row.Item.IsSelected);
                hash.Add(row.Item.Disabled);
                hash.Add(row.Item.Children.Count);
            }

            var fingerprint = hash.ToHashCode();
            // The row count is compared as well as the hash, so a hash collision between two lists
            // of different lengths still counts as a change.
            if (fingerprint == _virtualRowsFingerprint && _visibleRows.Count == _virtualRowsCount)
            {
                return;
            }

            _virtualRowsFingerprint = fingerprint;
            _virtualRowsCount = _visibleRows.Count;
            _virtualRowsVersion++;
        }

        /// <summary>
        /// Resolves the tree style: the <c>--sx-tree-indent</c> custom property when
        /// <see cref="IndentWidth"/> is set.
        /// </summary>
        private string TreeStyle()
        {
            var extra = "";
            // IndentWidth is inserted as given. For example, "24px" produces "--sx-tree-indent:
            // 24px;".
            if (!string.IsNullOrEmpty(IndentWidth))
                extra += "--sx-tree-indent: " + IndentWidth + ";";
            return CombineStyle(extra);
        }
    }
}
