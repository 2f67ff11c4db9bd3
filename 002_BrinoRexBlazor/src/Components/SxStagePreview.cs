using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Desktop;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Miniature of one desktop page in the stage of a <see cref="SxDesktop"/>.
/// The page renders once, full size, inside a canvas-sized box that a CSS
/// transform scales down to the thumb — so it stays live instead of being a
/// screenshot. Select it with a click; while editing it carries a remove
/// button. This is the primitive behind the page navigator rail.
/// </summary>
public class SxStagePreview : SxComponentBase
{
    /// <summary>Shell model that owns the pages.</summary>
    [Parameter, EditorRequired] public SxDesktopModel Model { get; set; } = default!;

    /// <summary>Page this thumb stands for.</summary>
    [Parameter, EditorRequired] public DesktopPageState Page { get; set; } = default!;

    /// <summary>Zero-based position of the page, used for the default label.</summary>
    [Parameter] public int Index { get; set; }

    /// <summary>Whether this page is the active one.</summary>
    [Parameter] public bool IsActive { get; set; }

    /// <summary>While true the thumb shows its remove button.</summary>
    [Parameter] public bool EditMode { get; set; }

    /// <summary>Whether this thumb can be removed from the stage.</summary>
    [Parameter] public bool CanRemove { get; set; } = true;

    /// <summary>Width of the thumb; the full-size render is scaled from it.</summary>
    [Parameter] public double PreviewWidth { get; set; } = 180d;

    /// <summary>Fires when the thumb is clicked; the owner switches pages.</summary>
    [Parameter] public EventCallback OnSelect { get; set; }

    /// <summary>Fires when this thumb's remove button is clicked.</summary>
    [Parameter] public EventCallback OnRemove { get; set; }

    [Inject] private IBrinoRexLocalizer L { get; set; } = default!;

    /// <summary>
    /// Unread count for this page from the model; zero or less shows no badge and adds nothing to
    /// the label.
    /// </summary>
    private int Badge => Model.PageBadge(Page);

    /// <summary>
    /// Caps the visible text at two digits so the circular badge keeps its size; 100 reads "99+".
    /// The accessible label still carries the exact count.
    /// </summary>
    private string BadgeText =>
        Badge <= 99 ? Badge.ToString(CultureInfo.InvariantCulture) : "99+";

    /// <summary>
    /// A page without a title is named from its position, so the second untitled page reads as the
    /// localized page word followed by "2".
    /// </summary>
    private string PageName =>
        Page.Title ?? $"{L["SxDesktop.Page"]} {Index + 1}";

    // Height of the thumb follows the real canvas proportions; a fresh model
    // with no measured canvas falls back to a conventional 16:10.
    private double AspectRatio =>
        Model.CanvasWidth > 0 ? Model.CanvasHeight / Model.CanvasWidth : 0.62;

    /// <summary>
    /// Never shorter than 44px, so a very narrow preview width still leaves a clickable thumb; with
    /// 180px wide and a 0.62 ratio it is 111.6px.
    /// </summary>
    private double ThumbHeight => Math.Max(44, PreviewWidth * AspectRatio);

    // The render inside the scaler is the real canvas size; scaling it by
    // thumb/canvas fits the whole page in the frame edge to edge.
    private double Scale =>
        Model.CanvasWidth > 0 ? PreviewWidth / Model.CanvasWidth : 0.2;

    /// <summary>
    /// Invariant culture keeps the decimal point a dot in inline CSS; a comma from some locales
    /// would make the width invalid.
    /// </summary>
    private static string Px(double value) =>
        value.ToString("0.##", CultureInfo.InvariantCulture);

    private string ThumbStyle() =>
        $"width:{Px(PreviewWidth)}px;height:{Px(ThumbHeight)}px;";

    /// <summary>
    /// The scaler keeps the full canvas size and only the transform shrinks it: a 1600px canvas in
    /// a 180px thumb scales by 0.1125. Four decimals keep the fitted edge from drifting by a pixel.
    /// It scales from its top-left corner, so the miniature starts at the thumb's corner.
    /// </summary>
    private string ScalerStyle() =>
        $"width:{Px(Model.CanvasWidth)}px;height:{Px(Model.CanvasHeight)}px;" +
        $"transform:scale({Scale.ToString("0.####", CultureInfo.InvariantCulture)});transform-origin:top left;";

