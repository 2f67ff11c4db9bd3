/*
 * Renders the device-emulation toolbar by building its render tree by hand against a bound
 * ISxDeviceView. Every render reads the view's state: scale, window size, orientation, fit mode
 * and profiles. Clicks call the view's methods or raise the OnExit and OnRotate callbacks. The
 * device, size and zoom dropdowns each pair an SxButton with an SxMenu through a per-instance
 * generated id and a private open flag. The button's click flips that flag, a selection clears it,
 * and the menu's IsOpenChanged writes it back. OnInitialized creates the ids and subscribes to
 * L.Changed, and Dispose removes that subscription.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Desktop;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Toolbar of the device emulation frame: switch the emulated device,
/// rotate, scale controls, fit presets, and optional frame + exit actions.
/// Bind a <see cref="ISxDeviceView"/>.
/// </summary>
public class SxDeviceToolbar : SxComponentBase, IDisposable
{
    /// <summary>
    /// Added as a bare, valueless attribute to every HTML element this component opens itself, but
    /// not to the child components, so selectors keyed on it match all of them.
    /// </summary>
    private const string ScopeAttribute = "brinorex-blazor";

    /// <summary>
    /// Every derived property and render helper dereferences View without a null check, so the
    /// component cannot render until the parameter is bound.
    /// </summary>
    [Parameter, EditorRequired] public ISxDeviceView View { get; set; } = default!;

    /// <summary>Drop the toolbar role and bar styling — for embedding into a host container.</summary>
    [Parameter] public bool Embedded { get; set; }

    /// <summary>Show the Exit button.</summary>
    [Parameter] public bool ShowExit { get; set; }

    /// <summary>
    /// Only invoked when a delegate is bound, so ShowExit without OnExit renders a back button
    /// whose click does nothing.
    /// </summary>
    [Parameter] public EventCallback OnExit { get; set; }

    /// <summary>Raised by the rotate button. Defaults to <c>View.Rotate()</c>.</summary>
    [Parameter] public EventCallback OnRotate { get; set; }

    /// <summary>
    /// Rendered between the left and right button groups, not inside either.
    /// </summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    [Inject] private IBrinoRexLocalizer L { get; set; } = default!;

    /// <summary>
    /// Empty until OnInitialized assigns a unique id, which happens before the first render; the
    /// same string is given to a button's Id and to its menu's AnchorId.
    /// </summary>
    private string _deviceBtnId = string.Empty;
    private string _zoomBtnId = string.Empty;
    private string _sizeBtnId = string.Empty;
    /// <summary>
    /// Open flags for the three menus are independent, so opening one menu does not close another.
    /// </summary>
    private bool _deviceOpen;
    private bool _zoomOpen;
    private bool _sizeOpen;

    /// <summary>Responsive (adaptive) mode.</summary>
    private bool AdaptiveMode { get { return View.IsAdaptive; } }

    /// <summary>Canvas mode — the user freely resizes the stage.</summary>
    private bool CanvasControls { get { return View.SizeMode == SxDesktopSizeMode.Canvas; } }

    /// <summary>Responsive and canvas modes both scale, so zoom and fit apply; fixed mode keeps 1:1.</summary>
    private bool ScaleControls { get { return CanvasControls || AdaptiveMode; } }

    /// <summary>
    /// Math.Round uses banker's rounding by default, so a Scale of 0.125 gives 12.5, which rounds
    /// to 12 and shows "12%", while 1.25 shows "125%".
    /// </summary>
    private string ScaleText { get { return $"{System.Math.Round(View.Scale * 100)}%"; } }

    /// <summary>
    /// Uses the same rounding as ScaleText so the slider position and the label agree; a scale of
    /// 1.5 gives 150.
    /// </summary>
    private int ZoomPercent { get { return (int)System.Math.Round(View.Scale * 100); } }

    /// <summary>
    /// True when no standard size matches the current window within half a pixel; an empty
    /// StandardSizes list also makes Any false, so Auto is then always shown as active.
    /// </summary>
    private bool AutoActive { get { return !DesktopProfile.StandardSizes.Any(IsSizeActive); } }

    private string CurrentSizeText
    {
        // When no preset matches, the size is rounded per axis, so 1366.4 by 767.6 reads "1366 ×
        // 768".
        get { return AutoActive ? L["SxDesktop.SizeAuto"] : $"{(int)System.Math.Round(View.WindowWidth)} × {(int)System.Math.Round(View.WindowHeight)}"; }
    }

    /// <summary>True when the current window size matches a standard-size preset.</summary>
    private bool IsSizeActive(StandardSize s)
    {
        // Both axes must be strictly within 0.5: a width of 1919.6 matches a 1920 preset, but
        // 1920.5 does not.
        return System.Math.Abs(View.WindowWidth - s.Width) < 0.5 && System.Math.Abs(View.WindowHeight - s.Height) < 0.5;
    }

    /// <summary>
    /// Never highlighted in adaptive mode; otherwise highlighted for every orientation other than
    /// Portrait.
    /// </summary>
    private bool RotateActive { get { return !AdaptiveMode && View.Orientation != SxDesktopOrientation.Portrait; } }

    private string RotateIcon
    {
        get
        {
            // Outside adaptive mode the icon is fixed; inside it, the icon shows the current
            // aspect, for example 1280×720 gives "image", 720×1280 gives "image-portrait", and
            // 800×800 gives "square".
            if (!AdaptiveMode)
            {
                return "rotate-right";
            }

            if (View.WindowWidth > View.WindowHeight)
            {
                return "image";
            }

            return View.WindowHeight > View.WindowWidth ? "image-portrait" : "square";
        }
    }

    private string RootClass()
    {
        // Exactly one modifier class is added, so embedded and bar styling never apply together.
        return CombineClass("sx-device-toolbar", Embedded ? "sx-device-toolbar--embedded" : "sx-device-toolbar--bar");
    }

    private string ProfileLabel(DesktopProfile p)
    {
        // Native profiles show a looked-up label from L instead of their DisplayName.
        return p.IsNative ? L["SxDesktop.NativeDevice"] : p.DisplayName;
    }

    private static ButtonAppearance ToggleAppearance(bool active)
    {
        return active ? ButtonAppearance.Accent : ButtonAppearance.Stealth;
    }

    private static string CheckIcon(bool selected)
    {
        return selected ? "square-check" : "square";
    }

    private static IconStyle CheckIconStyle(bool selected)
    {
        return selected ? IconStyle.Solid : IconStyle.Regular;
    }

    /// <summary>
    /// Sequence numbers are fixed literals, so the diff can match nodes across renders. Each helper
    /// opens a region at its own number, which lets the helper restart its internal numbering at 0
    /// without colliding. Conditional parts (5, 10, 12 and 19/20) keep distinct numbers, so the
    /// diff can tell which part was present.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", RootClass());
        // A null attribute value makes Blazor omit the attribute, so embedded toolbars render
        // neither role nor aria-label.
        builder.AddAttribute(2, "role", Embedded ? null : "toolbar");
        builder.AddAttribute(3, "aria-label", Embedded ? null : L["SxDesktop.DeviceBar"]);
        builder.AddAttribute(4, ScopeAttribute);

        if (ShowExit)
        {
            RenderExitButton(builder, 5);
        }

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "sx-device-toolbar__group");
        builder.AddAttribute(8, ScopeAttribute);
        RenderDeviceMenu(builder, 9);
        // The size menu appears only when the view reports support for presets; the device menu
        // and rotate button are always rendered.
        if (View.SupportsSizePresets)
        {
            RenderSizeMenu(builder, 10);
        }
        RenderRotateButton(builder, 11);
        // The frame toggle is removed entirely in adaptive mode; outside it, the toggle is still
        // rendered but is disabled unless the view is in canvas mode.
        if (!AdaptiveMode)
        {
            RenderFrameButton(builder, 12);
        }
        builder.CloseElement();

        builder.AddMarkupContent(13, "\n\n    ");
        builder.AddContent(14, ChildContent);
        builder.AddMarkupContent(15, "\n\n    ");

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "sx-device-toolbar__group");
        builder.AddAttribute(18, ScopeAttribute);
        // Scaling modes get the interactive zoom menu; fixed mode gets a disabled button that only
        // shows the current scale.
        if (ScaleControls)
        {
            RenderZoomMenu(builder, 19);
        }
        else
        {
            RenderZoomReadout(builder, 20);
        }
        // Always rendered; each fit button disables itself when ScaleControls is false.
        RenderFitButtons(builder, 21);
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderExitButton(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxButton>(0);
        builder.AddComponentParameter(1, "Appearance", ButtonAppearance.Stealth);
        builder.AddComponentParameter(2, "Shape", ButtonShape.Rounded);
        builder.AddComponentParameter(3, "Size", ControlSize.Small);
        builder.AddComponentParameter(4, "IconStart", "arrow-left");
        builder.AddComponentParameter(5, "AriaLabel", L["DeviceEmulation.Back"]);
        builder.AddComponentParameter(6, "Title", L["DeviceEmulation.Back"]);
        builder.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleExit));
        // RenderFragment parameters are passed with AddAttribute; the label text and AriaLabel use
        // the same key.
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(content => content.AddContent(0, L["DeviceEmulation.Back"])));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderDeviceMenu(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxButton>(0);
        // Links this button to the SxMenu below through the matching AnchorId.
        builder.AddComponentParameter(1, "Id", _deviceBtnId);
        builder.AddComponentParameter(2, "Appearance", ButtonAppearance.Stealth);
        builder.AddComponentParameter(3, "Shape", ButtonShape.Rounded);
        builder.AddComponentParameter(4, "Size", ControlSize.Small);
        // Falls back to "display" when the active profile has no icon.
        builder.AddComponentParameter(5, "IconStart", View.ActiveProfile.Icon ?? "display");
        builder.AddComponentParameter(6, "IconEnd", "chevron-down");
        builder.AddComponentParameter(7, "AriaLabel", L["SxDesktop.Devices"]);
        builder.AddComponentParameter(8, "StopPropagation", true);
        builder.AddComponentParameter(9, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleDevice));
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(0, "span");
            content.AddAttribute(1, "class", "sx-device-toolbar__device-trigger");
            content.AddAttribute(2, ScopeAttribute);
            content.AddContent(3, ProfileLabel(View.ActiveProfile));
            content.CloseElement();
        }));
        builder.CloseComponent();

        builder.AddMarkupContent(11, "\n        ");

        builder.OpenComponent<SxMenu>(12);
        builder.AddComponentParameter(13, "AnchorId", _deviceBtnId);
        builder.AddComponentParameter(14, "Placement", MenuPlacement.Bottom);
        builder.AddComponentParameter(15, "Alignment", MenuAlignment.Start);
        builder.AddComponentParameter(16, "IsOpen", _deviceOpen);
        // Writing the menu's reported state back keeps _deviceOpen in sync. If the menu closed
        // itself while the flag stayed true, the next button click would set the flag to false and
        // the user would need a second click to reopen it.
        builder.AddComponentParameter(17, "IsOpenChanged", EventCallback.Factory.Create<bool>(this, (bool open) => _deviceOpen = open));
        builder.AddAttribute(18, "ChildContent", (RenderFragment)(items =>
        {
            // Items all use sequence 0 and have no key, so they are matched by position when the
            // profile list changes. The selected item is found by ordinal, case-sensitive equality
            // of Id with ActiveProfileId.
            foreach (var profile in View.Profiles)
            {
                var selected = string.Equals(profile.Id, View.ActiveProfileId, StringComparison.Ordinal);
                items.OpenComponent<SxMenuItem>(0);
                items.AddComponentParameter(1, "Text", ProfileLabel(profile));
                items.AddComponentParameter(2, "Icon", CheckIcon(selected));
                items.AddComponentParameter(3, "IconStyle", CheckIconStyle(selected));
                items.AddComponentParameter(4, "Shortcut", profile.Resolution);
                // foreach gives each iteration its own profile variable, so each item's callback
                // captures its own Id.
                items.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create(this, () => SelectProfile(profile.Id)));
                items.CloseComponent();
            }
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderSizeMenu(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxButton>(0);
        builder.AddComponentParameter(1, "Id", _sizeBtnId);
        builder.AddComponentParameter(2, "Appearance", ButtonAppearance.Stealth);
        builder.AddComponentParameter(3, "Shape", ButtonShape.Rounded);
        builder.AddComponentParameter(4, "Size", ControlSize.Small);
        builder.AddComponentParameter(5, "IconStart", "ruler-combined");
        builder.AddComponentParameter(6, "IconEnd", "chevron-down");
        builder.AddComponentParameter(7, "AriaLabel", L["SxDesktop.Size"]);
        builder.AddComponentParameter(8, "StopPropagation", true);
        builder.AddComponentParameter(9, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleSize));
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(0, "span");
            content.AddAttribute(1, "class", "sx-device-toolbar__device-trigger");
            content.AddAttribute(2, ScopeAttribute);
            content.AddContent(3, CurrentSizeText);
            content.CloseElement();
        }));
        builder.CloseComponent();

        builder.AddMarkupContent(11, "\n            ");

        builder.OpenComponent<SxMenu>(12);
        builder.AddComponentParameter(13, "AnchorId", _sizeBtnId);
        builder.AddComponentParameter(14, "Placement", MenuPlacement.Bottom);
        builder.AddComponentParameter(15, "Alignment", MenuAlignment.Start);
        builder.AddComponentParameter(16, "IsOpen", _sizeOpen);
        builder.AddComponentParameter(17, "IsOpenChanged", EventCallback.Factory.Create<bool>(this, (bool open) => _sizeOpen = open));
        builder.AddAttribute(18, "ChildContent", (RenderFragment)(items =>
        {
            // Computed once per menu render and used for both the Auto item's icon and its icon
            // style.
            var auto = AutoActive;
            items.OpenComponent<SxMenuItem>(0);
            items.AddComponentParameter(1, "Text", L["SxDesktop.SizeAuto"]);
            items.AddComponentParameter(2, "Icon", CheckIcon(auto));
            items.AddComponentParameter(3, "IconStyle", CheckIconStyle(auto));
            items.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create(this, SelectAuto));
            items.CloseComponent();

            // The Auto item uses sequences 0–4 and each preset item reuses 5–10, so the two kinds
            // of item never share a sequence number.
            foreach (var size in DesktopProfile.StandardSizes)
            {
                var selected = IsSizeActive(size);
                items.OpenComponent<SxMenuItem>(5);
                items.AddComponentParameter(6, "Text", size.Resolution);
                items.AddComponentParameter(7, "Icon", CheckIcon(selected));
                items.AddComponentParameter(8, "IconStyle", CheckIconStyle(selected));
                items.AddComponentParameter(9, "Shortcut", size.Name);
                // Selecting a preset sets both dimensions at once, and the button label then reads
                // the preset's numbers through CurrentSizeText.
                items.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create(this, () => SelectSize(size)));
                items.CloseComponent();
            }
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderRotateButton(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxButton>(0);
        // Disabled in fixed mode, because ScaleControls is false there, even though the button
        // stays visible.
        builder.AddComponentParameter(1, "Appearance", ToggleAppearance(RotateActive));
        builder.AddComponentParameter(2, "Shape", ButtonShape.Rounded);
        builder.AddComponentParameter(3, "Size", ControlSize.Small);
        builder.AddComponentParameter(4, "IconStart", RotateIcon);
        builder.AddComponentParameter(5, "Disabled", !ScaleControls);
        builder.AddComponentParameter(6, "IconOnly", true);
        builder.AddComponentParameter(7, "AriaLabel", L["SxDesktop.Rotate"]);
        builder.AddComponentParameter(8, "Title", L["SxDesktop.Rotate"]);
        builder.AddComponentParameter(9, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleRotate));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderFrameButton(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxButton>(0);
        // The highlight follows ShowDeviceFrame, and the click goes straight to ToggleDeviceFrame
        // with no callback override.
        builder.AddComponentParameter(1, "Appearance", ToggleAppearance(View.ShowDeviceFrame));
        builder.AddComponentParameter(2, "Shape", ButtonShape.Rounded);
        builder.AddComponentParameter(3, "Size", ControlSize.Small);
        builder.AddComponentParameter(4, "IconStart", "square");
        builder.AddComponentParameter(5, "Disabled", !CanvasControls);
        builder.AddComponentParameter(6, "IconOnly", true);
        builder.AddComponentParameter(7, "AriaLabel", L["SxDesktop.DeviceFrame"]);
        builder.AddComponentParameter(8, "Title", L["SxDesktop.DeviceFrame"]);
        builder.AddComponentParameter(9, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => View.ToggleDeviceFrame()));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderZoomMenu(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxButton>(0);
        builder.AddComponentParameter(1, "Id", _zoomBtnId);
        // Highlighted only while the fit mode is Zoom; opening the menu alone does not change the
        // fit mode.
        builder.AddComponentParameter(2, "Appearance", ToggleAppearance(View.FitMode == SxDesktopFitMode.Zoom));
        builder.AddComponentParameter(3, "Shape", ButtonShape.Rounded);
        builder.AddComponentParameter(4, "Size", ControlSize.Small);
        builder.AddComponentParameter(5, "AriaLabel", L["SxDesktop.Fit.Zoom"]);
        builder.AddComponentParameter(6, "StopPropagation", true);
        builder.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleZoom));
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(content => RenderScaleText(content, 0)));
        builder.CloseComponent();

        builder.AddMarkupContent(9, "\n            ");

        builder.OpenComponent<SxMenu>(10);
        builder.AddComponentParameter(11, "AnchorId", _zoomBtnId);
        builder.AddComponentParameter(12, "Placement", MenuPlacement.Bottom);
        builder.AddComponentParameter(13, "Alignment", MenuAlignment.Center);
        builder.AddComponentParameter(14, "IsOpen", _zoomOpen);
        builder.AddComponentParameter(15, "IsOpenChanged", EventCallback.Factory.Create<bool>(this, (bool open) => _zoomOpen = open));
        builder.AddAttribute(16, "ChildContent", (RenderFragment)(panel =>
        {
            panel.OpenElement(0, "div");
            panel.AddAttribute(1, "class", "sx-device-toolbar__zoompanel");
            panel.AddAttribute(2, ScopeAttribute);
            RenderScaleText(panel, 3);
            panel.AddMarkupContent(4, "\n                    ");
            panel.OpenElement(5, "input");
            panel.AddAttribute(6, "class", "sx-device-toolbar__zoom sx-device-toolbar__zoom--vertical");
            panel.AddAttribute(7, "type", "range");
            // The slider works in percent, from 25 to 500 in steps of 5; OnZoomInput divides the
            // value by 100, so 150 becomes a scale of 1.5.
            panel.AddAttribute(8, "min", "25");
            panel.AddAttribute(9, "max", "500");
            panel.AddAttribute(10, "step", "5");
            panel.AddAttribute(11, "value", ZoomPercent);
            // oninput fires for every drag step, so the view is updated and this component
            // re-renders continuously while dragging.
            panel.AddAttribute(12, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnZoomInput));
            panel.AddAttribute(13, "aria-label", L["SxDesktop.Fit.Zoom"]);
            panel.AddAttribute(14, ScopeAttribute);
            panel.CloseElement();
            panel.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderZoomReadout(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxButton>(0);
        builder.AddComponentParameter(1, "Appearance", ButtonAppearance.Stealth);
        builder.AddComponentParameter(2, "Shape", ButtonShape.Rounded);
        builder.AddComponentParameter(3, "Size", ControlSize.Small);
        // Always disabled and given no OnClick, so this button only shows the current scale.
        builder.AddComponentParameter(4, "Disabled", true);
        builder.AddComponentParameter(5, "AriaLabel", L["SxDesktop.Fit.Zoom"]);
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(content => RenderScaleText(content, 0)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Wrapped in a region so the same helper can be called from different builders at different
    /// sequence numbers (0 inside buttons, 3 inside the zoom panel).
    /// </summary>
    private void RenderScaleText(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "sx-device-toolbar__scale");
        builder.AddAttribute(2, ScopeAttribute);
        builder.AddContent(3, ScaleText);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderFitButtons(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);

        builder.OpenComponent<SxButton>(0);
        // Each of the three fit buttons is highlighted when View.FitMode equals its mode, so at
        // most one of them is highlighted at a time.
        builder.AddComponentParameter(1, "Appearance", ToggleAppearance(View.FitMode == SxDesktopFitMode.Fit));
        builder.AddComponentParameter(2, "Shape", ButtonShape.Rounded);
        builder.AddComponentParameter(3, "Size", ControlSize.Small);
        builder.AddComponentParameter(4, "IconStart", "vector-polygon");
        builder.AddComponentParameter(5, "IconOnly", true);
        builder.AddComponentParameter(6, "Disabled", !ScaleControls);
        builder.AddComponentParameter(7, "AriaLabel", L["SxDesktop.Fit.Fit"]);
        builder.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => View.SetFitMode(SxDesktopFitMode.Fit)));
        builder.CloseComponent();

        builder.AddMarkupContent(9, "\n        ");

        builder.OpenComponent<SxButton>(10);
        builder.AddComponentParameter(11, "Appearance", ToggleAppearance(View.FitMode == SxDesktopFitMode.Fill));
        builder.AddComponentParameter(12, "Shape", ButtonShape.Rounded);
        builder.AddComponentParameter(13, "Size", ControlSize.Small);
        builder.AddComponentParameter(14, "IconStart", "crop-simple");
        builder.AddComponentParameter(15, "IconOnly", true);
        builder.AddComponentParameter(16, "Disabled", !ScaleControls);
        builder.AddComponentParameter(17, "AriaLabel", L["SxDesktop.Fit.Fill"]);
        builder.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => View.SetFitMode(SxDesktopFitMode.Fill)));
        builder.CloseComponent();

        builder.AddMarkupContent(19, "\n        ");

        builder.OpenComponent<SxButton>(20);
        builder.AddComponentParameter(21, "Appearance", ToggleAppearance(View.FitMode == SxDesktopFitMode.Actual));
        builder.AddComponentParameter(22, "Shape", ButtonShape.Rounded);
        builder.AddComponentParameter(23, "Size", ControlSize.Small);
        builder.AddComponentParameter(24, "Disabled", !ScaleControls);
        builder.AddComponentParameter(25, "AriaLabel", L["SxDesktop.Fit.Actual"]);
        builder.AddComponentParameter(26, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => View.SetFitMode(SxDesktopFitMode.Actual)));
        // Shows the literal "1:1" in the button instead of an icon.
        builder.AddAttribute(27, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(0, "span");
            content.AddAttribute(1, "class", "sx-device-toolbar__scale");
            content.AddAttribute(2, ScopeAttribute);
            content.AddContent(3, "1:1");
            content.CloseElement();
        }));
        builder.CloseComponent();

        builder.CloseRegion();
    }

    private void ToggleDevice()
    {
        // The button click only flips the flag; the render that follows passes the new value to
        // the menu's IsOpen.
        _deviceOpen = !_deviceOpen;
    }

    private void ToggleZoom()
    {
        _zoomOpen = !_zoomOpen;
    }

    private void ToggleSize()
    {
        _sizeOpen = !_sizeOpen;
    }

    /// <summary>
    /// The profile is switched before the menu closes; both changes show in the single re-render
    /// after the callback.
    /// </summary>
    private void SelectProfile(string id)
    {
        View.SwitchProfile(id);
        _deviceOpen = false;
    }

    private void SelectSize(StandardSize size)
    {
        // The width and height come from the preset, and after the switch IsSizeActive marks that
        // preset as selected.
        View.SetWindowSize(size.Width, size.Height);
        _sizeOpen = false;
    }

    private void SelectAuto()
    {
        // Back to automatic sizing: the stage fits its container.
        View.FitToContainer();
        _sizeOpen = false;
    }

    /// <summary>
    /// Without a bound delegate this completes without doing anything.
    /// </summary>
    private async Task HandleExit()
    {
        if (OnExit.HasDelegate)
        {
            await OnExit.InvokeAsync();
        }
    }

    /// <summary>
    /// A bound OnRotate replaces the default behavior completely: View.Rotate is not called.
    /// </summary>
    private async Task HandleRotate()
    {
        if (OnRotate.HasDelegate)
        {
            await OnRotate.InvokeAsync();
        }
        else
        {
            View.Rotate();
        }
    }

    private void OnZoomInput(ChangeEventArgs e)
    {
        // Parsed with the invariant culture to match the decimal format a range input reports. A
        // null or unparseable value is ignored, and the zoom is left unchanged.
        if (double.TryParse(e.Value?.ToString(), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var percent))
        {
            View.SetZoom(percent / 100.0);
        }
    }

    protected override void OnInitialized()
    {
        // Fresh GUIDs in "N" format give every toolbar instance its own anchor ids, so several
        // toolbars on one page never attach to each other's menus.
        _deviceBtnId = "sx-device-" + Guid.NewGuid().ToString("N");
        _zoomBtnId = "sx-zoom-" + Guid.NewGuid().ToString("N");
        _sizeBtnId = "sx-size-" + Guid.NewGuid().ToString("N");
        // Subscribed here and removed in Dispose; the two must stay paired.
        L.Changed += OnLocaleChanged;
    }

    private void OnLocaleChanged()
    {
        // InvokeAsync routes StateHasChanged onto the renderer's dispatcher in case Changed is
        // raised from another thread.
        InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        // Unsubscribing stops L from holding a reference to this component and triggering renders
        // after disposal.
        L.Changed -= OnLocaleChanged;
    }
}
