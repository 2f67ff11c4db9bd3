/*
 * Checks SxChat used as a controlled component: the test owns both the message list and the draft,
 * passes the reported draft back with a re-render after each input, and appends every sent text to
 * the list in OnSend, so what is rendered is what the host kept.
 */
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Models;
using Bunit;
using Xunit;

namespace BrinoRex.Blazor.Tests.Assistant;

public class ChatTests : AssistantTestContext
{
    [Fact]
    public void Sent_messages_join_the_conversation_and_blank_drafts_are_not_sent()
    {
        var start = new DateTimeOffset(2026, 12, 14, 9, 0, 0, TimeSpan.Zero);
        var messages = new List<SxChatMessage> { new("bot", "Helper Bot", "Hi, how can I help?", start) };
        var sent = new List<string>();
        string? draft = null;
        var cut = Render<SxChat>(p => p
            .Add(x => x.Messages, messages)
            .Add(x => x.CurrentUserId, "me")
            .Add(x => x.DraftChanged, v => draft = v)
            .Add(x => x.OnSend, (SxChatSendEventArgs e) =>
            {
                sent.Add(e.Text);
                // The name has two spaces between its words, yet the avatar reads AR; each message
                // is one minute later than the one before it.
                messages.Add(new SxChatMessage("me", "Ana  Ruiz", e.Text, start.AddMinutes(messages.Count)) { Status = "Sent" });
            }));

        foreach (var text in new[] { "  When is the release?  ", "   ", "And the notes?" })
        {
            cut.Find(".sx-chat__composer textarea").Input(text);
            // As a bound parent would, the reported draft is passed back before the send button is
            // clicked.
            cut.Render(p => p.Add(x => x.Draft, draft));
            cut.Find(".sx-chat__composer button").Click();
        }

        // The sent text is trimmed, and the all-space draft never reaches OnSend.
        Assert.Equal(["When is the release?", "And the notes?"], sent);
        Assert.Equal(["Hi, how can I help?", "When is the release?", "And the notes?"],
            cut.FindAll(".sx-chat__text").Select(e => e.TextContent));
        Assert.Equal(2, cut.FindAll(".sx-chat__message--mine").Count);
        Assert.Equal(["HB", "AR", "AR"], cut.FindAll(".sx-chat__avatar").Select(e => e.TextContent));
        // After the last send the draft is reported empty, and with that draft passed back the
        // send button is disabled.
        Assert.Equal("", draft);
        cut.Render(p => p.Add(x => x.Draft, draft));
        Assert.True(cut.Find(".sx-chat__composer button").HasAttribute("disabled"));
    }
}
