/*
 * Tests the file manager model and components. The model test runs the same navigate, open and
 * missing-path steps over three providers of one interface (an in-memory tree, a temp folder on
 * disk and a callback that forwards to the in-memory one) and expects identical results; it also
 * checks that the local provider keeps paths inside its root. The remaining tests render the file
 * components and check rows, cut and paste commands, drag state, upload limits and typed markdown.
 */
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.FileManager;
using BrinoRex.Core;
using Microsoft.Extensions.DependencyInjection;
using AngleSharp.Dom;
using Bunit;
using Xunit;

namespace BrinoRex.Blazor.Tests.ChartsMedia;

public class FileTests : ChartsMediaContext
{
    [Fact]
    public async Task File_manager_model_lists_and_opens_folders_of_each_provider()
    {
        // A root holding a docs folder with a.txt and b.txt, plus readme.md; the temp folder below
        // mirrors docs so every provider lists the same names.
        var memory = new InMemoryFileSystemProvider(InMemoryFileNode.Folder("root", null,
            InMemoryFileNode.Folder("docs", null, InMemoryFileNode.File("a.txt", 3), InMemoryFileNode.File("b.txt", 4)),
            InMemoryFileNode.File("readme.md", 10)));

        // The folder is deleted in the finally block even when an assertion fails.
        var temp = Directory.CreateTempSubdirectory("sx-files-");
        try
        {
            Directory.CreateDirectory(Path.Combine(temp.FullName, "docs"));
            // Contents of 3 and 4 characters match the sizes 3 and 4 of the in-memory files.
            File.WriteAllText(Path.Combine(temp.FullName, "docs", "a.txt"), "abc");
            File.WriteAllText(Path.Combine(temp.FullName, "docs", "b.txt"), "abcd");
            var local = new LocalFileSystemProvider(temp.FullName);
            // Listing is forwarded to the in-memory provider, so this one shows the same tree.
            var callback = new CallbackFileSystemProvider("cb", "Callback", (path, ct) => memory.ListAsync(path, ct));

            foreach (IFileSystemDataProvider provider in new IFileSystemDataProvider[] { memory, local, callback })
            {
                // A fresh model for each provider, so no path, entries or error carry over between
                // them.
                var model = new SxFileManagerModel();
                model.Attach(provider);
                await model.NavigateToAsync("/");
                Assert.Contains(model.Entries, e => e.IsDirectory && e.Name == "docs");

                await model.OpenAsync("/docs");
                Assert.Equal("/docs", model.CurrentPath);
                // Names are sorted before comparing, since a folder on disk gives its entries in
                // no set order.
                Assert.Equal(["a.txt", "b.txt"], model.Entries.Select(e => e.Name).OrderBy(n => n));

                await model.NavigateToAsync("/missing");
                // A path that does not exist sets Error to "not-found" rather than throwing.
                Assert.Equal("not-found", model.Error);
            }

            // A path climbing above the root stays at the root folder.
            var escape = await local.ListAsync("/../..");
            // "/../.." cannot climb above the temp folder, so only docs is listed.
            Assert.Equal(["docs"], escape.Entries.Select(e => e.Name));

            // A provider on the filesystem root lists the folders below it.
            var root = Path.GetPathRoot(temp.FullName)!;
            // The docs path relative to the drive root, with backslashes turned into slashes: a
            // root of C:\ and C:\T\sx-files-1\docs give "/T/sx-files-1/docs".
            var docs = await new LocalFileSystemProvider(root).ListAsync("/" + Path.GetRelativePath(root, Path.Combine(temp.FullName, "docs")).Replace('\\', '/'));
            Assert.Equal(["a.txt", "b.txt"], docs.Entries.Select(e => e.Name).OrderBy(n => n));
        }
        finally
        {
            temp.Delete(true);
        }
    }

    [Fact]
    public void File_manager_lists_a_provider_folder_and_opens_a_subfolder()
    {
        var provider = new InMemoryFileSystemProvider(InMemoryFileNode.Folder("root", null,
            InMemoryFileNode.Folder("docs", null, InMemoryFileNode.File("a.txt", 3)),
            InMemoryFileNode.File("readme.md", 10)));
        var cut = Render<SxFileManager>(p => p.Add(c => c.Provider, provider));
        // Loading is awaited through WaitForAssertion; the names are sorted because the display
        // order is not under test.
        cut.WaitForAssertion(() => Assert.Equal(["docs", "readme.md"], cut.FindAll(".sx-file-manager__row-name").Select(e => e.TextContent.Trim()).OrderBy(n => n)));

        var missing = Render<SxFileManager>(p => p.Add(c => c.Provider, provider).Add(c => c.InitialPath, "/nope"));
        // A missing initial path leaves the list empty.
        missing.WaitForAssertion(() => Assert.Empty(missing.FindAll(".sx-file-manager__row-name")));
    }

