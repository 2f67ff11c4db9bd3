/*
 * Backs a Blazor component that shows a JSON string as a tree of SxJsonNode values, with expand
 * and collapse, search and copy. OnParametersSet re-parses only when the Value text changes, so
 * expansion flags set on the current tree survive parameter updates that carry the same text. The
 * search text in _searchQuery is shared state. ExpandMatches opens the ancestors of hits.
 * IsNodeMatch and HighlightText read the same query without changing the tree. The public expand
 * and collapse methods set IsExpanded on nodes and then call StateHasChanged.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using System.Web;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// 展示日志、请求、大模型调用和生成结果中的 JSON 数据（支持展开折叠、搜索过滤、一键复制）
/// </summary>
public partial class SxJsonViewer : SxComponentBase
{
    /// <summary>
    /// JSON 原始字符串内容
    /// </summary>
    [Parameter]
    public string Value { get; set; } = "";

    /// <summary>
    /// 节点展开时的缩进宽度
    /// </summary>
    [Parameter]
    public string IndentWidth { get; set; } = "1.5rem";

    /// <summary>
    /// 是否默认折叠全部节点（嵌套对象和数组默认折叠）
    /// </summary>
    [Parameter]
    public bool CollapsedByDefault { get; set; }

    /// <summary>
    /// 是否启用顶部搜索过滤框
    /// </summary>
    [Parameter]
    public bool EnableSearch { get; set; } = true;

    /// <summary>
    /// 高亮匹配关键词
    /// </summary>
    [Parameter]
    public string HighlightQuery { get; set; } = "";

    /// <summary>
    /// 是否启用复制操作菜单
    /// </summary>
    [Parameter]
    public bool EnableCopyActions { get; set; } = true;

    /// <summary>
    /// Runtime used only by CopyToClipboard to call the browser clipboard API.
    /// </summary>
    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Text of the last parsed Value. It starts null, so the first parameter set always parses,
    /// even when Value is "".
    /// </summary>
    private string? _lastValue;
    private string _searchQuery = "";
    private SxJsonNode? _rootNode;
    private string _viewingTextValue = "";
    /// <summary>
    /// Id of the row the user last clicked; HandleRowMouseLeave clears it when the pointer leaves
    /// that same row.
    /// </summary>
    private string? _dismissedCopyNodeId;

    /// <summary>
    /// 获取当前解析的根节点
    /// </summary>
    public SxJsonNode? RootNode => _rootNode;

    /// <inheritdoc />
    protected override void OnParametersSet()
    {
        base.OnParametersSet();

        // String equality compares content, so identical text passed again keeps the existing tree
        // and its expansion state.
        if (Value != _lastValue)
        {
            _lastValue = Value;
            if (string.IsNullOrWhiteSpace(Value))
            {
                _rootNode = null;
            }
            else
            {
                // A new parse builds a fresh tree, so all earlier expand or collapse choices are
                // lost.
                _rootNode = SxJsonParser.Parse(Value);
                
                // 如果要求默认折叠，递归折叠所有节点
                if (CollapsedByDefault && _rootNode != null)
                {
                    // CollapsedByDefault is read only right after a new parse; changing it later
                    // with the same Value leaves the tree as it is.
                    CollapseAll(_rootNode);
                }
            }
        }

        // 如果指定了高亮关键词
        if (!string.IsNullOrEmpty(HighlightQuery))
        {
            // A non-empty HighlightQuery replaces any typed search on every parameter set. Unlike
            // HandleSearchChanged, it does not call ExpandMatches, so matching nodes are not
            // opened.
            _searchQuery = HighlightQuery;
        }
    }

    /// <summary>
    /// 递归展开所有节点
    /// </summary>
    public void ExpandAll()
    {
        if (_rootNode != null)
        {
            ExpandAll(_rootNode);
            StateHasChanged();
        }
    }

    /// <summary>
    /// Sets the given node as well as its descendants; recursion depth equals the JSON nesting
    /// depth.
    /// </summary>
    private void ExpandAll(SxJsonNode node)
    {
        node.IsExpanded = true;
        foreach (var child in node.Children)
        {
            ExpandAll(child);
        }
    }

    /// <summary>
    /// 递归折叠所有节点
    /// </summary>
    public void CollapseAll()
    {
        if (_rootNode != null)
        {
            CollapseAll(_rootNode);
            StateHasChanged();
        }
    }

    /// <summary>
    /// Sets the given node itself too, not only its descendants.
    /// </summary>
    private void CollapseAll(SxJsonNode node)
    {
        node.IsExpanded = false;
        foreach (var child in node.Children)
        {
            CollapseAll(child);
        }
    }

    /// <summary>
    /// 编程展开指定节点
    /// </summary>
    public void ExpandNode(SxJsonNode node)
    {
        node.IsExpanded = true;
        StateHasChanged();
    }

    /// <summary>
    /// 编程折叠指定节点
    /// </summary>
    public void CollapseNode(SxJsonNode node)
    {
        node.IsExpanded = false;
        StateHasChanged();
    }

    /// <summary>
    /// 递归展开指定节点下的所有子层级
    /// </summary>
    public void ExpandNodeRecursively(SxJsonNode node)
    {
        ExpandAll(node);
        StateHasChanged();
    }

    /// <summary>
    /// 递归折叠指定节点下的所有子层级
    /// </summary>
    public void CollapseNodeRecursively(SxJsonNode node)
    {
        CollapseAll(node);
        StateHasChanged();
    }

    private void ToggleNode(SxJsonNode node)
    {
        // IsDisabled comes from the base class and blocks manual toggling.
        if (IsDisabled) return;
        node.IsExpanded = !node.IsExpanded;
    }

    private void HandleSearchChanged(string newValue)
    {
        _searchQuery = newValue;
        // Clearing the query expands nothing and collapses nothing, so nodes opened by an earlier
        // search stay open.
        if (!string.IsNullOrEmpty(_searchQuery) && _rootNode != null)
        {
            // 当输入搜索时，自动展开包含匹配项的所有父节点
            ExpandMatches(_rootNode);
        }
        StateHasChanged();
    }

    /// <summary>
    /// Visits children before deciding on the parent and never stops early, so every matching
    /// branch is opened. A node is expanded only for a matching descendant, not for its own match.
    /// Example: query "id" on {"user":{"id":1}}: key id matches, so user and then the root are
    /// expanded.
    /// </summary>
    private bool ExpandMatches(SxJsonNode node)
    {
        bool isSelfMatch = false;
        if (!string.IsNullOrEmpty(_searchQuery))
        {
            // A query of spaces passes the emptiness check but trims to "". Contains("") is true,
            // so every node matches and every node with children is expanded.
            string query = _searchQuery.Trim();
            bool keyMatch = node.Key.Contains(query, StringComparison.OrdinalIgnoreCase);
            bool pathMatch = node.Path.Contains(query, StringComparison.OrdinalIgnoreCase);
            // For strings, DecodedStringValue is consulted only when StringValue is null.
            // IsNodeMatch checks both.
            bool valMatch = (node.Type == SxJsonNodeType.String && (node.StringValue?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? node.DecodedStringValue.Contains(query, StringComparison.OrdinalIgnoreCase))) ||
                            (node.Type == SxJsonNodeType.Number && node.NumberValue.HasValue && node.NumberValue.Value.ToString().Contains(query, StringComparison.OrdinalIgnoreCase)) ||
                            (node.Type == SxJsonNodeType.Boolean && node.BooleanValue.HasValue && node.BooleanValue.Value.ToString().Contains(query, StringComparison.OrdinalIgnoreCase));

            isSelfMatch = keyMatch || pathMatch || valMatch;
        }

        bool hasMatchingChild = false;
        foreach (var child in node.Children)
        {
            if (ExpandMatches(child))
            {
                hasMatchingChild = true;
            }
        }

        // 如果有匹配的子节点，则当前节点自动展开，以便用户看到对应搜索上下文
        if (hasMatchingChild)
        {
            node.IsExpanded = true;
        }

        return isSelfMatch || hasMatchingChild;
    }

    /// <summary>
    /// Read-only test: a blank query passes every node. Otherwise the node passes on its own key,
    /// path or value, or when any descendant passes, stopping at the first hit.
    /// </summary>
    private bool IsNodeMatch(SxJsonNode node)
    {
        if (string.IsNullOrWhiteSpace(_searchQuery)) return true;

        string query = _searchQuery.Trim();
        
        // 匹配当前自身
        if (node.Key.Contains(query, StringComparison.OrdinalIgnoreCase)) return true;
        if (node.Path.Contains(query, StringComparison.OrdinalIgnoreCase)) return true;

        switch (node.Type)
        {
            case SxJsonNodeType.String:
                if ((node.StringValue?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    node.DecodedStringValue.Contains(query, StringComparison.OrdinalIgnoreCase))
                    return true;
                break;
            case SxJsonNodeType.Number:
                if (node.NumberValue.HasValue && node.NumberValue.Value.ToString().Contains(query, StringComparison.OrdinalIgnoreCase))
                    return true;
                break;
            case SxJsonNodeType.Boolean:
                if (node.BooleanValue.HasValue && node.BooleanValue.Value.ToString().Contains(query, StringComparison.OrdinalIgnoreCase))
                    return true;
                break;
        }

        // 递归判断任意一个子节点命中
        foreach (var child in node.Children)
        {
            if (IsNodeMatch(child)) return true;
        }

        return false;
    }

    private MarkupString HighlightText(string? text)
    {
        // Blank text or a blank query returns the encoded text with no highlight spans.
        if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(_searchQuery))
        {
            return new MarkupString(HttpUtility.HtmlEncode(text ?? ""));
        }

        string query = _searchQuery.Trim();
        string encoded = HttpUtility.HtmlEncode(text);
        string encodedQuery = HttpUtility.HtmlEncode(query);

        // Matching runs on the HTML-encoded text with the encoded query, so a query such as "a<b"
        // finds "a&lt;b" and no highlight span ever splits an entity. Every slice comes from the
        // encoded string, so the emitted markup holds only encoded text plus the span tags.
        int index = encoded.IndexOf(encodedQuery, StringComparison.OrdinalIgnoreCase);
        if (index < 0)
        {
            return new MarkupString(encoded);
        }

        var result = new System.Text.StringBuilder();
        int lastIndex = 0;
        // Because the query is trimmed and not blank, encodedQuery is non-empty and each search
        // starts after the previous match, so the loop ends. Matches never overlap: "aa" in "aaa"
        // highlights only the first two characters.
        while (index >= 0)
        {
            result.Append(encoded.Substring(lastIndex, index - lastIndex));
            // The highlighted slice comes from the text, not the query, so the text keeps its own
            // casing.
            result.Append($"<span class=\"sx-json-highlight\">{encoded.Substring(index, encodedQuery.Length)}</span>");
            lastIndex = index + encodedQuery.Length;
            index = encoded.IndexOf(encodedQuery, lastIndex, StringComparison.OrdinalIgnoreCase);
        }
        result.Append(encoded.Substring(lastIndex));

        return new MarkupString(result.ToString());
    }

    private async Task CopyToClipboard(string? text)
    {
        // Empty or null text skips the call; any exception from the JS call is swallowed.
        if (string.IsNullOrEmpty(text)) return;
        try
        {
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", text);
        }
        catch { }
    }

    private string? ViewerStyle()
    {
        // The indent travels as a CSS custom property merged with the caller's Style by the base
        // class's CombineStyle.
        return CombineStyle($"--sx-json-indent: {IndentWidth}", Style);
    }

    private void ViewFullText(string? value)
    {
        // Null is shown as an empty string.
        _viewingTextValue = value ?? "";
        _isViewingTextModalOpen = true;
    }

    private bool _isViewingTextModalOpen;

    private string GetCopyValue(SxJsonNode node)
    {
        // Containers are re-serialized from the node tree. Strings are copied raw without quotes,
        // booleans lowercased to JSON's true and false, and any other type yields the literal
        // null.
        if (node.Type == SxJsonNodeType.Object || node.Type == SxJsonNodeType.Array)
        {
            return SxJsonSerializer.Serialize(node, 2);
        }
        if (node.Type == SxJsonNodeType.String) return node.StringValue ?? "";
        if (node.Type == SxJsonNodeType.Number) return node.NumberValue?.ToString() ?? "";
        if (node.Type == SxJsonNodeType.Boolean) return node.BooleanValue?.ToString().ToLower() ?? "";
        return "null";
    }

    private string GetCopyKeyValue(SxJsonNode node)
    {
        string val = GetCopyValue(node);
        // An empty key or one starting with "[" gives the bare value. Otherwise key "name" with
        // string Bob gives "name": Bob.
        if (string.IsNullOrEmpty(node.Key) || node.Key.StartsWith("["))
        {
            return val;
        }
        return "\"" + node.Key + "\": " + val;
    }

    private void HandleRowClick(SxJsonNode node)
    {
        if (IsDisabled) return;
        _dismissedCopyNodeId = node.Id;
    }

    private void HandleRowMouseLeave(SxJsonNode node)
    {
        // Leaving any other row keeps the recorded id.
        if (_dismissedCopyNodeId == node.Id)
        {
            _dismissedCopyNodeId = null;
        }
    }

    private bool IsLargeText(SxJsonNode node)
    {
        // Large means a non-empty string longer than 100 characters or containing a newline.
        return node.Type == SxJsonNodeType.String && !string.IsNullOrEmpty(node.StringValue) && (node.StringValue.Length > 100 || node.StringValue.Contains('\n'));
    }

    private string GetTruncatedText(SxJsonNode node)
    {
        if (string.IsNullOrEmpty(node.StringValue)) return "";
        // Only the first line is kept. A 150-character single line gives its first 100 characters
        // plus "...". "ab\ncd" gives "ab...".
        string val = node.StringValue.Split('\n')[0];
        if (val.Length > 100)
        {
            return val.Substring(0, 100) + "...";
        }
        if (node.StringValue.Contains('\n'))
        {
            return val + "...";
        }
        return node.StringValue;
    }
}
