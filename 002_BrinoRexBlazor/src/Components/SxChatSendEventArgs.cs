/*
 * Carries the text a chat component submits with its send event.
 */
namespace BrinoRex.Blazor.Components;

public sealed class SxChatSendEventArgs
{
    public SxChatSendEventArgs(string text)
    {
        Text = text;
    }

    public string Text { get; }
}
