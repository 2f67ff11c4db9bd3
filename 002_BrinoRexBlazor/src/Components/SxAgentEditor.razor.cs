/*
 * Builds the agent editor's render tree by hand. BuildRenderTree hosts a per-agent model through
 * SxModelHost and passes it, as child content, to BuildEditor, which lays out the header and then
 * either a notice or the form, the error area and the footer. Every input writes straight back
 * into the model through EventCallbacks bound to this component, and the next render reads the
 * model again, so the model holds all editing state. Save and Delete first await the model's own
 * operation and raise the host-facing event only when it reports success, while Cancel raises its
 * event without touching the model. Sequence numbers are fixed literals that climb through the
 * helpers in render order: BuildTools sits numerically between the backend pickers and the
 * confirm-from selector, just as it does in the output.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.AI.Personae;
using BrinoRex.Blazor.Presentation;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// A create/edit panel for a chat agent. Renders the
/// <see cref="SxAgentEditorModel"/>: name (with an optional "name itself"
/// action when an orchestrator is available, and a hint when naming fails),
/// role/goal/persona/avatar, a provider and a model picker (each with a
/// leading "(auto)" choice; the model picker is disabled while the provider
/// is "(auto)"), a tools <see cref="SxListbox{T}"/> driven by the
/// listbox's own <c>Multiple</c> behavior (each tool's description shown as the
/// option caption), a confirm-from selector, Save/Cancel/Delete actions, an
/// inline error area, and a localized note when no directory backs the page.
/// The model is hosted in <see cref="SxModelHost{TModel}"/> keyed by the target
/// agent id, so switching between "create" and "edit a specific agent" rebuilds
/// it. Hosts may listen for <see cref="OnSaved"/> / <see cref="OnCancelled"/> /
/// <see cref="OnDeleted"/> to react when the user finishes.
/// </summary>
public class SxAgentEditor : LocalizedComponentBase
{
    /// <summary>
    /// Added as a valueless attribute to every plain element this component emits (section, header,
    /// divs, spans, footer) but never to child components, which get their styling through Class
    /// parameters instead.
    /// </summary>
    private const string ScopeAttribute = "brinorex-blazor";
    /// <summary>
    /// Sentinel option value shared with the model's option lists. autoLabel swaps it for localized
    /// text when displayed, and comparing ProviderChoice against it decides whether the model
    /// picker is disabled.
    /// </summary>
    private const string AutoChoice = "(auto)";

    /// <summary>
    /// The agent to edit, or <c>null</c> to compose a new one. Pass this as a
    /// parameter to drive the editor from a parent component.
    /// </summary>
    [Parameter] public string? AgentId { get; set; }

    /// <summary>Fired after a successful Save.</summary>
    [Parameter] public EventCallback OnSaved { get; set; }

    /// <summary>Fired when the user cancels.</summary>
    [Parameter] public EventCallback OnCancelled { get; set; }

    /// <summary>Fired after a successful Delete.</summary>
    [Parameter] public EventCallback OnDeleted { get; set; }

    /// <summary>
    /// Renders only the host component. All visible markup comes from BuildEditor, which runs
    /// inside the host's child content against whatever model instance the host currently holds.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The outer lambda receives the model from the host and returns a fragment, so the editor
        // markup is rebuilt against that model each time the host renders its child content.
        RenderFragment<SxAgentEditorModel> childContent = model => content => BuildEditor(content, model);

        builder.OpenComponent<SxModelHost<SxAgentEditorModel>>(0);
        // Example: AgentId "a1" gives "agent-editor:a1", and a null AgentId gives
        // "agent-editor:(new)", so switching between create mode and any specific agent changes
        // the key.
        builder.AddComponentParameter(1, "ModelKey", "agent-editor:" + (AgentId ?? "(new)"));
        // Passed as a method group over this component, so CreateModel reads AgentId at the moment
        // the host calls the factory, not when this render happens.
        builder.AddComponentParameter(2, "ModelFactory", new Func<IServiceProvider, SxAgentEditorModel>(CreateModel));
        builder.AddAttribute(3, "ChildContent", childContent);
        builder.CloseComponent();
    }

    /// <summary>Resolves a localized text as a plain string.</summary>
    private string Text(string key) => L[key];

    private void BuildEditor(RenderTreeBuilder builder, SxAgentEditorModel model)
    {
        // The same string serves as the visible heading and the section's aria-label, so assistive
        // technology announces the same wording that sighted users see.
        string title = model.IsEditMode ? Text("AgentEditor.TitleEdit") : Text("AgentEditor.TitleCreate");

        builder.OpenElement(4, "section");
        builder.AddAttribute(5, "class", "sx-agent-editor");
        builder.AddAttribute(6, "aria-label", title);
        builder.AddAttribute(7, ScopeAttribute);

        builder.OpenElement(8, "header");
        builder.AddAttribute(9, "class", "sx-agent-editor__header");
        builder.AddAttribute(10, ScopeAttribute);
        builder.OpenComponent<SxTypography>(11);
        builder.AddComponentParameter(12, "Variant", TypographyVariant.Heading);
        builder.AddComponentParameter(13, "Class", "sx-agent-editor__title");
        builder.AddAttribute(14, "ChildContent", (RenderFragment)(content => content.AddContent(15, title)));
        builder.CloseComponent();
        builder.CloseElement();

        // Without a directory, only the header and the unavailable notice render. There is no
        // form, error area or footer, so Save, Cancel and Delete are all absent and none of the
        // three events can fire.
        if (!model.HasDirectory)
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "sx-agent-editor__notice");
            builder.AddAttribute(18, ScopeAttribute);
            builder.OpenComponent<SxTypography>(19);
            builder.AddComponentParameter(20, "Variant", TypographyVariant.Caption);
            builder.AddAttribute(21, "ChildContent", (RenderFragment)(content => content.AddContent(22, Text("AgentEditor.Unavailable"))));
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            // The call order is the visual order: form fields, then the error alert, then the
            // action footer.
            BuildForm(builder, model);
            BuildError(builder, model);
            BuildActions(builder, model);
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Each field pairs a model read for Value with a ValueChanged callback that assigns the edited
    /// value back. The callbacks use this component as receiver, so Blazor re-renders it after each
    /// change and the next pass picks up the updated model.
    /// </summary>
    private void BuildForm(RenderTreeBuilder builder, SxAgentEditorModel model)
    {
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "sx-agent-editor__form");
        builder.AddAttribute(25, ScopeAttribute);

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "sx-agent-editor__name-row");
        builder.AddAttribute(28, ScopeAttribute);
        string nameLabel = Text("AgentEditor.NameLabel");
        builder.OpenComponent<SxInput>(29);
        builder.AddComponentParameter(30, "Label", nameLabel);
        builder.AddComponentParameter(31, "AriaLabel", nameLabel);
        builder.AddComponentParameter(32, "Required", true);
        builder.AddComponentParameter(33, "Class", "sx-agent-editor__name");
        builder.AddComponentParameter(34, "Value", model.Name);
        builder.AddComponentParameter(35, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => model.Name = value));
        builder.CloseComponent();
        // The suggestion button appears only when the model reports an orchestrator; otherwise the
        // name row holds just the input.
        if (model.HasOrchestrator)
        {
            builder.OpenComponent<SxButton>(36);
            builder.AddComponentParameter(37, "Appearance", ButtonAppearance.Outline);
            builder.AddComponentParameter(38, "Size", ControlSize.Small);
            builder.AddComponentParameter(39, "IconStart", "wand-magic-sparkles");
            builder.AddComponentParameter(40, "Class", "sx-agent-editor__name-itself");
            // Loading and Disabled both follow IsNaming, so while one suggestion is running the
            // button shows its loading state and cannot start a second one.
            builder.AddComponentParameter(41, "Loading", model.IsNaming);
            builder.AddComponentParameter(42, "Disabled", model.IsNaming);
            // SuggestNameAsync is wrapped as a Func<Task>, so the event callback awaits it and
            // discards the mouse event arguments.
            builder.AddComponentParameter(43, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(model.SuggestNameAsync)));
            builder.AddAttribute(44, "ChildContent", (RenderFragment)(content => content.AddContent(45, Text("AgentEditor.NameItself"))));
            builder.CloseComponent();
        }
        builder.CloseElement();

        // Shown below the name row only while the model flags a failed naming attempt. role=status
        // lets assistive technology announce it without interrupting the user.
        if (model.NamingFailed)
        {
            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "sx-agent-editor__naming-failed");
            builder.AddAttribute(48, "role", "status");
            builder.AddAttribute(49, ScopeAttribute);
            builder.OpenComponent<SxTypography>(50);
            builder.AddComponentParameter(51, "Variant", TypographyVariant.Caption);
            builder.AddAttribute(52, "ChildContent", (RenderFragment)(content => content.AddContent(53, Text("AgentEditor.NamingFailed"))));
            builder.CloseComponent();
            builder.CloseElement();
        }

        string roleLabel = Text("AgentEditor.RoleLabel");
        builder.OpenComponent<SxInput>(54);
        builder.AddComponentParameter(55, "Label", roleLabel);
        builder.AddComponentParameter(56, "AriaLabel", roleLabel);
        builder.AddComponentParameter(57, "Value", model.Role);
        builder.AddComponentParameter(58, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => model.Role = value));
        builder.CloseComponent();
        // Literal whitespace text between sibling controls, matching the spacing that inline
        // markup would leave between them.
        builder.AddMarkupContent(59, "\n");

        string goalLabel = Text("AgentEditor.GoalLabel");
        builder.OpenComponent<SxInput>(60);
        builder.AddComponentParameter(61, "Label", goalLabel);
        builder.AddComponentParameter(62, "AriaLabel", goalLabel);
        builder.AddComponentParameter(63, "Value", model.Goal);
        builder.AddComponentParameter(64, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => model.Goal = value));
        builder.CloseComponent();
        builder.AddMarkupContent(65, "\n");

        string personaLabel = Text("AgentEditor.PersonaLabel");
        builder.OpenComponent<SxTextArea>(66);
        builder.AddComponentParameter(67, "Label", personaLabel);
        builder.AddComponentParameter(68, "AriaLabel", personaLabel);
        builder.AddComponentParameter(69, "Rows", (int?)4);
        builder.AddComponentParameter(70, "Value", model.Persona);
        builder.AddComponentParameter(71, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => model.Persona = value));
        builder.CloseComponent();
        builder.AddMarkupContent(72, "\n");

        string avatarLabel = Text("AgentEditor.AvatarLabel");
        builder.OpenComponent<SxInput>(73);
        builder.AddComponentParameter(74, "Label", avatarLabel);
        builder.AddComponentParameter(75, "AriaLabel", avatarLabel);
        builder.AddComponentParameter(76, "MaxLength", (int?)8);
        builder.AddComponentParameter(77, "Class", "sx-agent-editor__avatar");
        builder.AddComponentParameter(78, "Value", model.AvatarEmoji);
        builder.AddComponentParameter(79, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => model.AvatarEmoji = value));
        builder.CloseComponent();
        builder.AddMarkupContent(80, "\n\n");

        // Shared by the provider and model pickers. Example: "(auto)" displays as the localized
        // AgentEditor.Auto text, while any other option value is displayed unchanged.
        Func<string, string> autoLabel = value => value == AutoChoice ? Text("AgentEditor.Auto") : value;

        builder.OpenElement(81, "div");
        builder.AddAttribute(82, "class", "sx-agent-editor__backend");
        builder.AddAttribute(83, ScopeAttribute);
        string providerLabel = Text("AgentEditor.ProviderLabel");
        builder.OpenComponent<SxSelect<string>>(84);
        builder.AddComponentParameter(85, "Options", (IEnumerable<string>)model.ProviderOptions);
        builder.AddComponentParameter(86, "Value", model.ProviderChoice);
        // Provider changes go through SelectProvider rather than a direct assignment, leaving any
        // follow-up to the model. ModelOptions and ModelChoice are read again on the re-render
        // that follows.
        builder.AddComponentParameter(87, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => model.SelectProvider(value)));
        builder.AddComponentParameter(88, "Label", providerLabel);
        builder.AddComponentParameter(89, "AriaLabel", providerLabel);
        builder.AddComponentParameter(90, "LabelSelector", autoLabel);
        builder.AddComponentParameter(91, "Class", "sx-agent-editor__provider");
        builder.CloseComponent();
        builder.AddMarkupContent(92, "\n");
        string modelLabel = Text("AgentEditor.ModelLabel");
        builder.OpenComponent<SxSelect<string>>(93);
        builder.AddComponentParameter(94, "Options", (IEnumerable<string>)model.ModelOptions);
        builder.AddComponentParameter(95, "Value", model.ModelChoice);
        builder.AddComponentParameter(96, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => model.SelectModel(value)));
        builder.AddComponentParameter(97, "Label", modelLabel);
        builder.AddComponentParameter(98, "AriaLabel", modelLabel);
        builder.AddComponentParameter(99, "LabelSelector", autoLabel);
        // While the provider is "(auto)", the model picker stays visible but disabled and still
        // shows the current ModelChoice.
        builder.AddComponentParameter(100, "Disabled", model.ProviderChoice == AutoChoice);
        builder.AddComponentParameter(101, "Class", "sx-agent-editor__model");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(102, "\n\n");

        // BuildTools uses sequence numbers 103 to 137, so numbering here resumes at 138 to keep
        // every number unique and increasing in render order.
        BuildTools(builder, model);
        builder.AddMarkupContent(138, "\n\n");

        string confirmLabel = Text("AgentEditor.ConfirmFromLabel");
        builder.OpenComponent<SxSelect<string>>(139);
        builder.AddComponentParameter(140, "Options", (IEnumerable<string>)model.ConfirmFromOptions);
        builder.AddComponentParameter(141, "Value", model.ConfirmFromChoice);
        builder.AddComponentParameter(142, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => model.SelectConfirmFrom(value)));
        builder.AddComponentParameter(143, "Label", confirmLabel);
        builder.AddComponentParameter(144, "AriaLabel", confirmLabel);
        // ConfirmFromLabel maps "(inherit)" and the ToolConfirmSeverity names to localized text.
        // Any other value is shown as is, so new options still display, just unlocalized.
        builder.AddComponentParameter(145, "LabelSelector", new Func<string, string>(ConfirmFromLabel));
        builder.AddComponentParameter(146, "Class", "sx-agent-editor__confirm");
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// An empty tool catalog yields only a caption. Otherwise a multi-select listbox and a hint
    /// caption render. In the empty case the listbox never exists, so SetAllowedTools is never
    /// triggered from here.
    /// </summary>
    private void BuildTools(RenderTreeBuilder builder, SxAgentEditorModel model)
    {
        builder.OpenElement(103, "div");
        builder.AddAttribute(104, "class", "sx-agent-editor__tools");
        builder.AddAttribute(105, ScopeAttribute);

        if (model.ToolOptions.Count == 0)
        {
            builder.OpenComponent<SxTypography>(106);
            builder.AddComponentParameter(107, "Variant", TypographyVariant.Caption);
            builder.AddComponentParameter(108, "Class", "sx-agent-editor__tools-empty");
            builder.AddAttribute(109, "ChildContent", (RenderFragment)(content => content.AddContent(110, Text("AgentEditor.NoTools"))));
            builder.CloseComponent();
        }
        else
        {
            // The listbox invokes this template with each item's tool name. The template renders
            // the name plus, when one is found, its description. Its numbers 121 to 131 belong to
            // the option's own builder but still fall between the listbox's and the hint's.
            RenderFragment<string> optionTemplate = toolName => option =>
            {
                option.OpenElement(121, "span");
                option.AddAttribute(122, "class", "sx-agent-editor__tool-option");
                option.AddAttribute(123, ScopeAttribute);
                option.OpenElement(124, "span");
                option.AddAttribute(125, "class", "sx-agent-editor__tool-name");
                option.AddAttribute(126, ScopeAttribute);
                option.AddContent(127, toolName);
                option.CloseElement();
                // Found on every render by scanning ToolOptions for the first exact name match. A
                // null result, whether from no match or a null description, drops the description
                // span instead of emitting an empty one.
                string? description = ToolDescription(model, toolName);
                if (description != null)
                {
                    option.OpenElement(128, "span");
                    option.AddAttribute(129, "class", "sx-agent-editor__tool-desc");
                    option.AddAttribute(130, ScopeAttribute);
                    option.AddContent(131, description);
                    option.CloseElement();
                }
                option.CloseElement();
            };

            string toolsLabel = Text("AgentEditor.ToolsLabel");
            builder.OpenComponent<SxListbox<string>>(111);
            // The listbox receives names only, so descriptions have to be looked up again by name
            // in ToolDescription. Select yields a fresh lazy sequence on each render.
            builder.AddComponentParameter(112, "Items", model.ToolOptions.Select(option => option.Name));
            builder.AddComponentParameter(113, "Multiple", true);
            // The current selection comes from AllowedTools. The listbox reports the whole new
            // selection, which SetAllowedTools receives in a single call rather than once per
            // toggled item.
            builder.AddComponentParameter(114, "SelectedOptions", (IEnumerable<string>)model.AllowedTools);
            builder.AddComponentParameter(115, "SelectedOptionsChanged", EventCallback.Factory.Create<IEnumerable<string>>(this, (IEnumerable<string> selection) => model.SetAllowedTools(selection)));
            builder.AddComponentParameter(116, "Label", toolsLabel);
            builder.AddComponentParameter(117, "AriaLabel", toolsLabel);
            builder.AddComponentParameter(118, "Height", "12rem");
            builder.AddComponentParameter(119, "Class", "sx-agent-editor__tool-list");
            builder.AddAttribute(120, "OptionTemplate", optionTemplate);
            builder.CloseComponent();
            builder.AddMarkupContent(132, "\n");
            builder.OpenComponent<SxTypography>(133);
            builder.AddComponentParameter(134, "Variant", TypographyVariant.Caption);
            builder.AddComponentParameter(135, "Class", "sx-agent-editor__tools-hint");
            builder.AddAttribute(136, "ChildContent", (RenderFragment)(content => content.AddContent(137, Text("AgentEditor.ToolsHint"))));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Static because it reads only the model. Copying LastError into a local means the child
    /// content renders the value read at build time. A null error returns before any element opens,
    /// so no empty alert region is left behind.
    /// </summary>
    private static void BuildError(RenderTreeBuilder builder, SxAgentEditorModel model)
    {
        string? error = model.LastError;
        if (error == null)
            return;

        builder.OpenElement(147, "div");
        builder.AddAttribute(148, "class", "sx-agent-editor__error");
        // role=alert lets assistive technology announce the error as soon as it appears.
        builder.AddAttribute(149, "role", "alert");
        builder.AddAttribute(150, ScopeAttribute);
        builder.OpenComponent<SxTypography>(151);
        builder.AddComponentParameter(152, "Variant", TypographyVariant.Caption);
        builder.AddAttribute(153, "ChildContent", (RenderFragment)(content => content.AddContent(154, error)));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Save and Cancel always render; Delete is added only in edit mode.
    /// </summary>
    private void BuildActions(RenderTreeBuilder builder, SxAgentEditorModel model)
    {
        builder.OpenElement(155, "footer");
        builder.AddAttribute(156, "class", "sx-agent-editor__actions");
        builder.AddAttribute(157, ScopeAttribute);

        builder.OpenComponent<SxButton>(158);
        builder.AddComponentParameter(159, "Appearance", ButtonAppearance.Accent);
        builder.AddComponentParameter(160, "Class", "sx-agent-editor__save");
        // Save is disabled whenever CanSave is false. The click handler does not check CanSave
        // again.
        builder.AddComponentParameter(161, "Disabled", !model.CanSave);
        // The lambda captures the model from this render, so a click saves the same instance the
        // form was drawn from.
        builder.AddComponentParameter(162, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(() => SaveAsync(model))));
        builder.AddAttribute(163, "ChildContent", (RenderFragment)(content => content.AddContent(164, Text("AgentEditor.Save"))));
        builder.CloseComponent();
        builder.AddMarkupContent(165, "\n");

        builder.OpenComponent<SxButton>(166);
        builder.AddComponentParameter(167, "Appearance", ButtonAppearance.Outline);
        builder.AddComponentParameter(168, "Class", "sx-agent-editor__cancel");
        // Cancel goes straight to OnCancelled without calling into the model, so the model is left
        // as it is.
        builder.AddComponentParameter(169, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(() => OnCancelled.InvokeAsync())));
        builder.AddAttribute(170, "ChildContent", (RenderFragment)(content => content.AddContent(171, Text("AgentEditor.Cancel"))));
        builder.CloseComponent();

        if (model.IsEditMode)
        {
            builder.OpenComponent<SxButton>(172);
            builder.AddComponentParameter(173, "Appearance", ButtonAppearance.Outline);
            builder.AddComponentParameter(174, "IconStart", "trash");
            builder.AddComponentParameter(175, "Class", "sx-agent-editor__delete");
            builder.AddComponentParameter(176, "AriaLabel", Text("AgentEditor.Delete"));
            // A click calls DeleteAsync directly; this component adds no confirmation step before
            // it.
            builder.AddComponentParameter(177, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(() => DeleteAsync(model))));
            builder.AddAttribute(178, "ChildContent", (RenderFragment)(content => content.AddContent(179, Text("AgentEditor.Delete"))));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Resolves the agent editor model from the service provider (so its
    /// collaborators come from DI) and pins the target agent id.
    /// </summary>
    private SxAgentEditorModel CreateModel(IServiceProvider services)
    {
        // ActivatorUtilities fills the model's constructor parameters from the service provider.
        // TargetAgentId is set only afterwards, so the constructor never sees the target id, and
        // anything that depends on it must run later.
        var model = ActivatorUtilities.CreateInstance<SxAgentEditorModel>(services);
        model.TargetAgentId = AgentId;
        return model;
    }

    /// <summary>A tool's description, looked up from its catalog entry.</summary>
    private static string? ToolDescription(SxAgentEditorModel model, string toolName) =>
        model.ToolOptions.FirstOrDefault(option => option.Name == toolName)?.Description;

    /// <summary>A human-readable label for a confirm-from level value.</summary>
    private string ConfirmFromLabel(string value) => value switch
    {
        "(inherit)" => L["AgentEditor.ConfirmFrom.Default"],
        nameof(ToolConfirmSeverity.Off) => L["AgentEditor.ConfirmFrom.Off"],
        nameof(ToolConfirmSeverity.HighAndAbove) => L["AgentEditor.ConfirmFrom.HighAndAbove"],
        nameof(ToolConfirmSeverity.MediumAndAbove) => L["AgentEditor.ConfirmFrom.MediumAndAbove"],
        nameof(ToolConfirmSeverity.All) => L["AgentEditor.ConfirmFrom.All"],
        _ => value
    };

    /// <summary>
    /// Raises OnSaved only when model.SaveAsync returns true. A false result raises no event, so
    /// the form stays as it was rendered, and whatever LastError holds on the next render appears
    /// in the error area.
    /// </summary>
    private async Task SaveAsync(SxAgentEditorModel model)
    {
        if (await model.SaveAsync())
            await OnSaved.InvokeAsync();
    }

    /// <summary>
    /// Mirrors SaveAsync: OnDeleted fires only when model.DeleteAsync returns true, and a false
    /// result raises no event.
    /// </summary>
    private async Task DeleteAsync(SxAgentEditorModel model)
    {
        if (await model.DeleteAsync())
            await OnDeleted.InvokeAsync();
    }
}
