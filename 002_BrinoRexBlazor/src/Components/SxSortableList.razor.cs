using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// A drag-and-drop list backed by a JavaScript module, with Blazor event integration.
/// </summary>
public class SxSortableList<TItem> : SxComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;

    /// <summary>
    /// The items to display and sort.
    /// </summary>
    [Parameter] public IEnumerable<TItem>? Items { get; set; }

    /// <summary>
    /// The template used to render each sortable item.
    /// </summary>
    [Parameter] public RenderFragment<TItem>? ItemTemplate { get; set; }

    /// <summary>
    /// Optional function to extract a unique key from each item.
    /// If not provided, <c>GetHashCode()</c> is used as a fallback.
    /// </summary>
    [Parameter] public Func<TItem, string>? ItemKey { get; set; }

    /// <summary>
    /// When true, allows items to be cloned (duplicated) when dragged out.
    /// </summary>
    [Parameter] public bool Clone { get; set; }

    /// <summary>
    /// When true, allows external items to be dropped into this list.
    /// </summary>
    [Parameter] public bool DropTarget { get; set; }

    /// <summary>
    /// Groups this list with other lists that share the same group name,
    /// allowing items to be moved between lists.
    /// </summary>
    [Parameter] public string? Group { get; set; }
    [Parameter] public bool Pull { get; set; } = true;
    [Parameter] public bool Put { get; set; } = true;
    [Parameter] public bool Sort { get; set; } = true;

    /// <summary>
    /// When true, only elements with the <c>sx-sortable-handle</c> class act as drag handles.
    /// </summary>
    [Parameter] public bool Handle { get; set; }

    /// <summary>
    /// Raised after a successful reorder with the <see cref="SortableListEventArgs{TItem}"/>.
    /// The consuming component should update its data in response.
    /// </summary>
    [Parameter] public EventCallback<SortableListEventArgs<TItem>> OnUpdate { get; set; }

    private ElementReference _container;
    private IJSObjectReference? _jsModule;
    private DotNetObjectReference<SxSortableList<TItem>>? _objRef;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        // Without an Id, a new random id is made on every render, so the id changes each time the
        // list re-renders.
        __builder.AddAttribute(1, "id", GetId());
        __builder.AddAttribute(2, "class", CombineClass("sx-sortable-list", Class));
        __builder.AddAttribute(3, "style", Style);
        __builder.AddMultipleAttributes(4, AdditionalAttributes);
        __builder.AddElementReferenceCapture(5, __value => _container = __value);

        if (Items is not null && ItemTemplate is not null)
        {
            var usedKeys = new HashSet<string>();
            foreach (var item in Items)
            {
                var itemKey = GetItemKey(item);
                var baseKey = itemKey;
                var suffix = 1;
                while (!usedKeys.Add(itemKey))
                {
                    itemKey = $"{baseKey}-{suffix++}";
                }

                __builder.OpenElement(6, "div");
                __builder.AddAttribute(7, "class", "sx-sortable-item");
                // The key is used both as data-id for the script and as the diff key; repeated keys
                // within the list get a numeric suffix so that each key is unique.
                __builder.AddAttribute(8, "data-id", itemKey);
                __builder.SetKey(itemKey);
                __builder.AddContent(9, ItemTemplate(item));
                __builder.CloseElement();
            }
        }

        __builder.CloseElement();
    }

    private string GetId()
    {
        return string.IsNullOrEmpty(Id) ? $"sx-sortable-{Guid.NewGuid():N}" : Id;
    }

    /// <summary>
    /// Without ItemKey the hash code is used, which can collide between equal or distinct items; a
    /// null item gets a random Guid, so its key changes on every render.
    /// </summary>
    private string GetItemKey(TItem item)
    {
        var key = ItemKey?.Invoke(item) ?? item?.GetHashCode().ToString();
        return key ?? Guid.NewGuid().ToString();
    }

    /// <summary>
    /// The script binds to the container only on the first render, so later changes to Group, Sort,
    /// Pull, Put, Handle, Clone or DropTarget are not passed to it.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            _jsModule = await JSRuntime.InvokeAsync<IJSObjectReference>(
                "import",
                "./_content/BrinoRex.Blazor/js/sx-sortable-list.js");

            _objRef = DotNetObjectReference.Create(this);

            await _jsModule.InvokeVoidAsync("init", _container, _objRef, new
            {
                group = Group,
                sort = Sort,
                pull = Pull,
                put = Put,
                handle = Handle ? ".sx-sortable-handle" : null,
                clone = Clone,
                dropTarget = DropTarget
            });
        }
    }

    /// <summary>
    /// Called by the JavaScript interop after a successful drop.
    /// </summary>
    [JSInvokable]
    public async Task OnJsUpdate(int oldIndex, int newIndex)
    {
        if (Items == null) return;

        var list = Items.ToList();
        // Out-of-range indices from the script are dropped silently and OnUpdate is not raised.
        if (oldIndex >= 0 && oldIndex < list.Count && newIndex >= 0 && newIndex < list.Count)
        {
            // Reordering works on a copy; Items itself is not changed, so the list only reflects
            // the move once the consumer uses NewItems.
            var item = list[oldIndex];
            list.RemoveAt(oldIndex);
            list.Insert(newIndex, item);

            await OnUpdate.InvokeAsync(new SortableListEventArgs<TItem>
            {
                OldIndex = oldIndex,
                NewIndex = newIndex,
                Item = item,
                NewItems = list
            });
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Nothing is sent to the script if the first render never finished loading the module.
        if (_jsModule is not null)
        {
            await _jsModule.InvokeVoidAsync("destroy", _container);
            await _jsModule.DisposeAsync();
        }

        _objRef?.Dispose();
    }
}
