/*
 * Lists items and asks the parent for more when a sentinel element below them scrolls into view.
 * After the first render it imports a script module and gives it the sentinel and a reference to
 * this component, which the script calls back through HandleScroll. Disposal stops the observation
 * and releases both references.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace BrinoRex.Blazor.Components;

public partial class SxInfiniteList<TItem> : SxComponentBase, IAsyncDisposable
{
    private ElementReference _sentinel;
    private IJSObjectReference? _module;
    private DotNetObjectReference<SxInfiniteList<TItem>>? _selfRef;

    [Inject] private IJSRuntime JS { get; set; } = default!;

    [Parameter] public IEnumerable<TItem> Items { get; set; } = Enumerable.Empty<TItem>();
    [Parameter] public RenderFragment<TItem> ItemContent { get; set; }
    [Parameter] public float ItemHeight { get; set; } = 3;
    [Parameter] public int OverscanCount { get; set; } = 5;
    [Parameter] public EventCallback OnLoadMore { get; set; }
    /// <summary>
    /// Invariant culture keeps the decimal point a dot, so 2.5 gives 2.5rem rather than 2,5rem.
    /// </summary>
    private string GetStyle() => CombineStyle($"--sx-infinite-item-height: {ItemHeight.ToString(CultureInfo.InvariantCulture)}rem");

    private async Task HandleLoadMoreTrigger()
    {
        // Triggers are ignored while disabled or already loading, or when no handler is bound.
        if (IsDisabled || Loading || !OnLoadMore.HasDelegate)
        {
            return;
        }

        await OnLoadMore.InvokeAsync();
    }

    /// <summary>
    /// The sentinel below the items scrolled into view (sx-infinite-list.js watches it).
    /// </summary>
    [JSInvokable]
    public async Task HandleScroll(EventArgs e)
    {
        await HandleLoadMoreTrigger();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Setting up only once avoids observing the sentinel again on every re-render.
        if (!firstRender) return;
        _selfRef = DotNetObjectReference.Create(this);
        _module = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/BrinoRex.Blazor/js/sx-infinite-list.js");
        await _module.InvokeVoidAsync("observe", _sentinel, _selfRef);
    }

    public async ValueTask DisposeAsync()
    {
        if (_module is not null)
        {
            // If the JS connection is already gone the module cannot be reached, so that exception
            // is swallowed and the .NET reference is still disposed.
            try
            {
                await _module.InvokeVoidAsync("unobserve", _sentinel);
                await _module.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
            }
        }
        _selfRef?.Dispose();
    }
}
