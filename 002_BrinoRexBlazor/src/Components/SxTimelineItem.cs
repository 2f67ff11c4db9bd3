using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.Blazor.Models;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Individual timeline item that renders internal head and tail segments automatically.
/// </summary>
public class SxTimelineItem : SxComponentBase
{
    private SxTimelineContext? _resolvedContext;

    /// <summary>
    /// Sequence numbers are fixed literals so Blazor's diffing can match frames across renders. A
    /// new element needs its own unused number, not a renumbering of the existing ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", Id);
        __builder.AddAttribute(2, "class", GetItemClass());
        // A null value makes Blazor omit aria-current entirely, rather than rendering an empty
        // attribute.
        __builder.AddAttribute(3, "aria-current", IsCurrent ? "step" : null);
        __builder.AddAttribute(4, "style", GetItemStyle());
        __builder.AddAttribute(5, "title", Title);
        // Attributes set after this splat, such as the scoping marker, come later in the attribute
        // sequence. The explicit id, class, style and title can be overridden by matching keys in
        // AdditionalAttributes.
        __builder.AddMultipleAttributes(6, AdditionalAttributes);
        __builder.AddAttribute(7, "brinorex-blazor");
        
        // Label before (for alternate positions)
        if (LabelContent != null && IsAlternateSide)
        {
            __builder.OpenElement(8, "div");
            __builder.AddAttribute(9, "class", "sx-timeline-label");
            __builder.AddAttribute(10, "brinorex-blazor");
            __builder.AddContent(11, LabelContent);
            __builder.CloseElement();
        }
        
        // Internal tail (before head visually for proper stacking)
        __builder.AddMarkupContent(12, "<div class=\"sx-timeline-tail\" brinorex-blazor></div>\n    ");
        
        // Internal head with auto-extracted header text
        __builder.OpenElement(13, "div");
        __builder.AddAttribute(14, "class", GetHeadClass());
        __builder.AddAttribute(15, "brinorex-blazor");
        
        // Render combined point content OR standard content
        if (PointContent != null)
        {
            __builder.AddContent(16, PointContent);
        }
        else if (HasStructuredPointContent)
        {
            __builder.OpenElement(17, "div");
            __builder.AddAttribute(18, "class", GetPointStackClass());
            __builder.AddAttribute(19, "brinorex-blazor");
            
            if (HasPointTop)
            {
                __builder.OpenElement(20, "div");
                __builder.AddAttribute(21, "class", "sx-timeline-point-segment sx-timeline-point-segment--top");
                __builder.AddAttribute(22, "brinorex-blazor");
                // In each segment, a RenderFragment takes precedence over its text. The middle
                // segment falls back to PointText, not a "PointMiddleText".
                if (PointTopContent != null)
                {
                    __builder.AddContent(23, PointTopContent);
                }
                else
                {
                    __builder.AddContent(24, PointTopText);
                }
                __builder.CloseElement();
            }
            
            if (HasPointMiddle)
            {
                __builder.OpenElement(25, "div");
                __builder.AddAttribute(26, "class", "sx-timeline-point-segment sx-timeline-point-segment--middle");
                __builder.AddAttribute(27, "brinorex-blazor");
                if (PointMiddleContent != null)
                {
                    __builder.AddContent(28, PointMiddleContent);
                }
                else
                {
                    __builder.AddContent(29, PointText);
                }
                __builder.CloseElement();
            }
            
            if (HasPointBottom)
            {
                __builder.OpenElement(30, "div");
                __builder.AddAttribute(31, "class", "sx-timeline-point-segment sx-timeline-point-segment--bottom");
                __builder.AddAttribute(32, "brinorex-blazor");
                if (PointBottomContent != null)
                {
                    __builder.AddContent(33, PointBottomContent);
                }
                else
                {
                    __builder.AddContent(34, PointBottomText);
                }
                __builder.CloseElement();
            }
            
            __builder.CloseElement();
        }
        
        __builder.CloseElement();
        __builder.AddMarkupContent(35, "\n    ");
        
        // Content area
        __builder.OpenElement(36, "div");
        __builder.AddAttribute(37, "class", "sx-timeline-content");
        __builder.AddAttribute(38, "brinorex-blazor");
        
