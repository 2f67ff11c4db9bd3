using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// BrinoRex TabPanel component that acts as a child of the <see cref="SxTabs"/> component.
/// Represents a single tab panel in the tabs interface.
/// </summary>
public class SxTabPanel : SxComponentBase, IDisposable
{
    /// <summary>
    /// The parent <see cref="SxTabs"/> component.
    /// </summary>
    [CascadingParameter]
    public SxTabs? Parent { get; set; }

    /// <summary>
    /// Gets or sets the label displayed in the tab header.
    /// </summary>
    [Parameter]
    public string Label { get; set; } = "";

    /// <summary>
    /// Gets or sets the optional icon displayed before the label in the tab header.
    /// Use Boxicons class names from https://boxicons.com/ (e.g., "bx-home", "bx-user").
    /// </summary>
    [Parameter]
    public string? Icon { get; set; }

    /// <summary>
    /// This backing field exists so that IconStyle can be told apart from its default; the setter
    /// stores the value and nothing else.
    /// </summary>
    private IconStyle _iconStyle = IconStyle.Regular;
    private string? _previousLabel = "";

    /// <summary>
    /// Gets or sets the icon style variant to use when the icon is provided via the Icon parameter.
    /// Default is Regular. This can be set declaratively via SxTabPanel attributes instead of relying
    /// on global configuration. When the icon is provided through the Label property, this parameter
    /// is ignored and the global configuration is used.
    /// </summary>
    [Parameter]
    public IconStyle IconStyle
    {
        get => _iconStyle;
        set
        {
            _iconStyle = value;
        }
    }

    /// <summary>
    /// Gets whether IconStyle was explicitly set declaratively via SxTabPanel.
    /// When false, the global configuration value will be used instead.
    /// </summary>
    internal bool HasExplicitIconStyle { get; private set; }

    /// <inheritdoc />
    public override Task SetParametersAsync(ParameterView parameters)
    {
        // A declared value of Regular is still flagged as explicit, because the check is for the
        // parameter's presence, not its value.
        HasExplicitIconStyle = parameters.TryGetValue<IconStyle>(nameof(IconStyle), out _);
        return base.SetParametersAsync(parameters);
    }

    /// <summary>
    /// Gets or sets the content to display in the tab body.
    /// </summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Gets or sets the click event callback.
    /// </summary>
    [Parameter]
    public EventCallback OnClick { get; set; }

    /// <summary>
    /// Gets or sets padding for content layer. Default is no padding when not specified.
    /// </summary>
    [Parameter]
    public string? ContentPadding { get; set; }

    /// <summary>
    /// Gets or sets the minimum height for content layer. Default is no minimum height when not specified.
    /// </summary>
    [Parameter]
    public string? MinContentHeight { get; set; }

    /// <summary>
    /// Gets or sets whether the tab is hidden. Hidden tabs are removed from the header
    /// and cannot contain the active tab. Useful for conditionally showing tabs based on
    /// user permissions or application state. Default is false.
    /// </summary>
    [Parameter]
    public bool IsHidden { get; set; }

    /// <inheritdoc />
    protected override async Task OnInitializedAsync()
    {
        // The Id must exist before AddTab, since the parent compares ActiveTabId with it and the
        // header uses "{Id}-tab".
        if (string.IsNullOrEmpty(Id))
        {
            Id = Guid.NewGuid().ToString();
        }

        // Hidden tabs are never registered, so they cannot appear in the header or become active.
        if (Parent != null && !IsHidden)
        {
            await Parent.AddTab(this);
        }

        // Recording the label here keeps the first OnParametersSet from treating the initial label
        // as a change.
        _previousLabel = Label;
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Only the active, visible tab renders its body; an inactive tab's ChildContent is not in
        // the DOM at all.
        if (Parent is not null
            && string.Equals(Parent.ActiveTabId, Id, StringComparison.Ordinal)
            && !IsHidden)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "id", Id);
            __builder.AddAttribute(2, "class", CombineClass("sx-tab-panel", GetTextSelectionContentClass()));
            __builder.AddAttribute(3, "style", GetPanelStyle());
            __builder.AddAttribute(4, "role", "tabpanel");
            __builder.AddAttribute(5, "aria-labelledby", $"{Id}-tab");
            __builder.AddAttribute(6, "title", Title);
            __builder.AddMultipleAttributes(7, AdditionalAttributes);
            __builder.AddContent(8, ChildContent);
            __builder.CloseElement();
        }
    }

    private string? GetPanelStyle()
    {
        // min-height 0 lets the flex child shrink inside its container so content can scroll
        // instead of overflowing. MinContentHeight is appended later and overrides it.
        var baseStyles = "flex: 1 1 auto; display: flex; flex-direction: column; height: 100%; min-height: 0; box-sizing: border-box;";

        // Style is passed last so that user declarations win over the base and computed ones.
        return CombineStyle(
            baseStyles,
            !string.IsNullOrWhiteSpace(ContentPadding) ? $"padding: {ContentPadding}" : null,
            !string.IsNullOrWhiteSpace(MinContentHeight) ? $"min-height: {MinContentHeight}" : null,
            Style);
    }

    /// <inheritdoc />
    protected override void OnParametersSet()
    {
        // Every parameter update re-syncs registration, so toggling IsHidden adds or removes the
        // tab. This relies on AddTab tolerating a tab that is already registered.
        if (Parent is null) return;

        if (IsHidden)
        {
            Parent.RemoveTab(this, suppressActiveChange: true);
        }
        else
        {
            // The returned task is not awaited, unlike in OnInitializedAsync.
            Parent.AddTab(this);
        }

        // The parent is notified only when the label actually changes, which avoids re-rendering
        // the header on every parameter pass.
        if (!string.Equals(_previousLabel, Label, StringComparison.Ordinal))
        {
            _previousLabel = Label;
            Parent.NotifyTabChanged();
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // The active-tab change is suppressed because there is nothing to re-render for a panel that is being torn
        // down.
        Parent?.RemoveTab(this, suppressActiveChange: true);
    }
}
