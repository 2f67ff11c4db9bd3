/*
 * Exercises the agent directory panel and the package export and import helpers against an
 * in-memory directory. Each panel test builds a bUnit context that registers a localizer and one
 * shared directory, seeds agents straight into that directory and renders the panel. It then
 * drives the panel through its CSS-class hooks and checks both the markup and what the directory
 * now holds. The package tests cover exporting the roster as a base64 data link, importing it back
 * with conflict resolution, rejecting malformed packages, and the skip and overwrite modes called
 * directly without any UI.
 */
using System.Text;
using System.Text.Json.Nodes;
using Bunit;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Runtime.Agents;
using BrinoRex.Blazor.Components;
using BrinoRex.Core;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrinoRex.Blazor.Tests.AgentWorkspace;

public class AgentDirectoryTests
{
    /// <summary>
    /// Returns the directory along with the context so a test can seed and inspect it directly.
    /// Loose JS interop lets any JS calls the components make return defaults without setup. The
    /// caller owns the context and disposes it.
    /// </summary>
    private static (BunitContext Ctx, InMemoryBrinoRexAgentDirectory Directory) Context()
    {
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddScoped<IBrinoRexLocalizer>(_ => new BrinoRexLocalizer());
        var directory = new InMemoryBrinoRexAgentDirectory();
        // Registered as one instance, so the panel and the test read and write the same store.
        ctx.Services.AddSingleton<IBrinoRexAgentDirectory>(directory);
        return (ctx, directory);
    }

    /// <summary>
    /// Personal agents get a null ScopeId and every other scope gets the fixed owner "admin". For
    /// example, Agent("auditor", "Auditor", Provisioned) yields ScopeId "admin".
    /// </summary>
    private static BrinoRexAgentDefinition Agent(string id, string name, BrinoRexAgentDefinitionScope scope = BrinoRexAgentDefinitionScope.Personal)
        => new() { AgentId = id, Name = name, Scope = scope, ScopeId = scope == BrinoRexAgentDefinitionScope.Personal ? null : "admin" };

    /// <summary>
    /// Returns the visible agent names in rendered order and trimmed, so assertions can compare
    /// ordered arrays.
    /// </summary>
    private static string[] Names(IRenderedComponent<SxAgentDirectoryPanel> panel)
        => panel.FindAll(".sx-agent-directory__name").Select(e => e.TextContent.Trim()).ToArray();

    [Fact]
    public async Task Panel_lists_agents_creates_one_and_duplicates_a_read_only_one()
    {
        var (ctx, directory) = Context();
        using var _ = ctx;
        await directory.SaveAsync(Agent("writer", "Writer"));
        await directory.SaveAsync(Agent("auditor", "Auditor", BrinoRexAgentDefinitionScope.Provisioned));

        var panel = ctx.Render<SxAgentDirectoryPanel>();
        // Writer was saved first, yet Auditor is expected first: the panel lists alphabetically
        // rather than in save order.
        panel.WaitForAssertion(() => Assert.Equal(["Auditor", "Writer"], Names(panel)));
        // The provisioned agent offers duplicate only; the personal one edit and delete.
        Assert.Single(panel.FindAll("button.sx-agent-directory__duplicate"));
        Assert.Single(panel.FindAll("button.sx-agent-directory__delete"));

        // A blank name cannot be submitted.
        Assert.True(panel.Find("button.sx-agent-directory__create-button").HasAttribute("disabled"));
        // The padded name is expected to be trimmed to "Release Notes" and turned into the id
        // "release-notes", which the lookup below relies on.
        panel.Find(".sx-agent-directory__create-name input").Change("  Release Notes  ");
        panel.Find("button.sx-agent-directory__create-button").Click();
        panel.WaitForAssertion(() => Assert.Equal(["Auditor", "Release Notes", "Writer"], Names(panel)));
        Assert.Equal("Release Notes", (await directory.GetAsync("release-notes"))!.Name);

        // The only duplicate button belongs to the provisioned Auditor. Its copy takes the next
        // free id "auditor-2" and the name "Auditor (2)", and it is stored as Personal.
        panel.Find("button.sx-agent-directory__duplicate").Click();
        panel.WaitForAssertion(() => Assert.Contains("Auditor (2)", Names(panel)));
        Assert.Equal(BrinoRexAgentDefinitionScope.Personal, (await directory.GetAsync("auditor-2"))!.Scope);
    }

