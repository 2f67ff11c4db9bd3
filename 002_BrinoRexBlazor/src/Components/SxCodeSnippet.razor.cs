/*
 * Shows a block of code under a header that has a language tag and a copy button. Clicking the
 * button writes Code to the clipboard through the browser's navigator.clipboard.writeText. For two
 * seconds after that, _isCopied switches the button's label and icon. Height limits and scrolling
 * are passed to styling as CSS custom properties, and the language is exposed both as header text
 * and as a "language-" class on the pre element.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace BrinoRex.Blazor.Components;

public class SxCodeSnippet : SxComponentBase
{
    [Inject] private IJSRuntime JSRuntime { get; set; } = null!;
    [Parameter] public string Code { get; set; } = "";
    [Parameter] public string Language { get; set; } = "razor";
    [Parameter] public bool ShowLineNumbers { get; set; }
    [Parameter] public bool Scrollable { get; set; } = true;
    [Parameter] public string? MinHeight { get; set; }
    [Parameter] public string? MaxHeight { get; set; }

    /// <summary>
    /// Drives the copy button's label, icon and color. It also blocks repeat copies while the
    /// confirmation is shown.
    /// </summary>
    private bool _isCopied;

    private string GetCopyButtonLabel()
    {
        return _isCopied ? "Code copied" : "Copy code";
    }

    private string GetPreClass() => CombineClass(
        "sx-code-pre",
        ShowLineNumbers ? "line-numbers" : null,
        $"language-{Language}");

    /// <summary>
    /// Each setting becomes a CSS custom property. Blank height values are omitted, and Style is
    /// appended last. For example, MaxHeight = "300px" with Scrollable false gives
    /// "--sx-code-max-height: 300px" and "--sx-code-overflow: hidden".
    /// </summary>
    private string GetStyle() => CombineStyle(
        !string.IsNullOrWhiteSpace(MinHeight) ? $"--sx-code-min-height: {MinHeight}" : null,
        !string.IsNullOrWhiteSpace(MaxHeight) ? $"--sx-code-max-height: {MaxHeight}" : null,
        Scrollable ? "--sx-code-overflow: auto" : "--sx-code-overflow: hidden",
        Style);

    private async Task CopyCode()
    {
        // The _isCopied check makes clicks during the two-second confirmation window do nothing.
        if (IsDisabled || _isCopied)
        {
            return;
        }

        try
        {
            await JSRuntime.InvokeVoidAsync("navigator.clipboard.writeText", Code);
            _isCopied = true;
            // The explicit render is needed so the "copied" state shows during the delay.
            // Otherwise the UI would only refresh after the handler finishes, by which point the
            // flag has been reset.
            StateHasChanged();

            await Task.Delay(2000);
            _isCopied = false;
            StateHasChanged();
        }
        catch
        {
            // Clipboard access might be denied by browser permissions
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", CombineClass("sx-code-snippet", IsDisabled ? "sx-is-disabled" : null, Class));
        builder.AddAttribute(3, "style", GetStyle());
        builder.AddAttribute(4, "title", Title);
        builder.AddMultipleAttributes(5, AdditionalAttributes);
        builder.AddAttribute(6, "brinorex-blazor");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "sx-code-header");
        builder.AddAttribute(9, "brinorex-blazor");
        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "sx-code-lang");
        builder.AddAttribute(12, "brinorex-blazor");
        builder.AddContent(13, Language);
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n        ");

        var copyLabel = GetCopyButtonLabel();
        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "type", "button");
        builder.AddAttribute(17, "class", "sx-code-copy");
        builder.AddAttribute(18, "title", copyLabel);
        builder.AddAttribute(19, "aria-label", copyLabel);
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyCode));
        builder.AddAttribute(21, "disabled", IsDisabled);
        builder.AddAttribute(22, "brinorex-blazor");
        builder.OpenComponent<SxIcon>(23);
        builder.AddComponentParameter(24, "Name", _isCopied ? "check" : "copy");
        builder.AddComponentParameter(25, "Color", _isCopied ? "var(--sx-color-status-success)" : null);
        builder.AddComponentParameter(26, "ColorKey", SxIconColorKey.From(new object?[] { Language, Title, Id, "copy" }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(27, "\n    ");

        builder.OpenElement(28, "pre");
        builder.AddAttribute(29, "class", GetPreClass());
        builder.AddAttribute(30, "brinorex-blazor");
        builder.OpenElement(31, "code");
        builder.AddAttribute(32, "brinorex-blazor");
        // Code is added as text content, not markup, so it is HTML-encoded and shown literally.
        builder.AddContent(33, Code);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }
}