    /// <summary>
    /// Adds the unread count in parentheses so screen readers hear it, since the badge itself is
    /// not part of the accessible name.
    /// </summary>
    private string SelectLabel() =>
        PageName + (Badge > 0 ? $" ({Badge})" : string.Empty);

    private string GetClass() => CombineClass(
        "sx-stage-preview",
        IsActive ? "sx-stage-preview--active" : null);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", GetClass());
        builder.AddAttribute(2, "brinorex-blazor");

        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "type", "button");
        builder.AddAttribute(5, "class", "sx-stage-preview__thumb");
        builder.AddAttribute(6, "style", ThumbStyle());
        builder.AddAttribute(7, "aria-label", SelectLabel());
        // A null value drops the attribute entirely, so only the active thumb is marked current.
        builder.AddAttribute(8, "aria-current", IsActive ? "true" : null);
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleSelect));
        builder.AddAttribute(10, "brinorex-blazor");

        // Without a measured canvas the scaler would be zero-sized with a fallback scale, so the
        // page is not rendered at all and the thumb stays an empty frame.
        if (Model.CanvasWidth > 0)
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "sx-stage-preview__scaler");
            builder.AddAttribute(13, "style", ScalerStyle());
            builder.AddAttribute(14, "brinorex-blazor");
            builder.OpenComponent<SxDesktopPage>(15);
            builder.AddComponentParameter(16, "Model", Model);
            builder.AddComponentParameter(17, "Page", Page);
            // Renders the page as a secondary, preview copy alongside the real one on the stage.
            builder.AddComponentParameter(18, "IsPrimary", false);
            builder.AddComponentParameter(19, "IsPreview", true);
            builder.CloseComponent();
            builder.CloseElement();
        }

        if (Badge > 0)
        {
            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "sx-stage-preview__badge");
            builder.AddAttribute(22, "brinorex-blazor");
            builder.OpenComponent<SxBadge>(23);
            builder.AddComponentParameter(24, "Content", BadgeText);
            builder.AddComponentParameter(25, "Appearance", BadgeAppearance.Danger);
            builder.AddComponentParameter(26, "Circular", true);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
        // Whitespace between the thumb and the label, as markup would have it; keep its sequence
        // number distinct from the elements around it.
        builder.AddMarkupContent(27, "\n    ");

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "sx-stage-preview__label");
        builder.AddAttribute(30, "brinorex-blazor");
        builder.OpenElement(31, "span");
        builder.AddAttribute(32, "class", "sx-stage-preview__name");
        builder.AddAttribute(33, "brinorex-blazor");
        builder.AddContent(34, PageName);
        builder.CloseElement();

        // The remove button appears only while editing and only when the owner allows removal; the
        // rail refuses it on the last remaining page.
        if (EditMode && CanRemove)
        {
            builder.OpenComponent<SxButton>(35);
            builder.AddComponentParameter(36, "Appearance", ButtonAppearance.Stealth);
            builder.AddComponentParameter(37, "Shape", ButtonShape.Circular);
            builder.AddComponentParameter(38, "Size", ControlSize.XSmall);
            builder.AddComponentParameter(39, "IconStart", "xmark");
            builder.AddComponentParameter(40, "IconOnly", true);
            builder.AddComponentParameter(41, "AriaLabel", L["SxDesktop.RemovePage"]);
            builder.AddComponentParameter(42, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleRemove));
            builder.CloseComponent();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The event fires only when an owner is attached; without one a click does nothing.
    /// </summary>
    private async Task HandleSelect()
    {
        if (OnSelect.HasDelegate)
        {
            await OnSelect.InvokeAsync();
        }
    }

    private async Task HandleRemove()
    {
        if (OnRemove.HasDelegate)
        {
            await OnRemove.InvokeAsync();
        }
    }
}
