using Microsoft.AspNetCore.Components;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// COMMANDBAR search item with inline, compact button, and popover presentations.
/// </summary>
public partial class SxCommandBarSearch
{
    #region Fields

    /// <summary>
    /// Each instance gets unique anchor ids, so tooltips and popovers of several search items in
    /// one document never target each other's elements.
    /// </summary>
    private readonly string _inlineAnchorId = $"sx-commandbar-search-inline-{Guid.NewGuid():N}";
    private readonly string _compactAnchorId = $"sx-commandbar-search-compact-{Guid.NewGuid():N}";
    private readonly string _minimalAnchorId = $"sx-commandbar-search-minimal-{Guid.NewGuid():N}";
    private SxSearch? _popoverSearch;
    private bool _popoverOpen;
    private bool _focusPopoverAfterRender;

    #endregion

    #region Parameters

    /// <summary>
    /// Search query value.
    /// </summary>
    [Parameter]
    public string? Value { get; set; }

    /// <summary>
    /// Callback invoked when the query changes.
    /// </summary>
    [Parameter]
    public EventCallback<string> ValueChanged { get; set; }

    /// <summary>
    /// Callback invoked when the query is committed through search.
    /// </summary>
    [Parameter]
    public EventCallback<string> OnSearch { get; set; }

    /// <summary>
    /// Callback invoked when the query is cleared.
    /// </summary>
    [Parameter]
    public EventCallback OnClear { get; set; }

    /// <summary>
    /// Placeholder text used by the input and compact button.
    /// </summary>
    [Parameter]
    public string Placeholder { get; set; } = "Search";

    /// <summary>
    /// Label shown by the input presentation and compact button when set.
    /// </summary>
    [Parameter]
    public string? Label { get; set; }

    /// <summary>
    /// Text shown on the compact button. Defaults to the label or placeholder.
    /// </summary>
    [Parameter]
    public string? ButtonLabel { get; set; }

    /// <summary>
    /// Icon shown inside inline/popover input and on compact trigger.
    /// </summary>
    [Parameter]
    public string Icon { get; set; } = "magnifying-glass";

    /// <summary>
    /// Icon style.
    /// </summary>
    [Parameter]
    public IconStyle IconStyle { get; set; } = IconStyle.Regular;

    /// <summary>
    /// Shows a clear button when input has content.
    /// </summary>
    [Parameter]
    public bool Clearable { get; set; } = true;

    /// <summary>
    /// Allows AI assist icons inside search controls.
    /// </summary>
    [Parameter]
    public bool AiAssistEnabled { get; set; }

    /// <summary>
    /// Shows the field label over the input in the inline and popover presentation.
    /// </summary>
    [Parameter]
    public bool ShowInputLabel { get; set; }

    /// <summary>
    /// Makes the input chrome background transparent while keeping focus feedback.
    /// </summary>
    [Parameter]
    public bool Borderless { get; set; }

    /// <summary>
    /// Accessible label. Defaults to the visible label, button label, or input placeholder.
    /// </summary>
    [Parameter]
    public string? AriaLabel { get; set; }

    /// <summary>
    /// Makes inline input and popover input read-only while keeping focus.
    /// </summary>
    [Parameter]
    public bool ReadOnly { get; set; }

    /// <summary>
    /// Forwards required state to search controls.
    /// </summary>
    [Parameter]
    public bool Required { get; set; }

    /// <summary>
    /// Visual appearance for inline and popover input chrome.
    /// </summary>
    [Parameter]
    public SxInputAppearance InputAppearance { get; set; } = SxInputAppearance.Outline;

    /// <summary>
    /// Visual appearance for the compact and minimal trigger buttons. When omitted, COMMANDBAR defaults apply.
    /// </summary>
    [Parameter]
    public ButtonAppearance? TriggerAppearance { get; set; }

    /// <summary>
    /// Inline presentation layout.
    /// </summary>
    [Parameter]
    public CommandBarItemLayout InlineLayout { get; set; } = new("6rem", "14rem", "24rem", 1);

    /// <summary>
    /// Compact presentation layout.
    /// </summary>
    [Parameter]
    public CommandBarItemLayout CompactLayout { get; set; } = CommandBarItemLayout.Content;

    /// <summary>
    /// Minimal presentation layout.
    /// </summary>
    [Parameter]
    public CommandBarItemLayout MinimalLayout { get; set; } = new(
        "var(--sx-control-height-sm)",
        "var(--sx-control-height-sm)",
        "var(--sx-control-height-sm)",
        0);

    /// <summary>
    /// Closes the popover after search submission.
    /// </summary>
    [Parameter]
    public bool ClosePopoverOnSearch { get; set; } = true;

    #endregion

    #region Computed Properties

    /// <summary>
    /// The label appears inside the inputs only when ShowInputLabel is set. The buttons still use
    /// Label through EffectiveButtonLabel either way.
    /// </summary>
    private string? InputLabel => ShowInputLabel ? Label : null;

    /// <summary>
    /// The fallback order is ButtonLabel, then Label, then Placeholder. Whitespace-only values
    /// count as unset, so with Label "  " and Placeholder "Search" the result is "Search".
    /// </summary>
    private string EffectiveButtonLabel =>
        string.IsNullOrWhiteSpace(ButtonLabel)
            ? string.IsNullOrWhiteSpace(Label)
                ? Placeholder
                : Label
            : ButtonLabel!;

    /// <summary>
    /// The fallback order is AriaLabel, then Label, then EffectiveButtonLabel, so every
    /// presentation keeps a non-empty accessible name whenever Placeholder is non-empty.
    /// </summary>
    private string EffectiveAriaLabel =>
        string.IsNullOrWhiteSpace(AriaLabel)
            ? string.IsNullOrWhiteSpace(Label)
                ? EffectiveButtonLabel
                : Label
            : AriaLabel!;

