/*
 * Renders one option of a select bar as a span that wraps an SxButton. The span carries data
 * attributes for selection, overflow, value and compact text. Appearance, shape, size, labels and
 * disabled state come from the item's own parameters, with the cascading parent bar as the
 * fallback. The item registers with the parent on each parameter update, which also gives it its
 * ordinal. Clicks and arrow, Home and End keys go to the parent's selection methods, and Dispose
 * unregisters the item. In a multiple-selection parent the button acts as a pressed toggle;
 * otherwise it exposes radio semantics.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Globalization;

namespace BrinoRex.Blazor.Components;
/// <summary>
/// Represents an item within an SxSelectBar.
/// </summary>
/// <typeparam name="TValue">The type of the value.</typeparam>
public class SxSelectBarItem<TValue> : SxComponentBase, IDisposable
    where TValue : notnull
{
    /// <summary>
    /// Stays -1 until the parent's RegisterItem returns a position.
    /// </summary>
    private int _ordinal = -1;
    /// <summary>
    /// Gets or sets the cascading parent.
    /// </summary>
    [CascadingParameter]
    internal SxSelectBar<TValue>? Parent { get; set; }

    /// <summary>
    /// Gets or sets the value.
    /// </summary>
    [Parameter]
    public TValue Value { get; set; } = default!;

    /// <summary>
    /// Gets or sets the label.
    /// </summary>
    [Parameter]
    public string? Label { get; set; }

    /// <summary>
    /// Gets or sets the text.
    /// </summary>
    [Parameter]
    public string? Text { get; set; }

    /// <summary>
    /// Gets or sets the icon.
    /// </summary>
    [Parameter]
    public string? Icon { get; set; }

    /// <summary>
    /// Gets or sets the icon style.
    /// </summary>
    [Parameter]
    public IconStyle IconStyle { get; set; } = IconStyle.Regular;

    /// <summary>
    /// Gets or sets a value indicating whether the item can collapse into the adaptive overflow.
    /// </summary>
    [Parameter]
    public bool ShowInOverflow { get; set; } = true;

    /// <summary>
    /// Gets or sets the accessible label.
    /// </summary>
    [Parameter]
    public string? AriaLabel { get; set; }

    /// <summary>
    /// Gets or sets the AI agent-visible label.
    /// </summary>
    [Parameter]
    public string? AgentLabelOverride { get; set; }

    /// <summary>
    /// Gets or sets the appearance.
    /// </summary>
    [Parameter]
    public ButtonAppearance? Appearance { get; set; }

    /// <summary>
    /// Gets or sets the selected appearance.
    /// </summary>
    [Parameter]
    public ButtonAppearance? SelectedAppearance { get; set; }

    /// <summary>
    /// Gets or sets the shape.
    /// </summary>
    [Parameter]
    public ButtonShape? Shape { get; set; }

    /// <summary>
    /// Gets or sets the size.
    /// </summary>
    [Parameter]
    public ControlSize? Size { get; set; }

    /// <summary>
    /// Gets or sets the child content.
    /// </summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Reports 0 instead of -1 when the item has not registered, for example when there is no
    /// parent.
    /// </summary>
    internal int Ordinal => _ordinal >= 0 ? _ordinal : 0;
    /// <summary>
    /// Fallback order is Label, Text, the value's ToString, then empty; with Label and Text null
    /// and Value 5 this gives "5".
    /// </summary>
    internal string DisplayText => Label ?? Text ?? Value?.ToString() ?? "";
    internal string CompactText => GetCompactText(DisplayText);
    internal string? ValueString => Value?.ToString();
    /// <summary>
    /// The == true comparison turns a missing parent into false.
    /// </summary>
    internal bool IsSelected => Parent?.IsSelected(Value) == true;
    /// <summary>
    /// A disabled or read-only parent disables every item, whatever the item's own IsDisabled says.
    /// </summary>
    internal bool IsEffectivelyDisabled => IsDisabled || Parent?.IsParentDisabled == true || Parent?.IsParentReadOnly == true;
    /// <summary>
    /// The parent's choice comes first here; the item's own Appearance and then Stealth are used
    /// only when there is no parent or the parent returns null.
    /// </summary>
    internal ButtonAppearance EffectiveAppearance => Parent?.GetItemAppearance(this) ?? Appearance ?? ButtonAppearance.Stealth;
    /// <summary>
    /// Unlike appearance, the item's own Shape wins over the parent's value, and the same holds for
    /// Size below.
    /// </summary>
    internal ButtonShape EffectiveShape => Shape ?? Parent?.EffectiveItemShape ?? ButtonShape.Circular;
    internal ControlSize EffectiveSize => Size ?? Parent?.EffectiveItemSize ?? ControlSize.Medium;
    internal string EffectiveTitle => !string.IsNullOrWhiteSpace(Title) ? Title! : DisplayText;
    /// <summary>
    /// A tooltip is produced only when the parent supplies an ambient one; a non-blank Title,
    /// trimmed, then replaces that ambient text.
    /// </summary>
    private string? AmbientTooltip => Parent?.AmbientItemTooltip is null
        ? null
        : !string.IsNullOrWhiteSpace(Title) ? Title!.Trim() : Parent.AmbientItemTooltip;
    internal string EffectiveAriaLabel => !string.IsNullOrWhiteSpace(AriaLabel) ? AriaLabel! : DisplayText;
    internal string EffectiveAgentLabel => AgentLabelOverride ?? AgentLabel ?? EffectiveAriaLabel;
    /// <summary>
    /// Label content is shown for custom child content, for items without an icon, or when the
    /// parent asks for labels; icon-only rendering is left for the remaining icon case.
    /// </summary>
    internal bool ShouldRenderLabelContent => ChildContent is not null || !HasIcon || Parent?.ShouldShowItemLabel == true;
    internal bool ShouldRenderIconOnly => HasIcon && !ShouldRenderLabelContent;
    internal bool ShouldUseAdaptive => ShouldRenderLabelContent && Parent?.ShouldItemUseAdaptiveText == true;
    /// <summary>
    /// In multiple mode, Pressed carries the selection and the radio role, aria-checked and name
    /// stay null; single mode does the reverse.
    /// </summary>
    private bool? PressedState => Parent?.IsMultiple == true ? IsSelected : null;
    private string? ItemRole => Parent?.IsMultiple == true ? null : "radio";
    private string? AriaChecked => Parent?.IsMultiple == true ? null : (IsSelected ? "true" : "false");
    private string? ItemName => Parent?.IsMultiple == true ? null : Parent?.GroupName;
    internal bool HasIcon => !string.IsNullOrWhiteSpace(Icon);

    /// <summary>
    /// Builds the item markup around a button.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", GetItemClass());
        builder.AddAttribute(2, "data-sx-select-bar-item", "true");
        builder.AddAttribute(3, "data-sx-selected", IsSelected ? "true" : "false");
        builder.AddAttribute(4, "data-sx-overflow", ShowInOverflow ? "true" : "false");
        builder.AddAttribute(5, "data-sx-value", ValueString);
        builder.AddAttribute(6, "data-sx-select-bar-text-only", !HasIcon ? "true" : "false");
        builder.AddAttribute(7, "data-sx-select-bar-compact-text", CompactText);
        // Adds a valueless marker attribute to the wrapper span.
        builder.AddAttribute(8, "brinorex-blazor");
        builder.OpenComponent<SxButton>(9);
        builder.AddAttribute(10, "Appearance", EffectiveAppearance);
        builder.AddAttribute(11, "Shape", EffectiveShape);
        builder.AddAttribute(12, "Size", EffectiveSize);
        builder.AddAttribute(13, "IconStart", Icon);
        builder.AddAttribute(14, "IconStyle", IconStyle);
        builder.AddAttribute(15, "IconOnly", ShouldRenderIconOnly);
        builder.AddAttribute(16, "Adaptive", ShouldUseAdaptive);
        // Abbreviation is allowed by default when there is no parent.
        builder.AddAttribute(17, "AllowTextAbbreviation", Parent?.AllowItemTextAbbreviation ?? true);
        builder.AddAttribute(18, "UseAmbientControlContext", false);
        builder.AddAttribute(19, "Disabled", IsEffectivelyDisabled);
        builder.AddAttribute(20, "AriaLabel", EffectiveAriaLabel);
        builder.AddAttribute(21, "AgentLabel", EffectiveAgentLabel);
        builder.AddAttribute(22, "Pressed", PressedState);
        builder.AddAttribute(23, "Tooltip", AmbientTooltip);
        builder.AddAttribute(24, "Title", EffectiveTitle);
        builder.AddAttribute(25, "Class", "sx-select-bar-item__button");
        // The mouse arguments are discarded; selection depends only on the item itself.
        builder.AddAttribute(26, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _ => HandleClickAsync()));
        builder.AddAttribute(27, "role", ItemRole);
        builder.AddAttribute(28, "aria-checked", AriaChecked);
        builder.AddAttribute(29, "name", ItemName);
        builder.AddAttribute(30, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDownAsync));
        builder.AddAttribute(31, "ChildContent", (RenderFragment)(childBuilder =>
        {
            // ChildContent takes precedence over DisplayText, and nothing is rendered inside the
            // button when only the icon should show.
            if (ShouldRenderLabelContent)
            {
                if (ChildContent is not null)
                {
                    childBuilder.AddContent(32, ChildContent);
                }
                else
                {
                    childBuilder.AddContent(33, DisplayText);
                }
            }
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Takes the first text element rather than the first char, so a surrogate pair or a base
    /// letter with combining marks stays whole; "  Apple" gives "A" and all-whitespace input gives
    /// "".
    /// </summary>
    private static string GetCompactText(string text)
    {
        text = text.Trim();
        if (string.IsNullOrEmpty(text))
        {
            return "";
        }

        var enumerator = StringInfo.GetTextElementEnumerator(text);
        return enumerator.MoveNext()
            ? enumerator.GetTextElement()
            : "";
    }

    /// <summary>
    /// The item's own override wins, and the parent's value is used otherwise; the selected variant
    /// below follows the same rule.
    /// </summary>
    internal ButtonAppearance ResolveAppearance(ButtonAppearance parentAppearance) => Appearance ?? parentAppearance;
    internal ButtonAppearance ResolveSelectedAppearance(ButtonAppearance parentSelectedAppearance) => SelectedAppearance ?? parentSelectedAppearance;

    /// <summary>
    /// Runs on every parameter update, so RegisterItem is called repeatedly and the ordinal is
    /// refreshed each time.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (Parent is not null)
        {
            _ordinal = Parent.RegisterItem(this);
        }
    }

    private async Task HandleClickAsync()
    {
        // Disabled items, including ones disabled through a disabled or read-only parent, and
        // items outside a bar ignore clicks.
        if (Parent is null || IsEffectivelyDisabled)
        {
            return;
        }

        await Parent.SelectItemAsync(this);
    }

    private Task HandleKeyDownAsync(KeyboardEventArgs args)
    {
        // Arrow-key navigation applies only to single selection, where the items behave as a radio
        // group.
        if (Parent is null || IsEffectivelyDisabled || Parent.IsMultiple)
        {
            return Task.CompletedTask;
        }

        // Right and Down move forward by one, Left and Up move back by one, Home and End jump to
        // the ends, and any other key does nothing.
        return args.Key switch
        {
            "ArrowRight" or "ArrowDown" => Parent.SelectRelativeItemAsync(this, 1),
            "ArrowLeft" or "ArrowUp" => Parent.SelectRelativeItemAsync(this, -1),
            "Home" => Parent.SelectFirstItemAsync(),
            "End" => Parent.SelectLastItemAsync(),
            _ => Task.CompletedTask
        };
    }

    /// <summary>
    /// Gets the class for the element.
    /// </summary>
    private string GetItemClass()
    {
        // The priority modifier depends on the parent's priority check for this item's value.
        return CombineClass(
            "sx-select-bar-item",
            IsSelected ? "sx-is-selected" : null,
            IsEffectivelyDisabled ? "sx-is-disabled" : null,
            Parent?.IsPriorityItem(Value) == true ? "sx-select-bar-item--priority" : null);
    }

    /// <summary>
    /// Releases resources used by this item.
    /// </summary>
    public void Dispose() => Parent?.UnregisterItem(this);
}
