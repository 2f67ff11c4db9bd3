using System;
using Microsoft.AspNetCore.Components;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Per-instance notifier that holds a slot fragment for an enclosing
/// <see cref="SxStatusBar"/>.
/// </summary>
/// <remarks>
/// The callback handed in at construction fires every time the captured
/// fragment changes or is cleared, so the host status bar can invalidate
/// its own rendering.
/// </remarks>
public sealed class SxStatusBarSlotNotifier
{
    private readonly Action _onContentChanged;
    private RenderFragment? _content;

    public SxStatusBarSlotNotifier(Action onContentChanged)
    {
        _onContentChanged = onContentChanged;
    }

    public RenderFragment? Content => _content;

    public void SetContent(RenderFragment content)
    {
        // Compares by reference: the same delegate is a no-op, but an equivalent new lambda still
        // fires the callback.
        if (ReferenceEquals(_content, content))
        {
            return;
        }
        _content = content;
        _onContentChanged();
    }

    public void Clear()
    {
        // Clearing an empty slot does nothing, so repeated clears raise no extra change
        // notifications.
        if (_content is null)
        {
            return;
        }
        _content = null;
        _onContentChanged();
    }
}
