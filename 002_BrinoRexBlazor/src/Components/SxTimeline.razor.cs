using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using BrinoRex.Blazor.Models;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// A container for SxTimelineItem components that provides consistent styling and layout.
/// </summary>
public class SxTimeline : SxComponentBase, IAsyncDisposable
{
    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Counts children during one render pass; each child takes the next index by calling
    /// CreateContextForChild.
    /// </summary>
    private int _childIndex = 0;
    private ElementReference _rootRef;
    private IJSObjectReference? _timelineModule;
    private bool _measureObserverAttached;

    /// <summary>
    /// Gets or sets the content of the timeline.
    /// </summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Optional repeated timeline items. When used with <see cref="ItemTemplate"/>, SxTimeline renders SxTimelineItem components directly.
    /// </summary>
    [Parameter]
    public IEnumerable<object>? Items { get; set; }

    /// <summary>
    /// Optional item template used with <see cref="Items"/>.
    /// </summary>
    [Parameter]
    public RenderFragment<object>? ItemTemplate { get; set; }

    /// <summary>
    /// Gets or sets the timeline orientation. Default is Vertical.
    /// </summary>
    [Parameter]
    public TimelineOrientation Orientation { get; set; } = TimelineOrientation.Vertical;

    /// <summary>
    /// Gets or sets the line position. Default is Start.
    /// </summary>
    [Parameter]
    public TimelineLinePosition LinePosition { get; set; } = TimelineLinePosition.Start;

    /// <summary>
    /// The alignment of item points on the timeline rail. Default is Distributed.
    /// </summary>
    [Parameter]
    public TimelinePointAlignment PointAlignment { get; set; } = TimelinePointAlignment.Distributed;

    /// <summary>
    /// Gets or sets the text overflow handling. Default is Wrap.
    /// </summary>
    [Parameter]
    public TimelineTextOverflow TextOverflow { get; set; } = TimelineTextOverflow.Wrap;

    /// <summary>
    /// Gets or sets the container flow mode. Default is Auto.
    /// </summary>
    [Parameter]
    public TimelineFlowMode FlowMode { get; set; } = TimelineFlowMode.Auto;

    /// <summary>
    /// Gets or sets the item sizing mode. Default is Equal.
    /// </summary>
    [Parameter]
    public TimelineItemSizing ItemSizing { get; set; } = TimelineItemSizing.Equal;

    /// <summary>
    /// Container width (e.g. 100%, 600px, 40rem). When omitted, inherits parent flex/grid sizing.
    /// </summary>
    [Parameter]
    public string? Width { get; set; }

    /// <summary>
    /// Container height (e.g. 80px, 20rem). When omitted, inherits parent sizing.
    /// </summary>
    [Parameter]
    public string? Height { get; set; }

    /// <summary>
    /// Container maximum height before vertical scrolling. Example: 40rem.
    /// </summary>
    [Parameter]
    public string? MaxHeight { get; set; }

    /// <summary>
    /// Per-item width used by horizontal content cards or equal-sized wrapped item boxes.
    /// </summary>
    [Parameter]
    public string? ItemWidth { get; set; }

    /// <summary>
    /// Minimum per-item width in horizontal flow or content sizing mode.
    /// </summary>
    [Parameter]
    public string? ItemMinWidth { get; set; }

    /// <summary>
    /// Maximum per-item width before wrapping/scrolling.
    /// </summary>
    [Parameter]
    public string? ItemMaxWidth { get; set; }

    /// <summary>
    /// Optional zero-based item index that should receive current styling.
    /// </summary>
    [Parameter]
    public int? CurrentIndex { get; set; }

    /// <summary>
    /// Reverses item order while keeping explicit positions stable.
    /// </summary>
    [Parameter]
    public bool Reverse { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", GetTimelineClass());
        builder.AddAttribute(3, "style", GetTimelineStyle());
        builder.AddAttribute(4, "title", Title);
        builder.AddMultipleAttributes(5, AdditionalAttributes);
        builder.AddAttribute(6, "brinorex-blazor");
        // The captured reference is handed to the JS module for measurement; it is only valid
        // after the first render.
        builder.AddElementReferenceCapture(7, value => _rootRef = value);

        // Only wrap mode gets the connector svg, left empty here for the JS module to fill.
        if (FlowMode == TimelineFlowMode.Wrap)
        {
            builder.AddMarkupContent(8, "<svg class=\"sx-timeline-connectors\" aria-hidden=\"true\" focusable=\"false\" brinorex-blazor></svg>");
        }

        if (Items != null && ItemTemplate != null)
        {
            var index = 0;
            // Reverse only reorders the Items sequence; ChildContent items are not reversed here.
            var orderedItems = Reverse ? Items.Reverse() : Items;
            foreach (var item in orderedItems)
            {
                // The index counts rendered order, so with Reverse the current marker follows
                // position, not the source item.
                var context = new SxTimelineContext(Orientation, LinePosition, index, IsCurrentIndex(index));
                builder.OpenComponent<CascadingValue<SxTimelineContext>>(9);
                builder.AddComponentParameter(10, "Value", context);
                builder.AddComponentParameter(11, "ChildContent", (RenderFragment)(itemBuilder =>
                {
                    itemBuilder.OpenComponent<SxTimelineItem>(12);
                    itemBuilder.AddComponentParameter(13, "ChildContent", (RenderFragment)(contentBuilder =>
                    {
                        contentBuilder.AddContent(14, ItemTemplate!(item));
                    }));
                    itemBuilder.CloseComponent();
                }));
                builder.CloseComponent();
                index++;
            }
        }

        // Items and ChildContent can both be given; child items render after the templated ones,
        // but their indexes restart at 0.
        if (ChildContent != null)
        {
            builder.AddContent(15, RenderChildItems);
        }

        builder.CloseElement();
    }

