/*
 * Hosts a contenteditable div bound two-way through Value and ValueChanged. Each input event reads
 * the element's innerHTML over JS interop and reports it to the host. OnParametersSet decides when
 * a host value must be written back into the element, and the key counter _content forces a fresh
 * element for each such write.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using System;
using System.Threading.Tasks;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// The <see cref="SxHtmlEditor"/> component provides an editable HTML content area.
/// </summary>
public class SxHtmlEditor : SxComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Captured from the editable div; it points to a new element each time the key changes.
    /// </summary>
    private ElementReference _editorContainer;
    /// <summary>
    /// _markup is what gets rendered as raw HTML, _typed is what the editor currently holds, and
    /// _hosted is the last Value seen from the host.
    /// </summary>
    private string? _markup, _typed, _hosted;
    /// <summary>
    /// Incremented only when a host value is written into the editor, and used as that element's
    /// key.
    /// </summary>
    private int _content;

    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", Id);
        __builder.AddAttribute(2, "class", CombineClass("sx-html-editor", IsDisabled ? "sx-is-disabled" : null));
        __builder.AddAttribute(3, "style", CombineStyle());
        __builder.AddAttribute(4, "title", Title);
        __builder.AddMultipleAttributes(5, AdditionalAttributes);
        __builder.AddAttribute(6, "brinorex-blazor");
        __builder.OpenElement(7, "div");
        // A new key for each host-set value: the editable element is made anew, so what the
        // browser added while the user typed (new paragraphs) goes with the old one.
        __builder.SetKey(_content);
        __builder.AddAttribute(8, "class", "sx-editor-content");
        // Editing is switched off while disabled, and HandleInput ignores any input that still
        // arrives.
        __builder.AddAttribute(9, "contenteditable", !IsDisabled);
        __builder.AddAttribute(10, "data-placeholder", Placeholder);
        __builder.AddAttribute(11, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleInput));
        __builder.AddAttribute(12, "brinorex-blazor");
        __builder.AddElementReferenceCapture(13, __value => _editorContainer = __value);
        // Blazor draws empty markup as a space, which would be sent back as content.
        if (!string.IsNullOrEmpty(_markup))
            __builder.AddContent(14, (MarkupString)_markup);
        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// Gets or sets the HTML content.
    /// </summary>
    [Parameter] public string? Value { get; set; }

    /// <summary>
    /// Callback invoked when the HTML content changes.
    /// </summary>
    [Parameter] public EventCallback<string?> ValueChanged { get; set; }

    /// <summary>
    /// Gets or sets the placeholder text.
    /// </summary>
    [Parameter] public string? Placeholder { get; set; }

    private async Task HandleInput(ChangeEventArgs e)
    {
        if (IsDisabled)
            return;

        // The editor's HTML is read from the element (less Blazor's markup marker comments); what is
        // typed is not rendered back over it.
        Value = _typed = (await JSRuntime.InvokeAsync<string>("Reflect.get", _editorContainer, "innerHTML"))?.Replace("<!--!-->", "");
        // Value is set before the callback runs. A host that echoes the same string back then
        // finds it already in _typed, so the element is left alone.
        await ValueChanged.InvokeAsync(Value);
    }

    protected override void OnParametersSet()
    {
        base.OnParametersSet();
        // _hosted is the last value the host gave, _typed what the editor holds (typed, or the last host value
        // shown): a host value is shown anew only when the host gives a new one the editor doesn't already hold.
        if (Value != _hosted)
        {
            _hosted = Value;
            // Example: the host sets "<p>a</p>", which differs from _typed, so it is rendered and
            // _content goes from 0 to 1. The user then types until the editor holds "<p>ab</p>",
            // and the host echoes it back. _hosted updates, but the value equals _typed, so
            // neither the markup nor the key changes and the element stays as the user left it.
            if (Value != _typed)
            {
                _markup = _typed = Value;
                _content++;
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        await Task.CompletedTask;
    }
}