        // Label after (for normal positions)
        if (LabelContent != null && !IsAlternateSide)
        {
            __builder.OpenElement(39, "div");
            __builder.AddAttribute(40, "class", "sx-timeline-label");
            __builder.AddAttribute(41, "brinorex-blazor");
            __builder.AddContent(42, LabelContent);
            __builder.CloseElement();
        }
        
        // Time badge
        if (!string.IsNullOrEmpty(Time))
        {
            __builder.OpenElement(43, "div");
            __builder.AddAttribute(44, "class", "sx-timeline-time");
            __builder.AddAttribute(45, "brinorex-blazor");
            __builder.AddContent(46, Time);
            __builder.CloseElement();
        }
        
        // Title with completion indicator
        __builder.OpenElement(47, "div");
        __builder.AddAttribute(48, "class", "sx-timeline-title");
        __builder.AddAttribute(49, "brinorex-blazor");
        // Completed == null hides the indicator. False still renders it, as an empty unchecked
        // box.
        if (HasCompletion)
        {
            __builder.OpenElement(50, "span");
            __builder.AddAttribute(51, "class", GetCompletionClass());
            __builder.AddAttribute(52, "role", "checkbox");
            __builder.AddAttribute(53, "aria-label", GetCompletionAriaLabel());
            // The indicator is a read-only checkbox for assistive technology. It reports its state
            // but has no click handling.
            __builder.AddAttribute(54, "aria-checked", IsCompleted ? "true" : "false");
            __builder.AddAttribute(55, "aria-readonly", "true");
            __builder.AddAttribute(56, "brinorex-blazor");
            __builder.CloseElement();
        }
        __builder.OpenElement(57, "span");
        __builder.AddAttribute(58, "class", "sx-timeline-title-text");
        __builder.AddAttribute(59, "brinorex-blazor");
        // HeaderTextContent overrides HeaderText. The title span is always rendered, even when
        // both are empty, so the completion indicator keeps its anchor.
        if (HeaderTextContent != null)
        {
            __builder.AddContent(60, HeaderTextContent);
        }
        else
        {
            __builder.AddContent(61, HeaderText);
        }
        __builder.CloseElement();
        __builder.CloseElement();
        
        // Body content
        if (ChildContent != null)
        {
            __builder.OpenElement(62, "div");
            // Space-separated concatenation. The second class comes from the base component's text
            // selection setting.
            __builder.AddAttribute(63, "class", "sx-timeline-body " + GetTextSelectionContentClass());
            __builder.AddAttribute(64, "brinorex-blazor");
            __builder.AddContent(65, ChildContent);
            __builder.CloseElement();
        }
        
