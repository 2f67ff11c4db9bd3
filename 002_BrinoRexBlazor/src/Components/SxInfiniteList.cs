using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.AspNetCore.Components.Web;

namespace BrinoRex.Blazor.Components;

public partial class SxInfiniteList<TItem> : SxComponentBase
{
    [Parameter] public IEnumerable<TItem> Items { get; set; } = Enumerable.Empty<TItem>();
    [Parameter] public RenderFragment<TItem> ItemContent { get; set; }
    [Parameter] public float ItemHeight { get; set; } = 3;
    [Parameter] public int OverscanCount { get; set; } = 5;
    [Parameter] public EventCallback OnLoadMore { get; set; }
    /// <summary>
    /// Invariant culture keeps a decimal point, so 2.5 becomes 2.5rem rather than 2,5rem.
    /// </summary>
    private string GetStyle() => CombineStyle($"--sx-infinite-item-height: {ItemHeight.ToString(CultureInfo.InvariantCulture)}rem");

    /// <summary>
    /// Skipped while disabled, already loading, or with no handler, so repeated triggers do not
    /// request more pages in parallel.
    /// </summary>
    private async Task HandleLoadMoreTrigger()
    {
        if (IsDisabled || Loading || !OnLoadMore.HasDelegate)
        {
            return;
        }

        await OnLoadMore.InvokeAsync();
    }

    private async Task HandleScroll(EventArgs e)
    {
        await Task.CompletedTask;
    }
}
