/*
 * Renders the user list, the user editor and the role dialogs against the in-memory server from
 * AdminTestContext. Users are seeded either through Provider or directly through Server. The tests
 * follow paging, search, creation with checkbox state, and the reset-password and role dialogs,
 * then check the results in the markup or by reading the server back. Server reads inside
 * WaitForAssertion use .Result because the assertion lambda is synchronous.
 */
using Bunit;
using BrinoRex.Blazor.Components.Admin;
using BrinoRex.Identity.Admin.Keycloak.Models;
using P = BrinoRex.Identity.Admin.Providers;
using Microsoft.AspNetCore.Components.Web;
using Xunit;

namespace BrinoRex.Blazor.Tests.IdentityAdmin;

public class AdminUserTests : AdminTestContext
{
    [Fact]
    public async Task Connected_user_list_pages_and_searches_the_servers_users()
    {
        foreach (var name in new[] { "ann", "anna", "bob" })
            await Provider.CreateUserAsync(new P.AdminUser { Username = name, Email = $"{name}@x.test" });

        var cut = Render<SxAdminUserListConnected>(p => p.Add(x => x.PageSize, 2));

        // Subtracting one leaves out the row that is not a user, so with PageSize 2 the first page
        // shows two users.
        cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll("[role=row]").Count - 1));
        Assert.Contains("ann", cut.Markup);
        // With three users and two per page, the third user lands on page two.
        Assert.DoesNotContain("bob@x.test", cut.Markup);
        // Page buttons are matched by their trimmed number text.
        cut.FindAll(".sx-pagination button").Single(b => b.TextContent.Trim() == "2").Click();
        cut.WaitForAssertion(() => Assert.Contains("bob@x.test", cut.Markup));

        var search = cut.Find("[role=search] input");
        search.Input("bob");
        // Enter submits the typed text as the search.
        search.KeyDown(new KeyboardEventArgs { Key = "Enter" });
        // Only one user matches the search.
        cut.WaitForAssertion(() => Assert.Equal(1, cut.FindAll("[role=row]").Count - 1));
        Assert.DoesNotContain("anna@x.test", cut.Markup);
    }

    [Fact]
    public void User_editor_creates_a_user_and_refuses_an_empty_username()
    {
        AdminUser? saved = null;
        var cut = Render<SxAdminUserEditor>(p => p
            .Add(x => x.IsNewUser, true)
            .Add(x => x.OnSave, u => saved = u));
        // Password fields start empty for a new user, and a missing value attribute counts as
        // empty.
        Assert.All(cut.FindAll("input[type=password]"), i => Assert.Equal("", i.GetAttribute("value") ?? ""));

        // The submit button may read Create or Save. With no username entered, OnSave must not
        // fire.
        cut.FindAll("button").Single(b => b.TextContent.Contains("Create") || b.TextContent.Contains("Save")).Click();
        Assert.Null(saved);

        // The first input is the username field.
        cut.FindAll("input").First().Input("carol");
        cut.FindAll("button").Single(b => b.TextContent.Contains("Create") || b.TextContent.Contains("Save")).Click();
        cut.WaitForAssertion(() => Assert.Equal("carol", saved?.Username));
    }

    [Fact]
    public void User_created_with_enabled_unticked_and_email_verified_ticked_is_stored_so()
    {
        var cut = Render<SxAdminUserListConnected>();
        // WaitForElements retries until the button exists, which happens once the list has loaded.
        cut.WaitForElements("button").Single(b => b.TextContent.Contains("Add User")).Click();
        cut.Find(".sx-admin-user-editor input").Input("erin");
        // Finds a checkbox by the label text of its wrapper.
        var box = (string label) => cut.FindAll(".sx-checkbox-wrapper").Single(w => w.TextContent.Contains(label)).QuerySelector("input")!;
        // Enabled is cleared and Email Verified is set, so the stored user must carry both values.
        box("Enabled").Change(false);
        box("Email Verified").Change(true);
        cut.FindAll("button").Single(b => b.TextContent.Contains("Create User")).Click();

        // Waits until the new user is stored before its flags are read.
        cut.WaitForAssertion(() => Assert.Contains("erin", Server.GetUsersAsync("demo").Result.Select(u => u.Username)));
        var stored = Server.GetUsersAsync("demo").Result.Single(u => u.Username == "erin");
        Assert.False(stored.Enabled);
        Assert.True(stored.EmailVerified);
    }

    [Fact]
    public async Task User_dialogs_keep_what_is_typed_and_save_roles_to_the_server()
    {
        await Server.CreateRealmRoleAsync("demo", new RoleRepresentation { Name = "editor" });
        var id = await Server.CreateUserAsync("demo", new UserRepresentation { Username = "gail", Email = "gail@x.test" });
        var cut = Render<SxAdminUserListConnected>();
        cut.WaitForAssertion(() => Assert.Contains("gail@x.test", cut.Markup));

        // Each click in a dialog re-renders it, passing the same user again.
        cut.Find("button[title='Reset Password']").Click();
        // The typed password must still be shown after the click below forces a re-render.
        cut.Find(".sx-admin-reset-password input[type=password]").Change("s3cret");
        cut.Find(".sx-admin-reset-password").Click();
        Assert.Equal("s3cret", cut.Find(".sx-admin-reset-password input[type=password]").GetAttribute("value"));

        // Awaited so that the click's async handler finishes before the role items are searched.
        await cut.Find("button[title='Manage Roles']").ClickAsync(new());
        cut.WaitForElements(".sx-admin-user-roles-item").Single(i => i.TextContent.Contains("editor")).Click();
        // Moves the picked role to the assigned side.
        cut.Find(".sx-admin-user-roles button.sx-btn--outline:not([disabled])").Click();
        cut.FindAll("button").Single(b => b.TextContent.Contains("Save Roles")).Click();
        // Checked on the server, so saving the dialog must reach it.
        cut.WaitForAssertion(() => Assert.Contains("editor", Server.GetUserRealmRolesAsync("demo", id).Result.Select(r => r.Name)));
    }

    [Fact]
    public async Task Manage_roles_reopens_after_saving_with_the_stored_roles()
    {
        await Server.CreateRealmRoleAsync("demo", new RoleRepresentation { Name = "editor" });
        await Server.CreateUserAsync("demo", new UserRepresentation { Username = "hank" });
        var cut = Render<SxAdminUserListConnected>();
        // Reads the text of the assigned-roles list in the dialog that is open at the time.
        var assigned = () => cut.FindAll(".sx-admin-user-roles-list").First(l => l.TextContent.Contains("Assigned Roles")).TextContent;

        await cut.WaitForElement("button[title='Manage Roles']").ClickAsync(new());
        cut.WaitForElements(".sx-admin-user-roles-item").Single(i => i.TextContent.Contains("editor")).Click();
        cut.Find(".sx-admin-user-roles button.sx-btn--outline:not([disabled])").Click();
        cut.FindAll("button").Single(b => b.TextContent.Contains("Save Roles")).Click();

        // The reopened dialog must show the stored roles, which include the realm's
        // default-roles-demo as well as the role just saved.
        await cut.Find("button[title='Manage Roles']").ClickAsync(new());
        cut.WaitForAssertion(() => Assert.Contains("editor", assigned()));
        Assert.Contains("default-roles-demo", assigned());
    }

    [Fact]
    public void User_editor_edits_an_existing_user()
    {
        AdminUser? saved = null;
        var cut = Render<SxAdminUserEditor>(p => p
            .Add(x => x.User, new AdminUser { Id = "u1", Username = "dave", Email = "dave@x.test" })
            .Add(x => x.OnSave, u => saved = u));

        // The email input is found by its prefilled value.
        var email = cut.FindAll("input").Single(i => i.GetAttribute("value") == "dave@x.test");
        email.Input("d@y.test");
        cut.FindAll("button").Single(b => b.TextContent.Contains("Save")).Click();

        cut.WaitForAssertion(() => Assert.Equal("d@y.test", saved?.Email));
        // Editing keeps the existing user's id on the saved object.
        Assert.Equal("u1", saved!.Id);
    }
}
