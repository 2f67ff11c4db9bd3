/*
 * Drives an icon gallery view from a fixed catalog of vendors, categories and a per-category pool
 * of icon names. Each selection or search handler stores its new value and then calls
 * UpdateFilters, which rebuilds the filtered list and requests a re-render. The filtering reads
 * only the category and the search text, and GetIconRows slices its result into rows of six for
 * display. CopyIconName sends one icon name to the browser clipboard through JS interop.
 */
using Microsoft.AspNetCore.Components;
using BrinoRex.Core;
using Microsoft.JSInterop;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// 图标库演示仪
/// </summary>
public partial class SxIconGallery : ComponentBase
{
    private string _searchText = "";
    private string _selectedSet = "fa";
    private IconStyle _selectedStyle = IconStyle.Regular;
    /// <summary>
    /// Starts as null; a null or empty value means every category is pooled rather than one.
    /// </summary>
    private string _selectedCategory = null!;
    /// <summary>
    /// Stays empty until OnInitialized runs UpdateFilters, and is replaced wholesale on every later
    /// filter change.
    /// </summary>
    private List<string> _filteredIcons = new();

    [Inject]
    private IBrinoRexLocalizer L { get; set; } = null!;

    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// Set defaults to "fa" when the fourth argument is omitted.
    /// </summary>
    private record Vendor(string Id, string Name, string Icon, string Set = "fa");
    private record Category(string Id, string LocalizationKey, string Icon);

    private List<Vendor> _vendors = new()
    {
        new("fa",    "Font Awesome 7", "flag", "fa"),
        new("bi",    "Bootstrap Icons", "bootstrap", "bi"),
        new("lucide", "Lucide (SVG)", "home", "lucide")
    };

    private List<Category> _categories = new()
    {
        new("arrows",        "IconGallery.Arrows",           "arrow-right"),
        new("brand",         "IconGallery.Brand",            "brands fa-github"),
        new("commerce",      "IconGallery.Commerce",         "cart-shopping"),
        new("communication", "IconGallery.Communication",    "comment"),
        new("design",        "IconGallery.Design",           "pen-nib"),
        new("files",         "IconGallery.Files",            "file"),
        new("media",         "IconGallery.Media",            "play"),
        new("status",        "IconGallery.Status",           "circle-info"),
        new("users",         "IconGallery.Users",            "users"),
        new("system",        "IconGallery.SystemSettings",   "gear")
    };

    /// <summary>
    /// Keys must match the Category Ids, or that category yields an empty list; brand entries carry
    /// the "brands fa-" prefix inside the name itself.
    /// </summary>
    private Dictionary<string, List<string>> _iconPool = new()
    {
        { "arrows", new() { "arrow-up", "arrow-down", "arrow-left", "arrow-right", "chevron-up", "chevron-down", "chevron-left", "chevron-right", "angles-up", "angles-down", "rotate", "arrows-rotate", "arrow-trend-up", "arrow-trend-down" } },
        { "brand",  new() { "brands fa-github", "brands fa-microsoft", "brands fa-apple", "brands fa-google", "brands fa-facebook", "brands fa-twitter", "brands fa-linkedin", "brands fa-weixin", "brands fa-alipay" } },
        { "commerce", new() { "cart-shopping", "bag-shopping", "credit-card", "money-bill", "coins", "wallet", "store", "shop", "tag", "barcode", "qrcode" } },
        { "communication", new() { "comment", "comments", "envelope", "phone", "at", "paper-plane", "share-nodes", "bullhorn", "bell" } },
        { "design", new() { "pen-nib", "pen", "palette", "eye-dropper", "swatchbook", "layer-group", "crop", "vector-polygon", "bezier-curve" } },
        { "files", new() { "file", "file-lines", "file-pdf", "file-excel", "file-word", "folder", "folder-open", "folder-tree", "clipboard", "copy" } },
        { "media", new() { "play", "pause", "stop", "forward", "backward", "music", "video", "image", "camera", "microphone", "headphones" } },
        { "status", new() { "circle-info", "circle-check", "circle-exclamation", "circle-xmark", "triangle-exclamation", "shield-halved", "lock", "unlock", "check", "xmark" } },
        { "users", new() { "user", "users", "user-plus", "user-group", "id-badge", "address-book", "user-tie", "user-gear" } },
        { "system", new() { "gear", "gears", "house", "bars", "ellipsis", "magnifying-glass", "trash", "power-off", "database", "code", "terminal", "server" } }
    };

    private List<List<string>> GetIconRows()
    {
        var rows = new List<List<string>>();
        // Steps by six so each row holds up to six icons, e.g. 14 icons give i = 0, 6, 12 and rows
        // of 6, 6 and 2; an empty list gives no rows.
        for (int i = 0; i < _filteredIcons.Count; i += 6)
        {
            rows.Add(_filteredIcons.Skip(i).Take(6).ToList());
        }
        return rows;
    }

    private void HandleSearch(string val)
    {
        // Every handler follows this pattern: store the value, then recompute so the view never
        // shows a stale list.
        _searchText = val;
        UpdateFilters();
    }

    protected override void OnInitialized()
    {
        UpdateFilters();
    }

    private void SelectSet(string setId)
    {
        _selectedSet = setId;
        UpdateFilters();
    }

    private void SelectStyle(IconStyle style)
    {
        _selectedStyle = style;
        UpdateFilters();
    }

    private void SelectCategory(string catId)
    {
        _selectedCategory = catId;
        UpdateFilters();
    }

    private void UpdateFilters()
    {
        var baseList = new List<string>();

        // 1. 根据分类选择基础数据池
        if (!string.IsNullOrEmpty(_selectedCategory))
        {
            // An unknown category id leaves baseList empty instead of throwing.
            if (_iconPool.TryGetValue(_selectedCategory, out var catIcons))
            {
                baseList.AddRange(catIcons);
            }
        }
        else
        {
            // 全选：收集所有分类并去重
            foreach (var icons in _iconPool.Values)
            {
                baseList.AddRange(icons);
            }
        }

        // 2. 搜索过滤
        if (!string.IsNullOrEmpty(_searchText))
        {
            // Case-insensitive substring match, so "ARROW" keeps "arrow-up" and "arrows-rotate".
            baseList = baseList.Where(i => i.Contains(_searchText, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        // Distinct keeps the first occurrence of each name in its original order, so the category
        // order is preserved.
        _filteredIcons = baseList.Distinct().ToList();
        // Requests a re-render; it also runs from OnInitialized, where the first render follows
        // anyway.
        StateHasChanged();
    }
    /// <summary>
    /// Counts every pool entry regardless of filters and without removing duplicates; the current
    /// pool sums to 103.
    /// </summary>
    private int GetTotalCount() => _iconPool.Values.Sum(v => v.Count);

    private async Task CopyIconName(string icon)
    {
        // Calls the browser's Clipboard API with the raw icon name; any rejection from the browser
        // propagates to the caller as an exception.
        await JS.InvokeVoidAsync("navigator.clipboard.writeText", icon);
    }
}