        __builder.CloseElement();
        __builder.CloseElement();
    }

    #region Parameters

    /// <summary>
    /// Header text extracted to the head area (always visible even in collapsed).
    /// </summary>
    [Parameter]
    public string HeaderText { get; set; } = "";

    /// <summary>
    /// Custom header text content (overrides HeaderText).
    /// </summary>
    [Parameter]
    public RenderFragment? HeaderTextContent { get; set; }

    /// <summary>
    /// Time badge text (e.g., "Jan 15" or "2pm").
    /// </summary>
    [Parameter]
    public string? Time { get; set; }

    /// <summary>
    /// Optional description content.
    /// </summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Completion indicator alignment relative to timeline point center line.
    /// </summary>
    [Parameter]
    public TimelineCompletionAlignment CompletionAlignment { get; set; } = TimelineCompletionAlignment.Center;

    /// <summary>
    /// Override head color (overrides TimelineColor).
    /// </summary>
    [Parameter]
    public string? Color { get; set; }

    /// <summary>
    /// Whether the item has a strong ring highlight.
    /// </summary>
    [Parameter]
    public bool Active { get; set; }

    /// <summary>
    /// Whether the item is the current component in the timeline.
    /// Renders an outer ring distinct from Active's internal ring.
    /// </summary>
    [Parameter]
    public bool Current { get; set; }

    /// <summary>
    /// Completion state marker shown on the timeline point.
    /// Null hides the marker.
    /// </summary>
    [Parameter]
    public bool? Completed { get; set; }

    /// <summary>
    /// Custom content for the timeline point (combines line point and item point).
    /// When set, this replaces the point content in the head.
    /// </summary>
    [Parameter]
    public RenderFragment? PointContent { get; set; }

    /// <summary>
    /// Text rendered in the top segment of a structured timeline item point.
    /// </summary>
    [Parameter]
    public string? PointTopText { get; set; }

    /// <summary>
    /// Text rendered in the middle segment of a structured timeline item point.
    /// </summary>
    [Parameter]
    public string? PointText { get; set; }

    /// <summary>
    /// Text rendered in the bottom segment of a structured timeline item point.
    /// </summary>
    [Parameter]
    public string? PointBottomText { get; set; }

    /// <summary>
    /// Content rendered in the top segment of a structured timeline item point.
    /// </summary>
    [Parameter]
    public RenderFragment? PointTopContent { get; set; }

    /// <summary>
    /// Content rendered in the middle segment of a structured timeline item point.
    /// </summary>
    [Parameter]
    public RenderFragment? PointMiddleContent { get; set; }

    /// <summary>
    /// Content rendered in the bottom segment of a structured timeline item point.
    /// </summary>
    [Parameter]
    public RenderFragment? PointBottomContent { get; set; }

    /// <summary>
    /// Custom content for label (alternative to Time or description).
    /// </summary>
    [Parameter]
    public RenderFragment? LabelContent { get; set; }

    /// <summary>
    /// Vertical point slot alignment within the timeline point area.
    /// </summary>
    [Parameter]
    public TimelinePointAlignment PointAlignment { get; set; }

    /// <summary>
    /// Point size for this item.
    /// </summary>
    [Parameter]
    public TimelinePointSize PointSize { get; set; } = TimelinePointSize.Medium;

    /// <summary>
    /// Point style for this item.
    /// </summary>
    [Parameter]
    public TimelinePointStyle PointStyle { get; set; }

    /// <summary>
    /// Point variant for this item.
    /// </summary>
    [Parameter]
    public TimelinePointVariant PointVariant { get; set; }

    #endregion

    #region Cascading Parameters

    /// <summary>
    /// Timeline context cascaded from nested parent timeline.
    /// </summary>
    [CascadingParameter]
    private SxTimelineContext? Context { get; set; }

    /// <summary>
    /// Timeline parent reference for inference.
    /// </summary>
    [CascadingParameter(Name = "TimelineParent")]
    private SxTimeline? TimelineParent { get; set; }

    #endregion

    #region Computed Properties

    /// <summary>
    /// Resolved context (either directly provided or inferred from parent).
    /// </summary>
    private SxTimelineContext? ResolvedContext
    {
        // Only a context built from TimelineParent is cached. After it is built, every later read
        // returns it, even if a cascaded Context arrives afterwards. CreateContextForChild
        // therefore runs once per item, unless it returns null.
        get
        {
            if (_resolvedContext != null)
                return _resolvedContext;
            
            // A cascaded Context is read fresh on each access and is never stored in the cache.
            if (Context != null)
                return Context;
            
            if (TimelineParent != null)
            {
                _resolvedContext = TimelineParent.CreateContextForChild();
                return _resolvedContext;
            }
            
            // With no context at all, the side and current checks below fall back to start-side
            // and not-current.
            return null;
        }
    }

    /// <summary>
    /// Whether this item is on the alternate side of the timeline.
    /// </summary>
    private bool IsAlternateSide
    {
        get
        {
            var ctx = ResolvedContext;
            if (ctx == null) 
                return false;
            
            // Only odd indices (1, 3, 5, ...) swap sides in Alternate mode, so the first item
            // (index 0) stays on the start side.
            return ctx.LinePosition == TimelineLinePosition.Alternate && ctx.ItemIndex % 2 == 1;
        }
    }

    /// <summary>
    /// Whether this item is at the end side.
    /// </summary>
    private bool IsEndSide
    {
        get
        {
            var ctx = ResolvedContext;
            if (ctx == null) 
                return false;
            
            // Both End layout and odd-indexed Alternate items get the end-side class. This keeps
            // alternating items mirrored with the same CSS as a fully end-aligned timeline.
            if (ctx.LinePosition == TimelineLinePosition.End)
                return true;
            
            if (ctx.LinePosition == TimelineLinePosition.Alternate && ctx.ItemIndex % 2 == 1)
                return true;
            
            return false;
        }
    }

    /// <summary>
    /// Whether this item is the current component, either explicitly or by cascade.
    /// </summary>
    private bool IsCurrent => Current || ResolvedContext?.IsCurrent == true;

    /// <summary>
    /// Whether this item renders an explicit completion state.
    /// </summary>
    private bool HasCompletion => Completed.HasValue;

    /// <summary>
    /// Whether this item is completed.
    /// </summary>
    private bool IsCompleted => Completed == true;

    #endregion

    #region Class/Style Builders

    private string GetItemClass()
    {
        var classes = new List<string?>
        {
            "sx-timeline-item",
            Active ? "sx-is-active" : null,
            IsCurrent ? "sx-is-current" : null,
            HasCompletion ? "sx-timeline-item--has-completion" : null,
            HasCompletion ? $"sx-timeline-item--completion-{CompletionAlignment.ToString().ToLowerInvariant()}" : null,
            IsCompleted ? "sx-is-completed" : null,
            IsDisabled ? "sx-is-disabled" : null,
            IsEndSide ? "sx-timeline-item--end" : null,
            $"sx-timeline-item--point-align-{PointAlignment.ToString().ToLowerInvariant()}",
            PointSize != TimelinePointSize.Medium ? $"sx-timeline-item--point-{PointSize.ToString().ToLowerInvariant()}" : null,
            HasAnyPointContent ? "sx-timeline-item--custom-point" : null,
            HasStructuredPointContent ? "sx-timeline-item--structured-point" : null
        };
        
        // Null entries in the list are conditions that did not apply. CombineClass receives them
        // alongside the set classes.
        return CombineClass(classes.ToArray());
    }

    private string GetHeadClass()
    {
        var classes = new List<string> { "sx-timeline-head" };
        
        // Defaults produce no modifier: Medium size and Pill style add nothing. Of the variants,
        // only Filled adds a class.
        if (PointSize != TimelinePointSize.Medium)
            classes.Add($"sx-timeline-head--{PointSize.ToString().ToLowerInvariant()}");
        if (PointStyle != TimelinePointStyle.Pill)
            classes.Add($"sx-timeline-head--{PointStyle.ToString().ToLowerInvariant()}");
        if (PointVariant == TimelinePointVariant.Filled)
            classes.Add("sx-timeline-head--filled");
        if (HasAnyPointContent)
            classes.Add("sx-timeline-head--has-content");
        if (HasStructuredPointContent)
            classes.Add("sx-timeline-head--structured-content");
        
        return string.Join(" ", classes);
    }

    private string GetCompletionClass()
    {
        return IsCompleted
            ? "sx-timeline-completion sx-timeline-completion--completed"
            : "sx-timeline-completion sx-timeline-completion--empty";
    }

    private string GetCompletionAriaLabel()
    {
        return IsCompleted ? "Completed" : "Not completed";
    }

    /// <summary>
    /// A segment counts as present if it has content or a non-empty text. Whitespace-only text
    /// still counts.
    /// </summary>
    private bool HasPointTop => PointTopContent != null || !string.IsNullOrEmpty(PointTopText);

    private bool HasPointMiddle => PointMiddleContent != null || !string.IsNullOrEmpty(PointText);

    private bool HasPointBottom => PointBottomContent != null || !string.IsNullOrEmpty(PointBottomText);

    private bool HasStructuredPointContent => HasPointTop || HasPointMiddle || HasPointBottom;

    private bool HasAnyPointContent => PointContent != null || HasStructuredPointContent;

    /// <summary>
    /// Counts the segments present. Top and bottom only gives 2, which also earns the split class
    /// below. All three give 3 and the full class.
    /// </summary>
    private int PointSegmentCount => (HasPointTop ? 1 : 0) + (HasPointMiddle ? 1 : 0) + (HasPointBottom ? 1 : 0);

    private string GetPointStackClass()
    {
        var classes = new List<string> { "sx-timeline-point-stack", $"sx-timeline-point-stack--{PointSegmentCount}" };

        if (HasPointTop && HasPointBottom && !HasPointMiddle)
            classes.Add("sx-timeline-point-stack--split");
        if (HasPointTop && HasPointMiddle && HasPointBottom)
            classes.Add("sx-timeline-point-stack--full");

        return string.Join(" ", classes);
    }

    /// <summary>
    /// A null, empty or whitespace-only Color sets no CSS variable, leaving the head color to the
    /// stylesheet. Any other value is written into the style verbatim.
    /// </summary>
    private string? GetItemStyle()
    {
        return CombineStyle(
            !string.IsNullOrWhiteSpace(Color) ? $"--sx-timeline-head-color: {Color}" : null,
            Style
        );
    }

    #endregion
}
