/*
 * Runs an avatar editor with a fixed number of image slots, each keeping its own source image,
 * thumbnail, normalized offset and zoom in parallel arrays indexed by the selected slot. Images
 * arrive from a hidden file input, native device pickers, the clipboard or a JS paste callback;
 * each arrival becomes a data URL, is stored as the slot's source and resets that slot's position
 * and zoom. The render tree is built by hand, and JS interop is started only after the first
 * render, since it needs the captured container element and a .NET object reference. Dragging is
 * tracked in JS and reported back through that reference, while zoom stays on the .NET side. Apply
 * and save ask JS for a crop, store it as the slot thumbnail and pass copies of all slot arrays to
 * the parent.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using BrinoRex.Core;
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Represents a component for loading, positioning, zooming and cropping avatar images across several slots.
/// </summary>
/// <remarks>Images can be taken from a file, the device camera or gallery, or the clipboard. Applying or saving
/// reports the cropped image together with all slot thumbnails and sources.</remarks>
public partial class SxAvatarEditor : SxComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Localizer used for the button labels and titles, looked up with keys under "AvatarEditor.".
    /// </summary>
    [Parameter] public required IBrinoRexLocalizer L { get; set; }
    [Parameter] public string? Name { get; set; }
    [Parameter] public string? Initials { get; set; }
    /// <summary>
    /// Read in OnInitialized to size the per-slot arrays and on every render to draw the gallery,
    /// so it should not change after the component has initialized.
    /// </summary>
    [Parameter] public int SlotCount { get; set; } = 5;
    /// <summary>
    /// Each entry fills both the source and the thumbnail of the same slot; entries beyond
    /// SlotCount are ignored, so 7 URLs with SlotCount 5 load only the first five.
    /// </summary>
    [Parameter] public string[]? InitialSlotUrls { get; set; }
    /// <summary>
    /// Applied after InitialSlotUrls, so a non-empty thumbnail here overrides the URL-based
    /// thumbnail for that slot while the source URL stays as it was.
    /// </summary>
    [Parameter] public string[]? InitialSlotThumbnails { get; set; }
    /// <summary>
    /// Raised by the set-as-avatar button, after a non-empty crop.
    /// </summary>
    [Parameter] public EventCallback<AvatarEditorResult> OnSave { get; set; }
    /// <summary>
    /// Raised by the apply button whenever the crop request returns a non-null value.
    /// </summary>
    [Parameter] public EventCallback<AvatarEditorResult> OnApply { get; set; }
    /// <summary>
    /// Optional native features; when null, the camera and gallery buttons are not rendered and
    /// clipboard pasting goes straight to JS.
    /// </summary>
    [Parameter] public IDeviceFeatures? DeviceFeatures { get; set; }

    /// <summary>
    /// Captured during rendering and passed to each JS call that takes the container, so it is only
    /// valid once the first render has finished.
    /// </summary>
    private ElementReference _containerRef;
    /// <summary>
    /// Created in OnInitialized and handed to JS on first render so the script can call the
    /// JSInvokable methods; disposed in DisposeAsync.
    /// </summary>
    private DotNetObjectReference<SxAvatarEditor>? _objRef;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Set only after the first-render init call has finished; the drag refresh, the crop, the
    /// image visibility and the destroy call all wait for it.
    /// </summary>
    private bool _jsReady;
    /// <summary>
    /// While true, every toolbar button is disabled, a progress ring is shown and wheel zoom and
    /// keyboard paste are ignored.
    /// </summary>
    private bool _isLoading;
    
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so each editor instance gets its own
    /// element id, and PickPhoto's lookup by id reaches this instance's input.
    /// </summary>
    private string _fileInputId = $"sx-avatar-picker-{Guid.NewGuid():N}";
    /// <summary>
    /// Used as the render key of the img element; a new value forces a fresh element instead of
    /// only patching src.
    /// </summary>
    private string _imageKey = Guid.NewGuid().ToString();

    /// <summary>
    /// The selected slot's zoom, kept between 0.1 and 5.0 by the clamps in the wheel, slider and
    /// button zoom paths, which also match the slider's min and max.
    /// </summary>
    private double _scale = 1.0;
    private string? _activeSourceUrl;
    /// <summary>
    /// Indexes every per-slot array; starts at slot 0, which OnInitialized also uses for the
    /// initial image.
    /// </summary>
    private int _selectedIndex = 0;

    // Storage arrays for multiple slots
    private string?[] _slotThumbnails = new string?[5];
    /// <summary>
    /// Parallel arrays with one entry per slot, sized to match the default SlotCount of 5 and
    /// reallocated in OnInitialized when SlotCount differs; scale defaults to 1.0 because a zero
    /// scale would hide the image.
    /// </summary>
    private string?[] _slotSources = new string?[5];
    private double[] _slotNormX = new double[5];
    private double[] _slotNormY = new double[5];
    private double[] _slotScale = new double[] { 1.0, 1.0, 1.0, 1.0, 1.0 };

    // Dragging state data retrieved from JS
    private double _normX = 0.0;
    /// <summary>
    /// Working copy of the selected slot's offset; it is copied into the slot arrays on each drag
    /// callback and on slot switches, and it is passed to the crop request.
    /// </summary>
    private double _normY = 0.0;

    /// <summary>
    /// Sequence numbers are fixed literals so the renderer can diff frames; the loop below reuses
    /// the same numbers for every gallery item.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", CombineClass(new[] { "sx-avatar-editor" }));
        builder.AddAttribute(2, "style", CombineStyle(Array.Empty<string>()));
        builder.AddAttribute(3, "brinorex-blazor");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "sx-avatar-editor-section");
        builder.AddAttribute(6, "brinorex-blazor");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "sx-avatar-editor-container");
        // Wheel and keyboard handlers sit on the focusable container (tabindex 0), so Ctrl/Cmd+V
        // works once the editor area has focus.
        builder.AddAttribute(9, "onwheel", EventCallback.Factory.Create<WheelEventArgs>(this, OnWheel));
        builder.AddAttribute(10, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        builder.AddAttribute(11, "tabindex", "0");
        builder.AddAttribute(12, "brinorex-blazor");
        // Stores the element for the JS calls; it is filled in only when this render is applied.
        builder.AddElementReferenceCapture(13, value => _containerRef = value);

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "sx-avatar-editor-canvas " + (_isLoading ? "loading" : ""));
        builder.AddAttribute(16, "brinorex-blazor");
        // The img is omitted entirely when no source is active, which leaves an empty canvas
        // behind the circle overlay.
        if (!string.IsNullOrEmpty(_activeSourceUrl))
        {
            builder.OpenElement(17, "img");
            builder.AddAttribute(18, "src", _activeSourceUrl);
            builder.AddAttribute(19, "class", "sx-avatar-editor-image");
            builder.AddAttribute(20, "style", GetImageStyle());
            builder.AddAttribute(21, "brinorex-blazor");
            // Keyed by _imageKey so that loading a new image or switching slots replaces the
            // element rather than reusing the old one.
            builder.SetKey(_imageKey);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(22, "\n            <div class=\"sx-avatar-editor-circle\" brinorex-blazor></div>");
        // The spinner overlay is rendered inside the container while any load, paste or save is
        // running.
        if (_isLoading)
        {
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "sx-avatar-editor-loading");
            builder.AddAttribute(25, "brinorex-blazor");
            builder.OpenComponent<SxProgressRing>(26);
            builder.AddComponentParameter(27, "Size", "ControlSize.Medium");
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(28, "\n\n        ");
        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "sx-avatar-editor-toolbar");
        builder.AddAttribute(31, "brinorex-blazor");

        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "sx-avatar-editor-zoom-row");
        builder.AddAttribute(34, "brinorex-blazor");

        builder.OpenComponent<SxButton>(35);
        builder.AddComponentParameter(36, "Appearance", ButtonAppearance.Stealth);
        builder.AddComponentParameter(37, "Size", ControlSize.Small);
        builder.AddComponentParameter(38, "IconStart", "minus");
        builder.AddComponentParameter(39, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ZoomOut));
        builder.AddComponentParameter(40, "Disabled", _isLoading);
        builder.CloseComponent();

        builder.AddMarkupContent(41, "\n                ");
        builder.OpenElement(42, "input");
        builder.AddAttribute(43, "type", "range");
        builder.AddAttribute(44, "class", "sx-avatar-editor-slider");
        builder.AddAttribute(45, "min", "0.1");
        builder.AddAttribute(46, "max", "5.0");
        builder.AddAttribute(47, "step", "0.01");
        // Blazor leaves a boolean attribute out of the markup when it is false, so the slider is
        // only disabled while loading.
        builder.AddAttribute(48, "disabled", _isLoading);
        // Formatted with the invariant culture so the value stays like "1.5" rather than "1,5",
        // which a range input would not accept in comma-decimal cultures.
        builder.AddAttribute(49, "value", _scale.ToString(CultureInfo.InvariantCulture));
        // oninput fires on every slider movement, so zoom follows the drag instead of waiting for
        // release.
        builder.AddAttribute(50, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSliderChanged));
        builder.AddAttribute(51, "brinorex-blazor");
        builder.CloseElement();

        builder.AddMarkupContent(52, "\n                ");
        builder.OpenComponent<SxButton>(53);
        builder.AddComponentParameter(54, "Appearance", ButtonAppearance.Stealth);
        builder.AddComponentParameter(55, "Size", ControlSize.Small);
        builder.AddComponentParameter(56, "IconStart", "plus");
        builder.AddComponentParameter(57, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ZoomIn));
        builder.AddComponentParameter(58, "Disabled", _isLoading);
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(59, "\n\n            ");
        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "sx-avatar-editor-actions");
        builder.AddAttribute(62, "brinorex-blazor");

        builder.OpenComponent<SxButton>(63);
        builder.AddComponentParameter(64, "Appearance", ButtonAppearance.Outline);
        builder.AddComponentParameter(65, "Size", ControlSize.Small);
        builder.AddComponentParameter(66, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetEditor));
        builder.AddComponentParameter(67, "Disabled", _isLoading);
        builder.AddAttribute(68, "ChildContent", (RenderFragment)(content => content.AddContent(69, L["AvatarEditor.Reset"])));
        builder.CloseComponent();

        builder.AddMarkupContent(70, "\n                ");
        builder.OpenComponent<SxButton>(71);
        builder.AddComponentParameter(72, "Appearance", ButtonAppearance.Accent);
        builder.AddComponentParameter(73, "Size", ControlSize.Small);
        builder.AddComponentParameter(74, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyCrop));
        builder.AddComponentParameter(75, "Disabled", _isLoading);
        builder.AddAttribute(76, "ChildContent", (RenderFragment)(content => content.AddContent(77, L["AvatarEditor.Apply"])));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(78, "\n\n    ");
        builder.OpenElement(79, "div");
        builder.AddAttribute(80, "class", "sx-avatar-editor-gallery");
        builder.AddAttribute(81, "brinorex-blazor");
        for (int i = 0; i < SlotCount; i++)
        {
            // Copied into a local because the for-loop variable is shared by all iterations;
            // capturing i directly would make every click handler see SlotCount.
            int index = i;
            builder.OpenElement(82, "div");
            // Marks the selected slot; the click handler switches slots through SelectSlot.
            builder.AddAttribute(83, "class", "sx-avatar-editor-gallery-item " + (_selectedIndex == index ? "active" : ""));
            builder.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectSlot(index)));
            builder.AddAttribute(85, "brinorex-blazor");
            builder.OpenComponent<SxAvatar>(86);
            builder.AddComponentParameter(87, "Name", Name);
            builder.AddComponentParameter(88, "Initials", Initials);
            // A slot with no thumbnail passes a null Src, leaving the avatar to fall back to Name
            // and Initials.
            builder.AddComponentParameter(89, "Src", _slotThumbnails[index]);
            builder.AddComponentParameter(90, "Size", ControlSize.Large);
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(91, "\n\n    ");
        builder.OpenElement(92, "div");
        builder.AddAttribute(93, "class", "sx-avatar-editor-bottom");
        builder.AddAttribute(94, "brinorex-blazor");

        builder.OpenElement(95, "div");
        builder.AddAttribute(96, "class", "sx-avatar-editor-bottom-left");
        builder.AddAttribute(97, "brinorex-blazor");

        builder.OpenElement(98, "div");
        builder.AddAttribute(99, "style", "display:none");
        builder.AddAttribute(100, "brinorex-blazor");
        // Hidden file input; PickPhoto clicks it through JS by id, and the chosen file arrives in
        // HandleFileSelected.
        builder.OpenComponent<InputFile>(101);
        builder.AddComponentParameter(102, "id", _fileInputId);
        builder.AddComponentParameter(103, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, HandleFileSelected));
        builder.AddComponentParameter(104, "accept", "image/*");
        builder.CloseComponent();
        builder.CloseElement();

        // The camera button needs DeviceFeatures to report a camera, while the gallery button
        // below needs only a DeviceFeatures instance.
        if (DeviceFeatures?.IsCameraAvailable ?? false)
        {
            builder.OpenComponent<SxButton>(105);
            builder.AddComponentParameter(106, "Appearance", ButtonAppearance.Stealth);
            builder.AddComponentParameter(107, "Size", ControlSize.Medium);
            builder.AddComponentParameter(108, "IconStart", "camera");
            builder.AddComponentParameter(109, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CapturePhoto));
            builder.AddComponentParameter(110, "Disabled", _isLoading);
            builder.AddComponentParameter(111, "Title", L["AvatarEditor.Camera"]);
            builder.CloseComponent();
        }

        if (DeviceFeatures != null)
        {
            builder.OpenComponent<SxButton>(112);
            builder.AddComponentParameter(113, "Appearance", ButtonAppearance.Stealth);
            builder.AddComponentParameter(114, "Size", ControlSize.Medium);
            builder.AddComponentParameter(115, "IconStart", "image");
            builder.AddComponentParameter(116, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, NativePickPhoto));
            builder.AddComponentParameter(117, "Disabled", _isLoading);
            builder.AddComponentParameter(118, "Title", L["AvatarEditor.Gallery"]);
            builder.CloseComponent();
        }

        builder.OpenComponent<SxButton>(119);
        builder.AddComponentParameter(120, "Appearance", ButtonAppearance.Stealth);
        builder.AddComponentParameter(121, "Size", ControlSize.Medium);
        builder.AddComponentParameter(122, "IconStart", "folder-open");
        builder.AddComponentParameter(123, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PickPhoto));
        builder.AddComponentParameter(124, "Disabled", _isLoading);
        builder.AddComponentParameter(125, "Title", L["AvatarEditor.Upload"]);
        builder.CloseComponent();

        builder.AddMarkupContent(126, "\n            ");
        builder.OpenComponent<SxButton>(127);
        builder.AddComponentParameter(128, "Appearance", ButtonAppearance.Stealth);
        builder.AddComponentParameter(129, "Size", ControlSize.Medium);
        builder.AddComponentParameter(130, "IconStart", "clipboard");
        builder.AddComponentParameter(131, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PasteFromClipboard));
        builder.AddComponentParameter(132, "Disabled", _isLoading);
        builder.AddComponentParameter(133, "Title", L["AvatarEditor.Paste"]);
        builder.CloseComponent();

        builder.AddMarkupContent(134, "\n            ");
        builder.OpenComponent<SxButton>(135);
        builder.AddComponentParameter(136, "Appearance", ButtonAppearance.Stealth);
        builder.AddComponentParameter(137, "Size", ControlSize.Medium);
        builder.AddComponentParameter(138, "IconStart", "trash-can");
        builder.AddComponentParameter(139, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteCurrent));
        builder.AddComponentParameter(140, "Disabled", _isLoading);
        builder.AddComponentParameter(141, "Class", "sx-avatar-editor-delete-btn");
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(142, "\n        ");
        builder.OpenElement(143, "div");
        builder.AddAttribute(144, "class", "sx-avatar-editor-bottom-right");
        builder.AddAttribute(145, "brinorex-blazor");
        builder.OpenComponent<SxButton>(146);
        builder.AddComponentParameter(147, "Appearance", ButtonAppearance.Accent);
        builder.AddComponentParameter(148, "Size", ControlSize.Medium);
        builder.AddComponentParameter(149, "IconStart", "check");
        builder.AddComponentParameter(150, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, FinalSetAvatar));
        builder.AddComponentParameter(151, "Disabled", _isLoading);
        // The same loading flag both disables the final button and shows its busy state during
        // FinalSetAvatar.
        builder.AddComponentParameter(152, "Loading", _isLoading);
        builder.AddAttribute(153, "ChildContent", (RenderFragment)(content => content.AddContent(154, L["AvatarEditor.SetAsAvatar"])));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Runs once, before the first render, so the arrays and the starting image are in place before
    /// JS init reads the container.
    /// </summary>
    protected override void OnInitialized()
    {
        // Initialize arrays based on slot count
        if (SlotCount != 5)
        {
            // Reallocates all five slot arrays together so they keep the same length as SlotCount.
            _slotThumbnails = new string?[SlotCount];
            _slotSources = new string?[SlotCount];
            _slotNormX = new double[SlotCount];
            _slotNormY = new double[SlotCount];
            _slotScale = new double[SlotCount];
            for (int i = 0; i < SlotCount; i++)
            {
                _slotScale[i] = 1.0;
            }
        }

        // URLs fill sources first; thumbnails are applied afterwards so they can take precedence
        // for display.
        if (InitialSlotUrls != null)
        {
            for (int i = 0; i < Math.Min(InitialSlotUrls.Length, SlotCount); i++)
            {
                _slotSources[i] = InitialSlotUrls[i];
                _slotThumbnails[i] = InitialSlotUrls[i];
            }
        }

        if (InitialSlotThumbnails != null)
        {
            for (int i = 0; i < Math.Min(InitialSlotThumbnails.Length, SlotCount); i++)
            {
                if (!string.IsNullOrEmpty(InitialSlotThumbnails[i]))
                {
                    _slotThumbnails[i] = InitialSlotThumbnails[i];
                }
            }
        }

        // Slot 0 is shown first, preferring its full source and falling back to its thumbnail when
        // only a thumbnail was given.
        _activeSourceUrl = _slotSources[0] ?? _slotThumbnails[0];
        _objRef = DotNetObjectReference.Create(this);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Passes the container, the callback reference and the starting offset (0,0 at this
            // point).
            await JS.InvokeVoidAsync("sxAvatarEditorInit", _containerRef, _objRef, _normX, _normY);
            _jsReady = true;
            // Needs a re-render so GetImageStyle switches the image from hidden to visible now
            // that JS is ready.
            StateHasChanged();
        }
    }

    [JSInvokable]
    public void OnDragPositionChanged(double normX, double normY)
    {
        _normX = normX;
        _normY = normY;
        _slotNormX[_selectedIndex] = normX;
        _slotNormY[_selectedIndex] = normY;
        _slotScale[_selectedIndex] = _scale;
    }

    [JSInvokable]
    public async Task OnImagePasted(string dataUrl)
    {
        if (string.IsNullOrEmpty(dataUrl)) return;
        _activeSourceUrl = dataUrl;
        _slotSources[_selectedIndex] = dataUrl;
        // New key so the img is recreated for the new source before ResetEditor recenters it.
        _imageKey = Guid.NewGuid().ToString();

        await ResetEditor();
        StateHasChanged();
    }

    /// <summary>
    /// Only zoom and visibility go into the inline style; the translate is fixed at 0px, so the
    /// offset reaches the page only through the JS calls. The image stays hidden until JS init has
    /// completed.
    /// </summary>
    private string GetImageStyle()
    {
        var vis = _jsReady ? "visible" : "hidden";
        var scaleStr = _scale.ToString(CultureInfo.InvariantCulture);
        return $"transform: translate(0px, 0px) scale({scaleStr}); visibility: {vis};";
    }

    /// <summary>
    /// Clicking the current slot does nothing; otherwise the outgoing slot's offset and zoom are
    /// saved before the incoming slot's values are loaded, so switching back restores them.
    /// </summary>
    private async Task SelectSlot(int index)
    {
        if (_selectedIndex == index) return;

        // Save current state of selected slot
        _slotNormX[_selectedIndex] = _normX;
        _slotNormY[_selectedIndex] = _normY;
        _slotScale[_selectedIndex] = _scale;

        _selectedIndex = index;

        // Load selected slot
        _activeSourceUrl = _slotSources[index] ?? _slotThumbnails[index];
        _normX = _slotNormX[index];
        _normY = _slotNormY[index];
        _scale = _slotScale[index];
        _imageKey = Guid.NewGuid().ToString();

        // Forcefully update Javascript layout so there is no 1-frame lag
        if (_jsReady)
        {
            // Sends only the offset; the incoming zoom reaches the page through the re-render that
            // follows this handler.
            await JS.InvokeVoidAsync("sxAvatarEditorForceUpdate", _containerRef, _normX, _normY);
        }
    }

    /// <summary>
    /// Puts the selected slot back to the center at zoom 1.0, both in the live fields and in the
    /// slot arrays, so a later slot switch does not restore the old values.
    /// </summary>
    private async Task ResetEditor()
    {
        _normX = 0.0;
        _normY = 0.0;
        _scale = 1.0;
        _slotNormX[_selectedIndex] = 0.0;
        _slotNormY[_selectedIndex] = 0.0;
        _slotScale[_selectedIndex] = 1.0;

        if (_jsReady)
        {
            // Skipped before init, since the container is not yet connected to the script; init
            // itself starts from the reset values.
            await JS.InvokeVoidAsync("sxAvatarEditorForceUpdate", _containerRef, 0.0, 0.0);
        }
    }

    /// <summary>Intercepts Ctrl+V / Cmd+V and pastes from clipboard.</summary>
    private async Task OnKeyDown(KeyboardEventArgs e)
    {
        // Matches the lowercase "v" key with Ctrl or Cmd, and not while another load is running.
        if (e.Key == "v" && (e.MetaKey || e.CtrlKey) && !_isLoading)
        {
            await PasteFromClipboard();
        }
    }

    /// <summary>
    /// Each wheel notch changes zoom by 0.1: scrolling down (DeltaY &gt; 0) from 1.0 gives 0.9, and
    /// at 0.1 the clamp keeps it at 0.1. Ignored when no image is shown.
    /// </summary>
    private void OnWheel(WheelEventArgs e)
    {
        if (string.IsNullOrEmpty(_activeSourceUrl) || _isLoading) return;

        var delta = e.DeltaY > 0 ? -0.1 : 0.1;
        _scale = Math.Clamp(_scale + delta, 0.1, 5.0);
        _slotScale[_selectedIndex] = _scale;
    }

    /// <summary>
    /// Parses with the invariant culture to match how the value was rendered; text that does not
    /// parse leaves zoom unchanged, and a value such as 7 is clamped to 5.0.
    /// </summary>
    private void OnSliderChanged(ChangeEventArgs e)
    {
        if (double.TryParse(e.Value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var val))
        {
            _scale = Math.Clamp(val, 0.1, 5.0);
            _slotScale[_selectedIndex] = _scale;
        }
    }

    /// <summary>
    /// Steps by 0.2, twice the wheel step; from 4.9 the result 5.1 is clamped to 5.0.
    /// </summary>
    private void ZoomIn()
    {
        _scale = Math.Clamp(_scale + 0.2, 0.1, 5.0);
        _slotScale[_selectedIndex] = _scale;
    }

    /// <summary>
    /// From 0.2 the result 0.0 is clamped to 0.1, so the image never reaches zero scale.
    /// </summary>
    private void ZoomOut()
    {
        _scale = Math.Clamp(_scale - 0.2, 0.1, 5.0);
        _slotScale[_selectedIndex] = _scale;
    }

    /// <summary>
    /// Returns null when there is no image or JS is not ready. Otherwise it sends the offset, the
    /// zoom and two fixed arguments to the JS crop function; if that call throws, the uncropped
    /// source URL is returned so callers still receive an image.
    /// </summary>
    private async Task<string?> RequestCrop()
    {
        if (string.IsNullOrEmpty(_activeSourceUrl) || !_jsReady) return null;
        try
        {
            return await JS.InvokeAsync<string>("sxAvatarEditorCrop",
                _containerRef, _normX, _normY, _scale, 12.0, 512);
        }
        catch
        {
            return _activeSourceUrl;
        }
    }

    /// <summary>
    /// A null crop (no image or JS not ready) skips both the thumbnail update and the OnApply
    /// callback.
    /// </summary>
    private async Task ApplyCrop()
    {
        var cropped = await RequestCrop();
        if (cropped != null)
        {
            // The crop becomes the slot's gallery thumbnail while the source stays unchanged, so
            // the slot can be re-cropped later from the full image.
            _slotThumbnails[_selectedIndex] = cropped;
            await OnApply.InvokeAsync(new AvatarEditorResult
            {
                SlotIndex = _selectedIndex,
                CroppedDataUrl = cropped,
                SourceDataUrl = _slotSources[_selectedIndex],
                AllSlotThumbnails = (string?[])_slotThumbnails.Clone(),
                AllSlotSources = (string?[])_slotSources.Clone()
            });
        }
    }

    /// <summary>
    /// The loading flag is rendered before the crop so the UI locks during the round trip; finally
    /// clears it even if the crop or OnSave throws.
    /// </summary>
    private async Task FinalSetAvatar()
    {
        _isLoading = true;
        StateHasChanged();
        try
        {
            var cropped = await RequestCrop();
            // Here an empty crop string also skips the update and callback, besides null.
            if (!string.IsNullOrEmpty(cropped))
            {
                _slotThumbnails[_selectedIndex] = cropped;
                // The arrays are cloned so the parent gets its own copies; later edits in this
                // editor do not change the arrays it received.
                await OnSave.InvokeAsync(new AvatarEditorResult
                {
                    SlotIndex = _selectedIndex,
                    CroppedDataUrl = cropped,
                    SourceDataUrl = _slotSources[_selectedIndex],
                    AllSlotThumbnails = (string?[])_slotThumbnails.Clone(),
                    AllSlotSources = (string?[])_slotSources.Clone()
                });
            }
        }
        finally
        {
            _isLoading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// The null check repeats the render condition; it also satisfies the compiler before the
    /// method group is passed on.
    /// </summary>
    private Task CapturePhoto() =>
        DeviceFeatures is null ? Task.CompletedTask : UpdateSourceFromNativePicker(DeviceFeatures.CapturePhotoAsync);

    private Task NativePickPhoto() =>
        DeviceFeatures is null ? Task.CompletedTask : UpdateSourceFromNativePicker(DeviceFeatures.PickPhotoAsync);

    /// <summary>
    /// Picker exceptions are swallowed, and a null or empty path, which a cancelled pick can
    /// return, leaves the editor unchanged without ever setting the loading flag.
    /// </summary>
    private async Task UpdateSourceFromNativePicker(Func<Task<string?>> picker)
    {
        string? path;
        try
        {
            path = await picker();
        }
        catch
        {
            // Native picker failed or was cancelled
            return;
        }

        if (!string.IsNullOrEmpty(path))
        {
            await UpdateSourceFromFilePath(path);
        }
    }

    private async Task UpdateSourceFromFilePath(string path)
    {
        _isLoading = true;
        StateHasChanged();
        try
        {
            var actualPath = path;
            if (actualPath.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                actualPath = new Uri(actualPath).LocalPath;
            }

            // A missing file returns early; the finally block still clears the loading flag.
            if (!File.Exists(actualPath)) return;
            var bytes = await File.ReadAllBytesAsync(actualPath);

            // The extension is lowercased, so ".PNG" maps to image/png; any extension not listed,
            // for example ".heic", is labelled image/jpeg.
            var contentType = Path.GetExtension(actualPath).ToLower() switch
            {
                ".png" => "image/png",
                ".gif" => "image/gif",
                ".webp" => "image/webp",
                ".bmp" => "image/bmp",
                _ => "image/jpeg"
            };

            _activeSourceUrl = $"data:{contentType};base64,{Convert.ToBase64String(bytes)}";
            _slotSources[_selectedIndex] = _activeSourceUrl;
            _imageKey = Guid.NewGuid().ToString();
            // Like every image source, a new file starts centered at zoom 1.0.
            await ResetEditor();
        }
        catch
        {
            // Invalid path or unreadable file
        }
        finally
        {
            _isLoading = false;
            StateHasChanged();
        }
    }

    private async Task PickPhoto()
    {
        // Opens the browser file dialog by clicking the hidden input through JS, using this
        // instance's unique id.
        await JS.InvokeVoidAsync("eval",
            $"document.getElementById('{_fileInputId}').click()");
    }

    private async Task HandleFileSelected(InputFileChangeEventArgs e)
    {
        _isLoading = true;
        StateHasChanged();
        try
        {
            var file = e.File;
            if (file is null) return;

            // Reading stops with an exception past 15 MiB (15,728,640 bytes); there is no catch
            // here, so that exception propagates after finally clears the loading flag.
            using var stream = file.OpenReadStream(maxAllowedSize: 15 * 1024 * 1024);
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            var base64 = Convert.ToBase64String(ms.ToArray());
            // The data URL uses the MIME type reported by the browser for the file.
            var contentType = file.ContentType;

            var dataUrl = $"data:{contentType};base64,{base64}";
            _activeSourceUrl = dataUrl;
            _slotSources[_selectedIndex] = dataUrl;
            _imageKey = Guid.NewGuid().ToString();

            await ResetEditor();
        }
        finally
        {
            _isLoading = false;
            StateHasChanged();
        }
    }

    /// <summary>Reads image from clipboard via IDeviceFeatures or JS.</summary>
    private async Task PasteFromClipboard()
    {
        _isLoading = true;
        StateHasChanged();
        try
        {
            string? dataUrl = null;
            if (DeviceFeatures != null)
            {
                dataUrl = await DeviceFeatures.GetClipboardImageAsync();
            }

            if (string.IsNullOrEmpty(dataUrl))
            {
                dataUrl = await JS.InvokeAsync<string?>("sxAvatarEditorPasteClipboard");
            }

            if (!string.IsNullOrEmpty(dataUrl))
            {
                _activeSourceUrl = dataUrl;
                _slotSources[_selectedIndex] = dataUrl;
                _imageKey = Guid.NewGuid().ToString();
                await ResetEditor();
            }
        }
        catch
        {
            // Clipboard access denied or unsupported
        }
        finally
        {
            _isLoading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Clears the slot's source and thumbnail along with the shown image; the slot's stored offset
    /// and zoom are kept and will still apply to the next image unless a reset follows.
    /// </summary>
    private void DeleteCurrent()
    {
        _activeSourceUrl = null;
        _slotThumbnails[_selectedIndex] = null;
        _slotSources[_selectedIndex] = null;
    }

    /// <summary>
    /// Tears down the JS side only if init completed, ignoring interop errors such as a circuit
    /// that is already gone, then disposes the object reference so JS can no longer call back into
    /// this instance.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_jsReady)
        {
            try
            {
                await JS.InvokeVoidAsync("sxAvatarEditorDestroy", _containerRef);
            }
            catch
            {
                // Ignore JS interop issues during disposal
            }
        }
        _objRef?.Dispose();
    }
}

/// <summary>
/// Provides access to the result of an avatar editing operation.
/// </summary>
public class AvatarEditorResult
{
    /// <summary>
    /// Gets or sets the zero-based index of the currently selected slot.
    /// </summary>
    public int SlotIndex { get; set; }

    /// <summary>
    /// Gets or sets the cropped image as a base64-encoded data URL.
    /// </summary>
    public string? CroppedDataUrl { get; set; }

    /// <summary>
    /// Gets or sets the source data URL that is used to locate the image.
    /// </summary>
    public string? SourceDataUrl { get; set; }

    /// <summary>
    /// Gets the array of all available slot thumbnails, which may contain null entries.
    /// </summary>
    public string?[]? AllSlotThumbnails { get; set; }

    /// <summary>
    /// Gets the array of image source URLs for all available slots, with null indicating slots that do not have a
    /// source image.
    /// </summary>
    public string?[]? AllSlotSources { get; set; }
}
