/*
 * Renders a file picker whose visible drop zone is a label bound to a hidden InputFile, and lists
 * the accepted files below it. A change from the input goes through HandleChange, which filters
 * files by size (and by count when Multiple is set), updates the private _files list, then
 * forwards the raw event to OnFilesChanged. The _isDragging flag is set by dragenter and cleared
 * by dragleave or by any change, and it only affects the root CSS class. _files outlives each
 * render, so BuildRenderTree redraws the list from it every time.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;

namespace BrinoRex.Blazor.Components;

public class SxFileUpload : SxComponentBase
{
    /// <summary>
    /// Per-instance id in the 32-hex-digit "N" form. It ties the label's for attribute to this
    /// InputFile, so clicking the drop zone opens this instance's picker even when several uploads
    /// share a page.
    /// </summary>
    private string _internalId = Guid.NewGuid().ToString("N");
    private bool _isDragging;
    /// <summary>
    /// Files shown in the list. In multiple mode it grows across selections, and in single mode
    /// each change replaces it.
    /// </summary>
    private List<IBrowserFile> _files = new();

    [Parameter] public bool Multiple { get; set; }
    [Parameter] public int MaximumFileCount { get; set; } = 10;
    /// <summary>
    /// 10 * 1024 * 1024 = 10,485,760 bytes. The comparison against IBrowserFile.Size is inclusive,
    /// so a file of exactly this size is kept.
    /// </summary>
    [Parameter] public long MaximumFileSize { get; set; } = 10 * 1024 * 1024; // 10MB
    [Parameter] public string? Accept { get; set; }
    [Parameter] public EventCallback<InputFileChangeEventArgs> OnFilesChanged { get; set; }

    private async Task HandleChange(InputFileChangeEventArgs e)
    {
        // A disabled component ignores changes entirely: the list is not touched and
        // OnFilesChanged is not raised.
        if (IsDisabled) return;
        
        // A drop ends the drag, so the dragging style is cleared here as well as on dragleave.
        _isDragging = false;
        if (Multiple)
        {
            // Only the first MaximumFileCount picked files are kept, and files larger than
            // MaximumFileSize are skipped. The cap applies per selection, not to the
            // running total in _files.
            _files.AddRange(e.GetMultipleFiles(e.FileCount).Take(MaximumFileCount).Where(f => f.Size <= MaximumFileSize));
        }
        else
        {
            // In single mode the new file replaces the list, and an oversized file leaves the list
            // empty rather than keeping the previous one.
            _files = e.File.Size <= MaximumFileSize ? new List<IBrowserFile> { e.File } : new List<IBrowserFile>();
        }

        // The callback receives the event args as picked, so its handler also sees files that the
        // size and count filters left out of _files.
        await OnFilesChanged.InvokeAsync(e);
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", Id);
        __builder.AddAttribute(2, "class", CombineClass("sx-file-upload", _isDragging ? "sx-is-dragging" : null, IsDisabled ? "sx-is-disabled" : null, Class));
        __builder.AddAttribute(3, "style", Style);
        __builder.AddAttribute(4, "title", Title);
        __builder.AddMultipleAttributes(5, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(AdditionalAttributes));
        // dragenter only turns on the dragging class while the component is enabled, whereas
        // dragleave clears it unconditionally.
        __builder.AddAttribute(6, "ondragenter", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<DragEventArgs>(this, () => { if (!IsDisabled) _isDragging = true; }));
        __builder.AddAttribute(7, "ondragleave", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<DragEventArgs>(this, () => _isDragging = false));
        __builder.AddAttribute(8, "brinorex-blazor");

        // InputFile
        __builder.OpenComponent<InputFile>(9);
        // HandleChange is the only path by which picked files reach _files. The multiple, disabled
        // and accept values are passed through to InputFile as extra attributes.
        __builder.AddComponentParameter(10, "OnChange", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(EventCallback.Factory.Create<InputFileChangeEventArgs>(this, HandleChange)));
        __builder.AddComponentParameter(11, "multiple", Multiple);
        __builder.AddComponentParameter(12, "disabled", IsDisabled);
        __builder.AddComponentParameter(13, "accept", Accept);
        __builder.AddComponentParameter(14, "class", "sx-file-input");
        __builder.AddComponentParameter(15, "id", _internalId);
        __builder.CloseComponent();

        __builder.AddMarkupContent(16, "\n    \n    ");
        __builder.OpenElement(17, "label");
        __builder.AddAttribute(18, "for", _internalId);
        __builder.AddAttribute(19, "class", "sx-upload-dropzone");
        __builder.AddAttribute(20, "brinorex-blazor");

        __builder.OpenComponent<SxIcon>(21);
        __builder.AddComponentParameter(22, "Name", "cloud-arrow-up");
        __builder.AddComponentParameter(23, "Class", "sx-upload-icon");
        __builder.AddComponentParameter(24, "ColorKey", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(SxIconColorKey.From(Accept, Title, Id, "file-upload")));
        __builder.CloseComponent();

        __builder.AddMarkupContent(25, "\n        ");
        __builder.OpenElement(26, "div");
        __builder.AddAttribute(27, "class", "sx-upload-text");
        __builder.AddAttribute(28, "brinorex-blazor");
        __builder.AddMarkupContent(29, "<strong brinorex-blazor>点击或拖拽文件到此处</strong>");
        if (Multiple)
        {
            __builder.OpenElement(30, "span");
            __builder.AddAttribute(31, "brinorex-blazor");
            __builder.AddMarkupContent(32, "支持多文件上传 (最多 ");
            // The hint shows MaximumFileCount, which is the per-selection cap that HandleChange
            // applies.
            __builder.AddContent(33, MaximumFileCount);
            __builder.AddMarkupContent(34, " 个)");
            __builder.CloseElement();
        }
        if (!string.IsNullOrEmpty(Accept))
        {
            __builder.OpenElement(35, "span");
            __builder.AddAttribute(36, "brinorex-blazor");
            __builder.AddMarkupContent(37, "限制类型: ");
            __builder.AddContent(38, Accept);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();

        // The list block is omitted when no file has been accepted, for example after a
        // single-mode pick that is over the size limit.
        if (_files.Any())
        {
            __builder.OpenElement(39, "div");
            __builder.AddAttribute(40, "class", "sx-upload-list");
            __builder.AddAttribute(41, "brinorex-blazor");
            // Sequence numbers repeat on every iteration, as loop bodies in a render tree do.
            // Items are matched by position because no key is set.
            foreach (var file in _files)
            {
                __builder.OpenElement(42, "div");
                __builder.AddAttribute(43, "class", "sx-upload-item");
                __builder.AddAttribute(44, "brinorex-blazor");

                __builder.OpenComponent<SxIcon>(45);
                __builder.AddComponentParameter(46, "Name", "file");
                __builder.AddComponentParameter(47, "ColorKey", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(SxIconColorKey.From(file.Name, "file")));
                __builder.CloseComponent();

                __builder.AddMarkupContent(48, "\n                    ");
                __builder.OpenElement(49, "span");
                __builder.AddAttribute(50, "class", "sx-file-name");
                __builder.AddAttribute(51, "brinorex-blazor");
                __builder.AddContent(52, file.Name);
                __builder.CloseElement();
                __builder.AddMarkupContent(53, "\n                    ");
                __builder.OpenElement(54, "span");
                __builder.AddAttribute(55, "class", "sx-file-size");
                __builder.AddAttribute(56, "brinorex-blazor");
                __builder.AddContent(57, "(");
                // Integer division truncates: 1,500 bytes shows as 1 KB, and anything under 1,024
                // bytes shows as 0 KB.
                __builder.AddContent(58, file.Size / 1024);
                __builder.AddContent(59, " KB)");
                __builder.CloseElement();
                __builder.AddMarkupContent(60, "\n                    ");
                __builder.AddMarkupContent(61, "<div class=\"sx-file-progress\" brinorex-blazor><div class=\"sx-progress-bar\" brinorex-blazor></div></div>\n                    ");
                
                // Every listed file gets the check icon, because no per-file state is tracked
                // here.
                __builder.OpenComponent<SxIcon>(62);
                __builder.AddComponentParameter(63, "Name", "check-circle");
                __builder.AddComponentParameter(64, "Color", "var(--sx-colorPaletteGreenForeground1)");
                __builder.AddComponentParameter(65, "ColorKey", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(SxIconColorKey.From(file.Name, "uploaded")));
                __builder.CloseComponent();

                __builder.CloseElement();
            }

            __builder.CloseElement();
        }

        __builder.CloseElement();
    }
}
