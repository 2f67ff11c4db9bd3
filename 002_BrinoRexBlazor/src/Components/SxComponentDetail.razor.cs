/*
 * Renders a page for one UI component: a header with its names and a status badge, an optional
 * grid of preset cards, a lab area with a live preview, a code snippet and a property inspector,
 * and optional tabbed design and accessibility docs. Alongside rendering, it registers itself with
 * an injected mutation surface so outside callers can list the inspector's properties and change
 * them. OnParametersSet keeps that registration in step with the current name and route, and
 * disposal releases it. Each incoming mutation is matched by property id, converted from text to
 * the property's type, written into the inspector item, and forwarded through OnUpdate on the
 * renderer's dispatcher.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.Core;
using System.Collections.Generic;
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BrinoRex.Blazor.Presentation.Agent;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Both disposal interfaces end in the same place: DisposeAsync only calls Dispose, which releases
/// the mutation registration.
/// </summary>
public class SxComponentDetail : SxComponentBase, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Handle returned by the mutation surface's Register call. It is disposed and replaced
    /// whenever the registration key changes, and disposed again in Dispose.
    /// </summary>
    private IDisposable? _componentMutationRegistration;
    /// <summary>
    /// Key of the current registration in the form "name|route", or null while nothing is
    /// registered. It is compared ordinally so that re-rendering with the same name and route does
    /// not register again.
    /// </summary>
    private string? _componentMutationRegistrationKey;

    [Parameter]
    public string? ComponentName { get; set; }

    [Parameter]
    public string? EnName { get; set; }

    [Parameter]
    public string? CnName { get; set; }

    [Parameter]
    public string? Status { get; set; } // e.g., "Stable", "Preview", "Draft"

    [Parameter]
    public RenderFragment? LivePreview { get; set; }

    [Parameter]
    public RenderFragment? Showcase { get; set; }

    /// <summary>
    /// Presets.Any() is called with no null check, so a caller that wants no presets passes an
    /// empty list; the presets section is skipped when the list is empty.
    /// </summary>
    [Parameter]
    public List<PresetItem> Presets { get; set; } = new();

    [Parameter]
    public EventCallback<SxPropertyInspector.PropertyUpdateArgs> OnUpdate { get; set; }

    [Parameter]
    public RenderFragment? DesignDocs { get; set; }

    [Parameter]
    public RenderFragment? A11yDocs { get; set; }

    /// <summary>
    /// The code snippet appears only for a non-empty value and is always labelled with the language
    /// "razor".
    /// </summary>
    [Parameter]
    public string? CurrentCode { get; set; } = "";

    /// <summary>
    /// When this list is empty, no inspector aside is rendered and
    /// RefreshComponentMutationRegistration drops any registration, so outside callers see no
    /// properties.
    /// </summary>
    [Parameter]
    public List<SxPropertyInspector.PropertyResultGroup> InspectorGroups { get; set; } = new();

    [Inject]
    private ISxComponentPropertyMutationSurface ComponentPropertyMutations { get; set; } = null!;

    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    [Inject]
    private IBrinoRexLocalizer L { get; set; } = null!;

    /// <summary>
    /// Sequence numbers are fixed literals tied to each source position, so Blazor's diffing can
    /// match frames between renders; each branch uses its own range of numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-detail-3-0 " + Class);
        builder.AddAttribute(2, "style", Style);
        builder.AddMultipleAttributes(3, AdditionalAttributes);
        builder.AddAttribute(4, "brinorex-blazor");

        // Only ComponentName or CnName triggers the header; EnName alone shows nothing.
        if (!string.IsNullOrEmpty(ComponentName) || !string.IsNullOrEmpty(CnName))
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "sx-detail-header-v2");
            builder.AddAttribute(7, "brinorex-blazor");

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "sx-header-titles");
            builder.AddAttribute(10, "brinorex-blazor");
            builder.OpenComponent<SxTypography>(11);
            builder.AddComponentParameter(12, "Variant", TypographyVariant.H3);
            // The title shows ComponentName and adds "(EnName)" only when EnName is set and
            // different. For example, "Button" with EnName "Button" gets no span, while "按钮" with
            // EnName "Button" reads "按钮(Button)".
            builder.AddAttribute(13, "ChildContent", (RenderFragment)(title =>
            {
                title.AddContent(14, ComponentName);
                if (!string.IsNullOrEmpty(EnName) && EnName != ComponentName)
                {
                    title.OpenElement(15, "span");
                    title.AddAttribute(16, "class", "sx-header-en");
                    title.AddAttribute(17, "brinorex-blazor");
                    title.AddContent(18, "(");
                    title.AddContent(19, EnName);
                    title.AddContent(20, ")");
                    title.CloseElement();
                }
            }));
            builder.CloseComponent();

            if (!string.IsNullOrEmpty(CnName))
            {
                builder.OpenComponent<SxTypography>(21);
                builder.AddComponentParameter(22, "Variant", TypographyVariant.Body);
                builder.AddComponentParameter(23, "Class", "sx-header-cn");
                builder.AddAttribute(24, "ChildContent", (RenderFragment)(subtitle => subtitle.AddContent(25, CnName)));
                builder.CloseComponent();
            }

            builder.CloseElement();

            // Badge colour comes from GetStatusAppearance, so any Status text renders, but only
            // known words change the colour.
            if (!string.IsNullOrEmpty(Status))
            {
                builder.OpenComponent<SxBadge>(26);
                builder.AddComponentParameter(27, "Appearance", GetStatusAppearance());
                builder.AddComponentParameter(28, "Class", "sx-status-badge");
                builder.AddAttribute(29, "ChildContent", (RenderFragment)(badge => badge.AddContent(30, Status)));
                builder.CloseComponent();
            }

            builder.CloseElement();
        }

        if (Presets.Any())
        {
            builder.OpenElement(31, "section");
            builder.AddAttribute(32, "class", "sx-detail-section");
            builder.AddAttribute(33, "brinorex-blazor");

            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "sx-section-header");
            builder.AddAttribute(36, "brinorex-blazor");
            builder.OpenComponent<SxTypography>(37);
            builder.AddComponentParameter(38, "Variant", TypographyVariant.H4);
            builder.AddAttribute(39, "ChildContent", (RenderFragment)(heading => heading.AddContent(40, L["Detail.CommonPresets"])));
            builder.CloseComponent();
            builder.AddMarkupContent(41, "\n                ");
            builder.OpenComponent<SxTypography>(42);
            builder.AddComponentParameter(43, "Variant", TypographyVariant.Caption);
            builder.AddAttribute(44, "ChildContent", (RenderFragment)(caption => caption.AddContent(45, L["Detail.PresetsCaption"])));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(46, "\n            ");

            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "sx-preset-grid");
            builder.AddAttribute(49, "brinorex-blazor");
            // Each card's lambda captures the foreach variable, which C# scopes per iteration, so
            // every card renders its own preset's preview and label.
            foreach (var preset in Presets)
            {
                builder.OpenComponent<SxCard>(50);
                builder.AddComponentParameter(51, "Class", "sx-preset-card");
                builder.AddAttribute(52, "ChildContent", (RenderFragment)(card =>
                {
                    card.OpenElement(53, "div");
                    card.AddAttribute(54, "class", "sx-preset-preview");
                    card.AddAttribute(55, "brinorex-blazor");
                    card.AddContent(56, preset.Preview);
                    card.CloseElement();
                    card.AddMarkupContent(57, "\n                        ");
                    card.OpenElement(58, "div");
                    card.AddAttribute(59, "class", "sx-preset-info");
                    card.AddAttribute(60, "brinorex-blazor");
                    card.OpenElement(61, "span");
                    card.AddAttribute(62, "class", "sx-preset-label");
                    card.AddAttribute(63, "brinorex-blazor");
                    card.AddContent(64, preset.Label);
                    card.CloseElement();
                    card.CloseElement();
                }));
                builder.CloseComponent();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.OpenElement(65, "section");
        builder.AddAttribute(66, "class", "sx-detail-section sx-lab-section");
        builder.AddAttribute(67, "brinorex-blazor");

        builder.OpenElement(68, "div");
        builder.AddAttribute(69, "class", "sx-section-header");
        builder.AddAttribute(70, "brinorex-blazor");
        builder.OpenComponent<SxTypography>(71);
        builder.AddComponentParameter(72, "Variant", TypographyVariant.H4);
        builder.AddAttribute(73, "ChildContent", (RenderFragment)(heading => heading.AddContent(74, L["Detail.ComponentLab"])));
        builder.CloseComponent();
        builder.AddMarkupContent(75, "\n            ");
        builder.OpenComponent<SxTypography>(76);
        builder.AddComponentParameter(77, "Variant", TypographyVariant.Caption);
        builder.AddAttribute(78, "ChildContent", (RenderFragment)(caption => caption.AddContent(79, L["Detail.LabCaption"])));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(80, "\n        ");

        builder.OpenElement(81, "div");
        builder.AddAttribute(82, "class", "sx-lab-layout");
        builder.AddAttribute(83, "brinorex-blazor");

        builder.OpenElement(84, "div");
        builder.AddAttribute(85, "class", "sx-lab-preview-box");
        builder.AddAttribute(86, "brinorex-blazor");
        builder.OpenElement(87, "div");
        builder.AddAttribute(88, "class", "sx-preview-container");
        builder.AddAttribute(89, "brinorex-blazor");
        // Showcase wins over LivePreview when both are supplied.
        if (Showcase != null)
        {
            builder.AddContent(90, Showcase);
        }
        else
        {
            builder.AddContent(91, LivePreview);
        }
        builder.CloseElement();

        if (!string.IsNullOrEmpty(CurrentCode))
        {
            builder.OpenElement(92, "div");
            builder.AddAttribute(93, "class", "sx-code-preview");
            builder.AddAttribute(94, "brinorex-blazor");
            builder.OpenComponent<SxCodeSnippet>(95);
            builder.AddComponentParameter(96, "Code", CurrentCode);
            builder.AddComponentParameter(97, "Language", "razor");
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();

        if (InspectorGroups.Any())
        {
            builder.OpenElement(98, "aside");
            builder.AddAttribute(99, "class", "sx-lab-inspector");
            builder.AddAttribute(100, "brinorex-blazor");
            builder.OpenComponent<SxPropertyInspector>(101);
            builder.AddComponentParameter(102, "Groups", InspectorGroups);
            // The parent's OnUpdate is handed to the inspector, so edits made in the inspector and
            // mutations applied from outside reach the parent through the same callback.
            builder.AddComponentParameter(103, "OnUpdate", EventCallback.Factory.Create<SxPropertyInspector.PropertyUpdateArgs>(this, OnUpdate));
            builder.CloseComponent();
            builder.CloseElement();
        }

        // The first close ends the sx-lab-layout div and the next ends the lab section.
        builder.CloseElement();
        builder.CloseElement();

        // The docs section appears if either fragment is set, and inside it a tab panel is added
        // only for each fragment that is non-null.
        if (DesignDocs != null || A11yDocs != null)
        {
            builder.OpenElement(104, "section");
            builder.AddAttribute(105, "class", "sx-detail-section sx-docs-section");
            builder.AddAttribute(106, "brinorex-blazor");
            builder.OpenComponent<SxTabs>(107);
            builder.AddAttribute(108, "ChildContent", (RenderFragment)(tabs =>
            {
                if (DesignDocs != null)
                {
                    tabs.OpenComponent<SxTabPanel>(109);
                    tabs.AddComponentParameter(110, "Label", L["Detail.DesignSpec"]);
                    tabs.AddAttribute(111, "ChildContent", (RenderFragment)(panel =>
                    {
                        panel.OpenElement(112, "div");
                        panel.AddAttribute(113, "class", "sx-docs-content");
                        panel.AddAttribute(114, "brinorex-blazor");
                        panel.AddContent(115, DesignDocs);
                        panel.CloseElement();
                    }));
                    tabs.CloseComponent();
                }

                if (A11yDocs != null)
                {
                    tabs.OpenComponent<SxTabPanel>(116);
                    tabs.AddComponentParameter(117, "Label", L["Detail.Accessibility"]);
                    tabs.AddAttribute(118, "ChildContent", (RenderFragment)(panel =>
                    {
                        panel.OpenElement(119, "div");
                        panel.AddAttribute(120, "class", "sx-docs-content");
                        panel.AddAttribute(121, "brinorex-blazor");
                        panel.AddContent(122, A11yDocs);
                        panel.CloseElement();
                    }));
                    tabs.CloseComponent();
                }
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // The registration is refreshed after every parameter update, because a new name, a new
        // route or emptied InspectorGroups each change the key.
        base.OnParametersSet();
        RefreshComponentMutationRegistration();
    }

    private void RefreshComponentMutationRegistration()
    {
        var componentName = ResolveComponentName();
        var route = CurrentRoute();
        // The key is null when there are no inspector groups or no usable name. For example, name
        // "Button" on route "/components/button" gives "Button|/components/button".
        var key = InspectorGroups.Count == 0 || string.IsNullOrWhiteSpace(componentName)
            ? null
            : componentName + "|" + route;
        // An unchanged key, including null to null, leaves the existing registration untouched.
        if (string.Equals(_componentMutationRegistrationKey, key, StringComparison.Ordinal))
        {
            return;
        }

        // The old registration is released before the new one is made, so this instance holds at
        // most one registration at a time.
        _componentMutationRegistration?.Dispose();
        _componentMutationRegistration = null;
        _componentMutationRegistrationKey = key;
        if (key is null)
        {
            return;
        }

        // The surface receives the name, the route and two delegates; it calls them later to read
        // descriptors and to apply mutations against this instance's current InspectorGroups.
        _componentMutationRegistration = ComponentPropertyMutations.Register(new SxComponentPropertyMutationEntry(
            componentName,
            route,
            DescribeComponentProperties,
            ApplyComponentPropertyMutationsAsync));
    }

    private string? ResolveComponentName()
    {
        // The first non-blank value wins, trimmed. For example, ComponentName "  " and EnName "
        // Card " resolve to "Card".
        return FirstNonBlank(ComponentName, EnName, CnName);
    }

    private string CurrentRoute()
    {
        // Worked example: a base-relative path "components/button/?tab=a" is cut at '?' to
        // "components/button/", then trimmed and prefixed to give "/components/button". The site
        // root gives "/".
        var path = Navigation.ToBaseRelativePath(Navigation.Uri);
        var queryIndex = path.IndexOfAny(new[] { '?', '#' });
        if (queryIndex >= 0)
        {
            path = path[..queryIndex];
        }

        return "/" + path.Trim('/');
    }

    private IReadOnlyList<SxComponentPropertyMutationDescriptor> DescribeComponentProperties()
    {
        // Properties with blank ids are left out, since mutations address properties only by id.
        return InspectorGroups
            .SelectMany(group => group.Properties)
            .Where(property => !string.IsNullOrWhiteSpace(property.Id))
            .Select(ToMutationDescriptor)
            .ToArray();
    }

    /// <summary>
    /// Mutations are applied one at a time in list order. An unknown id stops the loop with a
    /// failed result, and cancellation throws before the next mutation. In both cases the mutations
    /// already applied stay in place and are not rolled back.
    /// </summary>
    private async ValueTask<SxComponentPropertyMutationResult> ApplyComponentPropertyMutationsAsync(
        IReadOnlyList<SxComponentPropertyMutation> mutations,
        CancellationToken cancellationToken)
    {
        var applied = new List<SxComponentPropertyMutation>();
        foreach (var mutation in mutations)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var property = FindInspectorProperty(mutation.PropertyId);
            if (property is null)
            {
                // The failed result still carries fresh descriptors, so the caller can see which
                // properties exist now.
                return SxComponentPropertyMutationResult.Failed(
                    "Live component inspector property '" + mutation.PropertyId + "' is no longer available.",
                    ResolveComponentName(),
                    CurrentRoute(),
                    DescribeComponentProperties());
            }

            // Conversion happens before dispatching, so a value that cannot be parsed reaches the
            // property as its raw string rather than failing.
            var value = CoerceInspectorValue(property, mutation.Value);
            // The surface may call in from a thread that is not the renderer's. InvokeAsync runs
            // the write, the parent notification and the re-render request on the component's
            // dispatcher, in that order, so the parent sees the new value before the render.
            await InvokeAsync(async () =>
            {
                property.Value = value;
                await OnUpdate.InvokeAsync(new SxPropertyInspector.PropertyUpdateArgs
                {
                    Id = property.Id,
                    Value = value
                });
                StateHasChanged();
            }).ConfigureAwait(false);
            // A mutation is recorded only after its dispatched work has completed.
            applied.Add(mutation);
        }

        // The success result returns the applied mutations together with descriptors rebuilt after
        // the changes, so the reported values include the new ones.
        return new SxComponentPropertyMutationResult(
            true,
            null,
            ResolveComponentName(),
            CurrentRoute(),
            applied,
            DescribeComponentProperties());
    }

    private SxPropertyInspector.PropertyItem? FindInspectorProperty(string propertyId)
    {
        // Ids match case-insensitively across all groups, and the first match wins if two groups
        // share an id.
        return InspectorGroups
            .SelectMany(group => group.Properties)
            .FirstOrDefault(property => string.Equals(property.Id, propertyId, StringComparison.OrdinalIgnoreCase));
    }

    private static SxComponentPropertyMutationDescriptor ToMutationDescriptor(SxPropertyInspector.PropertyItem property)
    {
        // The type is reported by its enum name and the value as text through
        // InspectorValueToString.
        return new SxComponentPropertyMutationDescriptor(
            property.Id,
            property.Label,
            property.Type.ToString(),
            InspectorValueToString(property.Value),
            property.Options,
            property.IsReadOnly,
            property.IsDisabled,
            property.Hint,
            property.Description,
            property.OptionAliases.ToDictionary(
                pair => pair.Key,
                pair => (IReadOnlyList<string>)pair.Value,
                StringComparer.OrdinalIgnoreCase),
            property.OptionDescriptions);
    }

    private static object? CoerceInspectorValue(SxPropertyInspector.PropertyItem property, string? value)
    {
        // Boolean accepts "true" or "false" in any letter case. Number parses with the invariant
        // culture, so "1.5" becomes 1.5 while "1,5" fails. A value that fails either parse drops
        // to the last arm and stays a string.
        return property.Type switch
        {
            SxPropertyInspector.PropertyType.Boolean when bool.TryParse(value, out var boolValue) => boolValue,
            SxPropertyInspector.PropertyType.Number when double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var numberValue) => numberValue,
            SxPropertyInspector.PropertyType.StringList => value?
                .Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToList(),
            _ => value
        };
    }

    private static string? InspectorValueToString(object? value)
    {
        // A string list is joined with ", ", which CoerceInspectorValue splits back into the same
        // items. A plain string is not IEnumerable<string>, so it goes through Convert. Numbers
        // use the invariant culture, so 1.5 becomes "1.5".
        return value switch
        {
            null => null,
            IEnumerable<string> values => string.Join(", ", values),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture)
        };
    }

    private static string? FirstNonBlank(params string?[] values)
    {
        // Returns null when every value is null or whitespace.
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
    }

    public void Dispose()
    {
        // The field is cleared after disposal, so a later Dispose or DisposeAsync does nothing
        // more.
        _componentMutationRegistration?.Dispose();
        _componentMutationRegistration = null;
        System.GC.SuppressFinalize(this);
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }

    // Maps status text to BadgeAppearance enum value
    private BadgeAppearance GetStatusAppearance()
    {
        // Matching is done on the lower-cased text, so "Stable" and "STABLE" both map to Success.
        // A null or unrecognised Status falls back to Brand, the same colour as "preview".
        return Status?.ToLower() switch
        {
            "stable" => BadgeAppearance.Success,
            "preview" => BadgeAppearance.Brand,
            "draft" => BadgeAppearance.Warning,
            "deprecated" => BadgeAppearance.Danger,
            _ => BadgeAppearance.Brand
        };
    }

    /// <summary>
    /// One card in the presets grid: Label is shown under the Preview fragment.
    /// </summary>
    public class PresetItem
    {
        public string Label { get; set; } = "";
        public RenderFragment? Preview { get; set; }
    }
}