    private string EffectiveTooltipContent =>
        string.IsNullOrWhiteSpace(Title)
            ? EffectiveAriaLabel
            : Title.Trim();

    /// <summary>
    /// Every index other than 1 resolves to the minimal anchor. This is harmless for index 0,
    /// because the popover is never open there.
    /// </summary>
    private string ActiveAnchorId => CurrentPresentationIndex == 1 ? _compactAnchorId : _minimalAnchorId;

    private TooltipPosition PopoverPosition => IsVertical ? TooltipPosition.Right : TooltipPosition.Bottom;

    /// <summary>
    /// Xxs, Xs and Small command bar sizes switch the search inputs to their compact form. With no
    /// parent command bar the size defaults to Small, which is compact.
    /// </summary>
    private bool IsCompact
    {
        get
        {
            var button = GetControlSize();
            return button is ControlSize.XSmall or ControlSize.Small;
        }
    }

    #endregion

    #region Lifecycle

    /// <summary>
    /// Gets presentation models ordered from most expanded to most compact.
    /// </summary>
    protected override IReadOnlyList<CommandBarItemPresentation> BuildPresentations() =>
    [
        new CommandBarItemPresentation("inline", InlineLayout),
        new CommandBarItemPresentation("compact", CompactLayout),
        new CommandBarItemPresentation("minimal", MinimalLayout)
    ];

    /// <summary>
    /// Runs after render and focuses the popover search input when a changed presentation reopens it.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Focus is only attempted after a render, so the popover search exists and _popoverSearch
        // is assigned. The flag is cleared before awaiting, so later renders do not keep stealing
        // focus.
        if (_focusPopoverAfterRender && _popoverOpen && _popoverSearch is not null)
        {
            _focusPopoverAfterRender = false;
            await _popoverSearch.FocusAsync();
        }
    }

    /// <summary>
    /// Reacts to adaptive presentation changes by closing stale popovers and focusing a newly displayed popover input.
    /// </summary>
    protected override void OnAdaptiveStateChanged(
        int previousPresentationIndex,
        int currentPresentationIndex,
        bool previousVisible,
        bool currentVisible)
    {
        if (!_popoverOpen)
        {
            return;
        }

        // Returning to the inline presentation hides both trigger buttons, so an open popover
        // would have no anchor to attach to. Becoming hidden has the same effect, so the popover
        // is closed and any pending focus is dropped.
        if (!currentVisible || currentPresentationIndex == 0)
        {
            _popoverOpen = false;
            _focusPopoverAfterRender = false;
            return;
        }

        // Moving between the compact and minimal presentations keeps the popover open but
        // re-anchors it through ActiveAnchorId. Focus is requested again because the re-anchored
        // popover may re-render.
        if (previousPresentationIndex != currentPresentationIndex)
        {
            _focusPopoverAfterRender = true;
        }
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Opens the popover and focuses its search input.
    /// </summary>
    public async Task OpenAsync()
    {
        // The inline presentation already shows a search box and has no trigger to anchor to, so
        // opening there is ignored, as it is when the item is disabled or hidden.
        if (IsDisabled || CurrentPresentationIndex == 0 || !Visible)
        {
            return;
        }

        _popoverOpen = true;
        _focusPopoverAfterRender = true;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Closes the popover.
    /// </summary>
    public async Task CloseAsync()
    {
        if (!_popoverOpen)
        {
            return;
        }

        _popoverOpen = false;
        _focusPopoverAfterRender = false;
        await InvokeAsync(StateHasChanged);
    }

    #endregion

    #region Event Handlers

    private async Task HandleTriggerClickAsync(Microsoft.AspNetCore.Components.Web.MouseEventArgs _)
    {
        if (_popoverOpen)
        {
            await CloseAsync();
            return;
        }

        await OpenAsync();
    }

    /// <summary>
    /// The popover reports its own close, for example through an outside click. Copying the state
    /// keeps aria-expanded and the pending-focus flag in step with it.
    /// </summary>
    private async Task HandlePopoverOpenChangedAsync(bool open)
    {
        _popoverOpen = open;
        _focusPopoverAfterRender = open;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// The local copy is updated first so the inline and popover inputs both re-render with the new
    /// text, even when the parent does not bind Value.
    /// </summary>
    private async Task HandleValueChangedAsync(string value)
    {
        Value = value;
        await ValueChanged.InvokeAsync(value);
    }

    /// <summary>
    /// The search is raised before closing, so handlers run while the popover and its input still
    /// exist.
    /// </summary>
    private async Task HandleSearchAsync(string value)
    {
        await OnSearch.InvokeAsync(value);

        if (ClosePopoverOnSearch)
        {
            await CloseAsync();
        }
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// The order of precedence is an explicit TriggerAppearance, then the parent bar's appearance,
    /// then Stealth.
    /// </summary>
    private ButtonAppearance GetTriggerAppearance() =>
        TriggerAppearance ?? ParentCommandBar?.Appearance ?? ButtonAppearance.Stealth;

    private ButtonShape GetButtonShape() =>
        ParentCommandBar?.GetEffectiveShape() ?? ButtonShape.Rounded;

    private ControlSize GetControlSize() =>
        ParentCommandBar?.GetEffectiveSize() ?? ControlSize.Small;

    /// <summary>
    /// The input shape follows the button shape, so a circular bar gives capsule inputs. Any other
    /// button shape falls back to Rounded.
    /// </summary>
    private SxInputShape GetInputShape() =>
        GetButtonShape() switch
        {
            ButtonShape.Square => SxInputShape.Square,
            ButtonShape.Circular => SxInputShape.Capsule,
            _ => SxInputShape.Rounded
        };

    #endregion
}
