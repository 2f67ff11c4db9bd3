/*
 * Exercises the assistant dock end to end: each test calls AddAssistant to register the library's
 * services and one tool, renders SxAssistantDock, then drives the ISxAssistantController and
 * checks both the controller's state and the dock's markup. AddAssistant must run before Render,
 * because it registers what the dock resolves, and it returns the controller from those same
 * services. The one tool logs every mode it receives in _toolRuns, so a test can prove the tool
 * really ran and not only that its output was shown.
 */
using System.Text.Json;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Runtime;
using BrinoRex.Blazor.AspNetCore;
using BrinoRex.Blazor.Components.App;
using BrinoRex.Blazor.Presentation.Agent;
using BrinoRex.Blazor.Services;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrinoRex.Blazor.Tests.Assistant;

/// <summary>
/// The assistant dock in a browser host registered through the library (AddNextDesignSystemWithAspNetCore,
/// AddBrinoRexAgentWorkspace, AddBrinoRexAssistant) over the model stand-in; the app's tools are one test tool.
/// </summary>
public class AssistantDockTests : AssistantTestContext
{
    /// <summary>
    /// Mode argument of each set-mode run, in order; a call without a mode is logged as an empty
    /// string.
    /// </summary>
    private readonly List<string> _toolRuns = new();

    private ISxAssistantController AddAssistant()
    {
        AddModelStandIn();
        Services.AddNextDesignSystemWithAspNetCore();
        Services.AddBrinoRexAgentWorkspace();
        Services.AddBrinoRexAssistant(options => options.AppId = "assistant-tests");
        // One registry is both the tool list and the executor, so the tool offered to the model is
        // the same one that runs.
        var registry = new BrinoRexToolRegistry();
        registry.Register(
            new BrinoRexToolDefinition("set-mode", "Switches the colour mode.",
                JsonSerializer.SerializeToElement(new { type = "object", properties = new { mode = new { type = "string" } } })),
            (call, _) =>
            {
                // Arguments may be null or lack mode, and the null-conditional chain then gives
                // null; for "please use set-mode mode=Dark" the first test expects "Dark" here.
                var mode = call.Arguments?["mode"]?.ToString();
                _toolRuns.Add(mode ?? "");
                // The summary is what the dock shows after the tool name, giving "set-mode
                // returned: mode is Dark" in the first test.
                return ValueTask.FromResult(new BrinoRexToolResult(call.Id, call.ToolName, true) { Summary = "mode is " + mode });
            });
        Services.AddSingleton<IBrinoRexToolRegistry>(registry);
        Services.AddSingleton<IBrinoRexToolExecutor>(registry);
        // Resolving a service builds the provider, so every registration above has to come first.
        return Services.GetRequiredService<ISxAssistantController>();
    }

    [Fact]
    public async Task The_dock_opens_answers_a_question_and_shows_the_tool_call_it_made()
    {
        var controller = AddAssistant();
        var cut = Render<SxAssistantDock>();
        // Before any controller call the dock is in the markup but hidden.
        Assert.True(cut.Find(".sx-assistant-dock").HasAttribute("hidden"));

        controller.Float();
        cut.WaitForAssertion(() => Assert.False(cut.Find(".sx-assistant-dock").HasAttribute("hidden")));
        // Floating also puts the resize handles into the markup, eight of them.
        Assert.Equal(8, cut.FindAll(".sx-assistant-dock__resize").Count);

        // InvokeAsync runs the submit on the renderer's dispatcher, where component state changes
        // have to happen.
        var question = await cut.InvokeAsync(() => controller.StartNewConversationAndSubmitAsync("How many words are in this question?"));
        Assert.True(question.Submitted);
        // "How many words are in this question?" splits into 7 words at spaces, which the reply
        // reports.
        cut.WaitForAssertion(() => Assert.Contains("You wrote 7 words", cut.Find(".sx-assistant-dock__body").TextContent));

        var action = await cut.InvokeAsync(() => controller.StartNewConversationAndSubmitAsync("please use set-mode mode=Dark"));
        Assert.True(action.Submitted);
        Assert.Null(action.AssistantError);
        // Checked without waiting, so the tool has run exactly once, with "Dark", by the time the
        // submit task completes.
        Assert.Equal(["Dark"], _toolRuns);
        cut.WaitForAssertion(() =>
        {
            var tool = cut.Find(".sx-assistant-dock__body .sx-agent-run__tool");
            Assert.Contains("set-mode", tool.QuerySelector(".sx-agent-run__tool-title")!.TextContent);
            // The arguments panel shows the call's arguments as compact JSON.
            Assert.Equal("{\"mode\":\"Dark\"}", tool.QuerySelector(".sx-agent-run__tool-args")!.TextContent.Trim());
            Assert.Contains("set-mode returned: mode is Dark", cut.Find(".sx-assistant-dock__body").TextContent);
        });
        // A new conversation replaced the first question.
        Assert.DoesNotContain("You wrote 7 words", cut.Find(".sx-assistant-dock__body").TextContent);
    }

    [Fact]
    public async Task A_blank_question_is_refused_and_leaves_the_dock_closed()
    {
        var controller = AddAssistant();
        var cut = Render<SxAssistantDock>();

        var result = await cut.InvokeAsync(() => controller.StartNewConversationAndSubmitAsync("   "));

        Assert.False(result.Submitted);
        Assert.Equal("Assistant message text is required.", result.Error);
        Assert.False(controller.IsOpen);
        Assert.True(cut.Find(".sx-assistant-dock").HasAttribute("hidden"));
    }

    [Fact]
    public async Task Moving_resizing_and_docking_change_the_geometry()
    {
        var controller = AddAssistant();
        var cut = Render<SxAssistantDock>();
        controller.Float();
        cut.WaitForAssertion(() => Assert.Contains("sx-assistant-dock--anchored", cut.Find(".sx-assistant-dock").ClassName));

        // The dock script reports a drag or resize of the floating panel.
        await cut.InvokeAsync(() => cut.Instance.OnGeometryChanged(40, 30.5, 500, 480));

        // Read against the style below, the four numbers are left 40, top 30.5, width 500 and
        // height 480.
        Assert.Equal(new SxAssistantGeometry(40, 30.5, 500, 480, true), controller.Geometry);
        // The script already placed the panel; the next render keeps it there.
        cut.Render();
        cut.WaitForAssertion(() => Assert.Equal(
            "width: 500px; height: 480px; left: 40px; top: 30.5px; right: auto; bottom: auto;",
            cut.Find(".sx-assistant-dock").GetAttribute("style")));

        // Docking hands the panel to the shell's docked layout: the floating overlay hides.
        await cut.InvokeAsync(() => controller.Dock(SxAssistantDockPlacement.Left));
        // Docking keeps the assistant open and only changes how it is presented, even though the
        // floating dock is hidden.
        Assert.Equal(SxAssistantPresentation.Docked, controller.Mode);
        Assert.Equal(SxAssistantDockPlacement.Left, controller.DockPlacement);
        Assert.True(controller.IsOpen);
        cut.WaitForAssertion(() => Assert.True(cut.Find(".sx-assistant-dock").HasAttribute("hidden")));

        // The dock size stays within the options' limits (320 … 720).
        foreach (var (asked, kept) in new[] { (560d, 560d), (5000d, 720d), (10d, 320d) })
        {
            // SetDockSize clamps: 560 lies inside and is kept, 5000 falls to 720 and 10 rises to
            // 320.
            controller.SetDockSize(asked);
            Assert.Equal(kept, controller.DockSize);
        }
    }
}