    [Fact]
    public async Task Panel_exports_the_roster_and_imports_it_resolving_conflicts()
    {
        var (ctx, directory) = Context();
        using var _ = ctx;
        // The with-expression adds the fields that must survive a round trip through the package.
        await directory.SaveAsync(Agent("writer", "Writer") with { Role = "Drafts", PreferredProviderId = "local", PreferredModelId = "m1" });
        await directory.SaveAsync(Agent("auditor", "Auditor", BrinoRexAgentDefinitionScope.Provisioned));
        var panel = ctx.Render<SxAgentDirectoryPanel>();
        panel.WaitForAssertion(() => Assert.Equal(2, Names(panel).Length));

        // The export link carries the whole package inline as a base64 data URL, so the fixed
        // prefix is sliced off before decoding.
        var href = panel.Find("a.sx-agent-directory__export-all").GetAttribute("href")!;
        var json = Encoding.UTF8.GetString(Convert.FromBase64String(href["data:application/json;base64,".Length..]));
        var agents = JsonNode.Parse(json)!["agents"]!.AsArray();
        // Exported agents come out ordered by id, not in save order.
        Assert.Equal(["auditor", "writer"], agents.Select(a => (string)a!["agentId"]!));
        // Ownership does not travel with the package.
        Assert.All(agents, a => Assert.Null(a!["scope"]));

        // Both ids exist already: the conflict dialog asks, and "keep both" imports them under new ids.
        panel.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromText(json, "agents.json"));
        // The rename button appears only after the upload has been read and conflicts found, so
        // the click itself is retried until the button exists.
        panel.WaitForAssertion(() => panel.Find("button.sx-agent-directory__import-rename").Click());
        panel.WaitForAssertion(() => Assert.Equal(4, Names(panel).Length));
        // The renamed copy keeps role, preferred provider and preferred model, which shows these
        // fields travel in the package.
        var copy = (await directory.GetAsync("writer-2"))!;
        Assert.Equal(("Drafts", "local", "m1"), (copy.Role, copy.PreferredProviderId, copy.PreferredModelId));
        // The auditor was Provisioned, but its imported copy is Personal because scope was left
        // out of the package.
        Assert.Equal(BrinoRexAgentDefinitionScope.Personal, (await directory.GetAsync("auditor-2"))!.Scope);
        var L = ctx.Services.GetRequiredService<IBrinoRexLocalizer>();
        // The report is compared against the localized format filled with 0, 0 and 2, so both the
        // wording and the numbers must match.
        Assert.Contains(L["AgentDirectory.ImportReport", 0, 0, 2], panel.Find(".sx-agent-directory__import-report").TextContent);
    }

    /// <summary>
    /// Each case must fail: text that is not JSON, a version other than 1, and a version-1 agent
    /// entry that carries only an id.
    /// </summary>
    [Theory]
    [InlineData("not json", "AgentDirectory.ImportInvalid")]
    [InlineData("{\"version\":2,\"agents\":[]}", "AgentDirectory.ImportUnsupportedVersion")]
    [InlineData("{\"version\":1,\"agents\":[{\"agentId\":\"x\"}]}", "AgentDirectory.ImportInvalid")]
    public async Task Panel_rejects_a_bad_package_without_touching_the_directory(string json, string key)
    {
        var (ctx, directory) = Context();
        using var _ = ctx;
        var panel = ctx.Render<SxAgentDirectoryPanel>();

        panel.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromText(json, "agents.json"));

        var L = ctx.Services.GetRequiredService<IBrinoRexLocalizer>();
        panel.WaitForAssertion(() => Assert.Equal(L[key], panel.Find(".sx-agent-directory__import-error").TextContent.Trim()));
        // The empty directory after the error shows nothing was saved before the package was
        // rejected.
        Assert.Empty(await directory.ListAsync());
    }

    [Fact]
    public async Task Import_modes_skip_or_overwrite_an_existing_id()
    {
        var directory = new InMemoryBrinoRexAgentDirectory();
        await directory.SaveAsync(Agent("writer", "Old"));
        // The incoming list is produced by exporting and parsing again, so it is exactly what a
        // file import would hand over.
        var incoming = BrinoRexAgentDefinitionPackage.Parse(BrinoRexAgentDefinitionPackage.Export([Agent("writer", "New"), Agent("coder", "Coder")])).Agents;

        // In skip mode only new ids go in: coder is imported, writer is reported as skipped and
        // keeps the name "Old".
        var skipped = await BrinoRexAgentDefinitionPackage.ImportAsync(directory, incoming, BrinoRexAgentImportConflictMode.Skip);
        Assert.Equal(["coder"], skipped.Imported);
        Assert.Equal(["writer"], skipped.Skipped);
        Assert.Equal("Old", (await directory.GetAsync("writer"))!.Name);

        var overwritten = await BrinoRexAgentDefinitionPackage.ImportAsync(directory, incoming, BrinoRexAgentImportConflictMode.Overwrite);
        // Overwrite reports every incoming agent as imported, in incoming order, and replaces the
        // existing writer.
        Assert.Equal(["writer", "coder"], overwritten.Imported);
        Assert.Equal("New", (await directory.GetAsync("writer"))!.Name);
    }
}
