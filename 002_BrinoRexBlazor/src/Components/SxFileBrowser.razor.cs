/*
 * Renders a file browser pane with three parts: a breadcrumb trail built from a private list of
 * path parts, a toolbar of three stealth buttons, and the items from CurrentItems shown as a grid
 * or a list. The grid or list choice lives in the private _isGridView flag. The two view buttons
 * set that flag, and the re-render that follows each EventCallback switches the content class
 * between sx-is-grid and sx-is-list. Breadcrumb spans and item divs act as buttons. Clicks call
 * NavigateTo or HandleItemClick directly, and key presses go through OnPathKey or OnItemKey, which
 * pass on only Enter and Space.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// A mock file browser component showing Grid and List views.
/// </summary>
public class SxFileBrowser : ComponentBase
{
    /// <summary>
    /// Gets or sets extra CSS classes.
    /// </summary>
    [Parameter] public string? Class { get; set; }

    /// <summary>
    /// Gets or sets inline style.
    /// </summary>
    [Parameter] public string? Style { get; set; }

    /// <summary>
    /// Gets or sets items to render in the browser.
    /// </summary>
    [Parameter] public IEnumerable<FileItem> CurrentItems { get; set; } = System.Linq.Enumerable.Empty<FileItem>();

    /// <summary>
    /// Starts in grid view. It is not a parameter, so only the two view buttons change it and a
    /// parent cannot set it.
    /// </summary>
    private bool _isGridView = true;
    /// <summary>
    /// Starts with a single Root entry whose path is "/", and nothing shown here adds to it, so the
    /// breadcrumb shows just "Root" and a separator.
    /// </summary>
    private List<PathPart> _pathParts = new()
    {
        new PathPart { Name = "Root", Path = "/" }
    };

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Class is appended after a space, so a null Class leaves "sx-file-browser " with a
        // trailing space.
        builder.AddAttribute(1, "class", "sx-file-browser " + Class);
        builder.AddAttribute(2, "style", Style);
        builder.AddAttribute(3, "brinorex-blazor");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "sx-file-browser-header");
        builder.AddAttribute(6, "brinorex-blazor");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "sx-file-browser-breadcrumb");
        builder.AddAttribute(9, "brinorex-blazor");
        // Each foreach iteration has its own part variable, so every click and key lambda
        // navigates to the path of the span it was built for.
        foreach (var part in _pathParts)
        {
            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", "sx-breadcrumb-item");
            builder.AddAttribute(12, "role", "button");
            builder.AddAttribute(13, "tabindex", "0");
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateTo(part.Path)));
            builder.AddAttribute(15, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => OnPathKey(e, part.Path)));
            builder.AddAttribute(16, "brinorex-blazor");
            builder.AddContent(17, part.Name);
            builder.CloseElement();
            builder.AddMarkupContent(18, "\n                ");
            // The separator follows every part, including the last, so the single Root entry
            // renders as "Root /".
            builder.AddMarkupContent(19, "<span class=\"sx-breadcrumb-separator\" brinorex-blazor>/</span>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(20, "\n        ");

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "sx-file-browser-actions");
        builder.AddAttribute(23, "brinorex-blazor");

        builder.OpenComponent<SxButton>(24);
        builder.AddComponentParameter(25, "Appearance", ButtonAppearance.Stealth);
        builder.AddComponentParameter(26, "IconStart", "rotate");
        builder.AddComponentParameter(27, "Action", "file-browser.refresh");
        // The callback is created with this component as its receiver, so the component re-renders
        // after Refresh runs.
        builder.AddComponentParameter(28, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Refresh));
        builder.CloseComponent();
        builder.AddMarkupContent(29, "\n            ");

        builder.OpenComponent<SxButton>(30);
        builder.AddComponentParameter(31, "Appearance", ButtonAppearance.Stealth);
        builder.AddComponentParameter(32, "IconStart", "table-cells-large");
        builder.AddComponentParameter(33, "Action", "file-browser.grid-view");
        // The lambda only sets the flag; the re-render that the EventCallback triggers then
        // applies the new content class.
        builder.AddComponentParameter(34, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _isGridView = true));
        builder.CloseComponent();
        builder.AddMarkupContent(35, "\n            ");

        builder.OpenComponent<SxButton>(36);
        builder.AddComponentParameter(37, "Appearance", ButtonAppearance.Stealth);
        builder.AddComponentParameter(38, "IconStart", "list");
        builder.AddComponentParameter(39, "Action", "file-browser.list-view");
        builder.AddComponentParameter(40, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _isGridView = false));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(41, "\n    \n    ");

        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "sx-file-browser-content " + (_isGridView ? "sx-is-grid" : "sx-is-list"));
        builder.AddAttribute(44, "brinorex-blazor");
        // With the default empty sequence, the content div renders with no item entries.
        foreach (var item in CurrentItems)
        {
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "sx-file-item");
            builder.AddAttribute(47, "role", "button");
            builder.AddAttribute(48, "tabindex", "0");
            // The item is captured per iteration, so each click reports the item that this div was
            // rendered for.
            builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleItemClick(item)));
            builder.AddAttribute(50, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => OnItemKey(e, item)));
            builder.AddAttribute(51, "brinorex-blazor");

            builder.OpenComponent<SxIcon>(52);
            builder.AddComponentParameter(53, "Name", GetIcon(item));
            builder.AddComponentParameter(54, "IconStyle", IconStyle.Regular);
            builder.AddComponentParameter(55, "Class", "sx-file-icon");
            // GetIcon is called a second time here, and its result is combined with the file name
            // to build the icon's colour key.
            builder.AddComponentParameter(56, "ColorKey", SxIconColorKey.From(item.Name, GetIcon(item)));
            builder.CloseComponent();
            builder.AddMarkupContent(57, "\n                ");

            builder.OpenElement(58, "span");
            builder.AddAttribute(59, "class", "sx-file-name");
            builder.AddAttribute(60, "brinorex-blazor");
            builder.AddContent(61, item.Name);
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    private void NavigateTo(string path) { }

    private void Refresh() { }

    private void HandleItemClick(FileItem item) { }

    private void OnItemKey(KeyboardEventArgs e, FileItem item)
    {
        // " " and "Spacebar" are both accepted because some older browsers report the space key as
        // "Spacebar"; every other key is ignored.
        if (e.Key is "Enter" or " " or "Spacebar")
        {
            HandleItemClick(item);
        }
    }

    private void OnPathKey(KeyboardEventArgs e, string path)
    {
        // Same key rule as OnItemKey, so a breadcrumb can be activated from the keyboard just as a
        // file item can.
        if (e.Key is "Enter" or " " or "Spacebar")
        {
            NavigateTo(path);
        }
    }

    /// <summary>
    /// Only the IsDirectory flag decides the icon; the name and extension are not checked.
    /// </summary>
    private string GetIcon(FileItem item) => item.IsDirectory ? "folder" : "file";

    /// <summary>
    /// A mock file or folder item.
    /// </summary>
    public class FileItem
    {
        /// <summary>
        /// Gets or sets whether the item is a directory.
        /// </summary>
        public bool IsDirectory { get; set; }

        /// <summary>
        /// Gets or sets the name of the file or directory.
        /// </summary>
        public string Name { get; set; } = "";
    }

    /// <summary>
    /// Private, so breadcrumb entries can only be created inside this component.
    /// </summary>
    private class PathPart
    {
        public string Name { get; set; } = "";
        public string Path { get; set; } = "";
    }
}
