/*
 * Edits a JSON string either as an expandable tree of SxJsonNode objects or as raw text, two-way
 * bound to the parent through Value and ValueChanged. OnParametersSet parses each new Value into
 * _rootNode with SxJsonParser. Tree edits change nodes in place and then call OnTreeChanged, which
 * serializes the whole tree with an indent of 2 and sends it out. Raw edits are checked with
 * JsonDocument and sent out only when they parse. _lastValue holds the string last received or
 * sent, so a parent echoing it back does not rebuild the tree. SwitchMode converts between the two
 * views, and long strings are edited in a modal dialog.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Core;
using System.Globalization;
using System.Text.Json;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// The whole UI is built in code through RenderTreeBuilder. Members used here but not declared,
/// such as Id, IsDisabled, Title, Style, CombineClass and CombineStyle, come from SxComponentBase.
/// </summary>
public class SxJsonEditor : SxComponentBase
{
    /// <summary>
    /// Text and FormatText treat a result equal to the requested key as a missing translation and
    /// use their fallback string instead.
    /// </summary>
    [Inject]
    private IBrinoRexLocalizer L { get; set; } = default!;

    [Inject]
    private Microsoft.JSInterop.IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// The JSON text supplied by the parent. A null or whitespace value means there is no document,
    /// and the empty state or an empty textarea is shown.
    /// </summary>
    [Parameter]
    public string Value { get; set; } = "";

    /// <summary>
    /// Raised with the serialized tree after tree edits, with the raw text once it parses, or with
    /// "" when the document is cleared. Raw text that fails to parse is not sent.
    /// </summary>
    [Parameter]
    public EventCallback<string> ValueChanged { get; set; }

    /// <summary>
    /// Any CSS length. EditorStyle places it in the --sx-json-indent custom property, which
    /// RenderEditableNode multiplies by the node depth.
    /// </summary>
    [Parameter]
    public string IndentWidth { get; set; } = "1.5rem";

    /// <summary>
    /// Read only in OnParametersSet, when a changed Value turns out to be blank. It then picks Raw
    /// instead of Tree as the starting mode.
    /// </summary>
    [Parameter]
    public bool StartInRawModeWhenEmpty { get; set; }

    /// <summary>
    /// Every SxJsonNodeType value, in the order Enum.GetValues returns them. The list is built once
    /// and shared by every type select in every instance.
    /// </summary>
    private static readonly List<SxJsonNodeType> TypeOptions = Enum.GetValues<SxJsonNodeType>().ToList();

    private enum EditorMode
    {
        Tree,
        Raw
    }

    /// <summary>
    /// The current view. It changes only through SwitchMode, or through OnParametersSet when a
    /// blank Value arrives.
    /// </summary>
    private EditorMode _mode = EditorMode.Tree;
    /// <summary>
    /// The string last received from or sent to the parent. OnParametersSet reparses only when
    /// Value differs from it. Without this check, every echo of our own output would rebuild
    /// _rootNode and lose expansion and key-edit state.
    /// </summary>
    private string _lastValue = "";
    /// <summary>
    /// The textarea contents. This can be invalid JSON, which is kept until the user fixes it or
    /// the tree overwrites it.
    /// </summary>
    private string _rawText = "";
    /// <summary>
    /// Null means no document. A Null-typed root whose KeyEditBuffer is set carries a parse error
    /// message instead of a value.
    /// </summary>
    private SxJsonNode? _rootNode;
    /// <summary>
    /// The message shown under the raw textarea. It comes from JsonException in
    /// HandleRawTextChanged or from the parser's error node.
    /// </summary>
    private string? _rawValidationError;

    /// <summary>
    /// State for the full-text dialog. _modalEditingText buffers the edit, and _editingNode
    /// receives it only on Save.
    /// </summary>
    private bool _isEditingTextModalOpen;
    private string _modalEditingText = "";
    private SxJsonNode? _editingNode;

    /// <summary>
    /// Builds, in order, the header with the two mode buttons, the body (tree, empty state or raw
    /// textarea), and the full-text dialog. The dialog sits after the closing wrapper div.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", CombineClass("sx-json-editor", Disabled ? "sx-is-disabled" : null));
        builder.AddAttribute(3, "style", EditorStyle());
        builder.AddAttribute(4, "title", Title);
        builder.AddAttribute(5, "role", "group");
        builder.AddAttribute(6, "aria-label", Text("SxJsonEditor.Label", "JSON editor"));
        // The caller's extra attributes are added last. With Blazor attribute splatting the last
        // value wins, so they can override id, class, style, title and the ARIA attributes set
        // above.
        builder.AddMultipleAttributes(7, AdditionalAttributes);

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "sx-json-editor-header");
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "sx-json-editor-modes");

        builder.OpenComponent<SxButton>(15);
        // The active mode's button uses the Accent appearance and the other uses Stealth.
        // aria-pressed carries the same state for assistive technology.
        builder.AddComponentParameter(16, "Appearance", _mode == EditorMode.Tree ? ButtonAppearance.Accent : ButtonAppearance.Stealth);
        builder.AddComponentParameter(17, "Size", ControlSize.Small);
        // SwitchMode returns at once when the requested mode is already active. Clicking the
        // active button therefore changes nothing.
        builder.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchMode(EditorMode.Tree)));
        builder.AddComponentParameter(19, "AriaLabel", Text("SxJsonEditor.Mode.Tree", "Tree editor"));
        builder.AddComponentParameter(20, "aria-pressed", _mode == EditorMode.Tree);
        builder.AddComponentParameter(21, "Disabled", IsDisabled);
        builder.AddAttribute(22, "ChildContent",
            (RenderFragment)(b =>
            {
                b.OpenComponent<SxIcon>(23);
                b.AddComponentParameter(24, "Name", "sitemap");
                b.AddComponentParameter(25, "Size", IconSize.Size16);
                b.CloseComponent();
                b.AddMarkupContent(26, "\n                ");
                b.OpenElement(27, "span");
                b.AddContent(29, Text("SxJsonEditor.Mode.Tree", "Tree editor"));
                b.CloseElement();
            }));
        builder.CloseComponent();

        builder.AddMarkupContent(30, "\n            ");
        builder.OpenComponent<SxButton>(31);
        builder.AddComponentParameter(32, "Appearance", _mode == EditorMode.Raw ? ButtonAppearance.Accent : ButtonAppearance.Stealth);
        builder.AddComponentParameter(33, "Size", ControlSize.Small);
        builder.AddComponentParameter(34, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchMode(EditorMode.Raw)));
        builder.AddComponentParameter(35, "AriaLabel", Text("SxJsonEditor.Mode.Raw", "Raw JSON"));
        builder.AddComponentParameter(36, "aria-pressed", _mode == EditorMode.Raw);
        builder.AddComponentParameter(37, "Disabled", IsDisabled);
        builder.AddAttribute(38, "ChildContent",
            (RenderFragment)(b =>
            {
                b.OpenComponent<SxIcon>(39);
                b.AddComponentParameter(40, "Name", "code");
                b.AddComponentParameter(41, "Size", IconSize.Size16);
                b.CloseComponent();
                b.AddMarkupContent(42, "\n                ");
                b.OpenElement(43, "span");
                b.AddContent(45, Text("SxJsonEditor.Mode.Raw", "Raw JSON"));
                b.CloseElement();
            }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        // Tree mode has three cases: an unparseable document shown as an error banner, a real
        // tree, or no document at all with buttons to create one.
        if (_mode == EditorMode.Tree)
        {
            if (_rootNode != null)
            {
                // A Null root that has text in both StringValue and KeyEditBuffer is treated as a
                // failed parse. The tree is replaced by a banner, and KeyEditBuffer is shown as
                // the reason. Any other root, including a plain JSON null, is rendered as a tree.
                if (_rootNode.Type == SxJsonNodeType.Null &&
                    !string.IsNullOrEmpty(_rootNode.StringValue) &&
                    !string.IsNullOrEmpty(_rootNode.KeyEditBuffer))
                {
                    builder.OpenElement(46, "div");
                    builder.AddAttribute(47, "class", "sx-json-error-banner");
                    builder.AddAttribute(48, "role", "alert");
                    builder.OpenComponent<SxIcon>(50);
                    builder.AddComponentParameter(51, "Name", "circle-exclamation");
                    builder.AddComponentParameter(52, "Size", IconSize.Size16);
                    builder.AddComponentParameter(53, "Class", "sx-json-error-icon");
                    builder.CloseComponent();
                    builder.AddMarkupContent(54, "\n                    ");
                    builder.OpenElement(55, "span");
                    builder.AddAttribute(56, "class", "sx-json-error-text");
                    builder.AddContent(58, Text("SxJsonEditor.InvalidStructure", "The JSON structure cannot be edited as a tree. Fix it in Raw JSON mode."));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(59, "\n                ");
                    builder.OpenElement(60, "div");
                    builder.AddAttribute(61, "class", "sx-json-error-msg");
                    builder.AddContent(63, FormatText("SxJsonEditor.ErrorReason", "Error: {0}", _rootNode.KeyEditBuffer));
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(64, "div");
                    builder.AddAttribute(65, "class", "sx-json-editor-tree");
                    // The root is rendered with no parent. It therefore shows no key, and deleting
                    // it clears the whole document through DeleteNode.
                    builder.AddContent(67, RenderEditableNode(_rootNode, null, 0));
                    builder.CloseElement();
                }
            }
            else
            {
                // Shown when _rootNode is null. Each button creates an empty root container and
                // immediately sends "{}" or "[]" style output through OnTreeChanged.
                builder.OpenElement(68, "div");
                builder.AddAttribute(69, "class", "sx-json-editor-empty");
                builder.OpenComponent<SxButton>(71);
                builder.AddComponentParameter(72, "Appearance", ButtonAppearance.Accent);
                builder.AddComponentParameter(73, "Size", ControlSize.Small);
                builder.AddComponentParameter(74, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, InitializeEmptyObject));
                builder.AddComponentParameter(75, "Disabled", IsDisabled);
                builder.AddComponentParameter(76, "AriaLabel", Text("SxJsonEditor.InitializeObject", "New JSON object"));
                builder.AddComponentParameter(77, "Title", Text("SxJsonEditor.InitializeObject", "New JSON object"));
                builder.AddAttribute(78, "ChildContent",
                    (RenderFragment)(b =>
                    {
                        b.OpenComponent<SxIcon>(79);
                        b.AddComponentParameter(80, "Name", "code");
                        b.AddComponentParameter(81, "Size", IconSize.Size16);
                        b.CloseComponent();
                    }));
                builder.CloseComponent();
                builder.AddMarkupContent(82, "\n                ");
                builder.OpenComponent<SxButton>(83);
                builder.AddComponentParameter(84, "Appearance", ButtonAppearance.Neutral);
                builder.AddComponentParameter(85, "Size", ControlSize.Small);
                builder.AddComponentParameter(86, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, InitializeEmptyArray));
                builder.AddComponentParameter(87, "Disabled", IsDisabled);
                builder.AddComponentParameter(88, "AriaLabel", Text("SxJsonEditor.InitializeArray", "New JSON array"));
                builder.AddComponentParameter(89, "Title", Text("SxJsonEditor.InitializeArray", "New JSON array"));
                builder.AddAttribute(90, "ChildContent",
                    (RenderFragment)(b =>
                    {
                        b.OpenComponent<SxIcon>(91);
                        b.AddComponentParameter(92, "Name", "list");
                        b.AddComponentParameter(93, "Size", IconSize.Size16);
                        b.CloseComponent();
                    }));
                builder.CloseComponent();
                builder.CloseElement();
            }
        }
        else
        {
            // Raw mode edits _rawText directly, and every change goes through HandleRawTextChanged
            // for validation.
            builder.OpenElement(94, "div");
            builder.AddAttribute(95, "class", "sx-json-editor-raw");
            builder.OpenComponent<SxTextArea>(97);
            builder.AddComponentParameter(98, "Value", _rawText);
            builder.AddComponentParameter(99, "ValueChanged", EventCallback.Factory.Create<string>(this, HandleRawTextChanged));
            builder.AddComponentParameter(100, "Immediate", true);
            builder.AddComponentParameter(101, "Placeholder", Text("SxJsonEditor.RawPlaceholder", "Enter valid JSON..."));
            builder.AddComponentParameter(102, "AriaLabel", Text("SxJsonEditor.RawAria", "Raw JSON"));
            builder.AddComponentParameter(103, "Rows", (int?)15);
            builder.AddComponentParameter(104, "Class", "sx-json-raw-textarea");
            builder.AddComponentParameter(105, "Disabled", IsDisabled);
            builder.CloseComponent();

            // Shows either the stored error message or a "valid" status. An empty textarea has no
            // error, so it shows the valid status.
            if (!string.IsNullOrEmpty(_rawValidationError))
            {
                builder.OpenElement(106, "div");
                builder.AddAttribute(107, "class", "sx-json-validation-error");
                builder.AddAttribute(108, "role", "alert");
                builder.OpenComponent<SxIcon>(110);
                builder.AddComponentParameter(111, "Name", "circle-exclamation");
                builder.AddComponentParameter(112, "Size", IconSize.Size16);
                builder.CloseComponent();
                builder.AddMarkupContent(113, "\n                    ");
                builder.OpenElement(114, "span");
                builder.AddContent(116, _rawValidationError);
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(117, "div");
                builder.AddAttribute(118, "class", "sx-json-validation-success");
                builder.AddAttribute(119, "role", "status");
                builder.OpenComponent<SxIcon>(121);
                builder.AddComponentParameter(122, "Name", "circle-check");
                builder.AddComponentParameter(123, "Size", IconSize.Size16);
                builder.CloseComponent();
                builder.AddMarkupContent(124, "\n                    ");
                builder.OpenElement(125, "span");
                builder.AddContent(127, Text("SxJsonEditor.Valid", "JSON is valid."));
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();

        // The dialog is open only while a large string is being edited. Closing it any way other
        // than Save reports Visible false, which runs CancelModalEdit and discards the buffered
        // text.
        if (_isEditingTextModalOpen)
        {
            builder.OpenComponent<SxDialog>(128);
            builder.AddComponentParameter(129, "Visible", true);
            builder.AddComponentParameter(130, "VisibleChanged", EventCallback.Factory.Create<bool>(this, visible =>
            {
                if (!visible)
                {
                    CancelModalEdit();
                }
            }));
            builder.AddComponentParameter(131, "Title", Text("SxJsonEditor.EditFullTitle", "Edit full text"));
            builder.AddComponentParameter(132, "Width", "37.5rem");
            builder.AddAttribute(133, "ChildContent",
                (RenderFragment)(b =>
                {
                    b.OpenElement(134, "div");
                    b.AddAttribute(135, "class", "sx-json-editor-modal-content");
                    b.OpenComponent<SxTextArea>(137);
                    b.AddComponentParameter(138, "Value", _modalEditingText);
                    // Typing only updates the buffer. The node and the bound Value stay unchanged
                    // until SaveModalEdit runs.
                    b.AddComponentParameter(139, "ValueChanged", EventCallback.Factory.Create<string>(this, v =>
                    {
                        _modalEditingText = v;
                    }));
                    b.AddComponentParameter(140, "AriaLabel", Text("SxJsonEditor.EditFullAria", "Full JSON string value"));
                    b.AddComponentParameter(141, "Rows", (int?)12);
                    b.AddComponentParameter(142, "Style", "width: 100%; font-family: var(--sx-type-code-font-family);");
                    b.CloseComponent();
                    b.AddMarkupContent(143, "\n            ");
                    b.OpenElement(144, "div");
                    b.AddAttribute(145, "class", "sx-json-editor-modal-actions");
                    b.OpenComponent<SxButton>(147);
                    b.AddComponentParameter(148, "Appearance", ButtonAppearance.Neutral);
                    b.AddComponentParameter(149, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelModalEdit));
                    b.AddAttribute(150, "ChildContent",
                        (RenderFragment)(b2 =>
                        {
                            b2.AddContent(151, Text("SxJsonEditor.Cancel", "Cancel"));
                        }));
                    b.CloseComponent();
                    b.AddMarkupContent(152, "\n                ");
                    b.OpenComponent<SxButton>(153);
                    b.AddComponentParameter(154, "Appearance", ButtonAppearance.Accent);
                    b.AddComponentParameter(155, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveModalEdit));
                    b.AddAttribute(156, "ChildContent",
                        (RenderFragment)(b2 =>
                        {
                            b2.AddContent(157, Text("SxJsonEditor.Save", "Save"));
                        }));
                    b.CloseComponent();
                    b.CloseElement();
                    b.CloseElement();
                }));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Syncs internal state from Value. The work runs only when the parent passes a string
    /// different from the last one seen or sent.
    /// </summary>
    protected override void OnParametersSet()
    {
        base.OnParametersSet();

        if (Value != _lastValue)
        {
            _lastValue = Value;
            // The raw view always mirrors an incoming Value exactly as given, even when it fails
            // to parse. The user can then correct it in Raw mode.
            _rawText = Value;
            if (string.IsNullOrWhiteSpace(Value))
            {
                _rootNode = null;
                _rawValidationError = null;
                // A blank document clears the tree and any error. The mode is also reset, which is
                // the only place StartInRawModeWhenEmpty is read.
                _mode = StartInRawModeWhenEmpty ? EditorMode.Raw : EditorMode.Tree;
            }
            else
            {
                // A parse failure still yields a node, which is a Null-typed root with the message
                // in KeyEditBuffer. That message is copied to _rawValidationError so Raw mode
                // shows it too.
                _rootNode = SxJsonParser.Parse(Value);
                if (_rootNode.Type == SxJsonNodeType.Null &&
                    !string.IsNullOrEmpty(_rootNode.KeyEditBuffer))
                {
                    _rawValidationError = _rootNode.KeyEditBuffer;
                }
                else
                {
                    _rawValidationError = null;
                }
            }
        }
    }

    /// <summary>
    /// For example, IndentWidth "2rem" becomes "--sx-json-indent: 2rem", combined with any Style
    /// passed by the caller.
    /// </summary>
    private string EditorStyle()
    {
        return CombineStyle(
            "--sx-json-indent: " + IndentWidth,
            Style);
    }

    /// <summary>
    /// Converts the current content into the target view before switching, so each view shows the
    /// latest state of the other.
    /// </summary>
    private async Task SwitchMode(EditorMode mode)
    {
        if (_mode == mode)
        {
            return;
        }

        if (mode == EditorMode.Tree)
        {
            // Entering Tree mode always reparses _rawText, even if it has not changed. Expansion
            // and key-edit flags are rebuilt by the parser rather than carried over. A parse
            // failure becomes the error root that triggers the banner.
            var node = SxJsonParser.Parse(_rawText);
            if (node.Type == SxJsonNodeType.Null &&
                !string.IsNullOrEmpty(node.KeyEditBuffer))
            {
                _rootNode = node;
                _rawValidationError = node.KeyEditBuffer;
            }
            else
            {
                _rootNode = node;
                _rawValidationError = null;
            }
        }
        else
        {
            // Entering Raw mode with a valid tree regenerates the text with an indent of 2. With
            // an error root, _rawText is left as the user's broken text. With no root, the
            // textarea is emptied.
            if (_rootNode != null &&
                !(_rootNode.Type == SxJsonNodeType.Null && !string.IsNullOrEmpty(_rootNode.KeyEditBuffer)))
            {
                _rawText = SxJsonSerializer.Serialize(_rootNode, 2);
                _rawValidationError = null;
            }
            else if (_rootNode == null)
            {
                _rawText = "";
            }
        }

        _mode = mode;
        // No real asynchronous work happens here, so the task always completes synchronously.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Validates raw input on each change without touching _rootNode. The tree is rebuilt from
    /// _rawText only when switching back to Tree mode.
    /// </summary>
    private async Task HandleRawTextChanged(string newValue)
    {
        _rawText = newValue;

        // Clearing the textarea clears the document. Setting _lastValue to "" first means the
        // parent's echo of "" is ignored by OnParametersSet.
        if (string.IsNullOrWhiteSpace(newValue))
        {
            _rootNode = null;
            _rawValidationError = null;
            _lastValue = "";
            await ValueChanged.InvokeAsync("");
            return;
        }

        try
        {
            // JsonDocument is used only as a validity check and is disposed right away. The text
            // the user typed, not a reformatted version, is what gets sent.
            using var document = JsonDocument.Parse(newValue);
            _rawValidationError = null;
            // Recording the sent text before raising the event keeps OnParametersSet from
            // overwriting _rawText when the parent passes it back.
            _lastValue = newValue;
            await ValueChanged.InvokeAsync(newValue);
        }
        catch (JsonException ex)
        {
            // Invalid text is kept in the textarea with the exception message shown. _lastValue
            // and the parent's Value keep the last valid text.
            _rawValidationError = ex.Message;
        }
    }

    /// <summary>
    /// Creates a new, childless Object root that serializes to an empty object and is sent at once.
    /// </summary>
    private async Task InitializeEmptyObject()
    {
        _rootNode = new SxJsonNode { Type = SxJsonNodeType.Object };
        await OnTreeChanged();
    }

    /// <summary>
    /// Creates a new, childless Array root, which is sent as an empty array in the same way.
    /// </summary>
    private async Task InitializeEmptyArray()
    {
        _rootNode = new SxJsonNode { Type = SxJsonNodeType.Array };
        await OnTreeChanged();
    }

    /// <summary>
    /// The single path by which tree edits reach the parent. It re-serializes the whole tree with
    /// an indent of 2 and updates _lastValue, _rawText and Value together.
    /// </summary>
    private async Task OnTreeChanged()
    {
        if (_rootNode == null)
        {
            return;
        }

        try
        {
            var json = SxJsonSerializer.Serialize(_rootNode, 2);
            _lastValue = json;
            _rawText = json;
            // Assigning Value as well keeps the parameter equal to _lastValue. Any following
            // OnParametersSet check then sees no change unless the parent sends something
            // different.
            Value = json;
            await ValueChanged.InvokeAsync(json);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Expansion is view state only and is not part of the JSON, so nothing is serialized or sent.
    /// </summary>
    private void ToggleNode(SxJsonNode node)
    {
        if (IsDisabled)
        {
            return;
        }

        node.IsExpanded = !node.IsExpanded;
    }

    /// <summary>
    /// Seeds the edit buffer with the current key and clears any earlier error. The key itself
    /// changes only when SaveKeyEdit succeeds.
    /// </summary>
    private void StartKeyEdit(SxJsonNode node)
    {
        if (IsDisabled)
        {
            return;
        }

        node.IsEditingKey = true;
        node.KeyEditBuffer = node.Key;
        node.ErrorMessage = null;
    }

    /// <summary>
    /// Validates the trimmed buffer. If the key is empty or clashes with a sibling, the error is
    /// shown and the node stays in edit mode. For example, a buffer of "  id " is saved as "id".
    /// </summary>
    private async Task SaveKeyEdit(SxJsonNode node, SxJsonNode? parent)
    {
        var newKey = node.KeyEditBuffer.Trim();
        if (string.IsNullOrEmpty(newKey))
        {
            node.ErrorMessage = Text("SxJsonEditor.KeyRequired", "Key is required.");
            return;
        }

        // The node is excluded from its own check, so saving an unchanged key passes. The
        // comparison is ordinal, so "Name" and "name" count as different keys.
        if (parent != null && parent.Children.Any(c => c != node && c.Key.Equals(newKey, StringComparison.Ordinal)))
        {
            node.ErrorMessage = Text("SxJsonEditor.KeyDuplicate", "Keys at the same level must be unique.");
            return;
        }

        node.Key = newKey;
        node.IsEditingKey = false;
        node.ErrorMessage = null;
        await OnTreeChanged();
    }

    /// <summary>
    /// Only leaves edit mode. The buffer keeps its text, but the next StartKeyEdit overwrites it
    /// with the saved key.
    /// </summary>
    private void CancelKeyEdit(SxJsonNode node)
    {
        node.IsEditingKey = false;
        node.ErrorMessage = null;
    }

    /// <summary>
    /// Each scalar setter writes the new value and then re-serializes and sends the whole document.
    /// </summary>
    private async Task UpdateStringValue(SxJsonNode node, string value)
    {
        node.StringValue = value;
        await OnTreeChanged();
    }

    private async Task UpdateNumberValue(SxJsonNode node, double value)
    {
        node.NumberValue = value;
        await OnTreeChanged();
    }

    private async Task UpdateBooleanValue(SxJsonNode node, bool value)
    {
        node.BooleanValue = value;
        await OnTreeChanged();
    }

    /// <summary>
    /// Resets every value slot before setting the new type's default. For example, an Object with
    /// three children changed to String loses the children and becomes an empty string. A change to
    /// Null leaves all slots empty.
    /// </summary>
    private async Task ChangeNodeType(SxJsonNode node, SxJsonNodeType newType)
    {
        if (node.Type == newType)
        {
            return;
        }

        node.Type = newType;
        node.Children.Clear();
        node.StringValue = null;
        node.NumberValue = null;
        node.BooleanValue = null;

        switch (newType)
        {
            case SxJsonNodeType.String:
                node.StringValue = "";
                break;
            case SxJsonNodeType.Number:
                node.NumberValue = 0;
                break;
            case SxJsonNodeType.Boolean:
                node.BooleanValue = false;
                break;
            case SxJsonNodeType.Object:
            case SxJsonNodeType.Array:
                break;
        }

        await OnTreeChanged();
    }

    /// <summary>
    /// Appends an empty-string child to an Object or Array and expands the parent so it is visible.
    /// For any other type no child is added, but OnTreeChanged still runs.
    /// </summary>
    private async Task AddChild(SxJsonNode parent)
    {
        if (IsDisabled)
        {
            return;
        }

        if (parent.Type == SxJsonNodeType.Object)
        {
            var baseName = "newKey";
            var newKey = baseName;
            var count = 1;
            // Picks the first free key in the sequence "newKey", "newKey_1", "newKey_2" and so on.
            // If "newKey" and "newKey_1" already exist, the loop tries "newKey_1", then settles on
            // "newKey_2".
            while (parent.Children.Any(c => c.Key == newKey))
            {
                newKey = $"{baseName}_{count++}";
            }

            // The new member opens in key-edit mode with the buffer seeded. Pressing Enter or
            // leaving the field without typing keeps the generated key.
            var newChild = new SxJsonNode
            {
                Key = newKey,
                Type = SxJsonNodeType.String,
                StringValue = "",
                IsEditingKey = true,
                KeyEditBuffer = newKey
            };
            parent.Children.Add(newChild);
            parent.IsExpanded = true;
        }
        else if (parent.Type == SxJsonNodeType.Array)
        {
            // Array children use their position as their display key. With three existing items,
            // the new one is labelled "[3]".
            var newChild = new SxJsonNode
            {
                Key = $"[{parent.Children.Count}]",
                Type = SxJsonNodeType.String,
                StringValue = ""
            };
            parent.Children.Add(newChild);
            parent.IsExpanded = true;
        }

        await OnTreeChanged();
    }

    /// <summary>
    /// Removing the root clears the whole document and sends "". Any other node is removed from its
    /// parent and the result is re-serialized.
    /// </summary>
    private async Task DeleteNode(SxJsonNode node, SxJsonNode? parent)
    {
        if (IsDisabled)
        {
            return;
        }

        if (parent == null)
        {
            // _rawText and _lastValue are cleared along with the root, so the raw view is empty
            // and the parent's echo of "" does not trigger a reparse.
            _rootNode = null;
            _rawText = "";
            _lastValue = "";
            await ValueChanged.InvokeAsync("");
            return;
        }

        // Removal is by reference, so only this node instance is removed, even if a sibling has
        // the same key.
        parent.Children.Remove(node);

        if (parent.Type == SxJsonNodeType.Array)
        {
            // After removing "[1]" from three items, the remaining items are relabelled "[0]" and
            // "[1]".
            UpdateArrayIndices(parent);
        }

        await OnTreeChanged();
    }

    /// <summary>
    /// Works only for children of an Array, since object member order is not offered for editing.
    /// An index of 0, or -1 when the node is not found, leaves the order unchanged.
    /// </summary>
    private async Task MoveNodeUp(SxJsonNode node, SxJsonNode? parent)
    {
        if (IsDisabled || parent == null || parent.Type != SxJsonNodeType.Array)
        {
            return;
        }

        var index = parent.Children.IndexOf(node);
        if (index <= 0)
        {
            return;
        }

        parent.Children.RemoveAt(index);
        parent.Children.Insert(index - 1, node);
        UpdateArrayIndices(parent);
        await OnTreeChanged();
    }

    /// <summary>
    /// For three items the last index is 2, which equals Count - 1, so the last item cannot move
    /// further down. A node that is not found gives -1 and is also ignored.
    /// </summary>
    private async Task MoveNodeDown(SxJsonNode node, SxJsonNode? parent)
    {
        if (IsDisabled || parent == null || parent.Type != SxJsonNodeType.Array)
        {
            return;
        }

        var index = parent.Children.IndexOf(node);
        if (index < 0 || index >= parent.Children.Count - 1)
        {
            return;
        }

        parent.Children.RemoveAt(index);
        parent.Children.Insert(index + 1, node);
        UpdateArrayIndices(parent);
        await OnTreeChanged();
    }

    /// <summary>
    /// Rewrites every child's display key to match its current position. Keys of array items are
    /// labels only and must follow the order after any removal or move.
    /// </summary>
    private void UpdateArrayIndices(SxJsonNode arrayNode)
    {
        for (var i = 0; i < arrayNode.Children.Count; i++)
        {
            arrayNode.Children[i].Key = $"[{i}]";
        }
    }

    /// <summary>
    /// Feeds the date picker. It returns null when StringValue does not parse as a date, which
    /// leaves the picker empty.
    /// </summary>
    private DateTime? GetDateValue(SxJsonNode node)
    {
        if (node.DateValue.HasValue)
        {
            return node.DateValue;
        }

        // The string is parsed with invariant rules, as it is written, and a success is cached in
        // DateValue. Later calls then return the cache even if StringValue changes through other paths.
        if (DateTime.TryParse(node.StringValue, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
        {
            node.DateValue = parsed;
            return parsed;
        }

        return null;
    }

    /// <summary>
    /// Stores the picked date in the cache and writes StringValue as UTC ISO-8601 text with
    /// milliseconds and a trailing Z. ToUniversalTime treats a value of unspecified kind as local
    /// time. Clearing the picker leaves an empty string.
    /// </summary>
    private async Task UpdateDateValue(SxJsonNode node, DateTime? value)
    {
        if (value.HasValue)
        {
            node.DateValue = value.Value;
            node.StringValue = value.Value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        }
        else
        {
            node.DateValue = null;
            node.StringValue = "";
        }
        await OnTreeChanged();
    }

    /// <summary>
    /// Sizes the key input in ch units with a minimum of 5 plus 2 spare. For example, "id" gives
    /// 7ch and "username" gives 10ch.
    /// </summary>
    private int CalculateKeyInputWidth(SxJsonNode node)
    {
        var length = (node.KeyEditBuffer ?? "").Length;
        return Math.Max(5, length) + 2;
    }

    /// <summary>
    /// Uses the same sizing rule for inline string values. An empty string gives 7ch and a
    /// 12-character value gives 14ch.
    /// </summary>
    private int CalculateValueInputWidth(SxJsonNode node)
    {
        var length = (node.StringValue ?? "").Length;
        return Math.Max(5, length) + 2;
    }

    /// <summary>
    /// Supplies the name used in ARIA labels. Children use their key or "[n]" index, and the root
    /// uses the localized word for root.
    /// </summary>
    private string NodeLabel(SxJsonNode node, SxJsonNode? parent)
    {
        if (parent != null)
        {
            return node.Key;
        }

        return Text("SxJsonEditor.RootNode", "root");
    }

    /// <summary>
    /// Produces the bracket text beside a container. An empty object gives "{}", an expanded one
    /// gives just "{", and a collapsed one with three members gives "{ ... 3 items }" with the
    /// fallback text.
    /// </summary>
    private string CollectionToken(SxJsonNode node, bool isObject)
    {
        var token = isObject ? "{" : "[";
        var closeToken = isObject ? "}" : "]";

        if (node.Children.Count == 0)
        {
            return $"{token}{closeToken}";
        }

        if (node.IsExpanded)
        {
            return token;
        }

        var countText = FormatText("SxJsonEditor.CollapsedItems", "{0} items", node.Children.Count);
        return $"{token} ... {countText} {closeToken}";
    }

    /// <summary>
    /// Looks up a localized string. A result equal to the key is treated as untranslated, and the
    /// fallback is used.
    /// </summary>
    private string Text(string key, string fallback)
    {
        var value = L[key];
        return string.Equals(value, key, StringComparison.Ordinal)
            ? fallback
            : value;
    }

    /// <summary>
    /// The same lookup with arguments. On fallback, the arguments are formatted with the current
    /// culture, so "{0} items" with 3 gives "3 items".
    /// </summary>
    private string FormatText(string key, string fallback, params object?[] args)
    {
        var value = L[key, args];
        return string.Equals(value, key, StringComparison.Ordinal)
            ? string.Format(CultureInfo.CurrentCulture, fallback, args)
            : value;
    }

    /// <summary>
    /// Strings longer than 100 characters or containing a line break are edited through the dialog
    /// instead of an inline input.
    /// </summary>
    private bool IsLargeText(SxJsonNode node)
    {
        return node.Type == SxJsonNodeType.String && !string.IsNullOrEmpty(node.StringValue) &&
               (node.StringValue.Length > 100 || node.StringValue.Contains('\n'));
    }

    /// <summary>
    /// Builds the inline preview for large strings. A single line of 150 characters shows its first
    /// 100 followed by "...". The text "abc\ndef" shows "abc...". Short single-line text is
    /// returned unchanged.
    /// </summary>
    private string GetTruncatedText(SxJsonNode node)
    {
        if (string.IsNullOrEmpty(node.StringValue))
        {
            return "";
        }

        var firstLine = node.StringValue.Split('\n')[0];
        if (firstLine.Length > 100)
        {
            return firstLine.Substring(0, 100) + "...";
        }

        if (node.StringValue.Contains('\n'))
        {
            return firstLine + "...";
        }

        return node.StringValue;
    }

    /// <summary>
    /// Opens the dialog with a copy of the node's text. The node stays unchanged until Save.
    /// </summary>
    private void EditFullText(SxJsonNode node)
    {
        if (IsDisabled)
        {
            return;
        }

        _editingNode = node;
        _modalEditingText = node.StringValue ?? "";
        _isEditingTextModalOpen = true;
    }

    /// <summary>
    /// Writes the buffered text to the node, closes the dialog and sends the new document. It does
    /// nothing if no node is being edited.
    /// </summary>
    private async Task SaveModalEdit()
    {
        if (_editingNode != null)
        {
            _editingNode.StringValue = _modalEditingText;
            _isEditingTextModalOpen = false;
            _editingNode = null;
            await OnTreeChanged();
        }
    }

    /// <summary>
    /// Closes the dialog without touching the node. The buffered text is reloaded from the node the
    /// next time the dialog opens.
    /// </summary>
    private void CancelModalEdit()
    {
        _isEditingTextModalOpen = false;
        _editingNode = null;
    }

    /// <summary>
    /// Returns a fragment that renders one node row and, when expanded, its children recursively.
    /// Each handler captures this node and its parent, so edits change that exact instance.
    /// </summary>
    private RenderFragment RenderEditableNode(SxJsonNode node, SxJsonNode? parent, int depth)
    {
        return builder =>
        {
            // Only a node with children gets a toggle button. Empty containers show a spacer of
            // the same width so the rows stay aligned.
            var hasChildren = node.Children.Count > 0;
            var nodeClass = CombineClass(
                "sx-json-node",
                "sx-json-node--" + node.Type.ToString().ToLower(),
                node.IsExpanded ? "sx-is-expanded" : "sx-is-collapsed");

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", nodeClass);
            // The left margin is depth times the --sx-json-indent variable, with 1.5rem used when
            // the variable is unset.
            builder.AddAttribute(2, "style", "margin-left: calc(" + depth.ToString() + " * var(--sx-json-indent, 1.5rem));");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "sx-json-node-row sx-json-editor-row");

            if (hasChildren)
            {
                builder.OpenElement(5, "button");
                builder.AddAttribute(6, "type", "button");
                builder.AddAttribute(7, "class", "sx-json-toggle " + (node.IsExpanded ? "sx-is-expanded" : ""));
                builder.AddAttribute(8, "aria-expanded", node.IsExpanded ? "true" : "false");
                builder.AddAttribute(9, "aria-label", FormatText("SxJsonEditor.ToggleNode", "Toggle {0}", NodeLabel(node, parent)));
                builder.AddAttribute(10, "disabled", IsDisabled);
                builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleNode(node)));
                builder.OpenComponent<SxIcon>(12);
                builder.AddComponentParameter(13, "Name", "caret-down");
                builder.AddComponentParameter(14, "Size", IconSize.Size12);
                builder.AddComponentParameter(15, "Class", "sx-json-toggle-icon");
                builder.CloseComponent();
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(16, "<span class=\"sx-json-toggle-spacer\"></span>");
            }

            // Keys are editable only for members of an Object. Array items show their read-only
            // "[n]" label, and the root shows no key.
            if (parent != null && parent.Type == SxJsonNodeType.Object)
            {
                if (node.IsEditingKey)
                {
                    builder.OpenElement(17, "div");
                    builder.AddAttribute(18, "class", "sx-json-key-input-container");
                    builder.OpenElement(19, "input");
                    builder.AddAttribute(20, "class", "sx-json-key-input");
                    builder.AddAttribute(21, "value", node.KeyEditBuffer);
                    builder.AddAttribute(22, "aria-label", FormatText("SxJsonEditor.KeyInput", "JSON key {0}", node.Key));
                    builder.AddAttribute(23, "aria-invalid", !string.IsNullOrEmpty(node.ErrorMessage));
                    // Each keystroke updates only the buffer, which also resizes the input. The
                    // tree is not serialized until the key is saved.
                    builder.AddAttribute(24, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
                    {
                        node.KeyEditBuffer = e.Value?.ToString() ?? "";
                        StateHasChanged();
                    }));
                    // Leaving the field tries to save. If validation fails, the input stays open
                    // with the error beside it.
                    builder.AddAttribute(25, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, async () =>
                    {
                        await SaveKeyEdit(node, parent);
                    }));
                    // Enter saves and Escape cancels. Other keys pass through to normal typing.
                    builder.AddAttribute(26, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, async e =>
                    {
                        if (e.Key == "Enter")
                        {
                            await SaveKeyEdit(node, parent);
                        }
                        else if (e.Key == "Escape")
                        {
                            CancelKeyEdit(node);
                        }
                    }));
                    builder.AddAttribute(27, "style", "width: " + CalculateKeyInputWidth(node).ToString() + "ch;");
                    builder.CloseElement();
                    if (!string.IsNullOrEmpty(node.ErrorMessage))
                    {
                        builder.OpenElement(28, "span");
                        builder.AddAttribute(29, "class", "sx-json-row-error");
                        builder.AddAttribute(30, "role", "alert");
                        builder.AddContent(31, node.ErrorMessage);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(32, "button");
                    builder.AddAttribute(33, "type", "button");
                    builder.AddAttribute(34, "class", "sx-json-key sx-json-editor-key");
                    builder.AddAttribute(35, "aria-label", FormatText("SxJsonEditor.EditKey", "Edit key {0}", node.Key));
                    builder.AddAttribute(36, "disabled", IsDisabled);
                    builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartKeyEdit(node)));
                    builder.AddMarkupContent(38, "<span class=\"sx-json-key-quotes\">\"</span>");
                    builder.AddContent(39, node.Key);
                    builder.AddMarkupContent(40, "<span class=\"sx-json-key-quotes\">\"</span>");
                    builder.AddMarkupContent(41, "<span class=\"sx-json-separator\">: </span>");
                    builder.CloseElement();
                }
            }
            else if (parent != null && parent.Type == SxJsonNodeType.Array)
            {
                builder.OpenElement(42, "span");
                builder.AddAttribute(43, "class", "sx-json-index");
                builder.AddContent(44, node.Key);
                builder.AddMarkupContent(45, "<span class=\"sx-json-separator\">: </span>");
                builder.CloseElement();
            }

            switch (node.Type)
            {
                case SxJsonNodeType.Object:
                    builder.OpenElement(46, "button");
                    builder.AddAttribute(47, "type", "button");
                    builder.AddAttribute(48, "class", "sx-json-bracket");
                    // A null attribute value is omitted by Blazor, so empty containers carry no
                    // aria-expanded attribute.
                    builder.AddAttribute(49, "aria-expanded", hasChildren ? (node.IsExpanded ? "true" : "false") : null);
                    builder.AddAttribute(50, "aria-label", FormatText("SxJsonEditor.ToggleNode", "Toggle {0}", NodeLabel(node, parent)));
                    builder.AddAttribute(51, "disabled", IsDisabled);
                    builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleNode(node)));
                    builder.AddContent(53, CollectionToken(node, true));
                    builder.CloseElement();
                    break;

                case SxJsonNodeType.Array:
                    builder.OpenElement(54, "button");
                    builder.AddAttribute(55, "type", "button");
                    builder.AddAttribute(56, "class", "sx-json-bracket");
                    builder.AddAttribute(57, "aria-expanded", hasChildren ? (node.IsExpanded ? "true" : "false") : null);
                    builder.AddAttribute(58, "aria-label", FormatText("SxJsonEditor.ToggleNode", "Toggle {0}", NodeLabel(node, parent)));
                    builder.AddAttribute(59, "disabled", IsDisabled);
                    builder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleNode(node)));
                    builder.AddContent(61, CollectionToken(node, false));
                    builder.CloseElement();
                    break;

                case SxJsonNodeType.String:
                    // Strings that the node flags as dates are edited with a date picker instead
                    // of a text input. The flags themselves are set outside this component.
                    if (node.IsMongoDate || node.IsDateTimeString)
                    {
                        builder.OpenElement(62, "div");
                        builder.AddAttribute(63, "class", "sx-json-editor-datepicker-wrapper");
                        builder.OpenComponent<SxDatePicker>(64);
                        builder.AddComponentParameter(65, "Value", GetDateValue(node));
                        builder.AddComponentParameter(66, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, v => UpdateDateValue(node, v)));
                        builder.AddComponentParameter(67, "AriaLabel", FormatText("SxJsonEditor.ValueInput", "Value for {0}", NodeLabel(node, parent)));
                        builder.AddComponentParameter(68, "Disabled", IsDisabled);
                        builder.CloseComponent();
                        builder.CloseElement();
                    }
                    else if (IsLargeText(node))
                    {
                        builder.OpenElement(69, "div");
                        builder.AddAttribute(70, "class", "sx-json-value-input-wrapper");
                        builder.AddMarkupContent(71, "<span class=\"sx-json-string-quote\">\"</span>\n                                ");
                        builder.OpenElement(72, "span");
                        builder.AddAttribute(73, "class", "sx-json-truncated-preview");
                        builder.AddAttribute(74, "title", node.StringValue);
                        builder.AddContent(75, GetTruncatedText(node));
                        builder.CloseElement();
                        builder.AddMarkupContent(76, "\n                                ");
                        builder.OpenComponent<SxButton>(77);
                        builder.AddComponentParameter(78, "Appearance", ButtonAppearance.Stealth);
                        builder.AddComponentParameter(79, "Size", ControlSize.Small);
                        builder.AddComponentParameter(80, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditFullText(node)));
                        builder.AddComponentParameter(81, "Class", "sx-json-edit-large-btn");
                        builder.AddComponentParameter(82, "AriaLabel", FormatText("SxJsonEditor.EditFullValue", "Edit full value for {0}", NodeLabel(node, parent)));
                        builder.AddAttribute(83, "ChildContent",
                            (RenderFragment)(b =>
                            {
                                b.OpenComponent<SxIcon>(84);
                                b.AddComponentParameter(85, "Name", "pen");
                                b.AddComponentParameter(86, "Size", IconSize.Size12);
                                b.CloseComponent();
                                b.AddMarkupContent(87, "\n                                    ");
                                b.OpenElement(88, "span");
                                b.AddAttribute(89, "class", "sx-json-edit-large-label");
                                b.AddContent(90, Text("SxJsonEditor.EditAll", "Edit all"));
                                b.CloseElement();
                            }));
                        builder.CloseComponent();
                        builder.AddMarkupContent(91, "\n                                ");
                        builder.AddMarkupContent(92, "<span class=\"sx-json-string-quote\">\"</span>");
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(93, "div");
                        builder.AddAttribute(94, "class", "sx-json-value-input-wrapper");
                        builder.AddMarkupContent(95, "<span class=\"sx-json-string-quote\">\"</span>\n                                ");
                        builder.OpenElement(96, "input");
                        builder.AddAttribute(97, "class", "sx-json-value-input sx-json-value-input--string");
                        builder.AddAttribute(98, "value", node.StringValue);
                        builder.AddAttribute(99, "aria-label", FormatText("SxJsonEditor.ValueInput", "Value for {0}", NodeLabel(node, parent)));
                        // Every keystroke in a short string re-serializes and sends the whole
                        // document.
                        builder.AddAttribute(100, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, async e =>
                        {
                            node.StringValue = e.Value?.ToString() ?? "";
                            await OnTreeChanged();
                        }));
                        builder.AddAttribute(101, "style", "width: " + CalculateValueInputWidth(node).ToString() + "ch;");
                        builder.AddAttribute(102, "disabled", IsDisabled);
                        builder.CloseElement();
                        builder.AddMarkupContent(103, "\n                                ");
                        builder.AddMarkupContent(104, "<span class=\"sx-json-string-quote\">\"</span>");
                        builder.CloseElement();
                    }
                    break;

                case SxJsonNodeType.Number:
                    builder.OpenComponent<SxNumberInput<double?>>(105);
                    builder.AddComponentParameter(106, "Value", node.NumberValue);
                    // A cleared number input is stored as 0, so a Number node never serializes as
                    // empty.
                    builder.AddComponentParameter(107, "ValueChanged", EventCallback.Factory.Create<double?>(this, v => UpdateNumberValue(node, v ?? 0)));
                    builder.AddComponentParameter(108, "AriaLabel", FormatText("SxJsonEditor.ValueInput", "Value for {0}", NodeLabel(node, parent)));
                    builder.AddComponentParameter(109, "HideStep", true);
                    builder.AddComponentParameter(110, "Borderless", true);
                    builder.AddComponentParameter(111, "Compact", true);
                    builder.AddComponentParameter(112, "Disabled", IsDisabled);
                    builder.CloseComponent();
                    break;

                case SxJsonNodeType.Boolean:
                    builder.OpenElement(113, "span");
                    builder.AddAttribute(114, "class", "sx-json-editor-boolean");
                    builder.OpenComponent<SxSwitch>(115);
                    // A Boolean node with no value is displayed as false.
                    builder.AddComponentParameter(116, "Value", node.BooleanValue ?? false);
                    builder.AddComponentParameter(117, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => UpdateBooleanValue(node, v)));
                    builder.AddComponentParameter(118, "AriaLabel", FormatText("SxJsonEditor.ValueInput", "Value for {0}", NodeLabel(node, parent)));
                    builder.AddComponentParameter(119, "Disabled", IsDisabled);
                    builder.CloseComponent();
                    builder.CloseElement();
                    break;

                case SxJsonNodeType.Null:
                    builder.AddMarkupContent(120, "<span class=\"sx-json-value sx-json-value--null\">null</span>");
                    break;
            }

            builder.OpenElement(121, "div");
            builder.AddAttribute(122, "class", "sx-json-editor-actions");

            // The add button appears only on containers, which matches the cases AddChild handles.
            if (node.Type == SxJsonNodeType.Object || node.Type == SxJsonNodeType.Array)
            {
                builder.OpenComponent<SxButton>(123);
                builder.AddComponentParameter(124, "Appearance", ButtonAppearance.Stealth);
                builder.AddComponentParameter(125, "Size", ControlSize.Small);
                builder.AddComponentParameter(126, "IconOnly", true);
                builder.AddComponentParameter(127, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddChild(node)));
                builder.AddComponentParameter(128, "Disabled", IsDisabled);
                builder.AddComponentParameter(129, "Class", "sx-json-action-btn sx-json-action-btn--add");
                builder.AddComponentParameter(130, "AriaLabel", FormatText("SxJsonEditor.AddChild", "Add child to {0}", NodeLabel(node, parent)));
                builder.AddAttribute(131, "ChildContent",
                    (RenderFragment)(b =>
                    {
                        b.OpenComponent<SxIcon>(132);
                        b.AddComponentParameter(133, "Name", "plus");
                        b.AddComponentParameter(134, "Size", IconSize.Size12);
                        b.CloseComponent();
                    }));
                builder.CloseComponent();
            }

            // Move buttons appear only for array items. Up is disabled for the first item and down
            // for the last, matching the guards in MoveNodeUp and MoveNodeDown.
            if (parent != null && parent.Type == SxJsonNodeType.Array)
            {
                var idx = parent.Children.IndexOf(node);
                builder.OpenComponent<SxButton>(135);
                builder.AddComponentParameter(136, "Appearance", ButtonAppearance.Stealth);
                builder.AddComponentParameter(137, "Size", ControlSize.Small);
                builder.AddComponentParameter(138, "IconOnly", true);
                builder.AddComponentParameter(139, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveNodeUp(node, parent)));
                builder.AddComponentParameter(140, "Disabled", IsDisabled || !(idx > 0));
                builder.AddComponentParameter(141, "Class", "sx-json-action-btn");
                builder.AddComponentParameter(142, "AriaLabel", FormatText("SxJsonEditor.MoveUp", "Move {0} up", NodeLabel(node, parent)));
                builder.AddAttribute(143, "ChildContent",
                    (RenderFragment)(b =>
                    {
                        b.OpenComponent<SxIcon>(144);
                        b.AddComponentParameter(145, "Name", "arrow-up");
                        b.AddComponentParameter(146, "Size", IconSize.Size12);
                        b.CloseComponent();
                    }));
                builder.CloseComponent();
                builder.AddMarkupContent(147, "\n                        ");
                builder.OpenComponent<SxButton>(148);
                builder.AddComponentParameter(149, "Appearance", ButtonAppearance.Stealth);
                builder.AddComponentParameter(150, "Size", ControlSize.Small);
                builder.AddComponentParameter(151, "IconOnly", true);
                builder.AddComponentParameter(152, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveNodeDown(node, parent)));
                builder.AddComponentParameter(153, "Disabled", IsDisabled || !(idx < parent.Children.Count - 1));
                builder.AddComponentParameter(154, "Class", "sx-json-action-btn");
                builder.AddComponentParameter(155, "AriaLabel", FormatText("SxJsonEditor.MoveDown", "Move {0} down", NodeLabel(node, parent)));
                builder.AddAttribute(156, "ChildContent",
                    (RenderFragment)(b =>
                    {
                        b.OpenComponent<SxIcon>(157);
                        b.AddComponentParameter(158, "Name", "arrow-down");
                        b.AddComponentParameter(159, "Size", IconSize.Size12);
                        b.CloseComponent();
                    }));
                builder.CloseComponent();
            }

            builder.OpenElement(160, "div");
            builder.AddAttribute(161, "class", "sx-json-type-select-wrapper");
            builder.OpenComponent<SxSelect<SxJsonNodeType>>(162);
            builder.AddComponentParameter(163, "Value", node.Type);
            // Changing the type goes through ChangeNodeType, which discards the node's current
            // children and values.
            builder.AddComponentParameter(164, "ValueChanged", EventCallback.Factory.Create<SxJsonNodeType>(this, newType => ChangeNodeType(node, newType)));
            builder.AddComponentParameter(165, "Options", TypeOptions);
            builder.AddComponentParameter(166, "AriaLabel", FormatText("SxJsonEditor.Type", "Type for {0}", NodeLabel(node, parent)));
            builder.AddComponentParameter(167, "Borderless", true);
            builder.AddComponentParameter(168, "Compact", true);
            builder.AddComponentParameter(169, "Disabled", IsDisabled);
            builder.CloseComponent();
            builder.CloseElement();

            builder.AddMarkupContent(170, "\n\n                    ");
            builder.OpenComponent<SxButton>(171);
            builder.AddComponentParameter(172, "Appearance", ButtonAppearance.Stealth);
            builder.AddComponentParameter(173, "Size", ControlSize.Small);
            builder.AddComponentParameter(174, "IconOnly", true);
            // With a null parent this clears the whole document. Otherwise only this node is
            // removed.
            builder.AddComponentParameter(175, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteNode(node, parent)));
            builder.AddComponentParameter(176, "Disabled", IsDisabled);
            builder.AddComponentParameter(177, "Class", "sx-json-action-btn sx-json-action-btn--delete");
            builder.AddComponentParameter(178, "AriaLabel", FormatText("SxJsonEditor.Delete", "Delete {0}", NodeLabel(node, parent)));
            builder.AddAttribute(179, "ChildContent",
                (RenderFragment)(b =>
                {
                    b.OpenComponent<SxIcon>(180);
                    b.AddComponentParameter(181, "Name", "trash");
                    b.AddComponentParameter(182, "Size", IconSize.Size12);
                    b.CloseComponent();
                }));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();

            // Children are rendered only while the node is expanded, each with this node as its
            // parent. The closing bracket follows them, because the opening token shows only "{"
            // or "[" when expanded.
            if (hasChildren && node.IsExpanded)
            {
                builder.OpenElement(183, "div");
                builder.AddAttribute(184, "class", "sx-json-node-children");
                foreach (var child in node.Children)
                {
                    builder.AddContent(185, RenderEditableNode(child, node, 0));
                }
                builder.CloseElement();

                builder.AddMarkupContent(186, "\n                ");
                builder.OpenElement(187, "div");
                builder.AddAttribute(188, "class", "sx-json-bracket-closing");
                builder.AddContent(189, node.Type == SxJsonNodeType.Object ? "}" : "]");
                builder.CloseElement();
            }

            builder.CloseElement();
        };
    }
}
