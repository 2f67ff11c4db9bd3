/*
 * Shows an SxMenu as a right-click menu. After the first render, it imports a JS module and
 * registers TriggerId with a .NET reference. The script then calls OpenAtPosition with pointer
 * coordinates. That call stores the point, renders an empty fixed-position div there, and opens
 * the menu anchored to it. Before any right click, the menu anchors to the trigger element itself.
 * DisposeAsync unregisters the trigger and releases both the module and the reference.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace BrinoRex.Blazor.Components;

public class SxContextMenu : SxComponentBase, IAsyncDisposable
{
    private SxMenu? _menu;
    private bool _isOpen;
    private IJSObjectReference? _jsModule;
    private DotNetObjectReference<SxContextMenu>? _objRef;
    // Where the last right click landed; the menu is anchored to an empty element placed there.
    private (double X, double Y)? _point;
    /// <summary>
    /// Each instance gets its own anchor id, so several context menus on a page do not share an
    /// anchor element.
    /// </summary>
    private readonly string _pointId = $"sx-context-point-{Guid.NewGuid():N}";

    [Inject] private IJSRuntime JSRuntime { get; set; } = null!;

    [Parameter] public string? TriggerId { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public EventCallback OnOpen { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", CombineClass(new[] { "sx-context-menu-host", Class }));
        builder.AddAttribute(3, "style", Style);
        builder.AddAttribute(4, "title", Title);
        builder.AddMultipleAttributes(5, AdditionalAttributes);
        builder.OpenComponent<SxMenu>(6);
        // Once a point has been recorded, every later render anchors to it instead of the trigger.
        builder.AddComponentParameter(7, "AnchorId", _point.HasValue ? _pointId : TriggerId);
        builder.AddComponentParameter(8, "Placement", MenuPlacement.Auto);
        builder.AddComponentParameter(9, "OnOpen", EventCallback.Factory.Create(this, OnOpen));
        builder.AddComponentParameter(10, "OnClose", EventCallback.Factory.Create(this, OnClose));
        builder.AddComponentParameter(11, "IsOpen", _isOpen);
        // Two-way binding records when the menu closes itself, so the next render does not pass a
        // stale true back to it.
        builder.AddComponentParameter(12, "IsOpenChanged", EventCallback.Factory.Create<bool>(this, value => _isOpen = value));
        builder.AddAttribute(13, "ChildContent", (RenderFragment)(content => content.AddContent(14, ChildContent)));
        // _menu is only set once the menu has rendered; OpenAtPosition does nothing before that.
        builder.AddComponentReferenceCapture(15, value => _menu = (SxMenu)value);
        builder.CloseComponent();
        if (_point is { } point)
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "id", _pointId);
            // Invariant formatting keeps a dot as the decimal separator in the CSS whatever the
            // culture, e.g. 12.5 becomes "12.5px" rather than "12,5px".
            builder.AddAttribute(18, "style", FormattableString.Invariant($"position: fixed; left: {point.X}px; top: {point.Y}px;"));
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Without a TriggerId, no script is loaded and nothing calls OpenAtPosition.
        if (firstRender && !string.IsNullOrEmpty(TriggerId))
        {
             _jsModule = await JSRuntime.InvokeAsync<IJSObjectReference>("import", "./_content/BrinoRex.Blazor/js/sx-context-menu.js");
             
             _objRef = DotNetObjectReference.Create(this);
             await _jsModule.InvokeVoidAsync("registerContextMenu", TriggerId, _objRef);
        }
    }

    [JSInvokable]
    public async Task OpenAtPosition(double x, double y)
    {
        if (_menu != null)
        {
            // Rendered before opening, so the menu is placed at the pointer.
            _point = (x, y);
            StateHasChanged();
            await _menu.Open();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Unregistering is only possible when the module was loaded, which happened only on a
        // first render that had a TriggerId.
        if (_jsModule != null)
        {
            if (!string.IsNullOrEmpty(TriggerId))
            {
                await _jsModule.InvokeVoidAsync("unregisterContextMenu", TriggerId);
            }
            await _jsModule.DisposeAsync();
        }
        _objRef?.Dispose();
    }
}
