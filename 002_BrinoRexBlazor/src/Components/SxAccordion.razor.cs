/*
 * Renders an accordion container and tracks which of its items are open. It passes itself to child
 * items through a fixed cascading value, so items can register with AddItem, check IsItemExpanded
 * and call ToggleItem. In single mode the open item is ActiveId. With AllowMultiple, a private id
 * set is seeded once from ActiveIds and holds the open ids.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.Blazor.Models;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace BrinoRex.Blazor.Components
{
    public class SxAccordion : SxComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "id", Id);
            __builder.AddAttribute(2, "class", GetClass());
            __builder.AddAttribute(3, "style", CombineStyle(System.Array.Empty<string>()));
            __builder.AddAttribute(4, "title", @Title);
            __builder.AddMultipleAttributes(5, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.IEnumerable<global::System.Collections.Generic.KeyValuePair<string, object>>>(@AdditionalAttributes));
            __builder.AddAttribute(6, "brinorex-blazor");
            __builder.OpenComponent<CascadingValue<SxAccordion>>(7);
            __builder.AddComponentParameter(8, "Value", this);
            // IsFixed tells children not to watch the cascaded value for changes; the accordion is
            // always passed as the same instance.
            __builder.AddComponentParameter(9, "IsFixed", true);
            __builder.AddComponentParameter(10, "ChildContent", (RenderFragment)((__builder2) => {
                __builder2.AddContent(11, ChildContent);
            }));
            __builder.CloseComponent();
            __builder.CloseElement();
        }

    [Parameter] public RenderFragment ChildContent { get; set; }

    /// <summary>Single mode: the id of the open item (null = all closed).</summary>
    [Parameter] public string ActiveId { get; set; }
    [Parameter] public EventCallback<string> ActiveIdChanged { get; set; }

    [Parameter] public bool AllowMultiple { get; set; }

    /// <summary>Multi mode: ids of open items.</summary>
    [Parameter] public IReadOnlyCollection<string> ActiveIds { get; set; }
    [Parameter] public EventCallback<IReadOnlyCollection<string>> ActiveIdsChanged { get; set; }

    [Parameter] public EventCallback<SxAccordionItem> OnAccordionItemChange { get; set; }

    [Parameter] public SxSafeSurfaceMode SafeSurfaceMode { get; set; }

    private List<SxAccordionItem> _items = [];
    private readonly HashSet<string> _activeIds = new(StringComparer.Ordinal);
    /// <summary>
    /// ActiveIds is copied only on the first parameter set where it is non-null, so later values
    /// from the parent are ignored and the internal set stays authoritative.
    /// </summary>
    private bool _activeIdsSeeded;

    protected override void OnParametersSet()
    {
        if (AllowMultiple && ActiveIds != null && !_activeIdsSeeded)
        {
            _activeIds.Clear();
            foreach (var id in ActiveIds) _activeIds.Add(id);
            _activeIdsSeeded = true;
        }
    }

    public void AddItem(SxAccordionItem item)
    {
        // Ignores an item that has already registered, then re-renders so the new item appears.
        if (_items.Contains(item)) return;
        _items.Add(item);
        StateHasChanged();
    }

    public bool IsItemExpanded(string itemId)
    {
        if (itemId is null) return false;
        // A null id is never expanded in either mode.
        return AllowMultiple ? _activeIds.Contains(itemId) : itemId == ActiveId;
    }

    public async Task ToggleItem(SxAccordionItem item)
    {
        var itemId = item.ResolvedId;
        if (AllowMultiple)
        {
            // When Add returns false, the id was already open, so it is removed instead. A null id
            // leaves the set unchanged, but the callbacks still fire.
            if (itemId is not null && !_activeIds.Add(itemId))
                _activeIds.Remove(itemId);
            // Sends a snapshot array rather than the live set.
            await ActiveIdsChanged.InvokeAsync(_activeIds.ToArray());
        }
        else
        {
            // If ActiveId is "a", toggling "a" closes everything, and toggling "b" opens "b" and
            // closes "a".
            ActiveId = itemId == ActiveId ? null : itemId;
            await ActiveIdChanged.InvokeAsync(ActiveId);
        }

        await OnAccordionItemChange.InvokeAsync(item);
        StateHasChanged();
    }

    private string GetClass() => CombineClass(
        "sx-accordion",
        "sx-safe-surface",
        "sx-safe-surface--all-rounded",
        GetSafeSurfaceModeClass(SafeSurfaceMode)
    );
    }
}
