/*
 * Renders the markdown input on its own and through the text-insert assist inside an input,
 * checking submit, rewrite and the missing-rewrite warning. Tests that call AddModelStandIn have a
 * model to rewrite through; the warning test calls nothing, so no rewrite service exists there.
 */
using BrinoRex.Blazor.Components;
using Bunit;
using Xunit;

namespace BrinoRex.Blazor.Tests.Assistant;

public class AiMarkdownInputTests : AssistantTestContext
{
    [Fact]
    public void Typed_markdown_is_submitted_and_rewritten_through_the_model()
    {
        AddModelStandIn();
        var submitted = new List<string?>();
        string? value = null;
        // cut is declared before Render so the submit callback can read the component's current
        // Value.
        IRenderedComponent<SxAiMarkdownInput> cut = null!;
        cut = Render<SxAiMarkdownInput>(p => p
            .Add(x => x.ValueChanged, v => value = v)
            .Add(x => x.OnSubmitRequested, () => submitted.Add(cut.Instance.Value)));

        // Nothing typed yet: submit is off.
        Assert.True(cut.Find("button.sx-ai-markdown-input__submit").HasAttribute("disabled"));

        cut.Find("textarea").Input("**Ship** the release *today*");
        cut.Find("button.sx-ai-markdown-input__submit").Click();
        // Submit passes on the typed markdown unchanged.
        Assert.Equal(["**Ship** the release *today*"], submitted);

        cut.Find("button.sx-ai-markdown-input__rewrite").Click();
        // The rewrite replaces Value with the model's reply, which echoes the whole prompt: the
        // draft and the rewrite instruction, hence the two checks.
        cut.WaitForAssertion(() => Assert.StartsWith("You wrote 4 words: \"**Ship** the release *today*\".", value));
        Assert.Contains("Rewrite the user's draft", value);
        Assert.Equal(value, cut.Find("textarea").GetAttribute("value"));
    }

    [Fact]
    public void Rewrite_without_a_rewrite_service_warns_and_keeps_the_text()
    {
        var cut = Render<SxAiMarkdownInput>(p => p
            .Add(x => x.Value, "draft text")
            .Add(x => x.RewriteUnavailableMessage, "no rewrite here"));

        cut.Find("button.sx-ai-markdown-input__rewrite").Click();

        // The configured message is shown and the draft stays as it was.
        Assert.Contains("no rewrite here", cut.Find(".sx-ai-markdown-input__message").TextContent);
        Assert.Equal("draft text", cut.Find("textarea").GetAttribute("value"));
    }

    [Fact]
    public void Text_assist_in_an_input_inserts_the_rewritten_draft()
    {
        AddModelStandIn();
        string? value = null;
        var cut = Render<SxInput>(p => p
            .Add(x => x.Value, "Note: ")
            .Add(x => x.ValueChanged, v => value = v));

        // The trigger opens a panel holding its own markdown input.
        cut.Find(".sx-ai-text-insert-assist__trigger-button").Click();
        var panel = cut.Find(".sx-ai-text-insert-assist__panel");
        panel.QuerySelector("textarea")!.Input("ship it now");
        cut.Find(".sx-ai-text-insert-assist__panel button.sx-ai-markdown-input__rewrite").Click();
        cut.WaitForAssertion(() => Assert.StartsWith("You wrote 3 words", cut.Find(".sx-ai-text-insert-assist__panel textarea").GetAttribute("value")));
        cut.Find(".sx-ai-text-insert-assist__panel button.sx-ai-markdown-input__submit").Click();

        // Submitting appends the rewritten draft to the existing "Note: " and closes the panel.
        Assert.StartsWith("Note: You wrote 3 words: \"ship it now\".", value);
        Assert.Empty(cut.FindAll(".sx-ai-text-insert-assist__panel"));
    }
}