    private string GetTimelineClass()
    {
        var classes = CombineClass(
            "sx-timeline",
            Orientation == TimelineOrientation.Horizontal ? "sx-timeline--horizontal" : null,
            LinePosition == TimelineLinePosition.End ? "sx-timeline--end" : null,
            LinePosition == TimelineLinePosition.Alternate ? "sx-timeline--alternate" : null,
            TextOverflow == TimelineTextOverflow.Scroll ? "sx-timeline--text-scroll" : null,
            FlowMode == TimelineFlowMode.Wrap ? "sx-timeline--wrap" : null,
            ItemSizing == TimelineItemSizing.Content ? "sx-timeline--item-sizing-content" : null,
            "sx-timeline--point-align-" + EffectivePointAlignment.ToString().ToLowerInvariant(),
            !string.IsNullOrWhiteSpace(ItemWidth) ? "sx-timeline--has-item-width" : null,
            Reverse ? "sx-timeline--reverse" : null);

        return classes;
    }

    /// <summary>
    /// Auto resolves to Distributed, so the class name never ends in "auto".
    /// </summary>
    private TimelinePointAlignment EffectivePointAlignment => PointAlignment == TimelinePointAlignment.Auto ? TimelinePointAlignment.Distributed : PointAlignment;

    private string GetTimelineStyle()
    {
        var parts = new List<string>();

        // Each size is written both as a CSS variable for descendant rules and as the real
        // property on the container.
        if (!string.IsNullOrWhiteSpace(Width))
            parts.Add($"--sx-timeline-width: {Width}; width: {Width}");
        if (!string.IsNullOrWhiteSpace(Height))
            parts.Add($"--sx-timeline-height: {Height}; height: {Height}");
        if (!string.IsNullOrWhiteSpace(MaxHeight))
            parts.Add($"--sx-timeline-max-height: {MaxHeight}; max-height: {MaxHeight}");
        if (!string.IsNullOrWhiteSpace(ItemWidth))
            parts.Add($"--sx-timeline-item-width: {ItemWidth}");
        if (!string.IsNullOrWhiteSpace(ItemMinWidth))
            parts.Add($"--sx-timeline-item-min-width: {ItemMinWidth}");
        if (!string.IsNullOrWhiteSpace(ItemMaxWidth))
            parts.Add($"--sx-timeline-item-max-width: {ItemMaxWidth}");

        return CombineStyle(parts.ToArray());
    }

    /// <summary>
    /// The counter is reset at the start of every render so re-renders number children from 0
    /// again.
    /// </summary>
    private RenderFragment RenderChildItems => __builder =>
    {
        _childIndex = 0; // Reset counter before rendering children

        if (ChildContent != null)
        {
            __builder.OpenComponent<CascadingValue<SxTimeline>>(16);
            __builder.AddComponentParameter(17, "Value", this);
            // The name lets items request this parent by name rather than by type.
            __builder.AddComponentParameter(18, "Name", "TimelineParent");
            __builder.AddComponentParameter(19, "ChildContent", (RenderFragment)(childBuilder =>
            {
                childBuilder.AddContent(20, ChildContent);
            }));
            __builder.CloseComponent();
        }
    };

    /// <summary>
    /// Called by child items to get their context.
    /// </summary>
    internal SxTimelineContext CreateContextForChild()
    {
        var context = new SxTimelineContext(
            Orientation,
            LinePosition,
            _childIndex,
            IsCurrentIndex(_childIndex)
        );

        _childIndex++;
        return context;
    }

    private bool IsCurrentIndex(int index)
    {
        // A null CurrentIndex marks no item; out-of-range values also mark none.
        return CurrentIndex.HasValue && CurrentIndex.Value == index;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs after every render: the first attaches the observer, later ones ask the module to
        // refresh.
        await EnsureTimelineMeasurementAsync();
    }

    private async Task EnsureTimelineMeasurementAsync()
    {
        try
        {
            // The module is imported once and reused for later calls.
            _timelineModule ??= await JS.InvokeAsync<IJSObjectReference>("import", "./_content/BrinoRex.Blazor/js/sx-timeline.js");
            if (_timelineModule is null)
                return;

            if (_measureObserverAttached)
            {
                await _timelineModule.InvokeVoidAsync("refresh", _rootRef);
                return;
            }

            await _timelineModule.InvokeVoidAsync("initialize", _rootRef);
            _measureObserverAttached = true;
        }
        catch (JSDisconnectedException)
        {
            _measureObserverAttached = false;
        }
        catch (InvalidOperationException)
        {
            _measureObserverAttached = false;
        }
    }

    /// <summary>
    /// Releases the observer before the module itself is disposed; errors from a lost connection
    /// are ignored because there is nothing left to clean.
    /// </summary>
    private async Task DisposeTimelineMeasurementAsync()
    {
        if (_timelineModule is null)
            return;

        try
        {
            await _timelineModule.InvokeVoidAsync("dispose", _rootRef);
        }
        catch (JSDisconnectedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
        _measureObserverAttached = false;
    }

    /// <summary>
    /// Order matters: the JS side must drop the element before the module reference is released.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await DisposeTimelineMeasurementAsync();
        if (_timelineModule is not null)
        {
            try
            {
                await _timelineModule.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }
    }
}

/// <summary>
/// Cascading context for timeline items.
/// </summary>
public partial class SxTimelineContext
{
    /// <summary>
    /// Gets the zero-based index of this item.
    /// </summary>
    public int Index => ItemIndex;
}