    [Fact]
    public void File_manager_hands_the_selected_entries_to_the_hosts_cut_handler_and_asks_it_to_paste()
    {
        var provider = new InMemoryFileSystemProvider(InMemoryFileNode.Folder("root", null,
            InMemoryFileNode.File("a.txt", 3), InMemoryFileNode.File("b.txt", 4)));
        // Here cut holds the entries handed to the cut handler; the rendered component is manager.
        IReadOnlyList<FileSystemEntry>? cut = null;
        var pastes = 0;
        var manager = Render<SxFileManager>(p => p.Add(c => c.Provider, provider)
            .Add(c => c.OnCutRequested, e => cut = e).Add(c => c.OnPasteRequested, () => pastes++));
        manager.WaitForAssertion(() => Assert.Equal(2, manager.FindAll(".sx-file-manager__row-name").Count));
        // Command labels are localized, so the buttons are found by the localized aria-label.
        var L = Services.GetRequiredService<IBrinoRexLocalizer>();
        IElement Command(string key) => manager.FindAll("button").Single(b => b.GetAttribute("aria-label") == L[key]);

        // Nothing selected: cut is off; paste needs only the handler.
        Assert.True(Command("FileManager.Cut").HasAttribute("disabled"));
        // Clicking the second row, b.txt, selects it.
        manager.FindAll(".sx-file-manager__row-name")[1].Click();
        Command("FileManager.Cut").Click();
        Command("FileManager.Paste").Click();

        Assert.Equal(["b.txt"], cut!.Select(e => e.Name));
        // Paste was clicked once, and the handler ran once.
        Assert.Equal(1, pastes);
    }

    [Fact]
    public void File_browser_shows_its_items_and_switches_to_grid()
    {
        var cut = Render<SxFileBrowser>(p => p.Add(c => c.CurrentItems, new[]
        {
            new SxFileBrowser.FileItem { Name = "photos", IsDirectory = true },
            new SxFileBrowser.FileItem { Name = "cv.pdf" },
        }));
        Assert.Equal(["photos", "cv.pdf"], cut.FindAll(".sx-file-name").Select(e => e.TextContent));
        // The second action button switches the view to the grid.
        cut.FindAll(".sx-file-browser-actions button")[1].Click();
        Assert.Contains("sx-is-grid", cut.Find(".sx-file-browser-content").ClassName);
    }

    [Fact]
    public void Drop_zone_reports_dragging_and_drop()
    {
        var dragging = new List<bool>();
        var dropped = 0;
        var cut = Render<SxDropZone>(p => p.Add(c => c.DraggingChanged, d => dragging.Add(d)).Add(c => c.OnDrop, _ => dropped++));
        var zone = cut.Find(".sx-drop-zone");
        zone.TriggerEvent("ondragenter", new Microsoft.AspNetCore.Components.Web.DragEventArgs());
        zone.TriggerEvent("ondrop", new Microsoft.AspNetCore.Components.Web.DragEventArgs());
        Assert.Equal(1, dropped);
        // Entering reports true and the drop reports false, once each, while the drop handler runs
        // once.
        Assert.Equal([true, false], dragging);
    }
}

public class UploadAndEditorTests : ChartsMediaContext
{
    [Fact]
    public void File_upload_lists_picked_files_and_refuses_more_than_its_maximum()
    {
        var raised = 0;
        var cut = Render<SxFileUpload>(p => p.Add(c => c.Multiple, true).Add(c => c.MaximumFileCount, 2).Add(c => c.OnFilesChanged, _ => raised++));
        cut.FindComponent<Microsoft.AspNetCore.Components.Forms.InputFile>().UploadFiles(
            InputFileContent.CreateFromText("a", "a.txt"), InputFileContent.CreateFromText("bb", "b.txt"));
        // Picking two files raises one change event.
        Assert.Equal(1, raised);
        Assert.Contains("a.txt", cut.Markup);
        Assert.Contains("b.txt", cut.Markup);

        // Three files where two are allowed: the first two are listed and the pick is reported.
        cut.FindComponent<Microsoft.AspNetCore.Components.Forms.InputFile>().UploadFiles(
            InputFileContent.CreateFromText("1", "1.txt"), InputFileContent.CreateFromText("2", "2.txt"), InputFileContent.CreateFromText("3", "3.txt"));
        // The second pick still raises the event.
        Assert.Equal(2, raised);
        Assert.Contains("2.txt", cut.Markup);
        Assert.DoesNotContain("3.txt", cut.Markup);
    }

    [Fact]
    public void File_upload_leaves_out_a_file_larger_than_its_maximum_size()
    {
        var cut = Render<SxFileUpload>(p => p.Add(c => c.Multiple, true).Add(c => c.MaximumFileSize, 3));
        cut.FindComponent<Microsoft.AspNetCore.Components.Forms.InputFile>().UploadFiles(
            InputFileContent.CreateFromText("abc", "small.txt"), InputFileContent.CreateFromText("abcdef", "large.txt"));
        Assert.Contains("small.txt", cut.Markup);
        // The size limit is 3: "abc" is 3 bytes and listed, "abcdef" is 6 and left out.
        Assert.DoesNotContain("large.txt", cut.Markup);
    }

    [Fact]
    public void Markdown_editor_reports_typed_text()
    {
        string? text = null;
        var cut = Render<SxMarkdownEditor>(p => p.Add(c => c.Value, "# a").Add(c => c.ValueChanged, v => text = v));
        // The initial value is read from the value attribute, or from the text if there is none.
        Assert.Equal("# a", cut.Find("textarea").GetAttribute("value") ?? cut.Find("textarea").TextContent);
        cut.Find("textarea").Input("# b\n\ntext");
        // The whole typed text, line breaks included, reaches ValueChanged as it was.
        Assert.Equal("# b\n\ntext", text);
    }
}
