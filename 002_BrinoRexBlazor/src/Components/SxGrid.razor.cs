/*
 * Renders a 12-column grid container div and cascades itself to its child content, turning Gap,
 * Spacing, Justify and AlignItems into CSS classes and inline style. A handler may be bound to
 * OnBreakpointEnter at first render. If so, the grid registers with the JS sx_layout module under
 * a key and passes a .NET reference, so the script can call OnBreakpointChanged back. DisposeAsync
 * later unregisters under the same key and releases the reference. The key and the reference are
 * the state that registration and disposal share.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using System;
using System.Threading.Tasks;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// The <see cref="SxGrid"/> component provides a responsive grid layout system with 12 columns.
/// </summary>
public class SxGrid : SxComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Set only when breakpoint observation starts; DisposeAsync uses its presence to decide
    /// whether there is anything to undo.
    /// </summary>
    private DotNetObjectReference<SxGrid>? _objRef;
    private string? _breakpointObserverKey;

    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;

    /// <summary>
    /// Gets or sets the spacing between grid items. Default is 2.
    /// </summary>
    [Parameter] public int Spacing { get; set; } = 2;

    /// <summary>
    /// Gets or sets the alignment of grid items. Default is <see cref="GridAlignItems.Stretch"/>.
    /// </summary>
    [Parameter] public GridAlignItems AlignItems { get; set; } = GridAlignItems.Stretch;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", Id);
        __builder.AddAttribute(2, "class", GetClass());
        __builder.AddAttribute(3, "style", GetStyle());
        __builder.AddAttribute(4, "title", Title);
        __builder.AddMultipleAttributes(5, AdditionalAttributes);
        __builder.AddAttribute(6, "brinorex-blazor");
        // IsFixed true means children get this grid once and are not re-notified when its
        // parameters change.
        __builder.OpenComponent<CascadingValue<SxGrid>>(7);
        __builder.AddComponentParameter(8, "Value", (object?)this);
        __builder.AddComponentParameter(9, "IsFixed", true);
        __builder.AddComponentParameter(10, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.AddContent(11, ChildContent);
        }));
        __builder.CloseComponent();
        __builder.CloseElement();
    }

    /// <summary>
    /// Gets or sets the content of the grid.
    /// </summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Gets or sets the gap between grid items.
    /// </summary>
    [Parameter] public ControlSize? Gap { get; set; }

    /// <summary>
    /// Gets or sets the justification of grid items.
    /// </summary>
    [Parameter] public GridJustify Justify { get; set; }

    /// <summary>
    /// Callback invoked when the browser viewport crosses a responsive breakpoint.
    /// </summary>
    [Parameter] public EventCallback<Breakpoint> OnBreakpointEnter { get; set; }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Observation is only ever started on the first render, so a handler bound on a later
        // render never starts it.
        if (firstRender && OnBreakpointEnter.HasDelegate)
        {
            _objRef = DotNetObjectReference.Create(this);
            // Without an Id, a fresh GUID in "N" form (32 hex digits) gives each grid its own key.
            // The same key must later reach unobserveBreakpoints.
            _breakpointObserverKey = string.IsNullOrEmpty(Id) ? $"sx-grid-{Guid.NewGuid():N}" : Id;

            await JSRuntime.InvokeVoidAsync(
                "sx_layout.observeBreakpoints",
                _breakpointObserverKey,
                _objRef
            );
        }
    }

    [JSInvokable]
    public async Task OnBreakpointChanged(string breakpoint)
    {
        // Matching ignores case, so a lower-case name still finds its enum member. A string that
        // doesn't parse is dropped without raising the callback.
        if (Enum.TryParse<Breakpoint>(breakpoint, true, out var breakpointEnum))
        {
            await OnBreakpointEnter.InvokeAsync(breakpointEnum);
        }
    }

    private string GetClass()
    {
        // Gap adds only a marker class, and the size itself comes from GetStyle. With the default
        // alignment this yields "sx-grid--align-stretch".
        var classes = new[]
        {
            "sx-grid",
            Gap != null ? "sx-grid--gap" : null,
            $"sx-grid--justify-{Justify.ToString().ToLower()}",
            $"sx-grid--align-{AlignItems.ToString().ToLower()}"
        };

        return CombineClass(classes);
    }

    private string GetStyle()
    {
        string? gapStyle = null;
        // Gap and Spacing exclude each other, so when Gap is set the spacing token is never
        // emitted. For example, Gap Large gives "gap: var(--sx-spacing-md)".
        if (Gap != null)
        {
            // Any ControlSize not listed falls back to the same token as Medium.
            var gapValue = Gap.Value switch
            {
                ControlSize.None => "var(--sx-spacing-none)",
                ControlSize.Small => "var(--sx-spacing-xs)",
                ControlSize.Medium => "var(--sx-spacing-sm)",
                ControlSize.Large => "var(--sx-spacing-md)",
                ControlSize.XLarge => "var(--sx-spacing-lg)",
                _ => "var(--sx-spacing-sm)"
            };
            gapStyle = $"gap: {gapValue}";
            return CombineStyle(gapStyle);
        }

        // The multiplication happens in CSS: the default 2 yields "--sx-grid-spacing: calc(2 *
        // var(--sx-unit-rem))". Spacing is not range-checked, so 0 or negative values pass through
        // as written.
        string spacingToken = $"--sx-grid-spacing: calc({Spacing} * var(--sx-unit-rem))";
        return CombineStyle(spacingToken);
    }

    public async ValueTask DisposeAsync()
    {
        if (_objRef != null)
        {
            if (_breakpointObserverKey != null)
            {
                // A disconnected circuit or a cancelled call during teardown is swallowed, so
                // disposal does not throw.
                try
                {
                    await JSRuntime.InvokeVoidAsync(
                        "sx_layout.unobserveBreakpoints",
                        _breakpointObserverKey
                    );
                }
                catch (JSDisconnectedException)
                {
                    // NO-OP: JS disconnected
                }
                catch (TaskCanceledException)
                {
                    // NO-OP: Task cancelled
                }
            }
            // Released whether or not the unobserve call succeeded.
            _objRef.Dispose();
        }
    }
}
