/*
 * Shows a modal dialog with a grid of cards, one per task with at least one entry; each card
 * previews the task's active entry and draws up to three offset layers for deeper stacks.
 * Activating a card only passes its TabId to OnActivateTask, while the stack button sets
 * _selectedTaskId, which opens a panel listing that task's entries. Choosing a non-active entry
 * records _pendingSelection, which shows a confirmation dialog; confirming passes the selection to
 * OnPopToEntry. After each render a JavaScript module is loaded once and refreshed against the
 * root element for the preview slots, and DisposeAsync releases it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components.App;

/// <summary>
/// Full-screen task overview with one card per openable top-level tab and a focused preview stack.
/// </summary>
public class SxTaskOverview : SxComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Caps the decorative layers drawn behind a card; a deeper stack marks the last drawn layer as
    /// overflow instead of drawing more (see GetVisibleLayers).
    /// </summary>
    private const int MaxVisualStackLayers = 3;

    /// <summary>
    /// Captured during rendering and passed to the JavaScript module in OnAfterRenderAsync, so it
    /// only refers to the element after a render has happened.
    /// </summary>
    private ElementReference _root;
    /// <summary>
    /// Imported on the first successful render, reused for later renders and disposed in
    /// DisposeAsync.
    /// </summary>
    private IJSObjectReference? _module;
    /// <summary>
    /// Handle returned by the module's attach call; created once and told to dispose in
    /// DisposeAsync.
    /// </summary>
    private IJSObjectReference? _previewHandle;
    /// <summary>
    /// TabId of the task whose stack panel is open, or null for none. It is matched ordinally
    /// against Tasks, so if the host drops that tab the panel disappears on the next render.
    /// </summary>
    private string? _selectedTaskId;
    /// <summary>
    /// Entry waiting for confirmation before it reaches OnPopToEntry; closing, opening or closing a
    /// stack, activating a task, Escape and cancel all clear it.
    /// </summary>
    private SxTaskOverviewEntrySelection? _pendingSelection;

    /// <summary>
    /// Gets or sets localized text lookup.
    /// </summary>
    [Inject] private IBrinoRexLocalizer L { get; set; } = default!;

    /// <summary>
    /// Gets or sets JavaScript interop for captured framework previews.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Gets or sets the open navigation tabs rendered as overview cards.
    /// </summary>
    [Parameter]
    public IReadOnlyList<SxTaskOverviewTask> Tasks { get; set; } = Array.Empty<SxTaskOverviewTask>();

    /// <summary>
    /// Gets or sets the callback invoked when the overview is closed.
    /// </summary>
    [Parameter]
    public EventCallback OnClose { get; set; }

    /// <summary>
    /// Gets or sets the callback invoked after the selected task has been made active.
    /// </summary>
    [Parameter]
    public EventCallback<string> OnActivateTask { get; set; }

    /// <summary>
    /// Gets or sets the callback invoked after an existing entry in a stack is made active.
    /// </summary>
    [Parameter]
    public EventCallback<SxTaskOverviewEntrySelection> OnPopToEntry { get; set; }

    /// <summary>
    /// Tasks with no entries are dropped because RenderTaskCard indexes into Entries; the filter
    /// runs again on each access of the property.
    /// </summary>
    private IReadOnlyList<SxTaskOverviewTask> VisibleTasks =>
        Tasks.Where(task => task.Entries.Count > 0).ToArray();

    /// <summary>
    /// Searches all Tasks rather than VisibleTasks, and gives null for a null, empty or whitespace
    /// id or an id no longer in Tasks.
    /// </summary>
    private SxTaskOverviewTask? SelectedTask =>
        string.IsNullOrWhiteSpace(_selectedTaskId)
            ? null
            : Tasks.FirstOrDefault(task => string.Equals(task.TabId, _selectedTaskId, StringComparison.Ordinal));

    /// <summary>
    /// Renders the overview grid, the optional stack panel and the pop confirmation.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // The modifier class is added only while a stack panel is open.
        builder.AddAttribute(1, "class", CombineClass("sx-task-overview", SelectedTask is not null ? "sx-task-overview--stack-open" : null));
        builder.AddAttribute(2, "role", "dialog");
        builder.AddAttribute(3, "aria-modal", "true");
        builder.AddAttribute(4, "aria-label", L["TaskOverview.Title"]);
        // A tabindex of -1 lets the dialog root take focus from script without joining the Tab
        // order.
        builder.AddAttribute(5, "tabindex", "-1");
        // Escape pressed anywhere inside the dialog bubbles up to this handler unless an inner
        // element stops it.
        builder.AddAttribute(6, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDown));
        builder.AddAttribute(7, "brinorex-blazor");
        builder.AddElementReferenceCapture(8, value => _root = value);

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "sx-task-overview__chrome");
        builder.AddAttribute(11, "brinorex-blazor");
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "sx-task-overview__title");
        builder.AddAttribute(14, "brinorex-blazor");
        builder.OpenComponent<SxIcon>(15);
        builder.AddComponentParameter(16, "Name", "window-stack");
        builder.AddComponentParameter(17, "Set", "bi");
        builder.AddComponentParameter(18, "ColorKey", "task-overview.title");
        builder.CloseComponent();
        builder.AddMarkupContent(19, "\n            ");
        builder.OpenElement(20, "span");
        builder.AddAttribute(21, "brinorex-blazor");
        builder.AddContent(22, L["Menu.TaskOverview"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(23, "\n\n        ");
        builder.OpenComponent<SxButton>(24);
        builder.AddComponentParameter(25, "Appearance", ButtonAppearance.Stealth);
        builder.AddComponentParameter(26, "Shape", ButtonShape.Circular);
        builder.AddComponentParameter(27, "Size", ControlSize.Small);
        builder.AddComponentParameter(28, "IconOnly", true);
        builder.AddComponentParameter(29, "IconStart", "xmark");
        builder.AddComponentParameter(30, "AriaLabel", L["TaskOverview.Close"]);
        builder.AddComponentParameter(31, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
        builder.AddComponentParameter(32, "Class", "sx-task-overview__close");
        builder.CloseComponent();
        builder.CloseElement();

        // The empty state appears when Tasks is empty or every task has zero entries.
        if (VisibleTasks.Count == 0)
        {
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "sx-task-overview__empty");
            builder.AddAttribute(35, "brinorex-blazor");
            builder.OpenComponent<SxIcon>(36);
            builder.AddComponentParameter(37, "Name", "window-stack");
            builder.AddComponentParameter(38, "Set", "bi");
            builder.AddComponentParameter(39, "ColorKey", "task-overview.empty");
            builder.CloseComponent();
            builder.AddMarkupContent(40, "\n            ");
            builder.OpenElement(41, "strong");
            builder.AddAttribute(42, "brinorex-blazor");
            builder.AddContent(43, L["TaskOverview.EmptyTitle"]);
            builder.CloseElement();
            builder.AddMarkupContent(44, "\n            ");
            builder.OpenElement(45, "span");
            builder.AddAttribute(46, "brinorex-blazor");
            builder.AddContent(47, L["TaskOverview.EmptyBody"]);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenComponent<SxResponsiveGrid<SxTaskOverviewTask>>(48);
            builder.AddComponentParameter(49, "Items", (IEnumerable<SxTaskOverviewTask>)VisibleTasks);
            builder.AddComponentParameter(50, "MinItemWidth", "12rem");
            builder.AddComponentParameter(51, "ItemHeight", "auto");
            builder.AddComponentParameter(52, "Gap", "var(--sx-spacing-lg)");
            builder.AddComponentParameter(53, "MaxColumns", 8);
            builder.AddComponentParameter(54, "Class", "sx-task-overview__grid");
            builder.AddComponentParameter(55, "CellClass", "sx-task-overview__cell");
            builder.AddComponentParameter(56, "role", "list");
            // Each grid cell is rendered through RenderTaskCard.
            builder.AddAttribute(57, "ItemTemplate", (RenderFragment<SxTaskOverviewTask>)RenderTaskCard);
            builder.CloseComponent();
        }

        if (SelectedTask is not null)
        {
            RenderStackPanel(builder, SelectedTask);
        }

        // The confirmation renders only while its entry still exists in the selected task; if the
        // host removed that entry, _pendingSelection stays set but nothing is shown.
        if (_pendingSelection is not null && SelectedTask is not null)
        {
            var pendingEntry = SelectedTask.Entries.FirstOrDefault(item => item.Index == _pendingSelection.EntryIndex);
            if (pendingEntry is not null)
            {
                RenderConfirmation(builder, SelectedTask, pendingEntry);
            }
        }

        builder.CloseElement();
    }

    private RenderFragment RenderTaskCard(SxTaskOverviewTask task)
        => builder =>
        {
            // Clamps ActiveIndex into the list, e.g. ActiveIndex 7 with 3 entries shows Entries[2]
            // and -1 shows Entries[0]; Entries is non-empty because only VisibleTasks reach this
            // template.
            var activeEntry = task.Entries[Math.Clamp(task.ActiveIndex, 0, task.Entries.Count - 1)];

            builder.OpenElement(58, "article");
            builder.AddAttribute(59, "class", "sx-task-card");
            builder.AddAttribute(60, "role", "listitem");
            builder.AddAttribute(61, "aria-label", FormatTaskAriaLabel(task));
            // The lambdas capture this card's TabId, so each card acts on its own tab.
            builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ActivateTaskAsync(task.TabId)));
            builder.AddAttribute(63, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => HandleTaskKeyDown(e, task.TabId)));
            builder.AddAttribute(64, "tabindex", "0");
            builder.AddAttribute(65, "brinorex-blazor");

            builder.OpenElement(66, "div");
            builder.AddAttribute(67, "class", "sx-task-card__layers");
            builder.AddAttribute(68, "aria-hidden", "true");
            builder.AddAttribute(69, "brinorex-blazor");
            // Layer numbers start at 1 and reach CSS as --sx-task-layer-index, which the
            // stylesheet can use to offset each layer.
            foreach (var (index, isOverflow) in GetVisibleLayers(task))
            {
                builder.OpenElement(70, "span");
                builder.AddAttribute(71, "class", GetLayerClass(isOverflow));
                builder.AddAttribute(72, "style", $"--sx-task-layer-index: {index};");
                builder.AddAttribute(73, "brinorex-blazor");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(74, "\n\n                    ");

            builder.OpenElement(75, "div");
            builder.AddAttribute(76, "class", "sx-task-card__surface");
            builder.AddAttribute(77, "brinorex-blazor");
            // The stack button appears only when there is more than one entry to browse.
            if (task.StackCount > 1)
            {
                builder.OpenElement(78, "button");
                builder.AddAttribute(79, "type", "button");
                builder.AddAttribute(80, "class", "sx-task-card__stack-button");
                builder.AddAttribute(81, "title", L["TaskOverview.OpenStack"]);
                builder.AddAttribute(82, "aria-label", L["TaskOverview.OpenStack"]);
                builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenStack(task.TabId)));
                // Stops the click from bubbling to the card, which would also activate the tab.
                builder.AddEventStopPropagationAttribute(84, "onclick", true);
                // Keys stop here too, so Enter or Space does not also activate the tab; Escape is
                // handled here as on the overview, closing its innermost layer.
                builder.AddAttribute(217, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDown));
                builder.AddEventStopPropagationAttribute(218, "onkeydown", true);
                builder.AddAttribute(85, "brinorex-blazor");
                builder.OpenComponent<SxIcon>(86);
                builder.AddComponentParameter(87, "Name", "layer-group");
                builder.AddComponentParameter(88, "ColorKey", "task-overview.stack");
                builder.CloseComponent();
                builder.AddMarkupContent(89, "\n                                ");
                builder.OpenElement(90, "span");
                builder.AddAttribute(91, "brinorex-blazor");
                builder.AddContent(92, task.StackCount);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(93, "div");
            builder.AddAttribute(94, "class", "sx-task-card__preview");
            // The preview module is given the dialog root and can find slots by this attribute and
            // PreviewKey; the fallback inside is the Blazor-rendered title and route.
            builder.AddAttribute(95, "data-sx-task-preview-target", activeEntry.PreviewKey);
            builder.AddAttribute(96, "aria-hidden", "true");
            builder.AddAttribute(97, "brinorex-blazor");
            builder.AddContent(98, RenderPreviewFallback(activeEntry));
            builder.CloseElement();
            builder.AddMarkupContent(99, "\n                        ");

            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "class", "sx-task-card__footer");
            builder.AddAttribute(102, "brinorex-blazor");
            builder.OpenElement(103, "div");
            builder.AddAttribute(104, "class", "sx-task-card__icon");
            builder.AddAttribute(105, "brinorex-blazor");
            builder.OpenComponent<SxIcon>(106);
            builder.AddComponentParameter(107, "Name", GetIconName(activeEntry));
            // The colour key is built by SxIconColorKey.From from the entry's route and title with
            // a card-specific context key.
            builder.AddComponentParameter(108, "ColorKey", SxIconColorKey.From(activeEntry.Route, activeEntry.Title, "task-overview.card"));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(109, "\n                            ");
            builder.OpenElement(110, "div");
            builder.AddAttribute(111, "class", "sx-task-card__text");
            builder.AddAttribute(112, "brinorex-blazor");
            builder.OpenElement(113, "strong");
            builder.AddAttribute(114, "brinorex-blazor");
            builder.AddContent(115, activeEntry.Title);
            builder.CloseElement();
            builder.AddMarkupContent(116, "\n                                ");
            builder.OpenElement(117, "span");
            builder.AddAttribute(118, "brinorex-blazor");
            // Shows the stack size when there are several entries, otherwise the task's active
            // route.
            builder.AddContent(119, FormatTaskMeta(task));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        };

    /// <summary>
    /// Renders the non-modal side panel for the task whose stack is open: a header with the title
    /// and a close button, then one selectable card per entry.
    /// </summary>
    private void RenderStackPanel(RenderTreeBuilder builder, SxTaskOverviewTask stackTask)
    {
        builder.OpenElement(120, "div");
        builder.AddAttribute(121, "class", "sx-task-stack-panel");
        builder.AddAttribute(122, "role", "dialog");
        builder.AddAttribute(123, "aria-modal", "false");
        builder.AddAttribute(124, "aria-label", stackTask.Title);
        builder.AddAttribute(125, "brinorex-blazor");

        builder.OpenElement(126, "div");
        builder.AddAttribute(127, "class", "sx-task-stack-panel__header");
        builder.AddAttribute(128, "brinorex-blazor");
        builder.OpenElement(129, "div");
        builder.AddAttribute(130, "brinorex-blazor");
        builder.OpenElement(131, "div");
        builder.AddAttribute(132, "class", "sx-task-stack-panel__eyebrow");
        builder.AddAttribute(133, "brinorex-blazor");
        builder.AddContent(134, L["TaskOverview.Stack"]);
        builder.CloseElement();
        builder.AddMarkupContent(135, "\n                    ");
        builder.OpenElement(136, "h3");
        builder.AddAttribute(137, "brinorex-blazor");
        builder.AddContent(138, stackTask.Title);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(139, "\n                ");
        builder.OpenComponent<SxButton>(140);
        builder.AddComponentParameter(141, "Appearance", ButtonAppearance.Stealth);
        builder.AddComponentParameter(142, "Shape", ButtonShape.Circular);
        builder.AddComponentParameter(143, "Size", ControlSize.Small);
        builder.AddComponentParameter(144, "IconOnly", true);
        builder.AddComponentParameter(145, "IconStart", "xmark");
        builder.AddComponentParameter(146, "AriaLabel", L["TaskOverview.CloseStack"]);
        builder.AddComponentParameter(147, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseStack));
        builder.AddComponentParameter(148, "Class", "sx-task-stack-panel__close");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(149, "\n\n            ");

        builder.OpenElement(150, "div");
        builder.AddAttribute(151, "class", "sx-task-stack-panel__rail");
        builder.AddAttribute(152, "role", "list");
        builder.AddAttribute(153, "brinorex-blazor");
        // Entries are listed by descending Index, so with indexes 0 to 4 the entry at 4 comes
        // first.
        foreach (var entry in stackTask.Entries.OrderByDescending(item => item.Index))
        {
            builder.OpenElement(154, "article");
            builder.AddAttribute(155, "class", GetStackEntryClass(entry));
            builder.AddAttribute(156, "role", "listitem");
            builder.AddAttribute(157, "tabindex", "0");
            // Clicking the active entry activates the tab directly; any other entry only queues a
            // confirmation (see SelectEntryAsync).
            builder.AddAttribute(158, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectEntryAsync(SelectedTask!.TabId, entry)));
            builder.AddAttribute(159, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => HandleEntryKeyDown(e, SelectedTask!.TabId, entry)));
            builder.AddAttribute(160, "brinorex-blazor");

            builder.OpenElement(161, "div");
            builder.AddAttribute(162, "class", "sx-task-stack-entry__preview");
            builder.AddAttribute(163, "data-sx-task-preview-target", entry.PreviewKey);
            builder.AddAttribute(164, "aria-hidden", "true");
            builder.AddAttribute(165, "brinorex-blazor");
            builder.AddContent(166, RenderPreviewFallback(entry));
            builder.CloseElement();
            builder.AddMarkupContent(167, "\n                        ");

            builder.OpenElement(168, "div");
            builder.AddAttribute(169, "class", "sx-task-stack-entry__footer");
            builder.AddAttribute(170, "brinorex-blazor");
            builder.OpenComponent<SxIcon>(171);
            builder.AddComponentParameter(172, "Name", GetIconName(entry));
            builder.AddComponentParameter(173, "ColorKey", SxIconColorKey.From(entry.Route, entry.Title, "task-overview.stack-entry"));
            builder.CloseComponent();
            builder.AddMarkupContent(174, "\n                            ");
            builder.OpenElement(175, "div");
            builder.AddAttribute(176, "brinorex-blazor");
            builder.OpenElement(177, "strong");
            builder.AddAttribute(178, "brinorex-blazor");
            builder.AddContent(179, entry.Title);
            builder.CloseElement();
            builder.AddMarkupContent(180, "\n                                ");
            builder.OpenElement(181, "span");
            builder.AddAttribute(182, "brinorex-blazor");
            // The hint shows how many levels lie between the active entry and this one:
            // ActiveIndex 4 and entry Index 1 give 3.
            builder.AddContent(183, entry.IsActive
                ? L["TaskOverview.TopEntry"]
                : string.Format(L["TaskOverview.PopHint"], stackTask.ActiveIndex - entry.Index));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the alert dialog for the pending entry; its body receives the entry title and the
    /// same level difference as the stack hint.
    /// </summary>
    private void RenderConfirmation(RenderTreeBuilder builder, SxTaskOverviewTask stackTask, SxTaskOverviewEntry pendingEntry)
    {
        builder.OpenElement(184, "div");
        builder.AddAttribute(185, "class", "sx-task-overview-confirm");
        builder.AddAttribute(186, "role", "alertdialog");
        builder.AddAttribute(187, "aria-modal", "true");
        builder.AddAttribute(188, "aria-label", L["TaskOverview.ConfirmTitle"]);
        builder.AddAttribute(189, "brinorex-blazor");
        builder.OpenElement(190, "div");
        builder.AddAttribute(191, "class", "sx-task-overview-confirm__panel");
        builder.AddAttribute(192, "brinorex-blazor");
        builder.OpenElement(193, "h3");
        builder.AddAttribute(194, "brinorex-blazor");
        builder.AddContent(195, L["TaskOverview.ConfirmTitle"]);
        builder.CloseElement();
        builder.AddMarkupContent(196, "\n                    ");
        builder.OpenElement(197, "p");
        builder.AddAttribute(198, "brinorex-blazor");
        builder.AddContent(199, string.Format(L["TaskOverview.ConfirmBody"], pendingEntry.Title, stackTask.ActiveIndex - pendingEntry.Index));
        builder.CloseElement();
        builder.AddMarkupContent(200, "\n                    ");
        builder.OpenElement(201, "div");
        builder.AddAttribute(202, "class", "sx-task-overview-confirm__actions");
        builder.AddAttribute(203, "brinorex-blazor");
        builder.OpenComponent<SxButton>(204);
        builder.AddComponentParameter(205, "Appearance", ButtonAppearance.Outline);
        builder.AddComponentParameter(206, "Size", ControlSize.Small);
        // Cancel only clears _pendingSelection, which removes this dialog on the next render.
        builder.AddComponentParameter(207, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelPendingSelection));
        builder.AddAttribute(208, "ChildContent", (RenderFragment)(content => content.AddContent(209, L["TaskOverview.Cancel"])));
        builder.CloseComponent();
        builder.AddMarkupContent(210, "\n                        ");
        builder.OpenComponent<SxButton>(211);
        builder.AddComponentParameter(212, "Appearance", ButtonAppearance.Accent);
        builder.AddComponentParameter(213, "Size", ControlSize.Small);
        // Confirm hands the pending selection to the host through ConfirmPendingSelectionAsync.
        builder.AddComponentParameter(214, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmPendingSelectionAsync));
        builder.AddAttribute(215, "ChildContent", (RenderFragment)(content => content.AddContent(216, L["TaskOverview.Confirm"])));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Initializes captured-preview hydration.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs after every render: the import and the attach happen once because of ??=, while
        // refresh is sent each time with the same root. InvalidOperationException, which JS
        // interop throws when it cannot run yet (for example during prerendering), and
        // JSDisconnectedException are swallowed; since the fields stay null, a later render tries
        // again.
        try
        {
            _module ??= await JS.InvokeAsync<IJSObjectReference>(
                "import",
                "./_content/BrinoRex.Blazor/js/sx-task-overview.js");
            _previewHandle ??= await _module.InvokeAsync<IJSObjectReference>("attach", _root);
            await _module.InvokeVoidAsync("refresh", _root);
        }
        catch (InvalidOperationException)
        {
        }
        catch (JSDisconnectedException)
        {
        }
    }

    /// <summary>
    /// Clears any pending confirmation before asking the host to close the overview.
    /// </summary>
    private async Task CloseAsync()
    {
        _pendingSelection = null;
        await OnClose.InvokeAsync();
    }

    /// <summary>
    /// Opening a stack discards a confirmation that belonged to the previous stack.
    /// </summary>
    private void OpenStack(string tabId)
    {
        _pendingSelection = null;
        _selectedTaskId = tabId;
    }

    /// <summary>
    /// Returns a completed Task so it fits the button callback and can be awaited from
    /// HandleKeyDown.
    /// </summary>
    private Task CloseStack()
    {
        _pendingSelection = null;
        _selectedTaskId = null;
        return Task.CompletedTask;
    }

    /// <summary>
    /// No tab is changed here; the host receives the TabId and decides.
    /// </summary>
    private async Task ActivateTaskAsync(string tabId)
    {
        _pendingSelection = null;
        await OnActivateTask.InvokeAsync(tabId);
    }

    /// <summary>
    /// The active entry needs no confirmation because nothing would be popped; any other entry
    /// becomes the pending selection, which makes BuildRenderTree show the confirmation.
    /// </summary>
    private async Task SelectEntryAsync(string tabId, SxTaskOverviewEntry entry)
    {
        if (entry.IsActive)
        {
            await ActivateTaskAsync(tabId);
            return;
        }

        _pendingSelection = new SxTaskOverviewEntrySelection(tabId, entry.Index);
    }

    /// <summary>
    /// Clears the field before awaiting the host, so the dialog goes away whatever the host does
    /// and a repeated confirm returns early.
    /// </summary>
    private async Task ConfirmPendingSelectionAsync()
    {
        if (_pendingSelection is null)
        {
            return;
        }

        var selection = _pendingSelection;
        _pendingSelection = null;
        await OnPopToEntry.InvokeAsync(selection);
    }

    private Task CancelPendingSelection()
    {
        _pendingSelection = null;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Escape closes one layer per press: first the confirmation, then the stack panel, then the
    /// overview itself; other keys are ignored.
    /// </summary>
    private async Task HandleKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Escape")
        {
            if (_pendingSelection is not null)
            {
                _pendingSelection = null;
                return;
            }

            if (SelectedTask is not null)
            {
                await CloseStack();
                return;
            }

            await CloseAsync();
        }
    }

    /// <summary>
    /// Enter and Space activate a card as a click would; both " " and "Spacebar" are accepted as
    /// the Space key value.
    /// </summary>
    private async Task HandleTaskKeyDown(KeyboardEventArgs e, string tabId)
    {
        if (e.Key is "Enter" or " " or "Spacebar")
        {
            await ActivateTaskAsync(tabId);
        }
    }

    /// <summary>
    /// Uses the same keys as the cards but goes through SelectEntryAsync, so non-active entries
    /// still need confirmation.
    /// </summary>
    private async Task HandleEntryKeyDown(KeyboardEventArgs e, string tabId, SxTaskOverviewEntry entry)
    {
        if (e.Key is "Enter" or " " or "Spacebar")
        {
            await SelectEntryAsync(tabId, entry);
        }
    }

    /// <summary>
    /// Yields one layer per entry behind the top, up to three. StackCount 1 gives none; 3 gives
    /// (1,false),(2,false); 6 gives five hidden entries, so (1,false),(2,false),(3,true), where the
    /// third is the overflow layer.
    /// </summary>
    private static IEnumerable<(int Index, bool IsOverflow)> GetVisibleLayers(SxTaskOverviewTask task)
    {
        var hiddenDepth = Math.Max(0, task.StackCount - 1);
        var visibleDepth = Math.Min(hiddenDepth, MaxVisualStackLayers);
        for (var i = 1; i <= visibleDepth; i++)
        {
            yield return (i, hiddenDepth > MaxVisualStackLayers && i == visibleDepth);
        }
    }

    private string GetLayerClass(bool isOverflow)
        => isOverflow
            ? "sx-task-card__layer sx-task-card__layer--overflow"
            : "sx-task-card__layer";

    private string GetStackEntryClass(SxTaskOverviewEntry entry)
        => entry.IsActive
            ? "sx-task-stack-entry sx-task-stack-entry--active"
            : "sx-task-stack-entry";

    /// <summary>
    /// The localized format receives the task title as {0} and the stack count as {1}.
    /// </summary>
    private string FormatTaskAriaLabel(SxTaskOverviewTask task)
        => string.Format(L["TaskOverview.TaskAria"], task.Title, task.StackCount);

    private string FormatTaskMeta(SxTaskOverviewTask task)
        => task.StackCount > 1
            ? string.Format(L["TaskOverview.StackCount"], task.StackCount)
            : task.ActiveRoute;

    /// <summary>
    /// Entries without an icon name fall back to "file-lines".
    /// </summary>
    private static string GetIconName(SxTaskOverviewEntry entry)
        => string.IsNullOrWhiteSpace(entry.IconName) ? "file-lines" : entry.IconName!;

    /// <summary>
    /// Plain title and route placed inside every preview slot in the Blazor markup.
    /// </summary>
    private RenderFragment RenderPreviewFallback(SxTaskOverviewEntry entry)
        => builder =>
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "sx-task-preview-fallback");
            builder.OpenElement(2, "strong");
            builder.AddContent(3, entry.Title);
            builder.CloseElement();
            builder.OpenElement(4, "span");
            builder.AddContent(5, entry.Route);
            builder.CloseElement();
            builder.CloseElement();
        };

    /// <summary>
    /// Releases captured-preview observers.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Each release step has its own try, so a failing dispose on the handle still lets the
        // module be disposed; exceptions from either call are discarded.
        try
        {
            if (_previewHandle is not null)
            {
                await _previewHandle.InvokeVoidAsync("dispose");
            }
        }
        catch
        {
        }

        try
        {
            if (_module is not null)
            {
                await _module.DisposeAsync();
            }
        }
        catch
        {
        }
    }
}
