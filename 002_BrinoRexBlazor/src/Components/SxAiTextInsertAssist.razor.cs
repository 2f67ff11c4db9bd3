/*
 * Renders one or more trigger buttons that open a popover holding an AI markdown editor, and hands
 * the finished draft to the parent for insertion. Every trigger calls ToggleAssistAsync, which
 * awaits OnOpening before setting _open. The popover reports its own closes back through
 * HandleOpenChanged, so _open stays the single record of visibility. The editor's text is kept in
 * _draft through ValueChanged. SubmitDraftAsync sends a non-blank _draft to OnInsertRequested,
 * then clears it and closes the popover. Nearly every other parameter is passed through to
 * SxAiMarkdownInput unchanged.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Models;
using BrinoRex.Core.Services;

namespace BrinoRex.Blazor.Components;

public class SxAiTextInsertAssist : SxComponentBase
{
    /// <summary>
    /// Each instance gets its own id, so several assistants on one page anchor separate popovers.
    /// The "N" format gives 32 hex digits with no hyphens. The id is set once at construction and
    /// never changes, so the popover finds the same anchor on every render.
    /// </summary>
    private readonly string _anchorId = $"sx-ai-assist-{Guid.NewGuid():N}";
    /// <summary>
    /// Popover visibility. It is set by the triggers and by the popover's OpenChanged, and it is
    /// cleared after a successful submit.
    /// </summary>
    private bool _open;
    /// <summary>
    /// Editor text owned by this component. It is cleared only after a successful submit, so
    /// closing the popover without sending keeps the draft, and it is passed back as Value on later
    /// renders.
    /// </summary>
    private string? _draft;
    /// <summary>
    /// Passed to the popover as DismissInsideSelectors. One static array is shared by every
    /// instance, so it must not be changed at runtime.
    /// </summary>
    private static readonly string[] PopoverDismissInsideSelectors =
    {
        ".sx-menu-dropdown"
    };

    /// <summary>
    /// Toolbar renders three buttons; any other value renders a single icon-only button. Unset, it
    /// takes the enum's default value.
    /// </summary>
    [Parameter]
    public SxAiTextInsertAssistMode Mode { get; set; }

    [Parameter]
    public bool SupportsMarkdown { get; set; }

    [Parameter]
    public bool HideLanguageLabel { get; set; } = true;

    /// <summary>
    /// Forwarded as the editor's Rows.
    /// </summary>
    [Parameter]
    public int PanelRows { get; set; } = 2;

    [Parameter]
    public string TriggerAriaLabel { get; set; } = "Open AI input assistant";

    [Parameter]
    public string DictationTriggerAriaLabel { get; set; } = "Open AI dictation assistant";

    [Parameter]
    public string RewriteTriggerAriaLabel { get; set; } = "Open AI rewrite assistant";

    [Parameter]
    public string ToolbarButtonLabel { get; set; } = "AI input";

    [Parameter]
    public string RewriteButtonLabel { get; set; } = "Rewrite";

    [Parameter]
    public string PanelPlaceholder { get; set; } = "Draft, dictate, or rewrite text to insert...";

    [Parameter]
    public string SubmitLabel { get; set; } = "Insert";

    [Parameter]
    public string SubmitIcon { get; set; } = "plus";

    [Parameter]
    public string SubmitAriaLabel { get; set; } = "Insert AI input";

    [Parameter]
    public string PanelToolbarAriaLabel { get; set; } = "AI input assistant tools";

    [Parameter]
    public string PanelEditorAriaLabel { get; set; } = "AI input draft";

    [Parameter]
    public string PanelPreviewAriaLabel { get; set; } = "AI input preview";

    [Parameter]
    public string DictationLabel { get; set; } = "Dictate";

    [Parameter]
    public string DictationStopLabel { get; set; } = "Stop";

    [Parameter]
    public string RewriteLabel { get; set; } = "AI rewrite";

    [Parameter]
    public string PreviewLabel { get; set; } = "Preview";

    [Parameter]
    public string EditLabel { get; set; } = "Edit";

    [Parameter]
    public string DictationLanguageAriaLabel { get; set; } = "Dictation language";

    [Parameter]
    public string DictationLanguagePlaceholder { get; set; } = "Language";

    [Parameter]
    public string DictationAudioInputDeviceAriaLabel { get; set; } = "Dictation microphone";

    [Parameter]
    public string DictationAudioInputDevicePlaceholder { get; set; } = "Microphone";

    [Parameter]
    public string MoreOptionsLabel { get; set; } = "More input options";

    [Parameter]
    public string AutoRewriteLabel { get; set; } = "Automatic AI rewrite";

    [Parameter]
    public string MultilineTextLabel { get; set; } = "Shift+Enter sends";

    [Parameter]
    public string ResizeHandleAriaLabel { get; set; } = "Resize input";

    [Parameter]
    public string DictationAutoLanguageLabel { get; set; } = "Auto";

    [Parameter]
    public string DefaultDictationAudioInputDeviceLabel { get; set; } = "System default microphone";

    [Parameter]
    public string DictationUnavailableMessage { get; set; } = "Dictation is not configured in this environment.";

    [Parameter]
    public string PlatformDictationUnavailableMessage { get; set; } = "This browser or platform does not support system dictation.";

    [Parameter]
    public string RewriteUnavailableMessage { get; set; } = "AI rewrite is unavailable. Configure an AI Agent or AI API.";

    /// <summary>
    /// Awaited each time a trigger opens the panel, before _open is set. It is not raised when the
    /// popover itself reports being opened through OpenChanged.
    /// </summary>
    [Parameter]
    public EventCallback OnOpening { get; set; }

    /// <summary>
    /// Receives the draft exactly as typed, untrimmed, and only when it has some non-whitespace
    /// text. The draft is cleared and the panel closed only after this callback completes. If it
    /// throws, both stay as they were.
    /// </summary>
    [Parameter]
    public EventCallback<string> OnInsertRequested { get; set; }

    [Parameter]
    public SxSafeSurfaceMode SafeSurfaceMode { get; set; }

    [Parameter]
    public IReadOnlyList<string>? DictationLanguageOptions { get; set; }

    /// <summary>
    /// Only passed through and never updated here. The parent must handle DictationLanguageChanged
    /// and feed the new value back, or the editor keeps receiving the old one.
    /// </summary>
    [Parameter]
    public string? DictationLanguage { get; set; }

    [Parameter]
    public EventCallback<string> DictationLanguageChanged { get; set; }

    [Parameter]
    public Func<string, string>? DictationLanguageLabelSelector { get; set; }

    [Parameter]
    public IReadOnlyList<DictationAudioInputDevice>? DictationAudioInputDevices { get; set; }

    /// <summary>
    /// Same two-way rule as DictationLanguage: the parent stores the chosen device id from
    /// DictationAudioInputDeviceIdChanged.
    /// </summary>
    [Parameter]
    public string? DictationAudioInputDeviceId { get; set; }

    [Parameter]
    public EventCallback<string> DictationAudioInputDeviceIdChanged { get; set; }

    [Parameter]
    public Func<DictationAudioInputDevice, string>? DictationAudioInputDeviceLabelSelector { get; set; }

    /// <summary>
    /// The four status strings are forwarded to the editor verbatim and are not read here.
    /// </summary>
    [Parameter]
    public string? DictationProviderStatus { get; set; }

    [Parameter]
    public string? DictationPrivacyStatus { get; set; }

    [Parameter]
    public string? DictationPermissionStatus { get; set; }

    [Parameter]
    public string? DictationDeviceStatus { get; set; }

    /// <summary>
    /// Sequence numbers are hard-coded and must stay unique and fixed per position for Blazor's
    /// diffing. The toolbar branch uses 10–41 and the single-button branch uses 42–51, so changing
    /// Mode replaces the buttons instead of patching one into the other.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", GetWrapperClass());
        builder.AddAttribute(2, "style", CombineStyle());
        builder.AddAttribute(3, "title", Title);
        // Splatted after class, style and title. With Blazor attribute splatting, later attributes
        // win on a name clash, so a caller's class, style or title here overrides the computed
        // ones.
        builder.AddMultipleAttributes(4, AdditionalAttributes);
        // The name-only AddAttribute overload emits a bool attribute with value true, so the
        // element simply carries brinorex-blazor as a marker.
        builder.AddAttribute(5, "brinorex-blazor");

        // The popover is positioned against this element. It wraps all the trigger buttons, so in
        // toolbar mode the panel anchors to the whole button group.
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "id", _anchorId);
        builder.AddAttribute(8, "class", GetAnchorClass());
        builder.AddAttribute(9, "brinorex-blazor");

        if (Mode == SxAiTextInsertAssistMode.Toolbar)
        {
            // The three toolbar buttons differ only in icon, label and text. All of them call
            // ToggleAssistAsync, so each opens the same panel, and none preselects dictation or
            // rewrite.
            builder.OpenComponent<SxButton>(10);
            builder.AddComponentParameter(11, "Appearance", ButtonAppearance.Lightweight);
            builder.AddComponentParameter(12, "Shape", ButtonShape.Circular);
            builder.AddComponentParameter(13, "Size", ControlSize.Small);
            builder.AddComponentParameter(14, "IconStart", "microphone");
            builder.AddComponentParameter(15, "AriaLabel", TriggerAriaLabel);
            builder.AddComponentParameter(16, "Disabled", IsDisabled);
            builder.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAssistAsync));
            builder.AddComponentParameter(18, "Class", "sx-ai-text-insert-assist__toolbar-primary");
            // ChildContent is given as a RenderFragment that writes only the label text. Its
            // sequence numbers belong to that fragment's own builder.
            builder.AddAttribute(19, "ChildContent", (RenderFragment)(content => content.AddContent(20, ToolbarButtonLabel)));
            builder.CloseComponent();
            // Whitespace markup keeps the same spacing between inline buttons as in
            // markup-authored layout.
            builder.AddMarkupContent(21, "\n            ");

            builder.OpenComponent<SxButton>(22);
            builder.AddComponentParameter(23, "Appearance", ButtonAppearance.Lightweight);
            builder.AddComponentParameter(24, "Shape", ButtonShape.Circular);
            builder.AddComponentParameter(25, "Size", ControlSize.Small);
            builder.AddComponentParameter(26, "IconStart", "microphone");
            // This middle button is icon-only and has no ChildContent, so
            // DictationTriggerAriaLabel is its only accessible name.
            builder.AddComponentParameter(27, "IconOnly", true);
            builder.AddComponentParameter(28, "AriaLabel", DictationTriggerAriaLabel);
            builder.AddComponentParameter(29, "Disabled", IsDisabled);
            builder.AddComponentParameter(30, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAssistAsync));
            builder.CloseComponent();
            builder.AddMarkupContent(31, "\n            ");

            builder.OpenComponent<SxButton>(32);
            builder.AddComponentParameter(33, "Appearance", ButtonAppearance.Lightweight);
            builder.AddComponentParameter(34, "Shape", ButtonShape.Circular);
            builder.AddComponentParameter(35, "Size", ControlSize.Small);
            builder.AddComponentParameter(36, "IconStart", "wand-magic-sparkles");
            builder.AddComponentParameter(37, "AriaLabel", RewriteTriggerAriaLabel);
            builder.AddComponentParameter(38, "Disabled", IsDisabled);
            builder.AddComponentParameter(39, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAssistAsync));
            builder.AddAttribute(40, "ChildContent", (RenderFragment)(content => content.AddContent(41, RewriteButtonLabel)));
            builder.CloseComponent();
        }
        else
        {
            // Non-toolbar mode has a single icon-only trigger with the general TriggerAriaLabel
            // and its own class for styling.
            builder.OpenComponent<SxButton>(42);
            builder.AddComponentParameter(43, "Appearance", ButtonAppearance.Lightweight);
            builder.AddComponentParameter(44, "Shape", ButtonShape.Circular);
            builder.AddComponentParameter(45, "Size", ControlSize.Small);
            builder.AddComponentParameter(46, "IconStart", "microphone");
            builder.AddComponentParameter(47, "IconOnly", true);
            builder.AddComponentParameter(48, "AriaLabel", TriggerAriaLabel);
            builder.AddComponentParameter(49, "Disabled", IsDisabled);
            builder.AddComponentParameter(50, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAssistAsync));
            builder.AddComponentParameter(51, "Class", "sx-ai-text-insert-assist__trigger-button");
            builder.CloseComponent();
        }

        builder.CloseElement();
        builder.AddMarkupContent(52, "\n\n    ");

        // The popover's Open is bound to _open, and OpenChanged writes back through
        // HandleOpenChanged. Without that write-back, closes the popover makes itself would leave
        // _open true, and the next trigger click would only set it to false.
        builder.OpenComponent<SxPopover>(53);
        builder.AddComponentParameter(54, "AnchorId", _anchorId);
        builder.AddComponentParameter(55, "Open", _open);
        builder.AddComponentParameter(56, "OpenChanged", EventCallback.Factory.Create<bool>(this, HandleOpenChanged));
        builder.AddComponentParameter(57, "Position", TooltipPosition.Auto);
        builder.AddComponentParameter(58, "NoPadding", true);
        builder.AddComponentParameter(59, "PopoverClass", "sx-popover--ai-text-insert-assist");
        builder.AddComponentParameter(60, "DismissInsideSelectors", (IReadOnlyList<string>)PopoverDismissInsideSelectors);
        // Passes false for CloseOnWindowBlur; the popover decides how it handles that.
        builder.AddComponentParameter(61, "CloseOnWindowBlur", false);
        builder.AddComponentParameter(62, "SafeSurfaceMode", SafeSurfaceMode);
        // The method group becomes the popover's ChildContent. BuildPanel then runs with the
        // popover's builder and continues the numbering at 64.
        builder.AddAttribute(63, "ChildContent", (RenderFragment)BuildPanel);
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Wraps the editor in a panel div. Its only fixed choices are SubmitWhenEmpty false and a
    /// small toolbar size; the rest are this component's parameters or state.
    /// </summary>
    private void BuildPanel(RenderTreeBuilder builder)
    {
        builder.OpenElement(64, "div");
        builder.AddAttribute(65, "class", "sx-ai-text-insert-assist__panel");
        builder.AddAttribute(66, "brinorex-blazor");

        builder.OpenComponent<SxAiMarkdownInput>(67);
        builder.AddComponentParameter(68, "Placeholder", PanelPlaceholder);
        builder.AddComponentParameter(69, "Rows", PanelRows);
        builder.AddComponentParameter(70, "SupportsMarkdown", SupportsMarkdown);
        builder.AddComponentParameter(71, "HideLanguageLabel", HideLanguageLabel);
        builder.AddComponentParameter(72, "SubmitLabel", SubmitLabel);
        builder.AddComponentParameter(73, "SubmitIcon", SubmitIcon);
        builder.AddComponentParameter(74, "SubmitAriaLabel", SubmitAriaLabel);
        // SubmitDraftAsync also ignores null, empty and whitespace drafts. This guard applies no
        // matter what the editor does with the setting.
        builder.AddComponentParameter(75, "SubmitWhenEmpty", false);
        builder.AddComponentParameter(76, "ToolbarAriaLabel", PanelToolbarAriaLabel);
        builder.AddComponentParameter(77, "EditorAriaLabel", PanelEditorAriaLabel);
        builder.AddComponentParameter(78, "PreviewAriaLabel", PanelPreviewAriaLabel);
        builder.AddComponentParameter(79, "DictationLabel", DictationLabel);
        builder.AddComponentParameter(80, "DictationStopLabel", DictationStopLabel);
        builder.AddComponentParameter(81, "RewriteLabel", RewriteLabel);
        builder.AddComponentParameter(82, "PreviewLabel", PreviewLabel);
        builder.AddComponentParameter(83, "EditLabel", EditLabel);
        builder.AddComponentParameter(84, "DictationLanguageAriaLabel", DictationLanguageAriaLabel);
        builder.AddComponentParameter(85, "DictationLanguagePlaceholder", DictationLanguagePlaceholder);
        builder.AddComponentParameter(86, "DictationLanguage", DictationLanguage);
        // The parent's callback is re-wrapped with this component as receiver before it is passed
        // down.
        builder.AddComponentParameter(87, "DictationLanguageChanged", EventCallback.Factory.Create<string>(this, DictationLanguageChanged));
        builder.AddComponentParameter(88, "DictationLanguageOptions", DictationLanguageOptions);
        builder.AddComponentParameter(89, "DictationLanguageLabelSelector", DictationLanguageLabelSelector);
        builder.AddComponentParameter(90, "DictationAudioInputDeviceId", DictationAudioInputDeviceId);
        builder.AddComponentParameter(91, "DictationAudioInputDeviceIdChanged", EventCallback.Factory.Create<string>(this, DictationAudioInputDeviceIdChanged));
        builder.AddComponentParameter(92, "DictationAudioInputDevices", DictationAudioInputDevices);
        builder.AddComponentParameter(93, "DictationAudioInputDeviceLabelSelector", DictationAudioInputDeviceLabelSelector);
        builder.AddComponentParameter(94, "DictationAudioInputDeviceAriaLabel", DictationAudioInputDeviceAriaLabel);
        builder.AddComponentParameter(95, "DictationAudioInputDevicePlaceholder", DictationAudioInputDevicePlaceholder);
        builder.AddComponentParameter(96, "DictationProviderStatus", DictationProviderStatus);
        builder.AddComponentParameter(97, "DictationPrivacyStatus", DictationPrivacyStatus);
        builder.AddComponentParameter(98, "DictationPermissionStatus", DictationPermissionStatus);
        builder.AddComponentParameter(99, "DictationDeviceStatus", DictationDeviceStatus);
        builder.AddComponentParameter(100, "MoreOptionsLabel", MoreOptionsLabel);
        builder.AddComponentParameter(101, "AutoRewriteLabel", AutoRewriteLabel);
        builder.AddComponentParameter(102, "MultilineTextLabel", MultilineTextLabel);
        builder.AddComponentParameter(103, "ResizeHandleAriaLabel", ResizeHandleAriaLabel);
        builder.AddComponentParameter(104, "DictationAutoLanguageLabel", DictationAutoLanguageLabel);
        builder.AddComponentParameter(105, "DefaultDictationAudioInputDeviceLabel", DefaultDictationAudioInputDeviceLabel);
        builder.AddComponentParameter(106, "DictationUnavailableMessage", DictationUnavailableMessage);
        builder.AddComponentParameter(107, "PlatformDictationUnavailableMessage", PlatformDictationUnavailableMessage);
        builder.AddComponentParameter(108, "RewriteUnavailableMessage", RewriteUnavailableMessage);
        builder.AddComponentParameter(109, "ToolbarControlSize", ControlSize.Small);
        // Submission reads _draft rather than a value from the editor. It relies on ValueChanged
        // having stored the latest text before OnSubmitRequested fires.
        builder.AddComponentParameter(110, "OnSubmitRequested", EventCallback.Factory.Create(this, SubmitDraftAsync));
        builder.AddComponentParameter(111, "Value", _draft);
        // Stores every edit. Because the EventCallback has this component as receiver, Blazor
        // re-renders it after each change, and the updated _draft flows back to the editor as
        // Value.
        builder.AddComponentParameter(112, "ValueChanged", EventCallback.Factory.Create<string>(this, new Action<string>(value =>
        {
            _draft = value;
        })));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// The modifier is --toolbar for Toolbar and --button for every other Mode. The disabled class
    /// is added only while IsDisabled is true; combining the parts, including the null, is left to
    /// CombineClass.
    /// </summary>
    private string GetWrapperClass()
    {
        return CombineClass(
            "sx-ai-text-insert-assist",
            Mode == SxAiTextInsertAssistMode.Toolbar
                ? "sx-ai-text-insert-assist--toolbar"
                : "sx-ai-text-insert-assist--button",
            IsDisabled ? "sx-is-disabled" : null);
    }

    /// <summary>
    /// Toolbar mode gives "sx-ai-text-insert-assist__anchor
    /// sx-ai-text-insert-assist__anchor--toolbar". Any other mode gives just
    /// "sx-ai-text-insert-assist__anchor".
    /// </summary>
    private string GetAnchorClass()
    {
        var classes = new List<string> { "sx-ai-text-insert-assist__anchor" };
        if (Mode == SxAiTextInsertAssistMode.Toolbar)
        {
            classes.Add("sx-ai-text-insert-assist__anchor--toolbar");
        }

        return string.Join(" ", classes);
    }

    /// <summary>
    /// While disabled it does nothing, even if the panel is open; only the popover's own
    /// OpenChanged can close it then. An open panel closes without calling OnOpening. A closed
    /// panel opens only after OnOpening completes, so the parent can prepare before the panel
    /// renders. If OnOpening throws, _open stays false.
    /// </summary>
    private async Task ToggleAssistAsync()
    {
        if (IsDisabled)
        {
            return;
        }

        if (_open)
        {
            _open = false;
            return;
        }

        await OnOpening.InvokeAsync();
        _open = true;
    }

    /// <summary>
    /// Takes the popover's value as is. Unlike ToggleAssistAsync, it neither checks IsDisabled nor
    /// calls OnOpening.
    /// </summary>
    private Task HandleOpenChanged(bool open)
    {
        _open = open;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Blank input is ignored: null, "" and "   " all return early and leave the panel open. "  hi
    /// " is sent with its spaces kept. The draft is cleared and the panel closed only after the
    /// parent's handler has been awaited.
    /// </summary>
    private async Task SubmitDraftAsync()
    {
        if (string.IsNullOrWhiteSpace(_draft))
        {
            return;
        }

        // The null-forgiving operator holds because IsNullOrWhiteSpace has already ruled out null.
        // The local copy keeps the sent text fixed even if _draft changes during the await.
        var value = _draft!;
        await OnInsertRequested.InvokeAsync(value);
        _draft = null;
        _open = false;
    }
}
