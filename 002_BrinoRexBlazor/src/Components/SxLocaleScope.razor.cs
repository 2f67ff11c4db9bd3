using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Cascades the current <see cref="ILocaleState.CultureName"/> to descendant components so they can
/// re-evaluate culture-sensitive text when the selected UI language changes. Nested scopes shadow the
/// outer value for their subtree.
/// </summary>
public class SxLocaleScope : ComponentBase, IDisposable
{
        /// <summary>
        /// Changed is subscribed in OnInitialized and removed in Dispose, so this scope must be
        /// disposed or the locale state keeps a reference to it.
        /// </summary>
        [Inject]
        private ILocaleState Locale { get; set; } = default!;

        /// <summary>Gets or sets the subtree that should observe the scoped culture.</summary>
        [Parameter]
        public RenderFragment? ChildContent { get; set; }

        /// <inheritdoc />
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
                // The culture name is passed down under the name "CurrentCulture", so descendants
                // must use that same name to receive it; nested scopes hide outer ones.
                __builder.OpenComponent<CascadingValue<string>>(0);
                __builder.AddComponentParameter(1, "Value", Locale.CultureName);
                __builder.AddComponentParameter(2, "Name", "CurrentCulture");
                __builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(childBuilder =>
                        childBuilder.AddContent(4, ChildContent)));
                __builder.CloseComponent();
        }

        /// <inheritdoc />
        protected override void OnInitialized()
        {
                Locale.Changed += OnLocaleChanged;
        }

        private void OnLocaleChanged()
        {
                // Changed may fire outside the renderer's sync context, so the rerender is sent
                // through InvokeAsync and the returned task is not awaited.
                _ = InvokeAsync(StateHasChanged);
        }

        /// <inheritdoc />
        public void Dispose()
        {
                Locale.Changed -= OnLocaleChanged;
        }
}
