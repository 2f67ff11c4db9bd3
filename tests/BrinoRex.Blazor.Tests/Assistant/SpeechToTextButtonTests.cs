/*
 * Tests SxSpeechToTextButton over the browser dictation service, with bUnit's JS interop answering
 * calls into the speech module at ModulePath. The first test starts dictation, takes the .NET
 * session object the button hands to startPlatformDictation, and calls its callbacks as the script
 * would, checking the partial texts, the final text and the listening changes. The second reports
 * the platform as unsupported and checks that a click never starts dictation.
 */
using BrinoRex.Blazor.AspNetCore;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.JsInterop;
using BrinoRex.Core.Services;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using Xunit;

namespace BrinoRex.Blazor.Tests.Assistant;

public class SpeechToTextButtonTests : AssistantTestContext
{
    /// <summary>
    /// The path the dictation service imports its module from; the module setups only match if the
    /// path is identical.
    /// </summary>
    private const string ModulePath = "./_content/BrinoRex.Blazor/js/sx-ai-markdown-input.js";

    [Fact]
    public async Task Button_dictates_through_the_browser_speech_module()
    {
        // The library's browser-host registration supplies the dictation service.
        Services.AddNextDesignSystemWithAspNetCore();
        var module = JSInterop.SetupModule(ModulePath);
        module.Setup<bool>("isPlatformDictationSupported").SetResult(true);
        // Matches a call with any arguments, so the language and callback object can be read from
        // the recorded invocation afterwards.
        var start = module.Setup<string>("startPlatformDictation", _ => true);
        start.SetResult("session-1");
        var partials = new List<string>();
        var listening = new List<bool>();
        string? final = null;
        var cut = Render<SxSpeechToTextButton>(p => p
            .Add(x => x.Language, "de-DE")
            .Add(x => x.OnPartial, t => partials.Add(t))
            .Add(x => x.OnCompleted, t => final = t)
            .Add(x => x.ListeningChanged, l => listening.Add(l)));

        cut.Find("button").Click();
        cut.WaitForAssertion(() => Assert.Single(start.Invocations));
        var invocation = start.Invocations.Single();
        Assert.Contains("de-DE", System.Text.Json.JsonSerializer.Serialize(invocation.Arguments[0]));
        // The second argument is the object reference the script calls back on, and its Value is
        // the live session.
        var session = ((DotNetObjectReference<BrowserDictationService.Session>)invocation.Arguments[1]!).Value;
        Assert.Contains("sx-is-listening", cut.Find("button").ClassName);

        await cut.InvokeAsync(() => session.OnPlatformDictationPartial("Hallo"));
        await cut.InvokeAsync(() => session.OnPlatformDictationPartial("Hallo Welt"));
        await cut.InvokeAsync(() => session.OnPlatformDictationCompleted("Hallo Welt"));

        cut.WaitForAssertion(() => Assert.Equal("Hallo Welt", final));
        Assert.Equal(["Hallo", "Hallo Welt"], partials);
        // Listening is reported exactly twice: true on start and false on completion.
        Assert.Equal([true, false], listening);
        Assert.DoesNotContain("sx-is-listening", cut.Find("button").ClassName);
    }

    [Fact]
    public void A_browser_without_speech_recognition_disables_the_button()
    {
        // Only the dictation service is registered here, without the rest of the browser-host
        // registration.
        Services.AddScoped<IDictationService, BrowserDictationService>();
        var module = JSInterop.SetupModule(ModulePath);
        module.Setup<bool>("isPlatformDictationSupported").SetResult(false);
        var cut = Render<SxSpeechToTextButton>();

        cut.Find("button").Click();

        cut.WaitForAssertion(() => Assert.True(cut.Find("button").HasAttribute("disabled")));
        // Unsupported speech recognition means startPlatformDictation is never called, even after
        // a click.
        Assert.Empty(module.Invocations.Where(i => i.Identifier == "startPlatformDictation"));
    }
}
