/*
 * Renders a labelled group: an outer div with id, computed classes, style, title and any extra
 * attributes, wrapping a cascading string value named "SxIconColorKey". Inside that cascade, a
 * header div holds an optional icon and a label element whose text can end in a required asterisk.
 * Optional child content follows in its own div. The key is derived once per render from For,
 * Text, Title, Id and Icon, so any descendant, including ChildContent, that receives a cascading
 * string by that name sees the same key.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// SxLabel 标签组件
/// </summary>
public class SxLabel : SxComponentBase
{
    [Parameter]
    public string Text { get; set; } = "";

    [Parameter]
    public string? Icon { get; set; }

    [Parameter]
    public bool Required { get; set; }

    [Parameter]
    public LabelPosition Position { get; set; }

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Parameter]
    public string? For { get; set; }

    [Parameter]
    public FontWeight Weight { get; set; }

    private string GetGroupClass()
    {
        // The position class is the enum member name lowercased after "sx-label--". The disabled
        // marker is added only when IsDisabled is true.
        return CombineClass(
            "sx-label-group",
            "sx-label--" + Position.ToString().ToLower(),
            IsDisabled ? "sx-is-disabled" : null
        );
    }

    private string GetLabelClass()
    {
        return CombineClass(
            "sx-label-text",
            "sx-font-weight-" + Weight.ToString().ToLower()
        );
    }

    private string GetIconColorKey()
    {
        // The key is built from these five values in this order. Changing any of them, such as
        // Text, yields a new cascaded key on the next render.
        return SxIconColorKey.From(For, Text, Title, Id, Icon);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", GetGroupClass());
        builder.AddAttribute(3, "style", CombineStyle());
        builder.AddAttribute(4, "title", Title);
        builder.AddMultipleAttributes(5, AdditionalAttributes);

        var iconColorKey = GetIconColorKey();
        builder.OpenComponent<CascadingValue<string>>(6);
        builder.AddAttribute(7, "Name", "SxIconColorKey");
        builder.AddAttribute(8, "Value", iconColorKey);
        // IsFixed is false so that subscribers are notified and re-render when the key changes
        // between renders.
        builder.AddAttribute(9, "IsFixed", false);
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenElement(12, "div");
            __builder2.AddAttribute(13, "class", "sx-label-header");

            // 图标
            if (!string.IsNullOrEmpty(Icon))
            {
                // The icon is rendered only for a non-empty Icon, always with the Regular style
                // and the sx-label-icon class.
                __builder2.OpenComponent<SxIcon>(15);
                __builder2.AddAttribute(16, "Name", Icon);
                __builder2.AddAttribute(17, "IconStyle", IconStyle.Regular);
                __builder2.AddAttribute(18, "Class", "sx-label-icon");
                __builder2.CloseComponent();
            }

            // 标签文本
            __builder2.OpenElement(19, "label");
            __builder2.AddAttribute(20, "class", GetLabelClass());
            // A null For leaves the label without a for attribute, because Blazor omits attributes
            // whose value is null.
            __builder2.AddAttribute(21, "for", For);
            __builder2.AddContent(22, Text);
            if (Required)
            {
                // The asterisk is a constant markup string placed inside the label, after the
                // text.
                __builder2.AddMarkupContent(23, "<span class=\"sx-label-required\">*</span>");
            }
            __builder2.CloseElement();

            // Closes the header, so the content div below is its sibling and not part of the
            // label.
            __builder2.CloseElement();

            // 内容
            if (ChildContent != null)
            {
                // The content wrapper is emitted only when ChildContent is supplied.
                __builder2.OpenElement(24, "div");
                __builder2.AddAttribute(25, "class", "sx-label-content");
                __builder2.AddContent(26, ChildContent);
                __builder2.CloseElement();
            }
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }
}
