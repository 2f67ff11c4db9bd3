using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Tag component for displaying labels, categories, or status indicators.
/// </summary>
public class SxTag : SxComponentBase
{
    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", CombineClass(new string?[]
        {
            "sx-tag",
            "sx-tag--" + Appearance.ToString().ToLower(),
            "sx-tag--" + Shape.ToString().ToLower(),
            ShowHole ? "sx-tag--hole" : null
        }));
        builder.AddAttribute(3, "style", CombineStyle(Array.Empty<string>()));
        builder.AddAttribute(4, "title", Title);
        builder.AddMultipleAttributes(5, AdditionalAttributes);
        builder.AddAttribute(6, "brinorex-blazor");

        // Cascades a colour key named "SxIconColorKey" to the nested icon and content. IsFixed is
        // false, so descendants are updated whenever Text, Title, Id or Icon changes the key.
        builder.OpenComponent<CascadingValue<string>>(7);
        builder.AddComponentParameter(8, "Name", "SxIconColorKey");
        builder.AddComponentParameter(9, "Value", GetIconColorKey());
        builder.AddComponentParameter(10, "IsFixed", false);
        builder.AddComponentParameter(11, "ChildContent", (RenderFragment)(contentBuilder =>
        {
            if (!string.IsNullOrEmpty(Icon))
            {
                contentBuilder.OpenComponent<SxIcon>(12);
                contentBuilder.AddComponentParameter(13, "Name", Icon);
                contentBuilder.AddComponentParameter(14, "IconStyle", IconStyle);
                contentBuilder.AddComponentParameter(15, "Class", "sx-tag__icon");
                contentBuilder.CloseComponent();
            }

            contentBuilder.OpenElement(16, "span");
            contentBuilder.AddAttribute(17, "class", "sx-tag__text");
            contentBuilder.AddAttribute(18, "brinorex-blazor");
            // ChildContent takes precedence; Text is rendered only when no child content is given.
            if (ChildContent != null)
            {
                contentBuilder.AddContent(19, ChildContent);
            }
            else
            {
                contentBuilder.AddContent(20, Text);
            }
            contentBuilder.CloseElement();
        }));
        builder.CloseComponent();

        if (Removable)
        {
            builder.OpenElement(21, "button");
            builder.AddAttribute(22, "type", "button");
            builder.AddAttribute(23, "class", "sx-tag__remove");
            builder.AddAttribute(24, "aria-label", "Remove");
            builder.AddAttribute(25, "onclick", OnRemove);
            builder.AddAttribute(26, "brinorex-blazor");
            builder.OpenComponent<SxIcon>(27);
            builder.AddComponentParameter(28, "Name", "xmark");
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Content nested inside the component.
    /// </summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// The text of the tag. If ChildContent is provided, this is ignored.
    /// </summary>
    [Parameter] public string? Text { get; set; }

    /// <summary>
    /// The visual appearance of the tag.
    /// </summary>
    [Parameter] public TagAppearance Appearance { get; set; }

    /// <summary>
    /// The shape of the tag.
    /// </summary>
    [Parameter] public TagShape Shape { get; set; }

    /// <summary>
    /// The name of an icon to display before the text.
    /// </summary>
    [Parameter] public string? Icon { get; set; }

    /// <summary>
    /// Built from Text, Title, Id and Icon, so two tags with the same values get the same key.
    /// </summary>
    private string? GetIconColorKey()
        => SxIconColorKey.From(Text, Title, Id, Icon);

    /// <summary>
    /// The style of the icon (Regular or Filled).
    /// </summary>
    [Parameter] public IconStyle IconStyle { get; set; } = IconStyle.Regular;

    /// <summary>
    /// Gets or sets a value indicating whether the colored notch is shown.
    /// </summary>
    [Parameter] public bool ShowHole { get; set; } = true;

    /// <summary>
    /// Whether the tag shows a remove button, which raises OnRemove.
    /// </summary>
    [Parameter] public bool Removable { get; set; }

    /// <summary>
    /// Raised when the remove button is clicked.
    /// </summary>
    [Parameter] public EventCallback OnRemove { get; set; }
}
