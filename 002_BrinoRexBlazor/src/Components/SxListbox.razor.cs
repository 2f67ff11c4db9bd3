/*
 * Generic list box that renders Items as clickable option rows inside a labelled container with
 * the ARIA listbox role. The rows are either all written directly or produced through Blazor's
 * Virtualize component. Single mode compares rows with Value by default equality and reports
 * changes through ValueChanged. Multiple mode toggles rows in a copy of SelectedOptions and
 * reports the new list through SelectedOptionsChanged. RenderOption builds every row in both
 * modes, using OptionTemplate when given, or else an icon or a check-box glyph followed by label
 * text. Clicking a row runs SelectOption, which changes nothing when the list box is disabled or
 * read-only.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// SxListbox 列表框组件
/// </summary>
public class SxListbox<TValue> : SxComponentBase
{
    /// <summary>
    /// 列表项数据
    /// </summary>
    [Parameter]
    public IEnumerable<TValue>? Items { get; set; }

    /// <summary>
    /// 标签文本
    /// </summary>
    [Parameter]
    public string? Label { get; set; }

    /// <summary>
    /// 当前选中值（单选）
    /// </summary>
    [Parameter]
    public TValue? Value { get; set; }

    /// <summary>
    /// 值变化回调（单选）
    /// </summary>
    [Parameter]
    public EventCallback<TValue?> ValueChanged { get; set; }

    /// <summary>
    /// 当前选中值列表（多选）
    /// </summary>
    [Parameter]
    public IEnumerable<TValue>? SelectedOptions { get; set; }

    /// <summary>
    /// 选中值变化回调（多选）
    /// </summary>
    [Parameter]
    public EventCallback<IEnumerable<TValue>?> SelectedOptionsChanged { get; set; }

    /// <summary>
    /// 是否多选
    /// </summary>
    [Parameter]
    public bool Multiple { get; set; }

    /// <summary>
    /// 自定义模板
    /// </summary>
    [Parameter]
    public RenderFragment<TValue>? OptionTemplate { get; set; }

    /// <summary>
    /// 标签文本选择器
    /// </summary>
    [Parameter]
    public Func<TValue, string>? LabelSelector { get; set; }

    /// <summary>
    /// 图标选择器
    /// </summary>
    [Parameter]
    public Func<TValue, string?>? IconSelector { get; set; }

    /// <summary>
    /// 是否启用虚拟化
    /// </summary>
    [Parameter]
    public bool Virtualize { get; set; }

    /// <summary>
    /// 虚拟化项高度
    /// </summary>
    [Parameter]
    public float VirtualItemSize { get; set; } = 40f;

    /// <summary>
    /// 虚拟化过扫描数量
    /// </summary>
    [Parameter]
    public int VirtualOverscanCount { get; set; } = 5;

    /// <summary>
    /// Appearance 变体
    /// </summary>
    [Parameter]
    public SxInputAppearance Appearance { get; set; }

    /// <summary>
    /// 自动聚焦
    /// </summary>
    [Parameter]
    public bool Autofocus { get; set; }

    /// <summary>
    /// ARIA 标签
    /// </summary>
    [Parameter]
    public string? AriaLabel { get; set; }

    /// <summary>
    /// 是否只读
    /// </summary>
    [Parameter]
    public bool ReadOnly { get; set; }

    /// <summary>
    /// 是否必填
    /// </summary>
    [Parameter]
    public bool Required { get; set; }

    /// <summary>
    /// 高度
    /// </summary>
    [Parameter]
    public string? Height { get; set; }

    /// <summary>
    /// 宽度
    /// </summary>
    [Parameter]
    public string? Width { get; set; }

    /// <summary>获取项的显示标签</summary>
    private string GetLabel(TValue item) => LabelSelector?.Invoke(item) ?? item?.ToString() ?? "";

    /// <summary>
    /// 获取列表项集合
    /// </summary>
    private ICollection<TValue> GetItemsCollection()
    {
        // A null Items renders as the empty state.
        if (Items == null) return Array.Empty<TValue>();
        // An existing ICollection is used as is, because Virtualize takes its Items as an
        // ICollection and Count is read without enumerating.
        if (Items is ICollection<TValue> c) return c;
        // Other sequences are materialized once per render, so the count and the rows come from
        // the same snapshot.
        return Items.ToArray();
    }

    /// <summary>
    /// Helper method to render a single option - used by both virtualized and non-virtualized modes.
    /// </summary>
    private RenderFragment RenderOption(TValue opt) => __builder2 =>
    {
        // The class and aria-selected both come from IsSelected, so they always agree for a row.
        __builder2.OpenElement(36, "div");
        __builder2.AddAttribute(37, "class", $"sx-listbox-item {(IsSelected(opt) ? "sx-is-selected" : "")}");
        __builder2.AddAttribute(38, "role", "option");
        __builder2.AddAttribute(39, "aria-selected", IsSelected(opt) ? "true" : "false");
        // Creating the callback with this component as receiver makes Blazor re-render this
        // component after SelectOption completes.
        __builder2.AddAttribute(40, "onclick", EventCallback.Factory.Create(this, () => SelectOption(opt)));

        // A template replaces all default row content, including the icon and the text span.
        if (OptionTemplate != null)
        {
            __builder2.AddContent(41, OptionTemplate(opt));
        }
        else
        {
            // 图标 - Word 列表样式
            var itemIcon = GetIcon(opt);
            // An icon row cascades the Monochrome context when the row is selected and a null
            // context otherwise.
            if (!string.IsNullOrEmpty(itemIcon))
            {
                __builder2.OpenComponent<SxIconColorScope>(42);
                __builder2.AddAttribute(43, "Context", GetSelectedIconColorfulContext(opt));
                __builder2.AddAttribute(44, "ChildContent", (RenderFragment)(__builder3 =>
                {
                    __builder3.OpenComponent<SxIcon>(45);
                    __builder3.AddAttribute(46, "Name", itemIcon);
                    __builder3.AddAttribute(47, "Class", GetItemIconClass(opt));
                    __builder3.AddAttribute(48, "ColorKey", GetItemColorKey(opt, itemIcon));
                    __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();
            }
            else
            {
                // Without an icon, a check-box glyph shows state: "square-check" in the Solid
                // style when selected, "square" in the Regular style when not. Its color key
                // always uses "checked" as the icon name.
                __builder2.OpenComponent<SxIconColorScope>(49);
                __builder2.AddAttribute(50, "Context", SxIconColorfulContext.Monochrome);
                __builder2.AddAttribute(51, "ChildContent", (RenderFragment)(__builder3 =>
                {
                    __builder3.OpenComponent<SxIcon>(52);
                    __builder3.AddAttribute(53, "Name", IsSelected(opt) ? "square-check" : "square");
                    __builder3.AddAttribute(54, "IconStyle", IsSelected(opt) ? IconStyle.Solid : IconStyle.Regular);
                    __builder3.AddAttribute(55, "Class", "sx-listbox-item-check" + (IsSelected(opt) ? " sx-is-active" : ""));
                    __builder3.AddAttribute(56, "ColorKey", GetItemColorKey(opt, "checked"));
                    __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();
            }

            // The label text follows the icon in both branches, taken from LabelSelector, else
            // from ToString, else an empty string.
            __builder2.OpenElement(57, "span");
            __builder2.AddAttribute(58, "class", "sx-listbox-item-text");
            __builder2.AddContent(59, GetLabel(opt));
            __builder2.CloseElement();
        }

        __builder2.CloseElement(); // .sx-listbox-item
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Items are resolved once, and the same collection drives the empty check, virtualization
        // and the plain loop.
        var items = GetItemsCollection();

        // .sx-listbox-group - 列表框整体容器
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", GetGroupClass());
        builder.AddAttribute(3, "style", GetWrapperStyle());
        builder.AddAttribute(4, "title", Title);
        builder.AddMultipleAttributes(5, AdditionalAttributes);

        // 标签
        if (!string.IsNullOrEmpty(Label))
        {
            builder.OpenElement(7, "label");
            builder.AddAttribute(8, "class", "sx-listbox-label");
            builder.AddAttribute(9, "for", Id);
            builder.AddContent(11, Label);
            builder.CloseElement();
        }

        // .sx-listbox-container - 滚动容器
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "sx-listbox-container");
        // A disabled list box gets tabindex -1, which takes it out of the tab order. Otherwise an
        // unset TabIndex becomes its type's default value.
        builder.AddAttribute(14, "tabindex", IsDisabled ? -1 : TabIndex.GetValueOrDefault());
        builder.AddAttribute(15, "accesskey", AccessKey);
        builder.AddAttribute(16, "autofocus", Autofocus);
        builder.AddAttribute(17, "role", "listbox");
        builder.AddAttribute(18, "aria-label", AriaLabel);
        // These ARIA attributes are null unless their flag is true, so Blazor omits them rather
        // than writing "false".
        builder.AddAttribute(19, "aria-multiselectable", Multiple ? "true" : null);
        builder.AddAttribute(20, "aria-disabled", IsDisabled ? "true" : null);
        builder.AddAttribute(21, "aria-readonly", ReadOnly ? "true" : null);
        builder.AddAttribute(22, "aria-required", Required ? "true" : null);

        // .sx-listbox-list - 实际列表项包装
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", GetListClass());
        builder.AddAttribute(26, "role", "presentation");

        // An empty collection shows a fixed empty-state div in place of rows, whether or not
        // virtualization is on.
        if (items.Count == 0)
        {
            // 空状态
            builder.AddMarkupContent(28, "<div class=\"sx-listbox-empty\">无数据</div>");
        }
        else if (Virtualize)
        {
            // Virtualize renders only the rows near the viewport. ItemSize is its row-height
            // estimate in pixels, and OverscanCount is the number of extra rows it renders beyond
            // the visible ones.
            builder.OpenComponent<Virtualize<TValue>>(29);
            builder.AddAttribute(30, "Items", items);
            builder.AddAttribute(31, "ItemSize", VirtualItemSize);
            builder.AddAttribute(32, "OverscanCount", VirtualOverscanCount);
            // Virtualize calls this per visible item, reusing the same row builder as the plain
            // mode.
            builder.AddAttribute(33, "ChildContent", (RenderFragment<TValue>)(opt => RenderOption(opt)));
            builder.CloseComponent();
        }
        else
        {
            // 普通模式 - 直接渲染
            foreach (TValue opt in items)
            {
                // Every row is added under the same sequence number with no key, so the diff
                // matches rows by their position across renders.
                builder.AddContent(35, RenderOption(opt));
            }
        }

        builder.CloseElement(); // .sx-listbox-list
        builder.CloseElement(); // .sx-listbox-container
        builder.CloseElement(); // .sx-listbox-group
    }

    /// <summary>
    /// 获取图标（使用 IconSelector）
    /// </summary>
    private string? GetIcon(TValue item)
    {
        // A null, empty or whitespace-only selector result counts as no icon, which sends the row
        // to the check-box branch.
        var customIcon = IconSelector?.Invoke(item);
        if (!string.IsNullOrWhiteSpace(customIcon))
        {
            return customIcon;
        }

        return null;
    }

    private string GetItemColorKey(TValue item, string? iconName)
    {
        // The key combines the row's display label, the item and the icon name.
        return SxIconColorKey.From(GetLabel(item), item, iconName);
    }

    private SxIconColorfulContext? GetSelectedIconColorfulContext(TValue item)
    {
        return IsSelected(item) ? SxIconColorfulContext.Monochrome : null;
    }

    /// <summary>
    /// 获取项图标样式
    /// </summary>
    private string GetItemIconClass(TValue item)
    {
        return CombineClass(
            "sx-listbox-item-icon",
            IsSelected(item) ? "sx-is-selected" : null
        );
    }

    /// <summary>
    /// 获取外层容器样式
    /// </summary>
    private string GetGroupClass()
    {
        // The appearance class is the enum member name lowercased after "sx-listbox--".
        return CombineClass(
            "sx-listbox-group",
            Multiple ? "sx-is-multiple" : null,
            IsDisabled ? "sx-is-disabled" : null,
            "sx-listbox--" + Appearance.ToString().ToLower()
        );
    }

    /// <summary>
    /// 获取内部列表容器样式
    /// </summary>
    private string GetListClass()
    {
        return CombineClass(
            "sx-listbox-list",
            Virtualize ? "sx-is-virtualized" : null
        );
    }

    /// <summary>
    /// 获取包装容器样式（含宽度高度）
    /// </summary>
    private string GetWrapperStyle()
    {
        // Width and Height become CSS custom properties placed before Style, e.g. Width "300px"
        // gives "--sx-listbox-width: 300px".
        return CombineStyle(
            !string.IsNullOrEmpty(Width) ? "--sx-listbox-width: " + Width : null,
            !string.IsNullOrEmpty(Height) ? "--sx-listbox-height: " + Height : null,
            Style
        );
    }

    /// <summary>
    /// 判断是否选中
    /// </summary>
    private bool IsSelected(TValue item)
    {
        // Multiple mode checks membership with LINQ Contains on SelectedOptions, and a null list
        // selects nothing. Single mode uses the default equality comparer, so a null Value matches
        // a null item.
        if (Multiple)
        {
            return SelectedOptions?.Contains(item) == true;
        }
        return EqualityComparer<TValue>.Default.Equals(Value, item);
    }

    /// <summary>
    /// 选择选项
    /// </summary>
    private async Task SelectOption(TValue item)
    {
        // Clicks are ignored while the list box is disabled or read-only, with no callback raised.
        if (IsDisabled || ReadOnly) return;

        if (Multiple)
        {
            // The selection is copied into a new list, so the caller's collection is never
            // mutated. Remove takes out only the first equal entry.
            var currentSelection = SelectedOptions?.ToList() ?? new List<TValue>();
            if (currentSelection.Contains(item))
            {
                currentSelection.Remove(item);
            }
            else
            {
                currentSelection.Add(item);
            }
            // The new list is assigned locally before the callback, so this component's next
            // render shows it even if the parent does not pass it back. A parent re-render still
            // replaces it with the parent's value.
            SelectedOptions = currentSelection;
            await SelectedOptionsChanged.InvokeAsync(SelectedOptions);
        }
        else
        {
            // Single mode does not toggle: clicking the selected row again keeps it selected and
            // still raises ValueChanged.
            Value = item;
            await ValueChanged.InvokeAsync(Value);
        }
    }
}
