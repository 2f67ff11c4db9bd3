/*
 * Renders a chat composer that wraps a markdown input editor and turns the editor's submit request
 * into either a send or a cancel. The editor's value callback copies its text into this
 * component's own field. Whether a run is active and whether that text is blank decide the
 * placeholder, the button label and icon, and whether the editor may submit while empty. To send,
 * the editor first applies its rewrite and stops dictation, is optionally cleared and rebuilt, and
 * then the submit callback receives the trimmed text.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.AI.Abstractions;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Chat-style composer for agent UIs built on <see cref="SxAiMarkdownInput"/>. While <see cref="IsRunning"/> is true
/// and the composer is empty, the submit button cancels the run instead of sending.
/// </summary>
public class SxAgentComposer : SxComponentBase
{
    [Inject]
    BrinoRex.Core.IBrinoRexLocalizer L { get; set; }
    [Parameter] public bool IsRunning { get; set; }
    [Parameter] public string? Placeholder { get; set; }
    [Parameter] public string? SendLabel { get; set; }
    [Parameter] public string? CancelLabel { get; set; }
    [Parameter] public string? InterruptLabel { get; set; }
    [Parameter] public int Rows { get; set; } = 3;
    [Parameter] public bool SupportsMarkdown { get; set; } = true;
    [Parameter] public bool ResizableEditor { get; set; } = true;
    [Parameter] public bool ClearOnSubmit { get; set; } = true;

    /// <summary>Raised when a trimmed, non-empty message should be sent. Does not fire while cancel mode is active.</summary>
    [Parameter] public EventCallback<SxAgentComposerSubmit> OnSubmit { get; set; }

    /// <summary>Raised when cancel mode is active (<see cref="IsRunning"/> true and the composer is empty).</summary>
    [Parameter] public EventCallback OnCancel { get; set; }

    /// <summary>
    /// Copy of the editor value pushed through ValueChanged; submit reads this field rather than
    /// asking the editor.
    /// </summary>
    string? _text;
    SxAiMarkdownInput _input;
    /// <summary>
    /// True from the start of a send until the host callback has been started; it disables the
    /// editor, blocks re-entry and keeps cancel mode off.
    /// </summary>
    bool _submitting;
    /// <summary>
    /// Used as the editor's render key, so each increment makes Blazor discard the editor and
    /// create a fresh instance.
    /// </summary>
    int _editorResetVersion;

    bool HasText => !string.IsNullOrWhiteSpace(_text);
    /// <summary>
    /// For example, with IsRunning true, text "   " gives cancel mode and text "hi" gives send
    /// mode.
    /// </summary>
    bool IsCancelMode => IsRunning && !HasText && !_submitting;

    string ResolvedPlaceholder => Placeholder ?? (IsRunning
        ? L["AgentComposer.PlaceholderRunning"]
        : L["AgentComposer.PlaceholderIdle"]);

    string ResolvedSubmitLabel => IsCancelMode
        ? (CancelLabel ?? L["AgentComposer.Stop"])
        : (SendLabel ?? L["AgentComposer.Send"]);

    string ResolvedSubmitIcon => IsCancelMode ? "circle-stop" : "paper-plane";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", CombineClass(new[] { "sx-agent-composer" }));
        builder.AddAttribute(3, "style", Style);
        builder.AddAttribute(4, "title", Title);
        builder.AddMultipleAttributes(5, AdditionalAttributes);
        builder.AddAttribute(6, "brinorex-blazor");

        builder.OpenComponent<SxAiMarkdownInput>(7);
        builder.AddComponentParameter(8, "Placeholder", ResolvedPlaceholder);
        builder.AddComponentParameter(9, "Rows", Rows);
        builder.AddComponentParameter(10, "Disabled", IsDisabled || _submitting);
        builder.AddComponentParameter(11, "Immediate", true);
        builder.AddComponentParameter(12, "Resize", TextAreaResize.Vertical);
        builder.AddComponentParameter(13, "ResizableEditor", ResizableEditor);
        builder.AddComponentParameter(14, "SupportsMarkdown", SupportsMarkdown);
        builder.AddComponentParameter(15, "ToolbarAriaLabel", L["AgentComposer.ToolbarAriaLabel"]);
        builder.AddComponentParameter(16, "EditorAriaLabel", L["AgentComposer.EditorAriaLabel"]);
        builder.AddComponentParameter(17, "SubmitLabel", ResolvedSubmitLabel);
        builder.AddComponentParameter(18, "SubmitIcon", ResolvedSubmitIcon);
        builder.AddComponentParameter(19, "SubmitAriaLabel", ResolvedSubmitLabel);
        // Lets the editor raise a submit with blank text only in cancel mode, so the stop button
        // works while the box is empty.
        builder.AddComponentParameter(20, "SubmitWhenEmpty", IsCancelMode);
        builder.AddComponentParameter(21, "OnSubmitRequested", EventCallback.Factory.Create(this, HandleSubmitRequestedAsync));
        builder.AddComponentParameter(22, "Value", _text);
        builder.AddComponentParameter(23, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => { _text = value; }));
        // A changed key replaces the editor instance, which drops any internal editor state a
        // plain value reset would keep.
        builder.SetKey(_editorResetVersion);
        builder.AddComponentReferenceCapture(24, value => _input = (SxAiMarkdownInput)value);
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Cancel mode is checked at click time; sends always use FollowUp mode.
    /// </summary>
    Task HandleSubmitRequestedAsync() => IsCancelMode ? OnCancel.InvokeAsync() : SubmitAsync(BrinoRexAgentSteerMode.FollowUp);

    async Task SubmitAsync(BrinoRexAgentSteerMode mode)
    {
        if (_submitting) return;
        var text = _text?.Trim();
        if (string.IsNullOrEmpty(text)) return;

        _submitting = true;
        // Renders the disabled state before the awaited editor calls below.
        await InvokeAsync(StateHasChanged);

        try
        {
            if (_input is not null)
            {
                await _input.ApplyAutoRewriteIfEnabledAsync();
                // Re-read because the rewrite may change _text through ValueChanged; if it leaves
                // the text blank, nothing is sent.
                text = _text?.Trim();
                if (string.IsNullOrEmpty(text)) return;
            }

            if (_input is not null) await _input.StopDictationForSubmitAsync();
            if (ClearOnSubmit)
            {
                _text = string.Empty;
                if (_input is not null)
                {
                    await _input.ClearEditorValueAsync();
                }
                else
                {
                    _text = string.Empty;
                }
                _editorResetVersion++;
                await InvokeAsync(StateHasChanged);
            }

            // The host callback is started but not awaited before the flag is cleared. The editor
            // is therefore re-enabled, and cancel mode can appear while the host is still handling
            // the message.
            var submitTask = OnSubmit.InvokeAsync(new SxAgentComposerSubmit(text, mode));
            _submitting = false;
            await InvokeAsync(StateHasChanged);
            await submitTask;
        }
        finally
        {
            // Resets the flag on the early return after the rewrite or when an exception occurs
            // before the flag is cleared, so the editor is not left disabled.
            if (_submitting)
            {
                _submitting = false;
                await InvokeAsync(StateHasChanged);
            }
        }
    }

    /// <summary>Clears the composer text.</summary>
    public void Clear()
    {
        // Unlike a send, this does not change the render key, so the editor instance is kept and
        // only its bound value changes.
        _text = string.Empty;
        StateHasChanged();
    }
}
