/*
 * Renders the page matched by a Router. The page type and route values go to a DynamicComponent,
 * which is wrapped in a LayoutView when the page or DefaultLayout names a layout. Nothing renders
 * while RouteData is null.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Renders a Router route match inside a Shell-owned content host.
/// </summary>
public class SxRouteContent : ComponentBase
{
    [Parameter]
    [EditorRequired]
    public RouteData RouteData { get; set; } = default!;

    [Parameter]
    public Type? DefaultLayout { get; set; }

    /// <summary>
    /// Part of the page host identity. Include tenant/version/culture in this value to
    /// force Blazor to remount the page host when those runtime dimensions change.
    /// </summary>
    [Parameter]
    public object? ComponentKey { get; set; }

    [CascadingParameter(Name = "SxRouteComponentKey")]
    private object? CascadedComponentKey { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (RouteData is not null)
        {
            builder.AddContent(0, RenderRouteData(RouteData));
        }
    }

    private RenderFragment RenderRouteData(RouteData routeData)
    {
        return builder =>
        {
            // An explicit ComponentKey wins over the cascaded SxRouteComponentKey value. With
            // neither set, no key is applied, and the page instance is kept across route changes
            // to the same page type.
            object? componentKey = ComponentKey ?? CascadedComponentKey;

            RenderFragment renderPage = pageBuilder =>
            {
                pageBuilder.OpenComponent<DynamicComponent>(0);

                if (componentKey is not null)
                {
                    // A changed key makes Blazor discard the old DynamicComponent and its page and
                    // create new ones, rather than updating them.
                    pageBuilder.SetKey(componentKey);
                }

                pageBuilder.AddAttribute(1, "Type", routeData.PageType);
                pageBuilder.AddAttribute(2, "Parameters", routeData.RouteValues);
                pageBuilder.CloseComponent();
            };

            Type? layoutType = ResolveLayout(routeData.PageType);
            if (layoutType is null)
            {
                renderPage(builder);
                return;
            }

            builder.OpenComponent<LayoutView>(0);
            builder.AddAttribute(1, "Layout", layoutType);
            builder.AddAttribute(2, "ChildContent", renderPage);
            builder.CloseComponent();
        };
    }

    /// <summary>
    /// The page's first LayoutAttribute, inherited ones included, wins over DefaultLayout; when
    /// both are absent, the page renders with no LayoutView.
    /// </summary>
    private Type? ResolveLayout(Type pageType)
    {
        return pageType.GetCustomAttributes(true)
            .OfType<LayoutAttribute>()
            .FirstOrDefault()?.LayoutType ?? DefaultLayout;
    }
}
