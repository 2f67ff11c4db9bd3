/*
 * Two Blazor components build a settings page by writing their render trees by hand. On
 * initialization, SxSettingsGroup registers with a cascaded SxSettingsContainer, and it
 * unregisters when disposed. It reads the cascaded selected-group id and narrow flag to decide
 * whether to render and which CSS modifiers to apply. Without a container, a group always renders
 * and counts as overview mode. SxSettingsItem renders one row as a link, a button or a plain div,
 * depending on Href and OnClick, and all three share one content fragment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BrinoRex.Blazor.Components.App;

public class SxSettingsGroup : ComponentBase, IDisposable
{
    /// <summary>
    /// Defaults to a new GUID in "N" format (32 hex digits, no hyphens), so groups given no Id
    /// still differ. Selection matching uses it, and it also forms the element id.
    /// </summary>
    [Parameter] public string Id { get; set; } = Guid.NewGuid().ToString("N");
    [Parameter] public string Title { get; set; } = "";
    [Parameter] public string? Class { get; set; }
    [Parameter] public string? Style { get; set; }
    [Parameter] public string? Icon { get; set; }
    [Parameter] public int Order { get; set; } = int.MaxValue;
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public bool ShowInSidebar { get; set; } = true;
    [Parameter] public bool ShowInOverview { get; set; } = true;
    [Parameter] public string? SidebarSelectionId { get; set; }
    [Parameter] public bool HideHeaderWhenNarrow { get; set; }
    [Parameter] public bool HideHeaderWhenOverview { get; set; }
    [Parameter] public bool HideHeaderWhenDetail { get; set; }

    [CascadingParameter] private SxSettingsContainer? Container { get; set; }
    /// <summary>
    /// The named cascading values count only when a container is present; the Effective properties
    /// below mask them otherwise.
    /// </summary>
    [CascadingParameter(Name = "SxSettings.SelectedGroupId")] private string? CascadedSelectedGroupId { get; set; }
    [CascadingParameter(Name = "SxSettings.IsNarrow")] private bool CascadedIsNarrow { get; set; }

    private string? EffectiveSelectedGroupId => Container != null ? CascadedSelectedGroupId : null;
    private bool EffectiveIsNarrow => Container != null && CascadedIsNarrow;
    /// <summary>
    /// Example: with "Audio" selected, a group with Id "audio" shows because case is ignored, while
    /// "video" hides. With nothing selected, a group shows only if ShowInOverview is true.
    /// </summary>
    internal bool IsVisible => Container == null
                               || string.Equals(EffectiveSelectedGroupId, Id, StringComparison.OrdinalIgnoreCase)
                               || (EffectiveSelectedGroupId == null && ShowInOverview);

    /// <summary>
    /// Falls back to Id when SidebarSelectionId is null, empty or whitespace.
    /// </summary>
    internal string EffectiveSidebarSelectionId => string.IsNullOrWhiteSpace(SidebarSelectionId)
        ? Id
        : SidebarSelectionId;

    private string GetClass()
    {
        // Null and blank entries are dropped before joining. Example: detail mode with Class
        // "wide" and no hidden header gives "sx-settings-group sx-settings-group--detail wide".
        return string.Join(" ", new[]
        {
            "sx-settings-group",
            IsDetailMode ? "sx-settings-group--detail" : null,
            IsHeaderHidden ? "sx-settings-group--headerless" : null,
            IsHeaderHiddenOnOverview ? "sx-settings-group--headerless-overview" : null,
            IsHeaderHiddenOnNarrow ? "sx-settings-group--headerless-narrow" : null,
            Class
        }.Where(x => !string.IsNullOrWhiteSpace(x)));
    }

    private string GetBodyClass()
    {
        // Mirrors GetClass's headerless modifiers for the body, without the detail modifier or the
        // caller's Class.
        return string.Join(" ", new[]
        {
            "sx-settings-group-body",
            IsHeaderHidden ? "sx-settings-group-body--headerless" : null,
            IsHeaderHiddenOnOverview ? "sx-settings-group-body--headerless-overview" : null,
            IsHeaderHiddenOnNarrow ? "sx-settings-group-body--headerless-narrow" : null
        }.Where(x => !string.IsNullOrWhiteSpace(x)));
    }

    /// <summary>
    /// True whenever no id is selected, which includes every case where there is no container.
    /// </summary>
    private bool IsOverviewMode => EffectiveSelectedGroupId == null;
    /// <summary>
    /// A selected group in a narrow layout is visible but not in detail mode, so
    /// HideHeaderWhenDetail has no effect there.
    /// </summary>
    private bool IsDetailMode => Container != null
                                 && !EffectiveIsNarrow
                                 && string.Equals(EffectiveSelectedGroupId, Id, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Any one matching condition hides the header. Overview and narrow hiding also add their own
    /// specific classes, while detail hiding adds only the generic headerless class.
    /// </summary>
    private bool IsHeaderHidden => (IsOverviewMode && HideHeaderWhenOverview)
                                   || (EffectiveIsNarrow && HideHeaderWhenNarrow)
                                   || (IsDetailMode && HideHeaderWhenDetail);
    private bool IsHeaderHiddenOnOverview => IsOverviewMode && HideHeaderWhenOverview;
    private bool IsHeaderHiddenOnNarrow => EffectiveIsNarrow && HideHeaderWhenNarrow;
    private bool ShouldRenderHeader => !IsHeaderHidden;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Hidden groups emit nothing but stay registered with the container.
        if (!IsVisible) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", GetClass());
        builder.AddAttribute(2, "style", Style);
        // Example: Id "audio" renders as element id "group-audio".
        builder.AddAttribute(3, "id", "group-" + Id);
        // Adding an attribute with only a name emits a valueless marker attribute used by the
        // scoped styles.
        builder.AddAttribute(4, "brinorex-blazor");

        if (ShouldRenderHeader)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "sx-settings-group-header");
            builder.AddAttribute(7, "brinorex-blazor");
            if (!string.IsNullOrEmpty(Icon))
            {
                builder.OpenComponent<SxIcon>(8);
                builder.AddComponentParameter(9, "Name", Icon);
                // The color key is derived from Id, Title and Icon. Items derive theirs from Title
                // and Description instead.
                builder.AddComponentParameter(10, "ColorKey", SxIconColorKey.From(Id, Title, Icon));
                builder.CloseComponent();
            }
            builder.OpenComponent<SxTypography>(11);
            builder.AddComponentParameter(12, "Variant", TypographyVariant.BodyStrong);
            // Title is passed as the typography's child content rather than as a parameter.
            builder.AddAttribute(13, "ChildContent", (RenderFragment)(header => header.AddContent(14, Title)));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", GetBodyClass());
        builder.AddAttribute(17, "brinorex-blazor");
        builder.AddContent(18, ChildContent);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Container is already set from the cascade here. If it is null, both registration and
    /// unregistration do nothing.
    /// </summary>
    protected override void OnInitialized()
    {
        Container?.RegisterGroup(this);
    }

    public void Dispose()
    {
        // Pairs with the registration in OnInitialized so the container does not keep disposed
        // groups.
        Container?.UnregisterGroup(this);
    }
}

public class SxSettingsItem : ComponentBase
{
    [Parameter] public string Title { get; set; } = "";
    [Parameter] public string? Class { get; set; }
    [Parameter] public string? Style { get; set; }
    [Parameter] public string? Icon { get; set; }
    [Parameter] public string? Description { get; set; }
    [Parameter] public string? EndIcon { get; set; }
    [Parameter] public string? Href { get; set; }
    [Parameter] public EventCallback OnClick { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// A whitespace-only Href counts as absent, so the row falls through to a button or a div.
    /// </summary>
    private bool HasHref => !string.IsNullOrWhiteSpace(Href);

    private Task HandleClick(Microsoft.AspNetCore.Components.Web.MouseEventArgs _)
    {
        // A link row may have no OnClick; it then returns a completed task and the browser follows
        // the href.
        if (!OnClick.HasDelegate) return Task.CompletedTask;
        return OnClick.InvokeAsync();
    }

    private string GetItemClass()
    {
        var classes = new List<string> { "sx-settings-item" };
        // Either a handler or a link marks the row as clickable.
        if (OnClick.HasDelegate || HasHref) classes.Add("sx-settings-item--clickable");
        if (!string.IsNullOrWhiteSpace(Class)) classes.Add(Class);
        return string.Join(" ", classes);
    }

    private string GetIconColorKey(string icon) => SxIconColorKey.From(Title, Description, icon);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var itemClass = GetItemClass();

        // Href takes precedence over OnClick. When both are set, the anchor navigates and also
        // invokes the callback.
        if (HasHref)
        {
            builder.OpenElement(0, "a");
            builder.AddAttribute(1, "href", Href);
            builder.AddAttribute(2, "class", itemClass);
            builder.AddAttribute(3, "style", Style);
            // Opts this link out of Blazor enhanced navigation.
            builder.AddAttribute(4, "data-enhance-nav", "false");
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleClick));
            builder.AddAttribute(6, "brinorex-blazor");
            builder.AddContent(7, ItemContent);
            builder.CloseElement();
            return;
        }

        if (OnClick.HasDelegate)
        {
            builder.OpenElement(8, "button");
            // "button" type keeps the row from submitting an enclosing form.
            builder.AddAttribute(9, "type", "button");
            builder.AddAttribute(10, "class", itemClass);
            builder.AddAttribute(11, "style", Style);
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleClick));
            builder.AddAttribute(13, "brinorex-blazor");
            builder.AddContent(14, ItemContent);
            builder.CloseElement();
            return;
        }

        // Rows with neither Href nor OnClick render as an inert div.
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", itemClass);
        builder.AddAttribute(17, "style", Style);
        builder.AddAttribute(18, "brinorex-blazor");
        builder.AddContent(19, ItemContent);
        builder.CloseElement();
    }

    /// <summary>
    /// Each access builds a new fragment. Its sequence numbers start at 20 so they do not overlap
    /// the outer element branches.
    /// </summary>
    private RenderFragment ItemContent => content =>
    {
        // Whitespace text between the element blocks in the rendered markup.
        content.AddMarkupContent(20, "\n    ");

        content.OpenElement(21, "div");
        content.AddAttribute(22, "class", "sx-settings-item-info");
        content.AddAttribute(23, "brinorex-blazor");
        if (!string.IsNullOrEmpty(Icon))
        {
            content.OpenComponent<SxIcon>(24);
            content.AddComponentParameter(25, "Name", Icon);
            content.AddComponentParameter(26, "ColorKey", GetIconColorKey(Icon));
            content.CloseComponent();
        }
        content.OpenElement(27, "div");
        content.AddAttribute(28, "class", "sx-settings-item-text");
        content.AddAttribute(29, "brinorex-blazor");
        content.OpenComponent<SxTypography>(30);
        content.AddComponentParameter(31, "Variant", TypographyVariant.Body);
        content.AddAttribute(32, "ChildContent", (RenderFragment)(title => title.AddContent(33, Title)));
        content.CloseComponent();
        // The caption is emitted only for a non-empty Description. The title is always emitted,
        // even when empty.
        if (!string.IsNullOrEmpty(Description))
        {
            content.OpenComponent<SxTypography>(34);
            content.AddComponentParameter(35, "Variant", TypographyVariant.Caption);
            content.AddComponentParameter(36, "Class", "sx-settings-item-desc");
            content.AddAttribute(37, "ChildContent", (RenderFragment)(desc => desc.AddContent(38, Description)));
            content.CloseComponent();
        }
        content.CloseElement();
        content.CloseElement();

        content.AddMarkupContent(39, "\n    ");

        content.OpenElement(40, "div");
        content.AddAttribute(41, "class", "sx-settings-item-action");
        content.AddAttribute(42, "brinorex-blazor");
        // Caller content comes before the optional end icon inside the action area.
        content.AddContent(43, ChildContent);
        if (!string.IsNullOrEmpty(EndIcon))
        {
            content.OpenComponent<SxIcon>(44);
            content.AddComponentParameter(45, "Name", EndIcon);
            content.AddComponentParameter(46, "Class", "sx-settings-item-end-icon");
            content.AddComponentParameter(47, "ColorKey", GetIconColorKey(EndIcon));
            content.CloseComponent();
        }
        content.CloseElement();

        content.AddMarkupContent(48, "\n    ");
    };
}
