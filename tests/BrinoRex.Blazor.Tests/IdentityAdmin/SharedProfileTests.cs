/*
 * Tests the shared profile editor on its own, and the admin panel over InMemorySharedProfileServer
 * registered as ISharedProfileAdminService. The editor reports edits as a dictionary keyed by
 * camel-case field names instead of changing the profile it was given. The panel writes edits and
 * deletions through to the server, which the test reads back.
 */
using Bunit;
using BrinoRex.Blazor.Components.Identity;
using BrinoRex.Identity;
using BrinoRex.Identity.Admin;
using BrinoRex.Stubs.Identity;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrinoRex.Blazor.Tests.IdentityAdmin;

public class SharedProfileTests : AdminTestContext
{
    [Fact]
    public void Editor_saves_the_edited_fields_and_offers_no_save_when_read_only()
    {
        // Receives the form's fields, keyed by field name.
        IDictionary<string, object?>? saved = null;
        var profile = new SharedProfile { UserId = "u1", DisplayName = "Ann", Timezone = "Europe/Berlin" };
        var cut = Render<SxSharedProfileEditor>(p => p.Add(x => x.Profile, profile).Add(x => x.OnSave, d => saved = d));

        cut.FindAll("input").Single(i => i.GetAttribute("value") == "Ann").Change("Bea");
        cut.FindAll("button").Single(b => b.TextContent.Contains("Save")).Click();

        // Unedited fields are included too, so the dictionary carries the whole form.
        Assert.Equal("Bea", saved!["displayName"]);
        Assert.Equal("Europe/Berlin", saved["timezone"]);
        // The profile object that was passed in stays unchanged.
        Assert.Equal("Ann", profile.DisplayName);
        // Rendered a second time with ReadOnly set, and no Save button may appear.
        var readOnly = Render<SxSharedProfileEditor>(p => p.Add(x => x.Profile, profile).Add(x => x.ReadOnly, true));
        Assert.DoesNotContain(readOnly.FindAll("button"), b => b.TextContent.Contains("Save"));
    }

    [Fact]
    public void Admin_panel_searches_edits_and_deletes_profiles_on_the_server()
    {
        var server = new InMemorySharedProfileServer();
        // Put seeds the server synchronously, before the panel loads.
        server.Put(new SharedProfile { UserId = "ann", DisplayName = "Ann" });
        server.Put(new SharedProfile { UserId = "bob", DisplayName = "Bob" });
        Services.AddSingleton<ISharedProfileAdminService>(server);
        SharedProfile? deleted = null;
        var cut = Render<SxSharedProfileAdminPanel>(p => p.Add(x => x.OnProfileDeleted, d => deleted = d));
        cut.WaitForAssertion(() => Assert.Contains("Bob", cut.Markup));

        cut.Find("[role=search] input").Input("bo");
        // Typing filters the grid right away, without Enter.
        Assert.DoesNotContain("Ann", cut.Find("[role=grid]").TextContent);

        // Edit and delete buttons are found by icon names in their inner HTML. After filtering,
        // the first one belongs to the only remaining profile.
        cut.FindAll("button").First(b => b.InnerHtml.Contains("pen")).Click();
        cut.FindAll("input").Single(i => i.GetAttribute("value") == "Bob").Change("Robert");
        cut.FindAll("button").Single(b => b.TextContent.Contains("Save")).Click();
        cut.WaitForAssertion(() => Assert.Equal("Robert", server.GetAllProfilesAsync().Result.Single(p => p.UserId == "bob").DisplayName));

        cut.FindAll("button").First(b => b.InnerHtml.Contains("trash")).Click();
        // The second click confirms the deletion.
        cut.FindAll("button").Single(b => b.TextContent.Trim().EndsWith("Delete")).Click();
        cut.WaitForAssertion(() => Assert.Equal("bob", deleted?.UserId));
        // Only the other profile remains on the server.
        Assert.Equal("ann", Assert.Single(server.GetAllProfilesAsync().Result).UserId);
    }
}
