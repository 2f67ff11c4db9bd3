/*
 * Renders a profile form for a SharedProfile by building its render tree by hand rather than
 * through Razor markup. OnParametersSet copies the Profile's values into five private fields, the
 * render methods read and write only those fields, and HandleSave packs them into a dictionary for
 * OnSave, so the parent sees edits only when Save is clicked. BuildRenderTree wraps everything in
 * a vertical SxStack whose body, RenderBody, picks among header, editable fields, read-only
 * summary and action buttons from the ShowHeader, ReadOnly and ShowActions flags. Input callbacks
 * target this component, so each keystroke or selection updates a field and re-renders the form.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Identity;

namespace BrinoRex.Blazor.Components.Identity;

/// <summary>
/// Editing state lives in private fields rather than in Profile, and nothing here writes to
/// Profile, so the object passed in by the parent is not modified by this component.
/// </summary>
public class SxSharedProfileEditor : ComponentBase
{
    [Parameter]
    public SharedProfile? Profile { get; set; }

    [Parameter]
    public bool ReadOnly { get; set; }

    [Parameter]
    public bool Compact { get; set; }

    [Parameter]
    public bool ShowHeader { get; set; } = true;

    [Parameter]
    public bool ShowActions { get; set; } = true;

    /// <summary>
    /// Receives a newly built dictionary keyed displayName, preferredLanguage, themePreference,
    /// timezone and avatarUrl, whose values are the current local field strings.
    /// </summary>
    [Parameter]
    public EventCallback<IDictionary<string, object?>> OnSave { get; set; }

    /// <summary>
    /// Also decides whether a Cancel button exists at all: RenderActions draws it only when a
    /// delegate is bound here.
    /// </summary>
    [Parameter]
    public EventCallback OnCancel { get; set; }

    [Parameter]
    public string? Class { get; set; }

    [Parameter]
    public string? Style { get; set; }

    /// <summary>
    /// Working copies of the profile's values; these initial values are what renders while Profile
    /// is null, and OnParametersSet uses the same fallbacks when a Profile property is null.
    /// </summary>
    private string _displayName = "";
    private string _preferredLanguage = "en-US";
    private string _themePreference = "system";
    private string _timezone = "UTC";
    private string _avatarUrl = "";

    /// <summary>
    /// Each integer passed to a builder call is a sequence number that Blazor's diff uses to match
    /// frames between renders; here they are literal, unique across every method and rising in
    /// source order, so new frames should get fresh literal numbers rather than computed ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // When Class is null the concatenation treats it as empty, giving the base class name
        // followed by a trailing space.
        builder.AddAttribute(1, "class", "sx-shared-profile-editor " + Class);
        builder.AddAttribute(2, "style", Style);
        // The one-argument AddAttribute adds a true-valued attribute, which renders as a bare
        // marker attribute on the div.
        builder.AddAttribute(3, "brinorex-blazor");
        builder.OpenComponent<SxStack>(4);
        builder.AddComponentParameter(5, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(6, "Gap", ControlSize.Medium);
        // Passing RenderBody as a RenderFragment defers the body so SxStack renders it as its
        // child content.
        builder.AddAttribute(7, "ChildContent", (RenderFragment)RenderBody);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// The display name appears exactly once: in the header when ShowHeader is true, otherwise as
    /// the first field of the grid.
    /// </summary>
    private void RenderBody(RenderTreeBuilder builder)
    {
        if (ShowHeader)
        {
            RenderHeader(builder);
        }

        // The summary replaces the fields only when ShowHeader and ReadOnly are both true.
        // Example: ShowHeader false with ReadOnly true renders the field grid with disabled
        // selects and a read-only name input, no Avatar URL input, and no Last Updated entry,
        // which exists only in the summary.
        if (!ShowHeader || !ReadOnly)
        {
            RenderFields(builder);
        }
        else
        {
            RenderSummary(builder);
        }

        // Buttons are omitted in read-only mode even when ShowActions is true, so OnSave and
        // OnCancel can only fire from an editable form.
        if (!ReadOnly && ShowActions)
        {
            RenderActions(builder);
        }
    }

    /// <summary>
    /// The avatar receives the live _avatarUrl and _displayName, so typing in either input changes
    /// the avatar on the next render, before anything is saved.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxStack>(8);
        builder.AddComponentParameter(9, "Orientation", StackOrientation.Horizontal);
        builder.AddComponentParameter(10, "Gap", ControlSize.Medium);
        builder.AddComponentParameter(11, "VerticalAlignment", VerticalAlignment.Center);
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<SxAvatar>(13);
            header.AddComponentParameter(14, "Src", _avatarUrl);
            header.AddComponentParameter(15, "Name", _displayName);
            header.AddComponentParameter(16, "Size", ControlSize.Large);
            header.CloseComponent();
            header.AddMarkupContent(17, "\n                ");
            header.OpenComponent<SxStack>(18);
            header.AddComponentParameter(19, "Orientation", StackOrientation.Vertical);
            header.AddComponentParameter(20, "Gap", ControlSize.None);
            header.AddAttribute(21, "ChildContent", (RenderFragment)(details =>
            {
                // Read-only shows the name as plain H5 text; otherwise it is an input whose
                // callback writes back to _displayName.
                if (ReadOnly)
                {
                    details.OpenComponent<SxTypography>(22);
                    details.AddComponentParameter(23, "Variant", TypographyVariant.H5);
                    details.AddAttribute(24, "ChildContent", (RenderFragment)(text => text.AddContent(25, _displayName)));
                    details.CloseComponent();
                }
                else
                {
                    details.OpenComponent<SxInput>(26);
                    details.AddComponentParameter(27, "Label", "Display Name");
                    details.AddComponentParameter(28, "Placeholder", "Enter display name");
                    details.AddComponentParameter(29, "Value", _displayName);
                    // Using this as the callback receiver makes Blazor re-render this component
                    // after the field is set, which keeps the avatar and other readers of
                    // _displayName current.
                    details.AddComponentParameter(30, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _displayName = value));
                    details.CloseComponent();
                }

                details.OpenComponent<SxTypography>(31);
                details.AddComponentParameter(32, "Variant", TypographyVariant.Caption);
                details.AddAttribute(33, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(34, "User ID: ");
                    // A null Profile makes this value null, and AddContent of null renders
                    // nothing, leaving only the "User ID: " prefix.
                    text.AddContent(35, Profile?.UserId);
                }));
                details.CloseComponent();
            }));
            header.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxGrid>(36);
        // Compact stacks the fields in one column; otherwise they flow in two.
        builder.AddComponentParameter(37, "Columns", Compact ? 1 : 2);
        builder.AddComponentParameter(38, "Gap", (ControlSize?)ControlSize.Medium);
        builder.AddAttribute(39, "ChildContent", (RenderFragment)(grid =>
        {
            // The name field is placed here only when the header, which otherwise holds it, is
            // hidden.
            if (!ShowHeader)
            {
                grid.OpenComponent<SxInput>(40);
                grid.AddComponentParameter(41, "Label", "Display Name");
                grid.AddComponentParameter(42, "Placeholder", "Enter display name");
                grid.AddComponentParameter(43, "ReadOnly", ReadOnly);
                grid.AddComponentParameter(44, "Value", _displayName);
                grid.AddComponentParameter(45, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _displayName = value));
                grid.CloseComponent();
            }

            // Each select takes its Items and LabelSelector from SxIdentityOptionSets; the same
            // label functions feed RenderSummary, so the edit and read-only views show the same
            // text for a stored value.
            grid.OpenComponent<SxSelect<string>>(46);
            grid.AddComponentParameter(47, "Label", "Preferred Language");
            grid.AddComponentParameter(48, "Items", (IEnumerable<string>)SxIdentityOptionSets.LanguageValues);
            grid.AddComponentParameter(49, "LabelSelector", (Func<string, string>)SxIdentityOptionSets.GetLanguageLabel);
            // Selects are disabled rather than removed in read-only mode, so their values stay
            // visible.
            grid.AddComponentParameter(50, "Disabled", ReadOnly);
            grid.AddComponentParameter(51, "Value", _preferredLanguage);
            grid.AddComponentParameter(52, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _preferredLanguage = value));
            grid.CloseComponent();
            grid.AddMarkupContent(53, "\n\n                ");

            grid.OpenComponent<SxSelect<string>>(54);
            grid.AddComponentParameter(55, "Label", "Theme Preference");
            grid.AddComponentParameter(56, "Items", (IEnumerable<string>)SxIdentityOptionSets.ThemeValues);
            grid.AddComponentParameter(57, "LabelSelector", (Func<string, string>)SxIdentityOptionSets.GetThemeLabel);
            grid.AddComponentParameter(58, "Disabled", ReadOnly);
            grid.AddComponentParameter(59, "Value", _themePreference);
            grid.AddComponentParameter(60, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _themePreference = value));
            grid.CloseComponent();
            grid.AddMarkupContent(61, "\n\n                ");

            grid.OpenComponent<SxSelect<string>>(62);
            grid.AddComponentParameter(63, "Label", "Timezone");
            grid.AddComponentParameter(64, "Items", (IEnumerable<string>)SxIdentityOptionSets.TimezoneValues);
            grid.AddComponentParameter(65, "LabelSelector", (Func<string, string>)SxIdentityOptionSets.GetTimezoneLabel);
            grid.AddComponentParameter(66, "Disabled", ReadOnly);
            grid.AddComponentParameter(67, "Value", _timezone);
            grid.AddComponentParameter(68, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _timezone = value));
            grid.CloseComponent();

            // The Avatar URL input is left out entirely when read-only; in that mode the URL shows
            // only through the header avatar, if the header is on.
            if (!ReadOnly)
            {
                grid.OpenComponent<SxInput>(69);
                grid.AddComponentParameter(70, "Label", "Avatar URL");
                grid.AddComponentParameter(71, "Placeholder", "Enter avatar URL");
                grid.AddComponentParameter(72, "Value", _avatarUrl);
                grid.AddComponentParameter(73, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _avatarUrl = value));
                grid.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Reached only with ShowHeader and ReadOnly both true; it lays out four caption and value
    /// pairs in a fixed two-column grid and ignores Compact.
    /// </summary>
    private void RenderSummary(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxGrid>(74);
        // Columns is passed an int, as in RenderFields.
        builder.AddComponentParameter(75, "Columns", 2);
        builder.AddComponentParameter(76, "Gap", (ControlSize?)ControlSize.Medium);
        builder.AddAttribute(77, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<SxStack>(78);
            grid.AddComponentParameter(79, "Orientation", StackOrientation.Vertical);
            grid.AddComponentParameter(80, "Gap", ControlSize.None);
            grid.AddAttribute(81, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<SxTypography>(82);
                item.AddComponentParameter(83, "Variant", TypographyVariant.Caption);
                item.AddAttribute(84, "ChildContent", (RenderFragment)(text => text.AddContent(85, "Language")));
                item.CloseComponent();
                item.AddMarkupContent(86, "\n                    ");
                item.OpenComponent<SxTypography>(87);
                item.AddComponentParameter(88, "Variant", TypographyVariant.Body);
                // Shows the label for the stored language value rather than the raw value itself.
                item.AddAttribute(89, "ChildContent", (RenderFragment)(text => text.AddContent(90, SxIdentityOptionSets.GetLanguageLabel(_preferredLanguage))));
                item.CloseComponent();
            }));
            grid.CloseComponent();
            grid.AddMarkupContent(91, "\n                ");

            grid.OpenComponent<SxStack>(92);
            grid.AddComponentParameter(93, "Orientation", StackOrientation.Vertical);
            grid.AddComponentParameter(94, "Gap", ControlSize.None);
            grid.AddAttribute(95, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<SxTypography>(96);
                item.AddComponentParameter(97, "Variant", TypographyVariant.Caption);
                item.AddAttribute(98, "ChildContent", (RenderFragment)(text => text.AddContent(99, "Theme")));
                item.CloseComponent();
                item.AddMarkupContent(100, "\n                    ");
                item.OpenComponent<SxTypography>(101);
                item.AddComponentParameter(102, "Variant", TypographyVariant.Body);
                item.AddAttribute(103, "ChildContent", (RenderFragment)(text => text.AddContent(104, SxIdentityOptionSets.GetThemeLabel(_themePreference))));
                item.CloseComponent();
            }));
            grid.CloseComponent();
            grid.AddMarkupContent(105, "\n                ");

            grid.OpenComponent<SxStack>(106);
            grid.AddComponentParameter(107, "Orientation", StackOrientation.Vertical);
            grid.AddComponentParameter(108, "Gap", ControlSize.None);
            grid.AddAttribute(109, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<SxTypography>(110);
                item.AddComponentParameter(111, "Variant", TypographyVariant.Caption);
                item.AddAttribute(112, "ChildContent", (RenderFragment)(text => text.AddContent(113, "Timezone")));
                item.CloseComponent();
                item.AddMarkupContent(114, "\n                    ");
                item.OpenComponent<SxTypography>(115);
                item.AddComponentParameter(116, "Variant", TypographyVariant.Body);
                item.AddAttribute(117, "ChildContent", (RenderFragment)(text => text.AddContent(118, SxIdentityOptionSets.GetTimezoneLabel(_timezone))));
                item.CloseComponent();
            }));
            grid.CloseComponent();
            grid.AddMarkupContent(119, "\n                ");

            grid.OpenComponent<SxStack>(120);
            grid.AddComponentParameter(121, "Orientation", StackOrientation.Vertical);
            grid.AddComponentParameter(122, "Gap", ControlSize.None);
            grid.AddAttribute(123, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<SxTypography>(124);
                item.AddComponentParameter(125, "Variant", TypographyVariant.Caption);
                item.AddAttribute(126, "ChildContent", (RenderFragment)(text => text.AddContent(127, "Last Updated")));
                item.CloseComponent();
                item.AddMarkupContent(128, "\n                    ");
                item.OpenComponent<SxTypography>(129);
                item.AddComponentParameter(130, "Variant", TypographyVariant.Body);
                // Last Updated reads Profile directly instead of a local field, because this
                // component never edits UpdatedAt.
                item.AddAttribute(131, "ChildContent", (RenderFragment)RenderUpdatedAt);
                item.CloseComponent();
            }));
            grid.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Formats with the "g" standard pattern; with a null Profile the ?. chain yields null, so the
    /// value cell stays empty.
    /// </summary>
    private void RenderUpdatedAt(RenderTreeBuilder builder)
    {
        builder.AddContent(132, Profile?.UpdatedAt.ToString("g"));
    }

    /// <summary>
    /// Rendered only for an editable form with ShowActions on; the buttons are right-aligned in a
    /// horizontal stack.
    /// </summary>
    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxStack>(133);
        builder.AddComponentParameter(134, "Orientation", StackOrientation.Horizontal);
        builder.AddComponentParameter(135, "Gap", ControlSize.Small);
        builder.AddComponentParameter(136, "HorizontalAlignment", HorizontalAlignment.End);
        builder.AddAttribute(137, "ChildContent", (RenderFragment)(actions =>
        {
            // Cancel is rendered only when the parent bound a handler to OnCancel.
            if (OnCancel.HasDelegate)
            {
                actions.OpenComponent<SxButton>(138);
                actions.AddComponentParameter(139, "Appearance", ButtonAppearance.Outline);
                actions.AddComponentParameter(140, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleCancel));
                actions.AddAttribute(141, "ChildContent", (RenderFragment)(content =>
                    content.AddMarkupContent(142, "\n                        Cancel\n                    ")));
                actions.CloseComponent();
            }

            // Save is always rendered; invoking an EventCallback with no delegate does nothing, so
            // without an OnSave handler a click has no effect.
            actions.OpenComponent<SxButton>(143);
            actions.AddComponentParameter(144, "Appearance", ButtonAppearance.Accent);
            actions.AddComponentParameter(145, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleSave));
            actions.AddAttribute(146, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<SxIcon>(147);
                content.AddComponentParameter(148, "Name", "floppy-disk");
                content.CloseComponent();
                content.AddMarkupContent(149, "\n                    Save\n                ");
            }));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Runs each time the parent supplies parameters, so a parent re-render with a non-null Profile
    /// replaces any unsaved edits in the fields with the profile's values, while a null Profile
    /// leaves the fields untouched. Null properties fall back to the field defaults, e.g. a null
    /// Timezone becomes "UTC".
    /// </summary>
    protected override void OnParametersSet()
    {
        if (Profile is not null)
        {
            _displayName = Profile.DisplayName ?? "";
            _preferredLanguage = Profile.PreferredLanguage ?? "en-US";
            _themePreference = Profile.ThemePreference ?? "system";
            _timezone = Profile.Timezone ?? "UTC";
            _avatarUrl = Profile.AvatarUrl ?? "";
        }
    }

    private async Task HandleSave()
    {
        // A new dictionary is built on every click, so the handler may keep it without later edits
        // changing it.
        var payload = new Dictionary<string, object?>
        {
            ["displayName"] = _displayName,
            ["preferredLanguage"] = _preferredLanguage,
            ["themePreference"] = _themePreference,
            ["timezone"] = _timezone,
            ["avatarUrl"] = _avatarUrl
        };

        // Awaited so that this component's event handling, which re-renders once the returned task
        // completes, waits for the parent's handler to finish.
        await OnSave.InvokeAsync(payload);
    }

    private async Task HandleCancel()
    {
        // Only forwards the click; the fields keep their edited values, and reverting them depends
        // on the parent supplying parameters again.
        await OnCancel.InvokeAsync();
    }
}
