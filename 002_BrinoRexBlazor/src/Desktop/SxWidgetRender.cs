using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Desktop;

/// <summary>Helpers for building widget body render fragments.</summary>
public static class SxWidgetRender
{
    /// <summary>
    /// Renders a Blazor component with the standard <c>[Parameter] WidgetInstanceContext Context</c> signature used
    /// by widget body components.
    /// </summary>
    public static RenderFragment<WidgetInstanceContext> Component<TComponent>()
        where TComponent : IComponent =>
        ctx => builder =>
        {
            builder.OpenComponent<TComponent>(0);
            // The parameter name must be "Context"; the component needs a matching [Parameter] or
            // rendering throws.
            builder.AddComponentParameter(1, "Context", ctx);
            builder.CloseComponent();
        };

    /// <summary>
    /// Renders a parameterless component for widgets that rely on ambient cascading state instead of a
    /// per-instance <c>Context</c> parameter.
    /// </summary>
    public static RenderFragment<WidgetInstanceContext> Surface<TComponent>()
        where TComponent : IComponent =>
        _ => builder =>
        {
            // Widget context is discarded; the component gets no parameters.
            builder.OpenComponent<TComponent>(0);
            builder.CloseComponent();
        };
}
