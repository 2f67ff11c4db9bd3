/*
 * Keeps the editor's text in sync. Every input event copies the textarea's current value into
 * Value and raises ValueChanged, so a two-way binding updates on each keystroke. Disposal has
 * nothing to release.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using BrinoRex.Blazor;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// A markdown editor built around a plain HTML textarea.
/// </summary>
public partial class SxMarkdownEditor : SxComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;

    private ElementReference _textareaRef;

    [Parameter] public string? Value { get; set; }
    [Parameter] public EventCallback<string?> ValueChanged { get; set; }
    [Parameter] public string? Placeholder { get; set; }
    [Parameter] public bool ReadOnly { get; set; }
    [Parameter] public bool Fill { get; set; }

    private async Task HandleInput(ChangeEventArgs e)
    {
        // A null event value leaves Value null rather than empty.
        Value = e.Value?.ToString();
        await ValueChanged.InvokeAsync(Value);
    }

    public async ValueTask DisposeAsync()
    {
        await Task.CompletedTask;
    }
}
