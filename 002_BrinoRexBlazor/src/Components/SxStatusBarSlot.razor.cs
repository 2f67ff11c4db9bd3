using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Captures its content and pushes it to the ancestor <see cref="SxStatusBarSlotNotifier"/>,
/// which relays the content up to the <see cref="SxMacOsLayout"/>.
/// Renders nothing in its own location, so it can be placed anywhere in the page body.
/// </summary>
public class SxStatusBarSlot : ComponentBase, IDisposable
{
    [CascadingParameter] private SxStatusBarSlotNotifier? Notifier { get; set; }

    /// <summary>The content displayed in the status bar slot.</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>Stable content key to avoid repeatedly notifying the parent.</summary>
    [Parameter] public object? ContentKey { get; set; }

    /// <summary>
    /// Content renders here only when there is no notifier; otherwise it is shown through the
    /// status bar.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (Notifier == null)
        {
            __builder.AddContent(0, ChildContent);
        }
    }

    private RenderFragment? _wrapper;
    private object? _lastContentKey;
    private bool _registered;

    protected override void OnParametersSet()
    {
        if (Notifier == null) return;

        // Registers once on first parameters, and again only when a non-null ContentKey changes;
        // with a null key later ChildContent changes are not pushed.
        var shouldRegister = !_registered;
        if (ContentKey != null && !Equals(_lastContentKey, ContentKey))
        {
            _lastContentKey = ContentKey;
            shouldRegister = true;
        }

        if (!shouldRegister) return;

        // The wrapper reads ChildContent when it is invoked, so it draws the current fragment
        // rather than one captured at registration.
        _wrapper = builder => { ChildContent?.Invoke(builder); };
        Notifier.SetContent(_wrapper);
        _registered = true;
    }

    /// <summary>
    /// Clears the notifier on dispose so the status bar does not keep showing content from a
    /// removed slot.
    /// </summary>
    public void Dispose() => Notifier?.Clear();
}
