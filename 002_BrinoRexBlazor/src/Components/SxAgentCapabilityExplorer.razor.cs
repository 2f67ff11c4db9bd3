/*
 * Renders a two-pane browser of an agent's capability groups, built entirely in C# render-tree
 * code. BuildRenderTree passes a model factory and a child fragment to a host component, and every
 * rendering method reads its state from the model it is handed: registry presence, total count,
 * groups, query, active group key and collapsed set. The index buttons call ActivateGroupAsync,
 * which updates the model and then scrolls this instance's content container to the group's
 * anchor. The group headers call ToggleGroup, and both search boxes call SetQuery. One random root
 * id prefixes the content id and every anchor id, so the scroll script only finds elements
 * belonging to this explorer.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Master-detail explorer for an agent's BrinoRex capability registry.
/// Left pane is a type-to-filter index of the registry groups with their
/// capability counts; the right pane lists every group (filtered by the
/// search box) with a collapsible header and its capabilities underneath.
/// Renders nothing useful until the agent has a registry — the empty
/// state explains that instead of pretending the catalogue exists.
/// </summary>
public class SxAgentCapabilityExplorer : LocalizedComponentBase
{
    /// <summary>
    /// Added as a value-less attribute on every HTML element this class opens, including those
    /// inside regions, but not passed to child components such as SxTypography or SxIcon.
    /// </summary>
    private const string ScopeAttribute = "brinorex-blazor";

    /// <summary>
    /// Used only by ActivateGroupAsync to run the scroll script.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;

    // Unique per-instance root for the index → group scroll anchor. Several
    // explorers can mount on one page (multi-tab agent shell) so a
    // document-level querySelector would jump the wrong pane.
    private readonly string _rootId = "sxcap-" + Guid.NewGuid().ToString("N").AsSpan(0, 8).ToString();
    /// <summary>
    /// Id of the scrolling content element; the scroll script looks it up, and its top offset is
    /// the baseline for group offsets.
    /// </summary>
    private string ContentId => _rootId + "-content";

    // Master-pane split handle position, mirrored to the splitter component
    // via two-way binding.
    private double _indexPosition = 26;

    /// <summary>
    /// Sequence numbers throughout are fixed literals, because Blazor's diff matches frames by
    /// their sequence at each code location.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxModelHost<SxAgentCapabilityExplorerModel>>(0);
        builder.AddComponentParameter(1, "ModelKey", "ai-capability-explorer");
        // CreateModel is wrapped as a Func so the host can build the model itself;
        // ActivatorUtilities fills constructor parameters from the given provider.
        builder.AddComponentParameter(2, "ModelFactory", new Func<IServiceProvider, SxAgentCapabilityExplorerModel>(CreateModel));
        builder.AddComponentParameter(3, "ChildContent",
            (RenderFragment<SxAgentCapabilityExplorerModel>)(model => inner => RenderExplorer(inner, model)));
        builder.CloseComponent();
    }

    private SxAgentCapabilityExplorerModel CreateModel(IServiceProvider services)
        => ActivatorUtilities.CreateInstance<SxAgentCapabilityExplorerModel>(services);

    /// <summary>
    /// Storing the splitter's reported position lets the next render pass it back as Position;
    /// without this, any re-render would reset the split to the initial 26.
    /// </summary>
    private void SetIndexPosition(double value) => _indexPosition = value;

    private void RenderExplorer(RenderTreeBuilder builder, SxAgentCapabilityExplorerModel model)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-cap-explorer");
        builder.AddAttribute(2, "id", _rootId);
        builder.AddAttribute(3, ScopeAttribute);

        // Exactly one of three states renders: no registry shows the Unavailable notice; a
        // registry with zero capabilities shows Empty; otherwise the splitter shows. The distinct
        // sequences 4 and 5 keep the two notices from being diffed as the same frame.
        if (!model.HasRegistry)
        {
            RenderNotice(builder, 4, "AiCapabilities.Unavailable");
        }
        else if (model.TotalCapabilityCount == 0)
        {
            RenderNotice(builder, 5, "AiCapabilities.Empty");
        }
        else
        {
            // Groups is read once, and the same list feeds both panels, so the index and the
            // content agree within one render.
            var groups = model.Groups;
            builder.OpenComponent<SxSplitter>(6);
            builder.AddComponentParameter(7, "Class", "sx-cap-explorer__split");
            builder.AddComponentParameter(8, "Appearance", SplitterAppearance.Handle);
            builder.AddComponentParameter(9, "BarVisible", true);
            builder.AddComponentParameter(10, "Position", _indexPosition);
            // With the Position parameter, this forms a two-way binding; the callback targets this
            // component, so it re-renders after storing the value.
            builder.AddComponentParameter(11, "PositionChanged", EventCallback.Factory.Create<double>(this, SetIndexPosition));
            builder.AddComponentParameter(12, "Panel1MinSize", "160px");
            builder.AddComponentParameter(13, "Panel2MinSize", "300px");
            builder.AddComponentParameter(14, "Panel1", (RenderFragment)(inner => RenderIndexPane(inner, model, groups)));
            builder.AddComponentParameter(15, "Panel2", (RenderFragment)(inner => RenderContentPane(inner, model, groups)));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    private void RenderNotice(RenderTreeBuilder builder, int sequence, string resourceKey)
    {
        // The region restarts sequence numbers at 0, so this helper can be called from several
        // places with different outer sequences (4, 5, 9).
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-cap-explorer__notice");
        builder.AddAttribute(2, ScopeAttribute);
        builder.OpenComponent<SxTypography>(3);
        builder.AddComponentParameter(4, "Variant", TypographyVariant.Caption);
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(inner => inner.AddContent(0, L[resourceKey])));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Called once per pane with the same model.Query, so text typed in either box shows in both
    /// after the next render. A modifier of "sidebar" yields the class "sx-cap-explorer__filter
    /// sx-cap-explorer__filter--sidebar".
    /// </summary>
    private void RenderFilter(RenderTreeBuilder builder, int sequence, SxAgentCapabilityExplorerModel model, string modifier)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-cap-explorer__filter sx-cap-explorer__filter--" + modifier);
        builder.AddAttribute(2, ScopeAttribute);
        builder.OpenComponent<SxSearch>(3);
        builder.AddComponentParameter(4, "Value", model.Query);
        // The handler only forwards the value to the model; because the callback is bound to this
        // component, it re-renders afterwards with the new query.
        builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => model.SetQuery(value)));
        builder.AddComponentParameter(6, "Placeholder", L["AiCapabilities.Filter"]);
        builder.AddComponentParameter(7, "AriaLabel", L["AiCapabilities.Filter"]);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderIndexPane(
        RenderTreeBuilder builder,
        SxAgentCapabilityExplorerModel model,
        IReadOnlyList<SxAgentCapabilityExplorerModel.CapabilityGroupVm> groups)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-cap-explorer__pane sx-cap-explorer__pane--sidebar");
        builder.AddAttribute(2, ScopeAttribute);
        RenderFilter(builder, 3, model, "sidebar");
        // Inserts a literal newline text node between sibling elements, so inline spacing matches
        // ordinary markup.
        builder.AddMarkupContent(4, "\n");

        builder.OpenElement(5, "nav");
        builder.AddAttribute(6, "class", "sx-cap-explorer__index");
        builder.AddAttribute(7, "aria-label", L["AiCapabilities.Filter"]);
        builder.AddAttribute(8, ScopeAttribute);
        // Each iteration reuses sequences 9 to 29; no keys are set here, so buttons are matched by
        // position in the list.
        foreach (var group in groups)
        {
            var (local, english) = GroupTitleParts(group);
            // The secondary English line is shown only when the localized title differs ordinally
            // from the English one. For example, a global group localized to "Global" shows one
            // line.
            var showEnglish = !string.Equals(local, english, StringComparison.Ordinal);

            builder.OpenElement(9, "button");
            builder.AddAttribute(10, "type", "button");
            // When the group is inactive, this concatenates null and leaves a trailing space; when
            // active, it yields "sx-cap-explorer__index-item is-active".
            builder.AddAttribute(11, "class", "sx-cap-explorer__index-item " + (model.ActiveGroupKey == group.Key ? "is-active" : null));
            // The foreach variable is fresh per iteration, so each button's closure keeps its own
            // group key.
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ActivateGroupAsync(model, group.Key)));
            builder.AddAttribute(13, ScopeAttribute);

            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "sx-cap-explorer__index-label");
            builder.AddAttribute(16, ScopeAttribute);
            builder.OpenElement(17, "span");
            builder.AddAttribute(18, "class", "sx-cap-explorer__index-label-primary");
            builder.AddAttribute(19, ScopeAttribute);
            builder.AddContent(20, local);
            builder.CloseElement();
            if (showEnglish)
            {
                builder.OpenElement(21, "span");
                builder.AddAttribute(22, "class", "sx-cap-explorer__index-label-en");
                builder.AddAttribute(23, ScopeAttribute);
                builder.AddContent(24, english);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(25, "\n");

            builder.OpenElement(26, "span");
            builder.AddAttribute(27, "class", "sx-cap-explorer__index-count");
            builder.AddAttribute(28, ScopeAttribute);
            builder.AddContent(29, group.Capabilities.Count);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderContentPane(
        RenderTreeBuilder builder,
        SxAgentCapabilityExplorerModel model,
        IReadOnlyList<SxAgentCapabilityExplorerModel.CapabilityGroupVm> groups)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-cap-explorer__pane sx-cap-explorer__pane--content");
        builder.AddAttribute(2, ScopeAttribute);
        RenderFilter(builder, 3, model, "content");
        builder.AddMarkupContent(4, "\n");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "sx-cap-explorer__content");
        builder.AddAttribute(7, "id", ContentId);
        builder.AddAttribute(8, ScopeAttribute);
        // This pane only renders when the registry has capabilities, so an empty list here means
        // none of them are in the current groups, and NoMatch is shown.
        if (groups.Count == 0)
        {
            RenderNotice(builder, 9, "AiCapabilities.NoMatch");
        }
        else
        {
            foreach (var group in groups)
            {
                // Every group shares outer sequence 10; the key set inside RenderGroup gives each
                // section its identity across filtering and reordering.
                RenderGroup(builder, 10, model, group);
            }
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderGroup(
        RenderTreeBuilder builder,
        int sequence,
        SxAgentCapabilityExplorerModel model,
        SxAgentCapabilityExplorerModel.CapabilityGroupVm group)
    {
        // One flag drives three things: aria-expanded, the chevron direction, and whether the
        // capability list is emitted at all.
        var collapsed = model.CollapsedGroups.Contains(group.Key);
        var (local, english) = GroupTitleParts(group);
        var showEnglish = !string.Equals(local, english, StringComparison.Ordinal);

        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "sx-cap-explorer__group " + (model.ActiveGroupKey == group.Key ? "is-active" : null));
        // The id matches what ActivateGroupAsync searches for, so the index can scroll to this
        // section.
        builder.AddAttribute(2, "id", GroupAnchorId(group.Key));
        builder.AddAttribute(3, ScopeAttribute);
        // The key applies to the section just opened; Blazor rejects duplicate keys among
        // siblings, so group keys must be distinct within one render.
        builder.SetKey(group.Key);

        builder.OpenElement(4, "button");
        builder.AddAttribute(5, "type", "button");
        builder.AddAttribute(6, "class", "sx-cap-explorer__group-header");
        // bool.ToString gives "True" or "False"; lowercasing yields the "true" or "false" that
        // ARIA expects.
        builder.AddAttribute(7, "aria-expanded", (!collapsed).ToString().ToLowerInvariant());
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.ToggleGroup(group.Key)));
        builder.AddAttribute(9, ScopeAttribute);

        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "sx-cap-explorer__group-heading");
        builder.AddAttribute(12, ScopeAttribute);
        builder.OpenComponent<SxTypography>(13);
        builder.AddComponentParameter(14, "Variant", TypographyVariant.Title);
        builder.AddComponentParameter(15, "Class", "sx-cap-explorer__group-title");
        builder.AddComponentParameter(16, "ChildContent", (RenderFragment)(inner => inner.AddContent(0, local)));
        builder.CloseComponent();
        if (showEnglish)
        {
            builder.OpenComponent<SxTypography>(17);
            builder.AddComponentParameter(18, "Variant", TypographyVariant.Caption);
            builder.AddComponentParameter(19, "Class", "sx-cap-explorer__group-title-en");
            builder.AddComponentParameter(20, "ChildContent", (RenderFragment)(inner => inner.AddContent(0, english)));
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.AddMarkupContent(21, "\n");

        builder.OpenElement(22, "span");
        builder.AddAttribute(23, "class", "sx-cap-explorer__group-count");
        builder.AddAttribute(24, ScopeAttribute);
        builder.AddContent(25, group.Capabilities.Count);
        builder.CloseElement();
        builder.AddMarkupContent(26, "\n");

        builder.OpenComponent<SxIcon>(27);
        builder.AddComponentParameter(28, "Name", collapsed ? "chevron-right" : "chevron-down");
        builder.AddComponentParameter(29, "Size", IconSize.Size16);
        builder.AddComponentParameter(30, "Class", "sx-cap-explorer__chevron");
        builder.CloseComponent();
        builder.CloseElement();

        // A collapsed group omits the list element entirely rather than hiding it, so its
        // capability frames are discarded until it is expanded again.
        if (!collapsed)
        {
            builder.OpenElement(31, "ul");
            builder.AddAttribute(32, "class", "sx-cap-explorer__list");
            builder.AddAttribute(33, ScopeAttribute);
            foreach (var capability in group.Capabilities)
            {
                RenderCapability(builder, 34, group, capability);
            }
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderCapability(
        RenderTreeBuilder builder,
        int sequence,
        SxAgentCapabilityExplorerModel.CapabilityGroupVm group,
        BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor capability)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "li");
        builder.AddAttribute(1, "class", "sx-cap-explorer__cap");
        builder.AddAttribute(2, ScopeAttribute);
        // The key joins the group key and capability name with "|", for example "a|b"; capability
        // names must therefore be distinct within a group.
        builder.SetKey(group.Key + "|" + capability.Name);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "sx-cap-explorer__cap-main");
        builder.AddAttribute(5, ScopeAttribute);
        // The label is computed once per capability; when it is null or empty, the parenthesized
        // caption is skipped.
        var capLabel = BrinoRex.Blazor.Presentation.Agent.AgentCapabilityLocalization.LocalizeLabel(capability.Name, L);

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "sx-cap-explorer__cap-title");
        builder.AddAttribute(8, ScopeAttribute);
        builder.OpenComponent<SxTypography>(9);
        builder.AddComponentParameter(10, "Variant", TypographyVariant.Command);
        builder.AddComponentParameter(11, "Class", "sx-cap-explorer__cap-name");
        builder.AddComponentParameter(12, "ChildContent", (RenderFragment)(inner => inner.AddContent(0, capability.Name)));
        builder.CloseComponent();
        if (!string.IsNullOrEmpty(capLabel))
        {
            builder.OpenComponent<SxTypography>(13);
            builder.AddComponentParameter(14, "Variant", TypographyVariant.Caption);
            builder.AddComponentParameter(15, "Class", "sx-cap-explorer__cap-label");
            // A label such as "Search" renders as "(Search)" beside the raw capability name.
            builder.AddComponentParameter(16, "ChildContent", (RenderFragment)(inner => inner.AddContent(0, "(" + capLabel + ")")));
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n");

        builder.OpenComponent<SxTypography>(18);
        builder.AddComponentParameter(19, "Variant", TypographyVariant.Caption);
        builder.AddComponentParameter(20, "Class", "sx-cap-explorer__cap-desc");
        // Receives the name, the raw description and the localizer, and renders the string it
        // returns.
        builder.AddComponentParameter(21, "ChildContent", (RenderFragment)(inner => inner.AddContent(0,
            BrinoRex.Blazor.Presentation.Agent.AgentCapabilityLocalization.LocalizeDescription(capability.Name, capability.Description, L))));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(22, "\n");

        builder.OpenComponent<SxTag>(23);
        // The tag colour comes from KindAppearance, and the text is the Kind enum's name rendered
        // through AddContent.
        builder.AddComponentParameter(24, "Appearance", KindAppearance(capability.Kind));
        builder.AddComponentParameter(25, "Shape", TagShape.Square);
        builder.AddComponentParameter(26, "Class", "sx-cap-explorer__cap-kind");
        builder.AddComponentParameter(27, "ChildContent", (RenderFragment)(inner => inner.AddContent(0, capability.Kind)));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Returns the title to show and an English reference. Global groups use the localized "Global"
    /// label, with "Global" as the English part. Other groups localize from their route and label,
    /// with the raw label as the English part.
    /// </summary>
    private (string Local, string English) GroupTitleParts(SxAgentCapabilityExplorerModel.CapabilityGroupVm group)
    {
        if (group.IsGlobal)
        {
            return (BrinoRex.Blazor.Presentation.Agent.AgentPageLocalization.LocalizeGlobalLabel(L, "Global"), "Global");
        }
        return (BrinoRex.Blazor.Presentation.Agent.AgentPageLocalization.LocalizeAgentPageName(group.Route, group.Label, L), group.Label);
    }

    // Stable, URL-safe anchor suffix derived from the group key so the
    // index can target a specific group's content element via
    // document.getElementById inside the per-instance root container.
    private string GroupAnchorId(string key) => _rootId + "-grp-" + Sanitize(key);

    /// <summary>
    /// Keeps the key's length and replaces every character that is not a letter or digit with '-',
    /// so "agent/tools v2" becomes "agent-tools-v2". Non-ASCII letters pass through unchanged.
    /// </summary>
    private static string Sanitize(string key)
        => string.Create(key.Length, key, static (span, source) =>
        {
            for (var i = 0; i < source.Length; i++)
            {
                var ch = source[i];
                span[i] = char.IsLetterOrDigit(ch) ? ch : '-';
            }
        });

    private async Task ActivateGroupAsync(SxAgentCapabilityExplorerModel model, string key)
    {
        // The model is updated before any script runs, so the index highlight moves even when the
        // scroll fails.
        model.ActivateGroup(key);
        // The script finds the content container and the group section by id, then smooth-scrolls
        // the container to the section's offset relative to it, clamped at 0. For example,
        // e.offsetTop 540 and c.offsetTop 120 give top 420. If either element is missing, it does
        // nothing.
        var script =
            $"(function(){{" +
            $"var c=document.getElementById('{ContentId}');" +
            $"var e=document.getElementById('{GroupAnchorId(key)}');" +
            "if(c&&e){" +
            "c.scrollTo({top:Math.max(0,e.offsetTop-c.offsetTop),behavior:'smooth'});" +
            "}" +
            "})()";
        try
        {
            // The script string is passed to the browser's eval function through JS interop.
            await JS.InvokeVoidAsync("eval", script);
        }
        catch
        {
            // Anchor scroll is a best-effort UX nicety; the active highlight
            // still moved on the model so the index keeps its selection.
        }
    }

    /// <summary>
    /// Object maps to Brand and Union maps to Warning; any other kind falls through to Success.
    /// </summary>
    private static TagAppearance KindAppearance(BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind kind)
        => kind switch
        {
            BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.Object => TagAppearance.Brand,
            BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.Union => TagAppearance.Warning,
            _ => TagAppearance.Success
        };
}
