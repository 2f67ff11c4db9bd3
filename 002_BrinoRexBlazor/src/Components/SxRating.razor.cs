/*
 * Renders Max star icons inside an element exposed as a slider, filling stars up to Value.
 * Clicking a star sets the rating. With Value 3 and Max 5, for example, stars 1 to 3 get the solid
 * style and active class, while stars 4 and 5 stay regular. Clicks are ignored while the rating is
 * disabled or read-only. Clicking the star that already matches the value changes nothing, so a
 * rating cannot be cleared by clicking.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Options;
using BrinoRex.Blazor.Components;



namespace BrinoRex.Blazor.Components;

public class SxRating : SxComponentBase
{
    [Parameter]
    public int Value { get; set; }

    [Parameter]
    public EventCallback<int> ValueChanged { get; set; }

    [Parameter]
    public int Max { get; set; } = 5;

    [Parameter]
    public bool ReadOnly { get; set; }

    [Parameter]
    public string? Icon { get; set; }

    [Parameter]
    public string? AriaLabel { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", GetGroupClass());
        builder.AddAttribute(3, "style", CombineStyle());
        builder.AddAttribute(4, "title", Title);
        // A disabled rating leaves the tab order. Otherwise an unset TabIndex becomes 0.
        builder.AddAttribute(5, "tabindex", IsDisabled ? -1 : TabIndex.GetValueOrDefault());
        builder.AddAttribute(6, "accesskey", AccessKey);
        builder.AddAttribute(7, "role", "slider");
        builder.AddAttribute(8, "aria-label", AriaLabel);
        builder.AddAttribute(9, "aria-valuenow", Value);
        builder.AddAttribute(10, "aria-valuemin", "0");
        builder.AddAttribute(11, "aria-valuemax", Max);
        builder.AddAttribute(12, "aria-readonly", ReadOnly ? "true" : null);
        builder.AddAttribute(13, "aria-disabled", IsDisabled ? "true" : null);
        builder.AddMultipleAttributes(14, AdditionalAttributes);

        // A Max of zero or less renders no stars, and a Value above Max marks every star active.
        for (var star = 1; star <= Max; star++)
        {
            // The loop variable is copied because a for loop shares one variable across
            // iterations. Without the copy, every click lambda would see Max + 1.
            var val = star;
            var isActive = val <= Value;
            builder.OpenComponent<SxIcon>(15);
            // Stars fall back to the star icon whenever Icon is null or empty.
            builder.AddComponentParameter(16, "Name", string.IsNullOrEmpty(Icon) ? "star" : Icon);
            builder.AddComponentParameter(17, "IconStyle", isActive ? IconStyle.Solid : IconStyle.Regular);
            builder.AddComponentParameter(18, "Class", "sx-rating-star " + (isActive ? "sx-is-active" : ""));
            builder.AddComponentParameter(19, "ColorKey", SxIconColorKey.From(Title, AriaLabel, Id, Icon, val));
            builder.AddComponentParameter(20, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetValue(val)));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    private string GetGroupClass() => CombineClass(
        "sx-rating",
        ReadOnly ? "sx-is-readonly" : null,
        IsDisabled ? "sx-is-disabled" : null
    );

    private async Task SetValue(int val)
    {
        if (IsDisabled || ReadOnly)
            return;

        // Returning early on an unchanged value avoids raising ValueChanged for a click that
        // changes nothing.
        if (Value == val) return;
        Value = val;
        await ValueChanged.InvokeAsync(Value);
    }
}
