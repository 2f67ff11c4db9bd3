/*
 * Adapts string-valued parameters onto the typed SxButton component. Each render parses the
 * enum-like strings case-insensitively, retrying with separators removed. It turns flag strings
 * into booleans and picks the content from ChildContent or Text. Everything is then forwarded to a
 * single SxButton.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.CustomElements;
using Microsoft.JSInterop;
using System;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.Blazor.Components;

namespace BrinoRex.Blazor.Components.WebComponents;

public class SxButtonWC : ComponentBase
{
    /// <summary>
    /// Flag parameters are strings read by ParseBool: an unset flag means false, while an empty
    /// value means true.
    /// </summary>
    [Parameter]
    public string Loading { get; set; } = null!;
    [Parameter]
    public string Disabled { get; set; } = null!;
    [Parameter]
    public string LoadingText { get; set; } = null!;
    [Parameter]
    public string IconStart { get; set; } = null!;
    [Parameter]
    public string IconEnd { get; set; } = null!;
    [Parameter]
    public string AriaLabel { get; set; } = null!;
    [Parameter]
    public string Href { get; set; } = null!;
    [Parameter]
    public string Target { get; set; } = null!;
    [Parameter]
    public string Fluid { get; set; } = null!;
    [Parameter]
    public string Block { get; set; } = null!;
    [Parameter]
    public string Adaptive { get; set; } = null!;
    [Parameter]
    public string AllowTextAbbreviation { get; set; } = null!;

    [Parameter]
    public string Text { get; set; } = null!;

    [Parameter]
    public string Id { get; set; } = null!;

    [Parameter]
    public string Class { get; set; } = null!;

    [Parameter]
    public string Style { get; set; } = null!;

    [Parameter]
    public RenderFragment ChildContent { get; set; } = null!;

    /// <summary>
    /// Enum-valued parameters are strings read by ParseEnum; these defaults are the names that get
    /// parsed when the attribute is not given.
    /// </summary>
    [Parameter]
    public string Appearance { get; set; } = "Neutral";

    [Parameter]
    public string Importance { get; set; } = "None";

    [Parameter]
    public string Size { get; set; } = "Medium";

    [Parameter]
    public string Shape { get; set; } = "Rounded";

    [Parameter]
    public string Type { get; set; } = "Button";

    [Parameter]
    public string IconStyle { get; set; } = "Regular";

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Convert string parameters to enums using TryParse with case/format-tolerant matching.
        var appearance = ParseEnum<ButtonAppearance>(Appearance);
        var importance = ParseEnum<ButtonImportance>(Importance);
        var size = ParseEnum<ControlSize>(Size);
        var shape = ParseEnum<ButtonShape>(Shape);
        var type = ParseEnum<SxButtonType>(Type);
        var iconStyle = ParseEnum<IconStyle>(IconStyle);
        var loading = ParseBool(Loading);
        var disabled = ParseBool(Disabled);
        // Either Fluid or Block turns on SxButton's Fluid parameter.
        var fluid = ParseBool(Fluid) || ParseBool(Block);
        var adaptive = ParseBool(Adaptive);
        // Unlike the other flags, this one defaults to true when unset; only an explicit
        // non-truthy value such as false turns it off.
        var allowTextAbbreviation = AllowTextAbbreviation == null || ParseBool(AllowTextAbbreviation);

        // ChildContent wins over Text; when ChildContent is missing and Text is missing or only
        // whitespace, the button gets null content.
        RenderFragment content = ChildContent;
        if (content == null && !string.IsNullOrWhiteSpace(Text))
        {
            content = (builder) => builder.AddContent(0, Text);
        }

        __builder.OpenComponent<SxButton>(0);
        __builder.AddComponentParameter(1, "Appearance", (object)appearance);
        __builder.AddComponentParameter(2, "Importance", (object)importance);
        __builder.AddComponentParameter(3, "Size", (object)size);
        __builder.AddComponentParameter(4, "Shape", (object)shape);
        __builder.AddComponentParameter(5, "Type", (object)type);
        __builder.AddComponentParameter(6, "Loading", (object)loading);
        __builder.AddComponentParameter(7, "Disabled", (object)disabled);
        __builder.AddComponentParameter(8, "LoadingText", (object)LoadingText);
        __builder.AddComponentParameter(9, "IconStart", (object)IconStart);
        __builder.AddComponentParameter(10, "IconEnd", (object)IconEnd);
        __builder.AddComponentParameter(11, "IconStyle", (object)iconStyle);
        // The Action key is built from the raw Text, Id and icon strings, not from the parsed
        // values.
        __builder.AddComponentParameter(12, "Action", (object)SxIconColorKey.From(Text, Id, IconStart, IconEnd));
        __builder.AddComponentParameter(13, "AriaLabel", (object)AriaLabel);
        __builder.AddComponentParameter(14, "Href", (object)Href);
        __builder.AddComponentParameter(15, "Target", (object)Target);
        __builder.AddComponentParameter(16, "Fluid", (object)fluid);
        __builder.AddComponentParameter(17, "Adaptive", (object)adaptive);
        __builder.AddComponentParameter(18, "AllowTextAbbreviation", (object)allowTextAbbreviation);
        __builder.AddComponentParameter(19, "Id", (object)Id);
        __builder.AddComponentParameter(20, "Class", (object)Class);
        __builder.AddComponentParameter(21, "Style", (object)Style);
        // Wrapping the content in a new fragment means SxButton always receives a ChildContent
        // fragment, which renders nothing when content is null.
        __builder.AddAttribute(22, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.AddContent(23, content);
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// Tries the string as given with case ignored, then again with hyphens and underscores
    /// removed, so Extra_Large is retried as ExtraLarge. If both attempts fail, the result is
    /// default(T), the member whose value is zero; Enum.TryParse also accepts numeric strings.
    /// </summary>
    private T ParseEnum<T>(string value) where T : struct
    {
        if (Enum.TryParse<T>(value, true, out var result))
            return result;
        // Try removing separators
        if (Enum.TryParse<T>(value.Replace("-", "", StringComparison.Ordinal).Replace("_", "", StringComparison.Ordinal), true, out result))
            return result;
        return default;
    }

    /// <summary>
    /// Null yields false, and an empty or whitespace-only string yields true. Otherwise only true,
    /// 1, yes or on yield true, in any case and with surrounding spaces trimmed; false, 0 or any
    /// other text yields false.
    /// </summary>
    private static bool ParseBool(string value)
    {
        if (value == null)
            return false;

        var normalized = value.Trim();
        if (normalized.Length == 0)
            return true;

        return normalized.Equals("true", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("1", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("yes", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("on", StringComparison.OrdinalIgnoreCase);
    }
}
