/*
 * Renders a chat-style text editor that switches between a textarea and a Markdown preview, with a
 * toolbar for the preview toggle, AI rewrite, dictation, language and microphone choice, and an
 * optional submit button. OnParametersSet copies parameters into private state, so a user's toggle
 * survives rerenders until the parent sends a different value. OnAfterRenderAsync then loads
 * stored preferences and sets up keyboard and resize handling through one lazily imported JS
 * module that every interop call shares. Dictation uses one source, picked in a fixed order:
 * caller delegates, an injected native IDictationService, then the browser via JS callbacks. Its
 * text is appended after the text that was present when dictation started. Rewrite output comes
 * from a caller delegate or an injected IAiTextRewriteService, loses a leading preamble, and then
 * replaces Value.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using BrinoRex.Core;
using BrinoRex.Core.Services;
using BrinoRex.Blazor.Services;
using BrinoRex.Blazor.JsInterop;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// A chat-style Markdown input with source editing, lightweight preview, dictation, and AI rewrite commands.
/// </summary>
public class SxAiMarkdownInput : SxComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Current editor text. HandleValueChanged assigns it locally before raising ValueChanged, so
    /// later reads inside this component see the new text before the parent rerenders.
    /// </summary>
    [Parameter]
    public string? Value { get; set; }

    [Parameter]
    public EventCallback<string?> ValueChanged { get; set; }

    [Parameter]
    public string? Label { get; set; }

    [Parameter]
    public string? Placeholder { get; set; }

    [Parameter]
    public string? EditorId { get; set; }

    /// <summary>
    /// Passed to SxTextArea as an int? even though it is declared as a plain int here.
    /// </summary>
    [Parameter]
    public int Rows { get; set; } = 5;

    [Parameter]
    public int? Cols { get; set; }

    [Parameter]
    public bool ReadOnly { get; set; }

    [Parameter]
    public bool Required { get; set; }

    [Parameter]
    public int? MaxLength { get; set; }

    [Parameter]
    public int? MinLength { get; set; }

    [Parameter]
    public bool Autofocus { get; set; }

    [Parameter]
    public bool? Spellcheck { get; set; }

    [Parameter]
    public TextAreaResize Resize { get; set; } = TextAreaResize.Vertical;

    [Parameter]
    public bool Immediate { get; set; } = true;

    [Parameter]
    public int ImmediateDelay { get; set; }

    [Parameter]
    public EventCallback<FocusEventArgs> OnEditorFocus { get; set; }

    [Parameter]
    public EventCallback<FocusEventArgs> OnEditorBlur { get; set; }

    /// <summary>
    /// Sets the preview mode from outside. OnParametersSet copies it into _preview only on the
    /// first run or when it differs from the last value seen, so rerenders with the same value keep
    /// the user's own toggle. It is ignored while SupportsMarkdown is false.
    /// </summary>
    [Parameter]
    public bool Preview { get; set; }

    [Parameter]
    public EventCallback<bool> PreviewChanged { get; set; }

    /// <summary>
    /// When false, _preview is forced off, the wrapper gets the plain-text modifier class and the
    /// mode button stays rendered but carries a hidden modifier class.
    /// </summary>
    [Parameter]
    public bool SupportsMarkdown { get; set; } = true;

    [Parameter]
    public bool HideLanguageLabel { get; set; }

    /// <summary>
    /// Seed for the internal auto-rewrite toggle. A value stored in the browser, loaded after the
    /// first render, can override it, and every change is reported through AutoRewriteChanged.
    /// </summary>
    [Parameter]
    public bool AutoRewrite { get; set; }

    [Parameter]
    public EventCallback<bool> AutoRewriteChanged { get; set; }

    /// <summary>
    /// Controls both reading and writing the auto-rewrite flag through the JS module's boolean
    /// preference functions, under AutoRewriteStorageKey.
    /// </summary>
    [Parameter]
    public bool PersistAutoRewrite { get; set; } = true;

    [Parameter]
    public string AutoRewriteStorageKey { get; set; } = "sx-ai-markdown-input:auto-rewrite";

    /// <summary>
    /// Sent to the JS keyboard handler through EditorKeyboardOptions. Unlike Preview and
    /// AutoRewrite, there is no first-run flag: both fields start false, so the value is copied
    /// only when it differs from the last one seen.
    /// </summary>
    [Parameter]
    public bool MultilineText { get; set; }

    [Parameter]
    public EventCallback<bool> MultilineTextChanged { get; set; }

    /// <summary>
    /// Adds the splitter-style handle above the editor and enables the JS resize behaviour
    /// configured in ConfigureEditorResizeAsync.
    /// </summary>
    [Parameter]
    public bool ResizableEditor { get; set; }

    /// <summary>
    /// The submit button is rendered, and the JS keyboard handler is told to submit, only when this
    /// callback has a delegate.
    /// </summary>
    [Parameter]
    public EventCallback OnSubmitRequested { get; set; }

    [Parameter]
    public RenderFragment? TopContent { get; set; }

    [Parameter]
    public RenderFragment? CommandContent { get; set; }

    [Parameter]
    public string? SubmitLabel { get; set; }

    [Parameter]
    public string? SubmitAriaLabel { get; set; }

    [Parameter]
    public bool ShowSubmitButton { get; set; } = true;

    [Parameter]
    public string SubmitIcon { get; set; } = "turn-down";

    [Parameter]
    public ButtonAppearance SubmitAppearance { get; set; } = ButtonAppearance.Accent;

    [Parameter]
    public ButtonShape SubmitShape { get; set; } = ButtonShape.Circular;

    /// <summary>
    /// When false, SubmitDisabled is true for null, empty or whitespace-only Value.
    /// </summary>
    [Parameter]
    public bool SubmitWhenEmpty { get; set; }

    [Parameter]
    public ControlSize ToolbarControlSize { get; set; } = ControlSize.Small;

    /// <summary>
    /// Turns on the native and browser dictation sources and the device and support probes after
    /// the first render. Caller delegates work regardless of this flag.
    /// </summary>
    [Parameter]
    public bool EnablePlatformDictation { get; set; } = true;

    /// <summary>
    /// One of four caller dictation hooks. RunDictationAsync uses the first non-null one in the
    /// order streaming, options, cancellation, then this plain one, and any of them takes
    /// precedence over the native and browser sources.
    /// </summary>
    [Parameter]
    public Func<Task<string?>>? DictateAsync { get; set; }

    [Parameter]
    public Func<CancellationToken, Task<string?>>? DictateWithCancellationAsync { get; set; }

    [Parameter]
    public Func<string?, CancellationToken, Task<string?>>? DictateWithOptionsAsync { get; set; }

    /// <summary>
    /// Receives the requested language (null when the auto value is selected), a callback that
    /// pushes partial text into the editor, and the cancellation token.
    /// </summary>
    [Parameter]
    public Func<string?, Func<string, Task>, CancellationToken, Task<string?>>? DictateStreamingAsync { get; set; }

    /// <summary>
    /// Used when RewriteStreamAsync is null; takes precedence over an injected
    /// IAiTextRewriteService.
    /// </summary>
    [Parameter]
    public Func<string, Task<string?>>? RewriteAsync { get; set; }

    /// <summary>
    /// Highest-priority rewrite source. Each chunk is appended, and the normalized running text is
    /// written into Value as chunks arrive.
    /// </summary>
    [Parameter]
    public Func<string, IAsyncEnumerable<string>>? RewriteStreamAsync { get; set; }

    /// <summary>
    /// Caller-supplied meter levels. When non-empty they win over any levels reported live by the
    /// native or browser source.
    /// </summary>
    [Parameter]
    public IReadOnlyList<double>? DictationLevels { get; set; }

    /// <summary>
    /// When non-empty, this replaces the default language list built from the language provider and
    /// the current UI culture. Blank and duplicate entries are dropped.
    /// </summary>
    [Parameter]
    public IReadOnlyList<string>? DictationLanguageOptions { get; set; }

    /// <summary>
    /// Null or whitespace selects AutoDictationLanguageValue. A non-blank value also stops
    /// LoadDictationLanguagePreferenceAsync from reading the stored language.
    /// </summary>
    [Parameter]
    public string? DictationLanguage { get; set; }

    [Parameter]
    public EventCallback<string?> DictationLanguageChanged { get; set; }

    [Parameter]
    public Func<string, string>? DictationLanguageLabelSelector { get; set; }

    [Parameter]
    public bool PersistDictationLanguage { get; set; } = true;

    [Parameter]
    public string DictationLanguageStorageKey { get; set; } = "sx-ai-markdown-input:dictation-language";

    /// <summary>
    /// A non-empty list here overrides native and browser enumeration, and
    /// RefreshDictationAudioInputDevicesAsync returns early without querying either.
    /// </summary>
    [Parameter]
    public IReadOnlyList<DictationAudioInputDevice>? DictationAudioInputDevices { get; set; }

    /// <summary>
    /// Null or whitespace maps to the internal system-default sentinel. Changes are reported back
    /// as null for that sentinel, via GetRequestedDictationAudioInputDeviceId.
    /// </summary>
    [Parameter]
    public string? DictationAudioInputDeviceId { get; set; }

    [Parameter]
    public EventCallback<string?> DictationAudioInputDeviceIdChanged { get; set; }

    [Parameter]
    public Func<DictationAudioInputDevice, string>? DictationAudioInputDeviceLabelSelector { get; set; }

    /// <summary>
    /// Receives the final transcript, or the last partial text when the source returned nothing
    /// final.
    /// </summary>
    [Parameter]
    public EventCallback<string> OnDictationCompleted { get; set; }

    [Parameter]
    public EventCallback<string> OnRewriteCompleted { get; set; }

    /// <summary>
    /// Shows the diagnostics row and lets statuses flagged as dictation diagnostics appear in the
    /// message bar. Without it those statuses are stored but not rendered.
    /// </summary>
    [Parameter]
    public bool ShowDictationDiagnostics { get; set; }

    [Parameter]
    public string? ToolbarAriaLabel { get; set; } = "AI Markdown input tools";

    [Parameter]
    public string? EditorAriaLabel { get; set; } = "Markdown input";

    [Parameter]
    public string? PreviewAriaLabel { get; set; } = "Markdown preview";

    [Parameter]
    public string? DictationLabel { get; set; }

    [Parameter]
    public string? DictationStopLabel { get; set; }

    [Parameter]
    public string? RewriteLabel { get; set; }

    [Parameter]
    public string? PreviewLabel { get; set; }

    [Parameter]
    public string? EditLabel { get; set; }

    [Parameter]
    public string? DictationLanguageAriaLabel { get; set; }

    [Parameter]
    public string? DictationLanguagePlaceholder { get; set; }

    [Parameter]
    public string? DictationAudioInputDeviceAriaLabel { get; set; }

    [Parameter]
    public string? DictationAudioInputDevicePlaceholder { get; set; }

    [Parameter]
    public string? MoreOptionsLabel { get; set; }

    [Parameter]
    public string? AutoRewriteLabel { get; set; }

    [Parameter]
    public string? MultilineTextLabel { get; set; }

    [Parameter]
    public string? ResizeHandleAriaLabel { get; set; }

    [Parameter]
    public string? DictationAutoLanguageLabel { get; set; }

    [Parameter]
    public string? DefaultDictationAudioInputDeviceLabel { get; set; }

    [Parameter]
    public string? DictationUnavailableMessage { get; set; }

    [Parameter]
    public string? PlatformDictationUnavailableMessage { get; set; }

    [Parameter]
    public string? RewriteUnavailableMessage { get; set; }

    /// <summary>
    /// Sentinel meaning no explicit language. GetRequestedDictationLanguage and
    /// GetDictationLanguageLabel compare it case-insensitively, while the option lists and
    /// selection checks compare it ordinally.
    /// </summary>
    [Parameter]
    public string AutoDictationLanguageValue { get; set; } = "auto";

    /// <summary>
    /// When any of these four free-text values is non-blank, a labelled summary block is added to
    /// the overflow menu, one row per non-blank value.
    /// </summary>
    [Parameter]
    public string? DictationProviderStatus { get; set; }

    [Parameter]
    public string? DictationPrivacyStatus { get; set; }

    [Parameter]
    public string? DictationPermissionStatus { get; set; }

    [Parameter]
    public string? DictationDeviceStatus { get; set; }

    [Inject]
    private IBrinoRexLocalizer L { get; set; } = default!;

    /// <summary>
    /// Optional services are resolved through GetService, so each may be absent without failing
    /// injection.
    /// </summary>
    [Inject]
    private IServiceProvider Services { get; set; } = default!;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Message for the InvalidOperationException thrown when the module import yields null. The
    /// preference and editor helpers swallow that exception; dictation surfaces it as a warning.
    /// </summary>
    private const string PlatformDictationModuleUnavailableMessage = "The sx-ai-markdown-input JS module is unavailable in this runtime.";
    /// <summary>
    /// Valueless attribute stamped on each element this component builds. The literal markup inside
    /// the resize handle carries the same attribute name.
    /// </summary>
    private const string ScopeAttribute = "brinorex-blazor";
    /// <summary>
    /// _preview is the live mode, and _previousPreview remembers the last Preview parameter seen.
    /// The same live/previous/initialized pattern is repeated below for auto-rewrite, multiline,
    /// language and audio device.
    /// </summary>
    private bool _preview;
    private bool _previewInitialized;
    private bool _previousPreview;
    private bool _autoRewrite;
    private bool _autoRewriteInitialized;
    /// <summary>
    /// Set once the stored auto-rewrite value has been read or the read failed, so the load runs at
    /// most once.
    /// </summary>
    private bool _autoRewritePreferenceLoaded;
    private bool _previousAutoRewrite;
    private bool _multilineText;
    private bool _previousMultilineText;
    private bool _dictating;
    private bool _rewriting;
    private string? _statusMessage;
    private string _statusTone = "info";
    private bool _statusIsDictationDiagnostic;
    /// <summary>
    /// Set by StopDictationForSubmitAsync so the cancellation path in StartDictationAsync clears
    /// the status instead of showing the stopped message.
    /// </summary>
    private bool _suppressDictationStopStatus;
    /// <summary>
    /// Token source of the running dictation. StartDictationAsync and StopDictation compare it by
    /// reference, so a finishing session does not reset state already cleared or replaced.
    /// </summary>
    private CancellationTokenSource? _dictationCancellation;
    /// <summary>
    /// Editor text captured when dictation started. Each partial result is appended to this base,
    /// replacing the previous partial rather than accumulating.
    /// </summary>
    private string? _dictationBaseValue;
    private string? _dictationPartialText;
    /// <summary>
    /// Session id returned by the JS start call. StopPlatformDictationAsync needs it to address the
    /// session and does nothing while it is blank.
    /// </summary>
    private string? _platformDictationSessionId;
    /// <summary>
    /// Completed by the JS callbacks OnPlatformDictationCompleted or OnPlatformDictationError.
    /// RunPlatformDictationAsync awaits it.
    /// </summary>
    private TaskCompletionSource<string?>? _platformDictationCompletion;
    /// <summary>
    /// The one imported JS module, reused by the preference, keyboard, resize, editor-value and
    /// dictation calls, and disposed in DisposeAsync.
    /// </summary>
    private IJSObjectReference? _platformDictationModule;
    /// <summary>
    /// Reference handed to the browser dictation session for its callbacks. It is kept apart from
    /// _componentReference, which the keyboard handler receives.
    /// </summary>
    private DotNetObjectReference<SxAiMarkdownInput>? _platformDictationReference;
    /// <summary>
    /// Each lazily resolved service pairs with a Resolved flag, so a missing registration (null) is
    /// cached and not looked up again.
    /// </summary>
    private IDictationService? _nativeDictationService;
    private bool _nativeDictationServiceResolved;
    private IAiTextRewriteService? _rewriteService;
    private bool _rewriteServiceResolved;
    private IDictationAudioInputDeviceProvider? _nativeDictationAudioInputDeviceProvider;
    private bool _nativeDictationAudioInputDeviceProviderResolved;
    private global::BrinoRex.Core.ILanguageProvider? _dictationLanguageProvider;
    private bool _dictationLanguageProviderResolved;
    /// <summary>
    /// Devices listed by the native provider or by the browser module.
    /// EffectiveDictationAudioInputDevices prefers the parameter, then native, then browser.
    /// </summary>
    private IReadOnlyList<DictationAudioInputDevice>? _nativeDictationAudioInputDevices;
    private IReadOnlyList<DictationAudioInputDevice>? _platformDictationAudioInputDevices;
    private bool _dictationAudioInputDevicesLoading;
    private bool _dictationAudioInputDevicesLoaded;
    private bool _dictationAudioInputDeviceInitialized;
    private string? _previousDictationAudioInputDeviceId;
    /// <summary>
    /// Until the check has run, HasBrowserPlatformDictation counts the browser as available, so the
    /// microphone button is enabled before the probe finishes.
    /// </summary>
    private bool _platformDictationSupportChecked;
    private bool _platformDictationSupported;
    /// <summary>
    /// Guards against overlapping support probes.
    /// </summary>
    private bool _checkingPlatformDictationSupport;
    private bool _disposed;
    private string? _selectedDictationLanguage;
    private bool _dictationLanguageInitialized;
    private bool _dictationLanguagePreferenceLoaded;
    private string? _previousDictationLanguage;
    private string? _selectedDictationAudioInputDeviceId;
    private string? _generatedId;
    private ElementReference _rootElement;
    private DotNetObjectReference<SxAiMarkdownInput>? _componentReference;
    private SxTextArea? _editorTextArea;
    private string? _keyboardSignature;
    private string? _resizeSignature;
    /// <summary>
    /// When true, results and late partials of the current session are dropped. It is reset in
    /// StartDictationAsync's finally block.
    /// </summary>
    private bool _ignoreCurrentDictationResult;
    /// <summary>
    /// The waveform always renders this many bars. GetWaveformLevels pads with zeros or keeps only
    /// the newest values to reach it.
    /// </summary>
    private const int MaxDictationLevelBars = 96;
    /// <summary>
    /// All-zero bars shown when no levels are available.
    /// </summary>
    private static readonly double[] SilentDictationLevels = new double[MaxDictationLevelBars];
    /// <summary>
    /// Sentinel id for the system default microphone. It never reaches a dictation source, because
    /// GetRequestedDictationAudioInputDeviceId maps it to null.
    /// </summary>
    private const string DefaultDictationAudioInputDeviceValue = "__sx-system-default";
    /// <summary>
    /// Prefixes that separate language values from device ids when both share one flat option list,
    /// for example "language:auto" and "audio:__sx-system-default".
    /// </summary>
    private const string DictationLanguageOptionPrefix = "language:";
    private const string DictationAudioInputOptionPrefix = "audio:";
    private const string DictationAudioInputSectionValue = "__sx-dictation-audio-input-section";
    /// <summary>
    /// Rolling meter history reported by the native or browser source, held to at most
    /// MaxDictationLevelBars entries by MergeDictationLevels.
    /// </summary>
    private IReadOnlyList<double>? _liveDictationLevels;
    /// <summary>
    /// Diagnostics state shown when ShowDictationDiagnostics is on. ResetDictationDiagnostics
    /// clears it at each dictation start, except the source, which RunDictationAsync overwrites.
    /// </summary>
    private string? _dictationDiagnosticsSource;
    private string? _dictationDiagnosticsEvent;
    private string? _dictationDiagnosticsDetail;
    private string? _dictationDiagnosticsError;
    private int _dictationPartialCount;
    private int _dictationFinalCount;
    private int _dictationLevelCount;
    private double _dictationLastLevel;
    /// <summary>
    /// Anchored at the very start of the text. It matches an optional heading marker of one to six
    /// # signs, then one of a fixed set of phrases, then any colons and whitespace, then up to two
    /// line breaks. The 100 ms timeout bounds matching time.
    /// </summary>
    private static readonly Regex RewritePreambleRegex = new(
        @"\A(?:#{1,6}\s*)?(?:整理后的?(?:输入|内容|文本|Markdown)|重写后的?(?:输入|内容|文本|Markdown)|优化后的?(?:输入|内容|文本|Markdown)|以下是(?:整理|重写|优化)后的?(?:输入|内容|文本|Markdown)?)[：:\s]*(?:\r?\n){0,2}",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Each Effective* label prefers the caller's parameter and falls back to a localized resource
    /// string.
    /// </summary>
    private string EffectiveSubmitLabel => SubmitLabel ?? L["AiMarkdownInput.Submit"];
    private string EffectiveDictationLabel => DictationLabel ?? L["AiMarkdownInput.Dictate"];
    private string EffectiveDictationStopLabel => DictationStopLabel ?? L["AiMarkdownInput.DictateStop"];
    private string EffectiveRewriteLabel => RewriteLabel ?? L["AiMarkdownInput.Rewrite"];
    private string EffectivePreviewLabel => PreviewLabel ?? L["AiMarkdownInput.Preview"];
    private string EffectiveEditLabel => EditLabel ?? L["AiMarkdownInput.Edit"];
    private string EffectiveDictationLanguageAriaLabel => DictationLanguageAriaLabel ?? L["AiMarkdownInput.DictationLanguageAriaLabel"];
    private string EffectiveDictationLanguagePlaceholder => DictationLanguagePlaceholder ?? L["AiMarkdownInput.DictationLanguagePlaceholder"];
    private string EffectiveDictationAudioInputDevicePlaceholder => DictationAudioInputDevicePlaceholder ?? L["AiMarkdownInput.DictationMicPlaceholder"];
    private string EffectiveMoreOptionsLabel => MoreOptionsLabel ?? L["AiMarkdownInput.MoreOptions"];
    private string EffectiveAutoRewriteLabel => AutoRewriteLabel ?? L["AiMarkdownInput.AutoRewrite"];
    private string EffectiveMultilineTextLabel => MultilineTextLabel ?? L["AiMarkdownInput.MultilineText"];
    private string EffectiveResizeHandleAriaLabel => ResizeHandleAriaLabel ?? L["AiMarkdownInput.ResizeHandle"];
    private string EffectiveDictationAutoLanguageLabel => DictationAutoLanguageLabel ?? L["AiMarkdownInput.DictationAutoLanguage"];
    private string EffectiveDefaultDictationAudioInputDeviceLabel => DefaultDictationAudioInputDeviceLabel ?? L["AiMarkdownInput.DefaultDictationMic"];
    private string EffectiveDictationUnavailableMessage => DictationUnavailableMessage ?? L["AiMarkdownInput.DictationUnavailable"];
    private string EffectivePlatformDictationUnavailableMessage => PlatformDictationUnavailableMessage ?? L["AiMarkdownInput.PlatformDictationUnavailable"];
    private string EffectiveRewriteUnavailableMessage => RewriteUnavailableMessage ?? L["AiMarkdownInput.RewriteUnavailable"];
    /// <summary>
    /// Uses Id when non-empty. Otherwise it generates and caches "sx-ai-md-" plus the first 8
    /// characters of a GUID in format N, for example sx-ai-md-3f2a9c1b, so the id stays stable
    /// across renders.
    /// </summary>
    private string EffectiveId => !string.IsNullOrEmpty(Id) ? Id : _generatedId ??= "sx-ai-md-" + Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// Caller levels win when non-empty. Live levels are used next, and null means the waveform
    /// falls back to silent bars.
    /// </summary>
    private IReadOnlyList<double>? ActiveDictationLevels => DictationLevels is { Count: > 0 } ? DictationLevels : _liveDictationLevels is { Count: > 0 } ? _liveDictationLevels : null;
    private bool HasDictationLevels => ActiveDictationLevels is { Count: > 0 };
    /// <summary>
    /// A level above 0.03 counts as sound. For example, [0.01, 0.02] is silent and [0.01, 0.05] is
    /// audible.
    /// </summary>
    private bool HasAudibleDictationLevels => ActiveDictationLevels is { } levels && levels.Any(static level => level > 0.03d);
    private bool HasDictationDelegate => DictateStreamingAsync is not null || DictateWithOptionsAsync is not null || DictateWithCancellationAsync is not null || DictateAsync is not null;
    private bool HasNativePlatformDictation => EnablePlatformDictation && NativeDictationService is { IsSupported: true };
    /// <summary>
    /// Optimistic until RefreshPlatformDictationSupportAsync has run, and then reflects its result.
    /// </summary>
    private bool HasBrowserPlatformDictation => EnablePlatformDictation && (!_platformDictationSupportChecked || _platformDictationSupported);
    private bool HasDictationSource => HasDictationDelegate || HasNativePlatformDictation || HasBrowserPlatformDictation;
    /// <summary>
    /// True only after the browser probe has reported no support and no other source exists.
    /// StartDictationAsync uses it to choose the more specific unavailable message.
    /// </summary>
    private bool HasCheckedUnsupportedPlatformDictation => EnablePlatformDictation && !HasDictationDelegate && !HasNativePlatformDictation && _platformDictationSupportChecked && !_platformDictationSupported;
    private bool HasDictationLanguageOptions => DictationLanguageOptions is { Count: > 0 };
    private IReadOnlyList<DictationAudioInputDevice> EffectiveDictationAudioInputDevices => DictationAudioInputDevices is { Count: > 0 } ? DictationAudioInputDevices : _nativeDictationAudioInputDevices is { Count: > 0 } ? _nativeDictationAudioInputDevices : _platformDictationAudioInputDevices is { Count: > 0 } ? _platformDictationAudioInputDevices : [];
    private bool HasDictationAudioInputDevicePicker => EffectiveDictationAudioInputDevices.Count > 0;
    /// <summary>
    /// While dictating, the button stays enabled whatever the other flags say, so the user can
    /// always stop.
    /// </summary>
    private bool CanDictate => _dictating || (!_preview && !IsDisabled && !ReadOnly && HasDictationSource);
    private bool CanRewrite => !_preview && !IsDisabled && !ReadOnly && !_rewriting;
    /// <summary>
    /// For example, Value "   " with SubmitWhenEmpty false disables submit, and so does preview
    /// mode.
    /// </summary>
    private bool SubmitDisabled => IsDisabled || ReadOnly || _preview || (!SubmitWhenEmpty && string.IsNullOrWhiteSpace(Value));
    private bool HasDictationStatusSummary =>
        !string.IsNullOrWhiteSpace(DictationProviderStatus)
        || !string.IsNullOrWhiteSpace(DictationPrivacyStatus)
        || !string.IsNullOrWhiteSpace(DictationPermissionStatus)
        || !string.IsNullOrWhiteSpace(DictationDeviceStatus);

    protected override void OnParametersSet()
    {
        // Copy Preview on the first run or when the parent changes it; otherwise the user's toggle
        // stays in effect.
        if (!_previewInitialized || Preview != _previousPreview)
        {
            _preview = SupportsMarkdown && Preview;
            _previousPreview = Preview;
            _previewInitialized = true;
        }

        // Checked on every parameter set, because SupportsMarkdown can become false while Preview
        // keeps the same value.
        if (!SupportsMarkdown && _preview)
        {
            _preview = false;
        }

        if (!_autoRewriteInitialized || AutoRewrite != _previousAutoRewrite)
        {
            _autoRewrite = AutoRewrite;
            _previousAutoRewrite = AutoRewrite;
            _autoRewriteInitialized = true;
        }

        if (MultilineText != _previousMultilineText)
        {
            _multilineText = MultilineText;
            _previousMultilineText = MultilineText;
        }

        // Ordinal comparison, so a change from null to "" still counts as a change, and both map
        // to the auto value.
        if (!_dictationLanguageInitialized || !string.Equals(DictationLanguage, _previousDictationLanguage, StringComparison.Ordinal))
        {
            _selectedDictationLanguage = string.IsNullOrWhiteSpace(DictationLanguage) ? AutoDictationLanguageValue : DictationLanguage;
            _previousDictationLanguage = DictationLanguage;
            _dictationLanguageInitialized = true;
        }

        if (!_dictationAudioInputDeviceInitialized || DictationAudioInputDeviceId != _previousDictationAudioInputDeviceId)
        {
            _selectedDictationAudioInputDeviceId = string.IsNullOrWhiteSpace(DictationAudioInputDeviceId) ? DefaultDictationAudioInputDeviceValue : DictationAudioInputDeviceId;
            _previousDictationAudioInputDeviceId = DictationAudioInputDeviceId;
            _dictationAudioInputDeviceInitialized = true;
        }

        // While dictating with sound detected but no text yet, show the mic-detected status. It is
        // flagged as diagnostic, so it renders only when ShowDictationDiagnostics is on.
        if (_dictating && HasAudibleDictationLevels && string.IsNullOrWhiteSpace(_dictationPartialText))
        {
            ShowStatus(L["AiMarkdownInput.Status.MicDetected"], "info", true);
        }
    }

    /// <summary>
    /// Runs the JS setup after each render. Every await is followed by a disposal check, because
    /// the component can be disposed while interop is pending.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_disposed)
        {
            return;
        }

        if (firstRender)
        {
            // Created once. ConfigureEditorKeyboardAsync does nothing while this reference is
            // null, so it must exist before that call below.
            _componentReference ??= DotNetObjectReference.Create(this);
            // Auto-rewrite preference first, then language. Both share and may import the JS
            // module.
            await LoadAutoRewritePreferenceAsync();
            if (_disposed)
            {
                return;
            }

            await LoadDictationLanguagePreferenceAsync();
            if (_disposed)
            {
                return;
            }
        }

        // Runs on every render. The stored signatures turn repeated calls into no-ops unless the
        // relevant state has changed.
        await ConfigureEditorKeyboardAsync();
        if (_disposed)
        {
            return;
        }

        await ConfigureEditorResizeAsync();
        if (_disposed)
        {
            return;
        }

        // Device enumeration and the browser support probe run once, and only when no caller
        // delegate is set. Native support makes the browser probe unnecessary.
        if (firstRender && EnablePlatformDictation && !HasDictationDelegate)
        {
            await RefreshDictationAudioInputDevicesAsync();
            if (!HasNativePlatformDictation)
            {
                await RefreshPlatformDictationSupportAsync();
            }
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals per call site, which Blazor uses to diff the
        // conditional branches below.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", EffectiveId);
        builder.AddAttribute(2, "class", GetWrapperClass());
        builder.AddAttribute(3, "style", Style);
        builder.AddAttribute(4, "title", Title);
        // Added after id, class, style and title, so under Blazor's last-attribute-wins rule a
        // same-named entry in AdditionalAttributes takes precedence.
        builder.AddMultipleAttributes(5, AdditionalAttributes);
        builder.AddAttribute(6, ScopeAttribute);
        // The JS module receives this element to locate the editor for keyboard, resize and
        // editor-value calls.
        builder.AddElementReferenceCapture(7, element => _rootElement = element);

        if (!string.IsNullOrWhiteSpace(Label))
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "sx-ai-markdown-input__label");
            builder.AddAttribute(10, ScopeAttribute);
            builder.AddContent(11, Label);
            builder.CloseElement();
        }

        if (TopContent is not null)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "sx-ai-markdown-input__top-slot");
            builder.AddAttribute(14, ScopeAttribute);
            builder.AddContent(15, TopContent);
            builder.CloseElement();
        }

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "sx-ai-markdown-input__surface");
        builder.AddAttribute(18, ScopeAttribute);

        if (ResizableEditor)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "sx-ai-markdown-input__resize-handle sx-splitter-bar sx-splitter-bar--handle");
            builder.AddAttribute(21, "role", "separator");
            builder.AddAttribute(22, "aria-orientation", "horizontal");
            builder.AddAttribute(23, "aria-label", EffectiveResizeHandleAriaLabel);
            builder.AddAttribute(24, ScopeAttribute);
            builder.AddMarkupContent(25, "<div class=\"sx-splitter-handle\" aria-hidden=\"true\" brinorex-blazor></div>");
            builder.CloseElement();
        }

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "sx-ai-markdown-input__editor");
        builder.AddAttribute(28, ScopeAttribute);

        // Preview replaces the textarea rather than hiding it, so the editor's DOM is not present
        // while previewing.
        if (_preview && SupportsMarkdown)
        {
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "sx-ai-markdown-input__preview");
            builder.AddAttribute(31, "aria-label", PreviewAriaLabel);
            builder.AddAttribute(32, ScopeAttribute);
            builder.OpenComponent<SxMarkdownViewer>(33);
            builder.AddComponentParameter(34, nameof(SxMarkdownViewer.Value), Value);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            builder.OpenComponent<SxTextArea>(35);
            builder.AddComponentParameter(36, nameof(SxTextArea.Value), Value);
            // Routed through HandleValueChanged so Value is updated locally before ValueChanged is
            // raised.
            builder.AddComponentParameter(37, nameof(SxTextArea.ValueChanged), EventCallback.Factory.Create<string>(this, HandleValueChanged));
            builder.AddComponentParameter(38, nameof(SxTextArea.Id), EditorId);
            builder.AddComponentParameter(39, nameof(SxTextArea.Placeholder), Placeholder);
            builder.AddComponentParameter(40, nameof(SxTextArea.Rows), (int?)Rows);
            builder.AddComponentParameter(41, nameof(SxTextArea.Cols), Cols);
            builder.AddComponentParameter(42, nameof(SxTextArea.ReadOnly), ReadOnly);
            builder.AddComponentParameter(43, nameof(SxTextArea.Disabled), IsDisabled);
            builder.AddComponentParameter(44, nameof(SxTextArea.Required), Required);
            builder.AddComponentParameter(45, nameof(SxTextArea.MaxLength), MaxLength);
            builder.AddComponentParameter(46, nameof(SxTextArea.MinLength), MinLength);
            builder.AddComponentParameter(47, nameof(SxTextArea.Autofocus), Autofocus);
            builder.AddComponentParameter(48, nameof(SxTextArea.Spellcheck), Spellcheck);
            builder.AddComponentParameter(49, nameof(SxTextArea.Resize), Resize);
            builder.AddComponentParameter(50, nameof(SxTextArea.Immediate), Immediate);
            builder.AddComponentParameter(51, nameof(SxTextArea.ImmediateDelay), ImmediateDelay);
            builder.AddComponentParameter(52, nameof(SxTextArea.AriaLabel), EditorAriaLabel);
            builder.AddComponentParameter(53, nameof(SxTextArea.AiAssistEnabled), false);
            builder.AddComponentParameter(54, nameof(SxTextArea.OnFocus), EventCallback.Factory.Create<FocusEventArgs>(this, HandleEditorFocusAsync));
            builder.AddComponentParameter(55, nameof(SxTextArea.OnBlur), EventCallback.Factory.Create<FocusEventArgs>(this, HandleEditorBlurAsync));
            // Captured so FocusAsync can delegate focusing to the text area.
            builder.AddComponentReferenceCapture(56, component => _editorTextArea = (SxTextArea)component);
            builder.CloseComponent();
        }

        builder.CloseElement();

        // Statuses flagged as dictation diagnostics are kept but hidden unless diagnostics are
        // shown.
        if (!string.IsNullOrWhiteSpace(_statusMessage) && ShouldRenderStatus)
        {
            builder.OpenComponent<SxMessageBar>(57);
            builder.AddComponentParameter(58, nameof(SxMessageBar.Intent), GetStatusIntent());
            builder.AddComponentParameter(59, nameof(SxMessageBar.IsDismissable), true);
            builder.AddComponentParameter(60, nameof(SxMessageBar.OnDismiss), EventCallback.Factory.Create(this, DismissStatus));
            builder.AddComponentParameter(61, nameof(SxMessageBar.Class), "sx-ai-markdown-input__message");
            // ChildContent is a lambda that reads _statusMessage at render time.
            builder.AddAttribute(62, nameof(SxMessageBar.ChildContent), (RenderFragment)(content => content.AddContent(0, _statusMessage)));
            builder.CloseComponent();
        }

        // The toolbar receives four fragments, each built by one of the Render* methods below.
        builder.OpenComponent<SxAiInputToolbar>(63);
        builder.AddComponentParameter(64, nameof(SxAiInputToolbar.ToolbarAriaLabel), ToolbarAriaLabel);
        builder.AddComponentParameter(65, nameof(SxAiInputToolbar.MoreOptionsLabel), EffectiveMoreOptionsLabel);
        builder.AddComponentParameter(66, nameof(SxAiInputToolbar.Size), ToolbarControlSize);
        builder.AddAttribute(67, nameof(SxAiInputToolbar.MoreMenuContent), (RenderFragment)RenderMoreMenuContent);
        builder.AddAttribute(68, nameof(SxAiInputToolbar.PrimaryContent), (RenderFragment)RenderPrimaryContent);
        builder.AddAttribute(69, nameof(SxAiInputToolbar.StatusContent), (RenderFragment)RenderStatusContent);
        builder.AddAttribute(70, nameof(SxAiInputToolbar.SecondaryContent), (RenderFragment)RenderSecondaryContent);
        builder.CloseComponent();

        builder.CloseElement();

        // The diagnostics row sits inside the root element, after the surface, and uses a polite
        // live region.
        if (ShowDictationDiagnostics)
        {
            builder.OpenElement(71, "div");
            builder.AddAttribute(72, "class", "sx-ai-markdown-input__diagnostics");
            builder.AddAttribute(73, "aria-live", "polite");
            builder.AddAttribute(74, ScopeAttribute);

            builder.OpenElement(75, "span");
            builder.AddAttribute(76, ScopeAttribute);
            builder.AddContent(77, L["AiMarkdownInput.Diagnostics.Source", GetDictationSourceLabel()]);
            builder.CloseElement();
            builder.AddMarkupContent(78, " ");

            builder.OpenElement(79, "span");
            builder.AddAttribute(80, ScopeAttribute);
            builder.AddContent(81, L["AiMarkdownInput.Diagnostics.Event", _dictationDiagnosticsEvent ?? "idle"]);
            builder.CloseElement();
            builder.AddMarkupContent(82, " ");

            builder.OpenElement(83, "span");
            builder.AddAttribute(84, ScopeAttribute);
            builder.AddContent(85, L["AiMarkdownInput.Diagnostics.Partial", _dictationPartialCount]);
            builder.CloseElement();
            builder.AddMarkupContent(86, " ");

            builder.OpenElement(87, "span");
            builder.AddAttribute(88, ScopeAttribute);
            builder.AddContent(89, L["AiMarkdownInput.Diagnostics.Final", _dictationFinalCount]);
            builder.CloseElement();
            builder.AddMarkupContent(90, " ");

            builder.OpenElement(91, "span");
            builder.AddAttribute(92, ScopeAttribute);
            builder.AddContent(93, L["AiMarkdownInput.Diagnostics.Level", GetDiagnosticsLevelLabel()]);
            builder.CloseElement();

            if (!string.IsNullOrWhiteSpace(_dictationDiagnosticsDetail))
            {
                builder.OpenElement(94, "span");
                builder.AddAttribute(95, ScopeAttribute);
                builder.AddContent(96, L["AiMarkdownInput.Diagnostics.Detail", _dictationDiagnosticsDetail]);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Builds the overflow menu: auto-rewrite and multiline toggles, an optional status summary,
    /// one checkable item per language, and, when any device is known, a default-microphone item
    /// plus one item per device.
    /// </summary>
    private void RenderMoreMenuContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxMenuItem>(0);
        builder.AddComponentParameter(1, nameof(SxMenuItem.Text), EffectiveAutoRewriteLabel);
        builder.AddComponentParameter(2, nameof(SxMenuItem.Icon), "wand-magic-sparkles");
        builder.AddComponentParameter(3, nameof(SxMenuItem.Checked), (bool?)_autoRewrite);
        builder.AddComponentParameter(4, nameof(SxMenuItem.CheckPlacement), SxMenuItemCheckPlacement.End);
        builder.AddComponentParameter(5, nameof(SxMenuItem.OnClick), EventCallback.Factory.Create(this, ToggleAutoRewriteAsync));
        builder.CloseComponent();

        builder.OpenComponent<SxMenuItem>(6);
        builder.AddComponentParameter(7, nameof(SxMenuItem.Text), EffectiveMultilineTextLabel);
        builder.AddComponentParameter(8, nameof(SxMenuItem.Icon), "align-left");
        builder.AddComponentParameter(9, nameof(SxMenuItem.Checked), (bool?)_multilineText);
        builder.AddComponentParameter(10, nameof(SxMenuItem.CheckPlacement), SxMenuItemCheckPlacement.End);
        builder.AddComponentParameter(11, nameof(SxMenuItem.OnClick), EventCallback.Factory.Create(this, ToggleMultilineTextAsync));
        builder.CloseComponent();

        builder.OpenComponent<SxDivider>(12);
        builder.AddComponentParameter(13, nameof(SxDivider.Class), "sx-ai-markdown-input__menu-divider");
        builder.CloseComponent();

        // Rendered only when at least one of the four status parameters is non-blank. Rows come
        // from GetDictationStatusSummaryItems.
        if (HasDictationStatusSummary)
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "sx-ai-markdown-input__dictation-status-summary");
            builder.AddAttribute(16, "role", "group");
            builder.AddAttribute(17, "aria-label", L["AiMarkdownInput.DictationStatusSummary"]);
            builder.AddAttribute(18, ScopeAttribute);

            foreach (var (label, value) in GetDictationStatusSummaryItems())
            {
                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "sx-ai-markdown-input__dictation-status-row");
                builder.AddAttribute(21, ScopeAttribute);

                builder.OpenElement(22, "span");
                builder.AddAttribute(23, "class", "sx-ai-markdown-input__dictation-status-label");
                builder.AddAttribute(24, ScopeAttribute);
                builder.AddContent(25, label);
                builder.CloseElement();
                builder.AddMarkupContent(26, " ");

                builder.OpenElement(27, "span");
                builder.AddAttribute(28, "class", "sx-ai-markdown-input__dictation-status-value");
                builder.AddAttribute(29, ScopeAttribute);
                builder.AddContent(30, value);
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();

            builder.OpenComponent<SxDivider>(31);
            builder.AddComponentParameter(32, nameof(SxDivider.Class), "sx-ai-markdown-input__menu-divider");
            builder.CloseComponent();
        }

        // The same language list the compact select uses, with the current selection guaranteed to
        // be present.
        foreach (var language in GetEffectiveDictationLanguageOptions())
        {
            builder.OpenComponent<SxMenuItem>(33);
            builder.AddComponentParameter(34, nameof(SxMenuItem.Text), GetDictationLanguageLabel(language));
            builder.AddComponentParameter(35, nameof(SxMenuItem.Icon), "language");
            builder.AddComponentParameter(36, nameof(SxMenuItem.Checked), (bool?)IsLanguageSelected(language));
            builder.AddComponentParameter(37, nameof(SxMenuItem.CheckPlacement), SxMenuItemCheckPlacement.End);
            // The foreach variable is fresh on each iteration, so each lambda selects its own
            // language.
            builder.AddComponentParameter(38, nameof(SxMenuItem.OnClick), EventCallback.Factory.Create(this, () => HandleDictationLanguageChanged(language)));
            builder.CloseComponent();
        }

        if (HasDictationAudioInputDevicePicker)
        {
            builder.OpenComponent<SxDivider>(39);
            builder.AddComponentParameter(40, nameof(SxDivider.Class), "sx-ai-markdown-input__menu-divider");
            builder.CloseComponent();

            builder.OpenComponent<SxMenuItem>(41);
            builder.AddComponentParameter(42, nameof(SxMenuItem.Text), EffectiveDefaultDictationAudioInputDeviceLabel);
            builder.AddComponentParameter(43, nameof(SxMenuItem.Icon), "microphone");
            builder.AddComponentParameter(44, nameof(SxMenuItem.Checked), (bool?)IsAudioInputSelected(DefaultDictationAudioInputDeviceValue));
            builder.AddComponentParameter(45, nameof(SxMenuItem.CheckPlacement), SxMenuItemCheckPlacement.End);
            builder.AddComponentParameter(46, nameof(SxMenuItem.OnClick), EventCallback.Factory.Create(this, () => HandleDictationAudioInputDeviceChanged(DefaultDictationAudioInputDeviceValue)));
            builder.CloseComponent();

            foreach (var device in EffectiveDictationAudioInputDevices)
            {
                builder.OpenComponent<SxMenuItem>(47);
                builder.AddComponentParameter(48, nameof(SxMenuItem.Text), GetDictationAudioInputDeviceLabel(device.Id));
                builder.AddComponentParameter(49, nameof(SxMenuItem.Icon), "microphone-lines");
                builder.AddComponentParameter(50, nameof(SxMenuItem.Checked), (bool?)IsAudioInputSelected(device.Id));
                builder.AddComponentParameter(51, nameof(SxMenuItem.CheckPlacement), SxMenuItemCheckPlacement.End);
                // Devices reporting CanSelect false are listed but disabled.
                builder.AddComponentParameter(52, nameof(SxMenuItem.Disabled), !device.CanSelect);
                builder.AddComponentParameter(53, nameof(SxMenuItem.OnClick), EventCallback.Factory.Create(this, () => HandleDictationAudioInputDeviceChanged(device.Id)));
                builder.CloseComponent();
            }
        }
    }

    /// <summary>
    /// Builds the caller's command slot, then the preview/edit toggle and the rewrite button.
    /// </summary>
    private void RenderPrimaryContent(RenderTreeBuilder builder)
    {
        builder.AddContent(0, CommandContent);
        builder.AddMarkupContent(1, " ");

        // The label names the mode the click switches to: Edit while previewing, Preview
        // otherwise.
        var modeLabel = _preview ? EffectiveEditLabel : EffectivePreviewLabel;
        builder.OpenComponent<SxButton>(2);
        builder.AddComponentParameter(3, nameof(SxButton.Appearance), ButtonAppearance.Lightweight);
        builder.AddComponentParameter(4, nameof(SxButton.Shape), ButtonShape.Circular);
        builder.AddComponentParameter(5, nameof(SxButton.Size), ToolbarControlSize);
        builder.AddComponentParameter(6, nameof(SxButton.IconStart), _preview ? "pen" : "eye");
        builder.AddComponentParameter(7, nameof(SxButton.AriaLabel), modeLabel);
        builder.AddComponentParameter(8, nameof(SxButton.Adaptive), true);
        builder.AddComponentParameter(9, nameof(SxButton.Pressed), (bool?)_preview);
        builder.AddComponentParameter(10, nameof(SxButton.Disabled), IsDisabled);
        builder.AddComponentParameter(11, nameof(SxButton.OnClick), EventCallback.Factory.Create<MouseEventArgs>(this, TogglePreview));
        // With SupportsMarkdown false the button is still rendered but gets the hidden modifier
        // class; TogglePreview also forces preview off in that case.
        builder.AddComponentParameter(12, nameof(SxButton.Class), CombineLocalClass(
            "sx-ai-markdown-input__mode-button",
            !SupportsMarkdown ? "sx-ai-markdown-input__mode-button--hidden" : null));
        builder.AddAttribute(13, nameof(SxButton.ChildContent), (RenderFragment)(content => content.AddContent(0, modeLabel)));
        builder.CloseComponent();
        builder.AddMarkupContent(14, " ");

        builder.OpenComponent<SxButton>(15);
        builder.AddComponentParameter(16, nameof(SxButton.Appearance), ButtonAppearance.Lightweight);
        builder.AddComponentParameter(17, nameof(SxButton.Shape), ButtonShape.Circular);
        builder.AddComponentParameter(18, nameof(SxButton.Size), ToolbarControlSize);
        builder.AddComponentParameter(19, nameof(SxButton.IconStart), "wand-magic-sparkles");
        builder.AddComponentParameter(20, nameof(SxButton.AriaLabel), EffectiveRewriteLabel);
        builder.AddComponentParameter(21, nameof(SxButton.Adaptive), true);
        // Disabled during preview, when disabled or read-only, and while a rewrite is in progress.
        builder.AddComponentParameter(22, nameof(SxButton.Disabled), !CanRewrite);
        builder.AddComponentParameter(23, nameof(SxButton.Class), GetRewriteButtonClass());
        builder.AddComponentParameter(24, nameof(SxButton.OnClick), EventCallback.Factory.Create<MouseEventArgs>(this, RewriteCurrentTextAsync));
        builder.AddAttribute(25, nameof(SxButton.ChildContent), (RenderFragment)(content => content.AddContent(0, EffectiveRewriteLabel)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the status region with a waveform meter. Its accessible label and title come from
    /// GetDictationStatusLabel.
    /// </summary>
    private void RenderStatusContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", GetDictationMeterClass());
        builder.AddAttribute(2, "role", "status");
        builder.AddAttribute(3, "aria-live", "polite");
        builder.AddAttribute(4, "aria-label", GetDictationStatusLabel());
        builder.AddAttribute(5, "title", GetDictationStatusLabel());
        builder.AddAttribute(6, ScopeAttribute);

        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "sx-ai-markdown-input__dictation-wave");
        builder.AddAttribute(9, "aria-hidden", "true");
        builder.AddAttribute(10, ScopeAttribute);

        // GetWaveformLevels always yields MaxDictationLevelBars values. Each bar's height is
        // passed as a CSS custom property.
        foreach (var level in GetWaveformLevels())
        {
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "sx-ai-markdown-input__dictation-bar");
            builder.AddAttribute(13, "style", GetWaveformBarStyle(level));
            builder.AddAttribute(14, ScopeAttribute);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the compact language select, the dictation start/stop button and, when enabled, the
    /// submit button.
    /// </summary>
    private void RenderSecondaryContent(RenderTreeBuilder builder)
    {
        if (!HideLanguageLabel)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "sx-ai-markdown-input__language");
            builder.AddAttribute(2, ScopeAttribute);
            builder.OpenComponent<SxSelect<string>>(3);
            // Falls back to the auto value when nothing is selected yet.
            builder.AddComponentParameter(4, nameof(SxSelect<string>.Value), _selectedDictationLanguage ?? AutoDictationLanguageValue);
            builder.AddComponentParameter(5, nameof(SxSelect<string>.ValueChanged), EventCallback.Factory.Create<string>(this, HandleDictationLanguageChanged));
            builder.AddComponentParameter(6, nameof(SxSelect<string>.Options), GetEffectiveDictationLanguageOptions());
            builder.AddComponentParameter(7, nameof(SxSelect<string>.LabelSelector), new Func<string, string>(GetDictationLanguageLabel));
            builder.AddComponentParameter(8, nameof(SxSelect<string>.Compact), true);
            builder.AddComponentParameter(9, nameof(SxSelect<string>.Borderless), true);
            builder.AddComponentParameter(10, nameof(SxSelect<string>.SingleLine), true);
            // Shows a loading state while audio devices are being enumerated, because the select
            // shares that fetch.
            builder.AddComponentParameter(11, nameof(SxSelect<string>.Loading), _dictationAudioInputDevicesLoading);
            builder.AddComponentParameter(12, nameof(SxSelect<string>.AriaLabel), EffectiveDictationLanguageAriaLabel);
            builder.AddComponentParameter(13, nameof(SxSelect<string>.Placeholder), EffectiveDictationLanguagePlaceholder);
            builder.AddComponentParameter(14, nameof(SxSelect<string>.Width), "auto");
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenComponent<SxButton>(15);
        builder.AddComponentParameter(16, nameof(SxButton.Appearance), ButtonAppearance.Lightweight);
        builder.AddComponentParameter(17, nameof(SxButton.Shape), ButtonShape.Circular);
        builder.AddComponentParameter(18, nameof(SxButton.Size), ToolbarControlSize);
        builder.AddComponentParameter(19, nameof(SxButton.IconStart), _dictating ? "stop" : "microphone");
        builder.AddComponentParameter(20, nameof(SxButton.IconOnly), true);
        builder.AddComponentParameter(21, nameof(SxButton.AriaLabel), _dictating ? EffectiveDictationStopLabel : EffectiveDictationLabel);
        // CanDictate keeps the button enabled while dictating, so the same button stops the
        // session.
        builder.AddComponentParameter(22, nameof(SxButton.Disabled), !CanDictate);
        builder.AddComponentParameter(23, nameof(SxButton.OnClick), EventCallback.Factory.Create<MouseEventArgs>(this, ToggleDictationAsync));
        builder.CloseComponent();

        // Submit is shown only when a handler exists. Its disabled state follows SubmitDisabled.
        if (ShowSubmitButton && OnSubmitRequested.HasDelegate)
        {
            builder.OpenComponent<SxButton>(24);
            builder.AddComponentParameter(25, nameof(SxButton.Appearance), SubmitAppearance);
            builder.AddComponentParameter(26, nameof(SxButton.Shape), SubmitShape);
            builder.AddComponentParameter(27, nameof(SxButton.Size), ToolbarControlSize);
            builder.AddComponentParameter(28, nameof(SxButton.IconStart), SubmitIcon);
            builder.AddComponentParameter(29, nameof(SxButton.AriaLabel), SubmitAriaLabel ?? EffectiveSubmitLabel);
            builder.AddComponentParameter(30, nameof(SxButton.Adaptive), true);
            builder.AddComponentParameter(31, nameof(SxButton.Disabled), SubmitDisabled);
            builder.AddComponentParameter(32, nameof(SxButton.OnClick), EventCallback.Factory.Create<MouseEventArgs>(this, SubmitRequestedAsync));
            builder.AddComponentParameter(33, nameof(SxButton.Class), "sx-ai-markdown-input__submit");
            builder.AddAttribute(34, nameof(SxButton.ChildContent), (RenderFragment)(content => content.AddContent(0, EffectiveSubmitLabel)));
            builder.CloseComponent();
        }
    }

    private string GetWrapperClass() => CombineClass(
        "sx-ai-markdown-input",
        _preview ? "sx-ai-markdown-input--previewing" : null,
        !SupportsMarkdown ? "sx-ai-markdown-input--plain-text" : null,
        IsDisabled ? "sx-is-disabled" : null);

    /// <summary>
    /// Reads the stored auto-rewrite flag once, after the first render. Failures from a missing
    /// module, JS errors or a dropped circuit are swallowed, and the parameter value stays in
    /// effect.
    /// </summary>
    private async Task LoadAutoRewritePreferenceAsync()
    {
        if (!PersistAutoRewrite || _autoRewritePreferenceLoaded || _disposed)
        {
            return;
        }

        try
        {
            // Imports the shared module on first use. A null result becomes
            // InvalidOperationException so the same catch filter handles it.
            if (_platformDictationModule is null)
            {
                var module = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/BrinoRex.Blazor/js/sx-ai-markdown-input.js");
                _platformDictationModule = module ?? throw new InvalidOperationException(PlatformDictationModuleUnavailableMessage);
            }

            // Null means nothing was stored, so the current value is kept and no change event is
            // raised.
            var storedValue = await _platformDictationModule.InvokeAsync<bool?>("getBooleanPreference", AutoRewriteStorageKey);
            if (!_disposed && storedValue is not null)
            {
                _autoRewrite = storedValue.Value;
                await AutoRewriteChanged.InvokeAsync(_autoRewrite);
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or JSException or JSDisconnectedException)
        {
        }
        finally
        {
            // Marked loaded even after a failure, so the read is never retried.
            _autoRewritePreferenceLoaded = true;
        }
    }

    /// <summary>
    /// Writes the current auto-rewrite flag. Errors are swallowed, so the toggle still works in
    /// memory.
    /// </summary>
    private async Task PersistAutoRewritePreferenceAsync()
    {
        if (!PersistAutoRewrite || _disposed)
        {
            return;
        }

        try
        {
            if (_platformDictationModule is null)
            {
                var module = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/BrinoRex.Blazor/js/sx-ai-markdown-input.js");
                _platformDictationModule = module ?? throw new InvalidOperationException(PlatformDictationModuleUnavailableMessage);
            }

            await _platformDictationModule.InvokeVoidAsync("setBooleanPreference", AutoRewriteStorageKey, _autoRewrite);
        }
        catch (Exception exception) when (exception is InvalidOperationException or JSException or JSDisconnectedException)
        {
        }
    }

    /// <summary>
    /// Restores the last language the user picked, but only when the parent gave no explicit
    /// DictationLanguage.
    /// </summary>
    private async Task LoadDictationLanguagePreferenceAsync()
    {
        if (!PersistDictationLanguage || _dictationLanguagePreferenceLoaded || !string.IsNullOrWhiteSpace(DictationLanguage) || _disposed)
        {
            return;
        }

        try
        {
            if (_platformDictationModule is null)
            {
                var module = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/BrinoRex.Blazor/js/sx-ai-markdown-input.js");
                _platformDictationModule = module ?? throw new InvalidOperationException(PlatformDictationModuleUnavailableMessage);
            }

            // A blank stored value is ignored, leaving the current selection unchanged.
            var storedLanguage = await _platformDictationModule.InvokeAsync<string?>("getStringPreference", DictationLanguageStorageKey);
            if (!_disposed && !string.IsNullOrWhiteSpace(storedLanguage))
            {
                _selectedDictationLanguage = storedLanguage;
                await DictationLanguageChanged.InvokeAsync(_selectedDictationLanguage);
                // Rerenders through InvokeAsync, because the language select and menu must show
                // the restored choice.
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or JSException or JSDisconnectedException)
        {
        }
        finally
        {
            _dictationLanguagePreferenceLoaded = true;
        }
    }

    /// <summary>
    /// Stores the chosen language. When none is selected, the auto value is stored.
    /// </summary>
    private async Task PersistDictationLanguagePreferenceAsync()
    {
        if (!PersistDictationLanguage || _disposed)
        {
            return;
        }

        try
        {
            if (_platformDictationModule is null)
            {
                var module = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/BrinoRex.Blazor/js/sx-ai-markdown-input.js");
                _platformDictationModule = module ?? throw new InvalidOperationException(PlatformDictationModuleUnavailableMessage);
            }

            await _platformDictationModule.InvokeVoidAsync("setStringPreference", DictationLanguageStorageKey, _selectedDictationLanguage ?? AutoDictationLanguageValue);
        }
        catch (Exception exception) when (exception is InvalidOperationException or JSException or JSDisconnectedException)
        {
        }
    }

    /// <summary>
    /// Tells the JS module how Enter should behave in the editor, calling back into
    /// OnEditorSubmitRequested through _componentReference.
    /// </summary>
    private async Task ConfigureEditorKeyboardAsync()
    {
        if (_disposed)
        {
            return;
        }

        // Encodes every input of the keyboard options, for example "False:False:False:False:True".
        // An identical string means the JS side is already configured.
        var signature = $"{_multilineText}:{IsDisabled}:{ReadOnly}:{_preview}:{OnSubmitRequested.HasDelegate}";
        if (_keyboardSignature == signature || _componentReference is null)
        {
            return;
        }

        // Stored before the JS call, so a failed call is not retried until some part of the
        // signature changes.
        _keyboardSignature = signature;
        try
        {
            if (_platformDictationModule is null)
            {
                var module = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/BrinoRex.Blazor/js/sx-ai-markdown-input.js");
                _platformDictationModule = module ?? throw new InvalidOperationException(PlatformDictationModuleUnavailableMessage);
            }

            // Enabled means a submit handler exists. Disabled covers disabled, read-only and
            // preview, when Enter should not submit.
            await _platformDictationModule.InvokeVoidAsync(
                "configureEditorKeyboard",
                _rootElement,
                _componentReference,
                new EditorKeyboardOptions(OnSubmitRequested.HasDelegate, _multilineText, IsDisabled || ReadOnly || _preview));
        }
        catch (Exception exception) when (exception is InvalidOperationException or JSException or JSDisconnectedException)
        {
        }
    }

    /// <summary>
    /// Enables or disables the JS drag-resize behaviour on the root element.
    /// </summary>
    private async Task ConfigureEditorResizeAsync()
    {
        if (_disposed)
        {
            return;
        }

        // Unlike the keyboard signature, preview is not part of this one.
        var signature = $"{ResizableEditor}:{IsDisabled}:{ReadOnly}";
        if (_resizeSignature == signature)
        {
            return;
        }

        try
        {
            if (_platformDictationModule is null)
            {
                var module = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/BrinoRex.Blazor/js/sx-ai-markdown-input.js");
                _platformDictationModule = module ?? throw new InvalidOperationException(PlatformDictationModuleUnavailableMessage);
            }

            await _platformDictationModule.InvokeVoidAsync(
                "configureEditorResize",
                _rootElement,
                new EditorResizeOptions(ResizableEditor, IsDisabled || ReadOnly));
            // Stored only after success, so a failed call is retried on the next render.
            _resizeSignature = signature;
        }
        catch (Exception exception) when (exception is InvalidOperationException or JSException or JSDisconnectedException)
        {
        }
    }

    /// <summary>
    /// Called from JS on the submit key, and by the submit button through SubmitRequestedAsync.
    /// </summary>
    [JSInvokable]
    public async Task OnEditorSubmitRequested()
    {
        if (_disposed)
        {
            return;
        }

        // Pulls the textarea's DOM value first, because it can be ahead of Value when input events
        // are delayed.
        await FlushEditorValueAsync();

        // Checked after the flush, so text only present in the DOM can still enable submission.
        if (SubmitDisabled || !OnSubmitRequested.HasDelegate)
        {
            return;
        }

        await OnSubmitRequested.InvokeAsync();
    }

    private Task SubmitRequestedAsync() => OnEditorSubmitRequested();

    /// <summary>
    /// Reads the textarea content from the DOM and routes it through HandleValueChanged when it
    /// differs ordinally from Value. JS failures are swallowed.
    /// </summary>
    private async Task FlushEditorValueAsync()
    {
        if (_disposed)
        {
            return;
        }

        try
        {
            if (_platformDictationModule is null)
            {
                var module = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/BrinoRex.Blazor/js/sx-ai-markdown-input.js");
                _platformDictationModule = module ?? throw new InvalidOperationException(PlatformDictationModuleUnavailableMessage);
            }

            var currentEditorValue = await _platformDictationModule.InvokeAsync<string?>("getEditorValue", _rootElement);
            // A null result is treated as nothing to apply, not as clearing the editor.
            if (currentEditorValue is not null && !string.Equals(currentEditorValue, Value, StringComparison.Ordinal))
            {
                await HandleValueChanged(currentEditorValue);
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or JSException or JSDisconnectedException)
        {
        }
    }

    private async Task HandleValueChanged(string? value)
    {
        if (_disposed)
        {
            return;
        }

        Value = value;
        await ValueChanged.InvokeAsync(value);
    }

    /// <summary>
    /// While dictating, the button stops the session and shows the finishing status; otherwise it
    /// starts one.
    /// </summary>
    private Task ToggleDictationAsync()
    {
        if (_dictating)
        {
            StopDictation(showStatus: true);
            return Task.CompletedTask;
        }

        return StartDictationAsync();
    }

    /// <summary>
    /// Runs one dictation session end to end: initialize state, await the chosen source, apply or
    /// report its result, and always reset session fields in finally.
    /// </summary>
    private async Task StartDictationAsync()
    {
        // With no source, report why. The platform-specific message is used once the browser probe
        // has found no support.
        if (!HasDictationSource)
        {
            ShowStatus(HasCheckedUnsupportedPlatformDictation ? EffectivePlatformDictationUnavailableMessage : EffectiveDictationUnavailableMessage, "warning", false);
            return;
        }

        if (_dictating)
        {
            return;
        }

        // Each session gets its own token source. The finally block compares it by reference
        // before clearing shared state.
        var cancellation = new CancellationTokenSource();
        _dictationCancellation = cancellation;
        _dictating = true;
        // The base text is captured before any partial arrives, so partials replace each other
        // after it.
        _dictationBaseValue = Value;
        _dictationPartialText = null;
        _liveDictationLevels = null;
        _ignoreCurrentDictationResult = false;
        ResetDictationDiagnostics();

        ShowStatus(L["AiMarkdownInput.Status.Dictating"], "info", true);

        try
        {
            // Returns the final transcript. Partials arrive meanwhile through
            // HandleDictationPartialAsync and are already written into Value.
            var transcript = await RunDictationAsync(cancellation.Token);
            if (_disposed)
            {
                return;
            }

            // A submit stopped this session, so its text must not be re-inserted into a cleared or
            // submitted editor.
            if (_ignoreCurrentDictationResult)
            {
                UpdateDictationDiagnostics("completed", "ignored after submit");
                return;
            }

            if (!string.IsNullOrWhiteSpace(transcript))
            {
                // The browser path already counts its final result in
                // OnPlatformDictationCompleted, so it is not counted twice here.
                if (!string.Equals(_dictationDiagnosticsSource, "browser", StringComparison.Ordinal))
                {
                    _dictationFinalCount++;
                }

                UpdateDictationDiagnostics("completed", $"final {transcript.Trim().Length} chars");
                // Applied as final, so the base moves past the transcript. It replaces the last
                // partial after the original base text.
                await ApplyDictationTextAsync(transcript, isFinal: true);
                await OnDictationCompleted.InvokeAsync(transcript);
                ClearDictationDiagnosticStatus();
                return;
            }

            // No final text, but partial text is already in Value, so it is only reported, not
            // re-applied.
            if (!string.IsNullOrWhiteSpace(_dictationPartialText))
            {
                UpdateDictationDiagnostics("completed", $"partial {_dictationPartialText.Trim().Length} chars");
                await OnDictationCompleted.InvokeAsync(_dictationPartialText);
                ClearDictationDiagnosticStatus();
                return;
            }

            UpdateDictationDiagnostics("completed", "empty transcript");
            ShowStatus(L["AiMarkdownInput.Status.NoDictationText"], "warning");
        }
        catch (Exception exception) when (exception is InvalidOperationException or NotSupportedException or JSException)
        {
            // Source failures become a visible warning with the exception message. This warning is
            // not flagged as diagnostic, so it shows even with diagnostics off.
            _dictationDiagnosticsError = exception.Message;
            UpdateDictationDiagnostics("error", exception.Message);
            ShowStatus(exception.Message, "warning");
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes from the stop button or a submit. A submit suppresses the stopped
            // message.
            if (!_disposed)
            {
                if (_suppressDictationStopStatus)
                {
                    ClearDictationDiagnosticStatus();
                }
                else
                {
                    ShowStatus(L["AiMarkdownInput.Status.DictationStopped"], "info", true);
                }
            }
        }
        finally
        {
            // Clear the shared fields only if no other session has replaced this token source;
            // StopDictation with showStatus false may already have cleared them.
            if (ReferenceEquals(_dictationCancellation, cancellation))
            {
                _dictationCancellation = null;
                _dictating = false;
            }
            cancellation.Dispose();
            _dictationBaseValue = null;
            _dictationPartialText = null;
            _liveDictationLevels = null;
            _ignoreCurrentDictationResult = false;
            _suppressDictationStopStatus = false;
        }
    }

    /// <summary>
    /// Picks exactly one source and records its name for diagnostics. Caller delegates come first,
    /// then a supported native service, then the browser module.
    /// </summary>
    private Task<string?> RunDictationAsync(CancellationToken cancellationToken)
    {
        if (DictateStreamingAsync is not null)
        {
            _dictationDiagnosticsSource = "delegate-streaming";
            return DictateStreamingAsync(GetRequestedDictationLanguage(), HandleDictationPartialAsync, cancellationToken);
        }

        if (DictateWithOptionsAsync is not null)
        {
            _dictationDiagnosticsSource = "delegate-options";
            return DictateWithOptionsAsync(GetRequestedDictationLanguage(), cancellationToken);
        }

        if (DictateWithCancellationAsync is not null)
        {
            _dictationDiagnosticsSource = "delegate-cancellation";
            return DictateWithCancellationAsync(cancellationToken);
        }

        if (DictateAsync is not null)
        {
            _dictationDiagnosticsSource = "delegate";
            // WaitAsync stops waiting on cancellation, but the delegate itself gets no token.
            return DictateAsync().WaitAsync(cancellationToken);
        }

        // The native service gets an explicit language. For example, with auto selected and
        // CurrentUICulture "de-DE" it receives "de-DE", plus interim results, level callbacks and
        // the chosen device id.
        if (EnablePlatformDictation && NativeDictationService is { IsSupported: true } nativeDictationService)
        {
            _dictationDiagnosticsSource = "native";
            return nativeDictationService.DictateAsync(
                new DictationOptions(
                    GetRequestedDictationLanguage() ?? GetDefaultDictationLanguage(),
                    InterimResults: true,
                    PreferOnDevice: true,
                    OnLevelsAsync: HandleDictationLevelsAsync,
                    AudioInputDeviceId: GetRequestedDictationAudioInputDeviceId()),
                HandleDictationPartialAsync,
                cancellationToken);
        }

        _dictationDiagnosticsSource = "browser";
        return RunPlatformDictationAsync(cancellationToken);
    }

    /// <summary>
    /// Asks the JS module once whether the browser can dictate, then rerenders so the button and
    /// messages reflect the answer.
    /// </summary>
    private async Task RefreshPlatformDictationSupportAsync()
    {
        if (!EnablePlatformDictation || DictateAsync is not null || DictateWithCancellationAsync is not null || NativeDictationService is { IsSupported: true } || _checkingPlatformDictationSupport || _disposed)
        {
            return;
        }

        _checkingPlatformDictationSupport = true;
        try
        {
            _platformDictationModule ??= await JS.InvokeAsync<IJSObjectReference>("import", "./_content/BrinoRex.Blazor/js/sx-ai-markdown-input.js")
                ?? throw new InvalidOperationException(PlatformDictationModuleUnavailableMessage);
            _platformDictationSupported = await _platformDictationModule.InvokeAsync<bool>("isPlatformDictationSupported");
            _platformDictationSupportChecked = true;
        }
        catch (Exception exception) when (exception is InvalidOperationException or JSException or JSDisconnectedException)
        {
            // A failed probe counts as checked and unsupported, so later starts show the
            // platform-unavailable message.
            _platformDictationSupported = false;
            _platformDictationSupportChecked = true;
        }
        finally
        {
            _checkingPlatformDictationSupport = false;
            if (!_disposed)
            {
                // Rerenders even after failure, because HasBrowserPlatformDictation changed from
                // its optimistic default.
                await InvokeAsync(StateHasChanged);
            }
        }
    }

    /// <summary>
    /// Loads the microphone list once, from the native provider when one is registered, otherwise
    /// from the browser module.
    /// </summary>
    private async Task RefreshDictationAudioInputDevicesAsync()
    {
        if (_dictationAudioInputDevicesLoading || _dictationAudioInputDevicesLoaded || DictationAudioInputDevices is { Count: > 0 } || _disposed)
        {
            return;
        }

        var nativeProvider = NativeDictationAudioInputDeviceProvider;
        // Without a native provider and with platform dictation off there is nothing to query, so
        // the list is marked loaded and stays empty.
        if (nativeProvider is null && !EnablePlatformDictation)
        {
            _dictationAudioInputDevicesLoaded = true;
            return;
        }

        _dictationAudioInputDevicesLoading = true;
        try
        {
            if (nativeProvider is not null)
            {
                _nativeDictationAudioInputDevices = await nativeProvider.GetAudioInputDevicesAsync();
            }
            else
            {
                _platformDictationModule ??= await JS.InvokeAsync<IJSObjectReference>("import", "./_content/BrinoRex.Blazor/js/sx-ai-markdown-input.js")
                    ?? throw new InvalidOperationException(PlatformDictationModuleUnavailableMessage);
                // A null list from JS becomes empty, so the device picker stays hidden.
                _platformDictationAudioInputDevices = await _platformDictationModule.InvokeAsync<IReadOnlyList<DictationAudioInputDevice>>("enumerateAudioInputDevices")
                    ?? [];
            }

            _dictationAudioInputDevicesLoaded = true;
        }
        catch (Exception exception) when (exception is InvalidOperationException or NotSupportedException or JSException or JSDisconnectedException)
        {
            // On failure both lists are emptied and marked loaded, hiding the picker and recording
            // the error in diagnostics.
            _nativeDictationAudioInputDevices = [];
            _platformDictationAudioInputDevices = [];
            _dictationAudioInputDevicesLoaded = true;
            UpdateDictationDiagnostics("audio-input-error", exception.Message);
        }
        finally
        {
            // Clears the loading flag that the language select shows as its loading state.
            _dictationAudioInputDevicesLoading = false;
            if (!_disposed)
            {
                await InvokeAsync(StateHasChanged);
            }
        }
    }

    /// <summary>
    /// Partials may arrive from a native service or from JS off the renderer's context, so the work
    /// is dispatched through InvokeAsync. Whitespace-only partials are not counted.
    /// </summary>
    private Task HandleDictationPartialAsync(string? partialText) => InvokeAsync(async () =>
    {
        if (!string.IsNullOrWhiteSpace(partialText))
        {
            _dictationPartialCount++;
            UpdateDictationDiagnostics("partial", $"{partialText.Trim().Length} chars");
        }

        await ApplyDictationTextAsync(partialText, isFinal: false);
    });

    /// <summary>
    /// Folds incoming levels into the rolling history, records the peak for diagnostics and
    /// rerenders the meter. An empty input clears the history.
    /// </summary>
    private Task HandleDictationLevelsAsync(IReadOnlyList<double> levels) => InvokeAsync(() =>
    {
        var mergedLevels = MergeDictationLevels(levels);
        _liveDictationLevels = mergedLevels;
        _dictationLevelCount++;
        _dictationLastLevel = mergedLevels.Count == 0 ? 0d : mergedLevels.Max();
        UpdateDictationDiagnostics("levels", $"{_dictationLastLevel:0.00}");
        StateHasChanged();
    });

    /// <summary>
    /// Resolved on first access and cached, including a null result when no IDictationService is
    /// registered.
    /// </summary>
    private IDictationService? NativeDictationService
    {
        get
        {
            if (_nativeDictationServiceResolved)
            {
                return _nativeDictationService;
            }

            _nativeDictationService = Services.GetService<IDictationService>();
            _nativeDictationServiceResolved = true;
            return _nativeDictationService;
        }
    }

    private IDictationAudioInputDeviceProvider? NativeDictationAudioInputDeviceProvider
    {
        get
        {
            if (_nativeDictationAudioInputDeviceProviderResolved)
            {
                return _nativeDictationAudioInputDeviceProvider;
            }

            _nativeDictationAudioInputDeviceProvider = Services.GetService<IDictationAudioInputDeviceProvider>();
            _nativeDictationAudioInputDeviceProviderResolved = true;
            return _nativeDictationAudioInputDeviceProvider;
        }
    }

    private global::BrinoRex.Core.ILanguageProvider? DictationLanguageProvider
    {
        get
        {
            if (_dictationLanguageProviderResolved)
            {
                return _dictationLanguageProvider;
            }

            _dictationLanguageProvider = Services.GetService<global::BrinoRex.Core.ILanguageProvider>();
            _dictationLanguageProviderResolved = true;
            return _dictationLanguageProvider;
        }
    }

    private IAiTextRewriteService? RewriteService
    {
        get
        {
            if (_rewriteServiceResolved)
            {
                return _rewriteService;
            }

            _rewriteService = Services.GetService<IAiTextRewriteService>();
            _rewriteServiceResolved = true;
            return _rewriteService;
        }
    }

    /// <summary>
    /// Starts a browser dictation session in JS and waits for OnPlatformDictationCompleted or
    /// OnPlatformDictationError to finish it.
    /// </summary>
    private async Task<string?> RunPlatformDictationAsync(CancellationToken cancellationToken)
    {
        _platformDictationModule ??= await JS.InvokeAsync<IJSObjectReference>("import", "./_content/BrinoRex.Blazor/js/sx-ai-markdown-input.js")
            ?? throw new InvalidOperationException(PlatformDictationModuleUnavailableMessage);

        // Support is checked again at start, and an unsupported browser becomes a
        // NotSupportedException that StartDictationAsync shows as a warning.
        var supported = await _platformDictationModule.InvokeAsync<bool>("isPlatformDictationSupported", cancellationToken);
        if (!supported)
        {
            throw new NotSupportedException(EffectivePlatformDictationUnavailableMessage);
        }

        // Asynchronous continuations keep the JS callback that completes this source from running
        // StartDictationAsync's remaining work inline.
        _platformDictationCompletion = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _platformDictationReference ??= DotNetObjectReference.Create(this);

        var sessionId = await _platformDictationModule.InvokeAsync<string>(
            "startPlatformDictation",
            cancellationToken,
            new PlatformDictationOptions(
                GetRequestedDictationLanguage(),
                AutoDictationLanguageValue,
                GetRequestedDictationAudioInputDeviceId()),
            _platformDictationReference);
        _platformDictationSessionId = sessionId;

        // Cancellation asks JS to stop the session on the renderer's context. The registration is
        // removed when this method exits.
        using var stopRegistration = cancellationToken.Register(() => _ = InvokeAsync(StopPlatformDictationAsync));
        try
        {
            return await _platformDictationCompletion.Task.WaitAsync(cancellationToken);
        }
        catch (OperationCanceledException) when (_platformDictationCompletion is not null)
        {
            // On cancel, request a stop and give the browser up to 1200 ms to deliver its final
            // transcript. If it arrives in time it is returned as a normal result; otherwise the
            // cancellation is rethrown.
            await StopPlatformDictationAsync();

            var finalTask = _platformDictationCompletion.Task;
            if (await Task.WhenAny(finalTask, Task.Delay(TimeSpan.FromMilliseconds(1200))) == finalTask)
            {
                return await finalTask;
            }

            throw;
        }
        finally
        {
            // Clearing the session id makes later StopPlatformDictationAsync calls no-ops.
            _platformDictationSessionId = null;
            _platformDictationCompletion = null;
        }
    }

    /// <summary>
    /// Stops the active browser session, if any. Interop, disposal and cancellation failures are
    /// swallowed so stop paths and DisposeAsync continue.
    /// </summary>
    private async Task StopPlatformDictationAsync()
    {
        if (_platformDictationModule is null || string.IsNullOrWhiteSpace(_platformDictationSessionId))
        {
            return;
        }

        try
        {
            await _platformDictationModule.InvokeVoidAsync("stopPlatformDictation", _platformDictationSessionId);
        }
        catch (TaskCanceledException)
        {
        }
        catch (JSDisconnectedException)
        {
        }
        catch (JSException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    [JSInvokable]
    public Task OnPlatformDictationPartial(string? partialText)
    {
        if (_disposed)
        {
            return Task.CompletedTask;
        }

        return HandleDictationPartialAsync(partialText);
    }

    /// <summary>
    /// JS callback for the browser's final result. It counts and logs the result, then completes
    /// the pending task; TrySetResult ignores a session that already completed.
    /// </summary>
    [JSInvokable]
    public Task OnPlatformDictationCompleted(string? transcript)
    {
        if (_disposed)
        {
            return Task.CompletedTask;
        }

        if (!string.IsNullOrWhiteSpace(transcript))
        {
            _dictationFinalCount++;
            UpdateDictationDiagnostics("completed", $"final {transcript.Trim().Length} chars");
        }
        else
        {
            UpdateDictationDiagnostics("completed", "empty transcript");
        }

        _platformDictationCompletion?.TrySetResult(transcript);
        return Task.CompletedTask;
    }

    [JSInvokable]
    public Task OnPlatformDictationError(string? message)
    {
        if (_disposed)
        {
            return Task.CompletedTask;
        }

        _dictationDiagnosticsError = message;
        UpdateDictationDiagnostics("error", message);
        // A blank error message is replaced with the platform-unavailable text. The error surfaces
        // through the InvalidOperationException catch in StartDictationAsync.
        _platformDictationCompletion?.TrySetException(new InvalidOperationException(string.IsNullOrWhiteSpace(message) ? EffectivePlatformDictationUnavailableMessage : message));
        return Task.CompletedTask;
    }

    [JSInvokable]
    public Task OnPlatformDictationLevels(double[]? levels)
    {
        if (_disposed)
        {
            return Task.CompletedTask;
        }

        // Null becomes empty, which MergeDictationLevels turns into an empty history, so the meter
        // falls back to silent bars.
        return HandleDictationLevelsAsync(levels ?? Array.Empty<double>());
    }

    [JSInvokable]
    public Task OnPlatformDictationEvent(string? eventName, string? detail)
    {
        if (_disposed)
        {
            return Task.CompletedTask;
        }

        // Disposal is checked again inside the dispatch, because the component may be disposed
        // before the queued work runs.
        return InvokeAsync(() =>
        {
            if (_disposed)
            {
                return;
            }

            UpdateDictationDiagnostics(string.IsNullOrWhiteSpace(eventName) ? "event" : eventName, detail);
            StateHasChanged();
        });
    }

    /// <summary>
    /// Writes dictated text into Value as the base text plus the trimmed addition. Partials
    /// overwrite the previous partial; a final result also advances the base.
    /// </summary>
    private async Task ApplyDictationTextAsync(string? text, bool isFinal)
    {
        if (_disposed || _ignoreCurrentDictationResult || string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        var trimmedText = text.Trim();
        // Repeated identical partials are skipped, avoiding redundant ValueChanged events.
        if (!isFinal && string.Equals(trimmedText, _dictationPartialText, StringComparison.Ordinal))
        {
            return;
        }

        _dictationPartialText = trimmedText;
        // For example, base "Hello" and partial "world" give "Hello", two newlines, "world"; a
        // later partial "world again" replaces that tail instead of adding another line.
        var nextValue = AppendText(_dictationBaseValue, trimmedText);
        await HandleValueChanged(nextValue);

        if (isFinal)
        {
            // After a final result the base includes it, so any further text from the same session
            // appends after it.
            _dictationBaseValue = nextValue;
        }
        else
        {
            ShowStatus(L["AiMarkdownInput.Status.DictationProgress", trimmedText.Length], "info", true);
        }
    }

    /// <summary>
    /// Rewrites the whole current Value using the first available source: the stream delegate, the
    /// plain delegate, then the injected service. Empty output leaves a warning.
    /// </summary>
    private async Task RewriteCurrentTextAsync()
    {
        if (_disposed)
        {
            return;
        }

        var rewriteService = RewriteService;
        if (RewriteAsync is null && RewriteStreamAsync is null && rewriteService is null)
        {
            ShowStatus(EffectiveRewriteUnavailableMessage, "warning", false);
            return;
        }

        // Disables the rewrite button through CanRewrite and stops auto-rewrite from starting a
        // second run.
        _rewriting = true;
        // Removes earlier non-diagnostic warnings but leaves dictation statuses in place.
        ClearNonDiagnosticStatus();
        try
        {
            string? rewritten;
            if (RewriteStreamAsync is not null)
            {
                rewritten = await RewriteStreamingAsync(Value);
            }
            else if (RewriteAsync is not null)
            {
                rewritten = await RewriteAsync(Value);
            }
            else
            {
                // The null check above guarantees the service exists when both delegates are null.
                rewritten = await rewriteService!.RewriteAsync(Value);
            }

            rewritten = NormalizeRewrittenMarkdown(rewritten);

            // With the streaming source, Value may already hold intermediate text even when the
            // final result ends up blank.
            if (!string.IsNullOrWhiteSpace(rewritten))
            {
                await HandleValueChanged(rewritten);
                await OnRewriteCompleted.InvokeAsync(rewritten);
            }
            else
            {
                ShowStatus(L["AiMarkdownInput.Status.RewriteEmpty"], "warning", false);
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or NotSupportedException)
        {
            ShowStatus(exception.Message, "warning", false);
        }
        finally
        {
            _rewriting = false;
        }
    }

    /// <summary>
    /// Runs a rewrite only when auto-rewrite is on, Value has content and no rewrite is running. It
    /// is called after the editor loses focus.
    /// </summary>
    public async Task ApplyAutoRewriteIfEnabledAsync()
    {
        if (_disposed || !_autoRewrite || string.IsNullOrWhiteSpace(Value) || _rewriting)
        {
            return;
        }

        await RewriteCurrentTextAsync();
    }

    /// <summary>
    /// Stops dictation ahead of a submit without showing a stop message and without letting its
    /// final or late partial text reach the editor.
    /// </summary>
    public Task StopDictationForSubmitAsync()
    {
        if (_disposed)
        {
            return Task.CompletedTask;
        }

        if (!_dictating)
        {
            return Task.CompletedTask;
        }

        // Both flags are read later by StartDictationAsync and ApplyDictationTextAsync, so they
        // must be set before the cancel below.
        _ignoreCurrentDictationResult = true;
        _suppressDictationStopStatus = true;
        // With showStatus false, the dictating state is cleared immediately instead of after the
        // session's finally block.
        StopDictation(showStatus: false);
        ClearDictationDiagnosticStatus();
        return Task.CompletedTask;
    }

    public async ValueTask FocusAsync()
    {
        if (_disposed)
        {
            return;
        }

        if (_editorTextArea is not null)
        {
            await _editorTextArea.FocusAsync();
        }
    }

    /// <summary>
    /// Clears Value through HandleValueChanged, then also clears the DOM textarea directly so
    /// unflushed text cannot come back through FlushEditorValueAsync.
    /// </summary>
    public async Task ClearEditorValueAsync()
    {
        if (_disposed)
        {
            return;
        }

        await HandleValueChanged(null);

        try
        {
            if (_platformDictationModule is null)
            {
                var module = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/BrinoRex.Blazor/js/sx-ai-markdown-input.js");
                _platformDictationModule = module ?? throw new InvalidOperationException(PlatformDictationModuleUnavailableMessage);
            }

            await _platformDictationModule.InvokeVoidAsync("setEditorValue", _rootElement, null);
        }
        catch (Exception exception) when (exception is InvalidOperationException or JSException or JSDisconnectedException)
        {
        }
    }

    /// <summary>
    /// Flips the flag, notifies the parent, then stores it. A failure to store does not undo the
    /// toggle.
    /// </summary>
    private async Task ToggleAutoRewriteAsync()
    {
        if (_disposed)
        {
            return;
        }

        _autoRewrite = !_autoRewrite;
        await AutoRewriteChanged.InvokeAsync(_autoRewrite);
        await PersistAutoRewritePreferenceAsync();
    }

    /// <summary>
    /// The rerender lets OnAfterRenderAsync push the new multiline setting to the JS keyboard
    /// handler via the changed signature.
    /// </summary>
    private async Task ToggleMultilineTextAsync()
    {
        if (_disposed)
        {
            return;
        }

        _multilineText = !_multilineText;
        await MultilineTextChanged.InvokeAsync(_multilineText);
        StateHasChanged();
    }

    private async Task HandleEditorFocusAsync(FocusEventArgs args)
    {
        if (_disposed)
        {
            return;
        }

        if (OnEditorFocus.HasDelegate)
        {
            await OnEditorFocus.InvokeAsync(args);
        }
    }

    private async Task HandleEditorBlurAsync(FocusEventArgs args)
    {
        if (_disposed)
        {
            return;
        }

        if (OnEditorBlur.HasDelegate)
        {
            await OnEditorBlur.InvokeAsync(args);
        }

        // The auto-rewrite check runs after the caller's blur handler.
        await ApplyAutoRewriteIfEnabledAsync();
    }

    /// <summary>
    /// Concatenates the stream chunks and writes the normalized running text to Value after each
    /// non-empty chunk, then returns the normalized total.
    /// </summary>
    private async Task<string?> RewriteStreamingAsync(string? value)
    {
        if (RewriteStreamAsync is null)
        {
            return null;
        }

        var rewritten = new StringBuilder();
        await foreach (var chunk in RewriteStreamAsync(value))
        {
            if (string.IsNullOrEmpty(chunk))
            {
                continue;
            }

            rewritten.Append(chunk);
            // Normalization is applied to the whole buffer each time, so a preamble split across
            // chunks is removed once it fully matches.
            var currentValue = NormalizeRewrittenMarkdown(rewritten.ToString());
            if (!string.IsNullOrWhiteSpace(currentValue))
            {
                await HandleValueChanged(currentValue);
            }
        }

        return NormalizeRewrittenMarkdown(rewritten.ToString());
    }

    /// <summary>
    /// Trims the text and removes at most one leading preamble match, then trims again. Null, empty
    /// and whitespace-only input is returned unchanged.
    /// </summary>
    private static string? NormalizeRewrittenMarkdown(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        var trimmedValue = value.Trim();
        // The pattern is anchored at the start, and count 1 limits it to one replacement, so
        // matching text later in the body stays intact.
        trimmedValue = RewritePreambleRegex.Replace(trimmedValue, string.Empty, count: 1).TrimStart();

        return trimmedValue;
    }

    /// <summary>
    /// Switches between edit and preview and reports the new state. Without Markdown support it
    /// forces preview off and reports false.
    /// </summary>
    private async Task TogglePreview()
    {
        if (!SupportsMarkdown)
        {
            _preview = false;
            await PreviewChanged.InvokeAsync(false);
            return;
        }

        _preview = !_preview;
        await PreviewChanged.InvokeAsync(_preview);
    }

    /// <summary>
    /// Non-diagnostic statuses are always eligible; diagnostic ones need ShowDictationDiagnostics.
    /// </summary>
    private bool ShouldRenderStatus => !_statusIsDictationDiagnostic || ShowDictationDiagnostics;

    /// <summary>
    /// Unknown tones fall back to Info.
    /// </summary>
    private MessageIntent GetStatusIntent() => _statusTone switch
    {
        "success" => MessageIntent.Success,
        "warning" => MessageIntent.Warning,
        "error" => MessageIntent.Error,
        _ => MessageIntent.Info
    };

    /// <summary>
    /// There is a single status slot, so each call replaces whatever message was shown.
    /// </summary>
    private void ShowStatus(string message, string tone = "info", bool isDictationDiagnostic = false)
    {
        _statusMessage = message;
        _statusTone = tone;
        _statusIsDictationDiagnostic = isDictationDiagnostic;
    }

    /// <summary>
    /// Keeps a dictation diagnostic status and clears anything else.
    /// </summary>
    private void ClearNonDiagnosticStatus()
    {
        if (_statusIsDictationDiagnostic)
        {
            return;
        }

        _statusMessage = null;
        _statusTone = "info";
    }

    /// <summary>
    /// The user's dismiss clears the slot whatever kind of status it held.
    /// </summary>
    private Task DismissStatus()
    {
        _statusMessage = null;
        _statusTone = "info";
        _statusIsDictationDiagnostic = false;
        return Task.CompletedTask;
    }

    /// <summary>
    /// The counterpart of ClearNonDiagnosticStatus: it clears only dictation diagnostic statuses,
    /// so warnings stay visible.
    /// </summary>
    private void ClearDictationDiagnosticStatus()
    {
        if (!_statusIsDictationDiagnostic)
        {
            return;
        }

        _statusMessage = null;
        _statusTone = "info";
        _statusIsDictationDiagnostic = false;
    }

    private void ResetDictationDiagnostics()
    {
        _dictationDiagnosticsEvent = "start";
        _dictationDiagnosticsDetail = null;
        _dictationDiagnosticsError = null;
        _dictationPartialCount = 0;
        _dictationFinalCount = 0;
        _dictationLevelCount = 0;
        _dictationLastLevel = 0d;
    }

    private void UpdateDictationDiagnostics(string eventName, string? detail)
    {
        _dictationDiagnosticsEvent = eventName;
        _dictationDiagnosticsDetail = string.IsNullOrWhiteSpace(detail) ? null : detail;
    }

    /// <summary>
    /// Shows the source of the last session. Before any session, it infers the likely source from
    /// native or browser availability.
    /// </summary>
    private string GetDictationSourceLabel() => _dictationDiagnosticsSource switch
    {
        "native" => "Native",
        "browser" => "Browser",
        "delegate-streaming" => "Delegate Streaming",
        "delegate-options" => "Delegate Options",
        "delegate-cancellation" => "Delegate Cancellation",
        "delegate" => "Delegate",
        _ when HasNativePlatformDictation => "Native",
        _ when HasBrowserPlatformDictation => "Browser",
        _ => "None"
    };

    /// <summary>
    /// Shows the last peak and the number of level updates, for example "0.42 / 17", or a localized
    /// none when no update has arrived.
    /// </summary>
    private string GetDiagnosticsLevelLabel() =>
        _dictationLevelCount == 0
            ? L["AiMarkdownInput.Diagnostics.None"]
            : $"{_dictationLastLevel:0.00} / {_dictationLevelCount}";

    private IEnumerable<(string Label, string Value)> GetDictationStatusSummaryItems()
    {
        if (!string.IsNullOrWhiteSpace(DictationProviderStatus))
        {
            yield return (L["AiMarkdownInput.DictationProviderStatus"], DictationProviderStatus);
        }

        if (!string.IsNullOrWhiteSpace(DictationPrivacyStatus))
        {
            yield return (L["AiMarkdownInput.DictationPrivacyStatus"], DictationPrivacyStatus);
        }

        if (!string.IsNullOrWhiteSpace(DictationPermissionStatus))
        {
            yield return (L["AiMarkdownInput.DictationPermissionStatus"], DictationPermissionStatus);
        }

        if (!string.IsNullOrWhiteSpace(DictationDeviceStatus))
        {
            yield return (L["AiMarkdownInput.DictationDeviceStatus"], DictationDeviceStatus);
        }
    }

    /// <summary>
    /// Builds one flat option list: prefixed language values, then a non-selectable section marker,
    /// the default microphone and each non-blank device id, all with the audio prefix.
    /// </summary>
    private IReadOnlyList<string> GetDictationMenuOptions()
    {
        var options = new List<string>();

        foreach (var option in GetEffectiveDictationLanguageOptions())
        {
            AddUnique(options, BuildDictationLanguageOptionValue(option));
        }

        if (HasDictationAudioInputDevicePicker)
        {
            // The section marker is added directly, not through AddUnique, because it appears once
            // and carries no prefix.
            options.Add(DictationAudioInputSectionValue);
            AddUnique(options, BuildDictationAudioInputOptionValue(DefaultDictationAudioInputDeviceValue));
            foreach (var device in EffectiveDictationAudioInputDevices)
            {
                if (!string.IsNullOrWhiteSpace(device.Id))
                {
                    AddUnique(options, BuildDictationAudioInputOptionValue(device.Id));
                }
            }
        }

        return options;
    }

    /// <summary>
    /// Returns caller options with blanks and duplicates removed, or the defaults, and ensures the
    /// current selection is present. For example, options [en-US, fr-FR] with "de-DE" selected give
    /// [de-DE, en-US, fr-FR].
    /// </summary>
    private IReadOnlyList<string> GetEffectiveDictationLanguageOptions()
    {
        var selected = _selectedDictationLanguage ?? AutoDictationLanguageValue;
        var options = new List<string>();

        if (DictationLanguageOptions is { Count: > 0 } userOptions)
        {
            foreach (var option in userOptions)
            {
                if (!string.IsNullOrWhiteSpace(option) && !options.Contains(option, StringComparer.Ordinal))
                {
                    options.Add(option);
                }
            }
        }
        else
        {
            AddDefaultDictationLanguageOptions(options);
        }

        if (options.Count == 0)
        {
            options.Add(selected);
        }
        else if (!options.Contains(selected, StringComparer.Ordinal))
        {
            options.Insert(0, selected);
        }

        return options;
    }

    /// <summary>
    /// Default list: the auto value, the provider's cultures and the current UI culture, each added
    /// once.
    /// </summary>
    private void AddDefaultDictationLanguageOptions(List<string> options)
    {
        if (!string.IsNullOrWhiteSpace(AutoDictationLanguageValue))
        {
            AddUnique(options, AutoDictationLanguageValue);
        }

        var supportedLanguages = DictationLanguageProvider?.GetSupportedLanguages() ?? Array.Empty<LanguageOption>();
        // A provider offering one language or none is replaced by
        // DefaultLanguageProvider.DefaultLanguages.
        if (supportedLanguages.Count <= 1)
        {
            supportedLanguages = DefaultLanguageProvider.DefaultLanguages;
        }

        foreach (var language in supportedLanguages)
        {
            if (!string.IsNullOrWhiteSpace(language.CultureName))
            {
                AddUnique(options, language.CultureName);
            }
        }

        var currentCulture = CultureInfo.CurrentUICulture.Name;
        if (!string.IsNullOrWhiteSpace(currentCulture))
        {
            AddUnique(options, currentCulture);
        }
    }

    private static void AddUnique(List<string> options, string value)
    {
        if (!options.Contains(value, StringComparer.Ordinal))
        {
            options.Add(value);
        }
    }

    private string GetSelectedDictationMenuValue() => BuildDictationLanguageOptionValue(_selectedDictationLanguage ?? AutoDictationLanguageValue);

    private static string BuildDictationLanguageOptionValue(string language) => DictationLanguageOptionPrefix + language;

    private static string BuildDictationAudioInputOptionValue(string audioInputDeviceId) => DictationAudioInputOptionPrefix + audioInputDeviceId;

    /// <summary>
    /// Resolves a flat option value to display text: a language label, a device label, the section
    /// placeholder, or the raw value.
    /// </summary>
    private string GetDictationMenuLabel(string? value)
    {
        if (TryGetDictationLanguageOption(value, out var language))
        {
            return GetDictationLanguageLabel(language);
        }

        if (TryGetDictationAudioInputOption(value, out var audioInputDeviceId))
        {
            return GetDictationAudioInputDeviceLabel(audioInputDeviceId);
        }

        if (IsDictationAudioInputSection(value))
        {
            return EffectiveDictationAudioInputDevicePlaceholder;
        }

        return value!;
    }

    /// <summary>
    /// Renders one flat-list option, either as a section heading or as a label with a check icon
    /// when it is the current selection.
    /// </summary>
    private RenderFragment RenderDictationMenuOption(string? value) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", GetDictationMenuOptionContentClass(value));
        builder.AddAttribute(2, ScopeAttribute);

        if (IsDictationAudioInputSection(value))
        {
            builder.OpenElement(3, "span");
            builder.AddAttribute(4, "class", "sx-ai-markdown-input__dictation-menu-section-label");
            builder.AddAttribute(5, ScopeAttribute);
            builder.AddContent(6, EffectiveDictationAudioInputDevicePlaceholder);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "sx-ai-markdown-input__dictation-menu-option-text");
            builder.AddAttribute(9, ScopeAttribute);
            builder.AddContent(10, GetDictationMenuLabel(value));
            builder.CloseElement();

            if (IsDictationMenuOptionSelected(value))
            {
                builder.OpenComponent<SxIcon>(11);
                builder.AddComponentParameter(12, nameof(SxIcon.Name), "check");
                builder.AddComponentParameter(13, nameof(SxIcon.Class), "sx-ai-markdown-input__dictation-menu-check");
                builder.CloseComponent();
            }
        }

        builder.CloseElement();
    };

    private string GetDictationMenuOptionContentClass(string? value) => CombineLocalClass(
        "sx-ai-markdown-input__dictation-menu-option",
        IsDictationAudioInputSection(value) ? "sx-ai-markdown-input__dictation-menu-option--section" : null,
        TryGetDictationAudioInputOption(value, out _) ? "sx-ai-markdown-input__dictation-menu-option--audio" : null,
        IsDictationMenuOptionDisabled(value) && !IsDictationAudioInputSection(value) ? "sx-is-disabled" : null);

    /// <summary>
    /// The section marker is always disabled. A device option is disabled only when a known
    /// non-default device reports CanSelect false; unknown ids stay enabled, because the null
    /// comparison is false.
    /// </summary>
    private bool IsDictationMenuOptionDisabled(string? value)
    {
        if (IsDictationAudioInputSection(value))
        {
            return true;
        }

        return TryGetDictationAudioInputOption(value, out var audioInputDeviceId)
            && !string.Equals(audioInputDeviceId, DefaultDictationAudioInputDeviceValue, StringComparison.Ordinal)
            && GetDictationAudioInputDevice(audioInputDeviceId)?.CanSelect == false;
    }

    private bool IsDictationMenuOptionSelected(string? value)
    {
        if (TryGetDictationLanguageOption(value, out var language))
        {
            return string.Equals(language, _selectedDictationLanguage ?? AutoDictationLanguageValue, StringComparison.Ordinal);
        }

        return TryGetDictationAudioInputOption(value, out var audioInputDeviceId)
            && string.Equals(audioInputDeviceId, _selectedDictationAudioInputDeviceId ?? DefaultDictationAudioInputDeviceValue, StringComparison.Ordinal);
    }

    private bool IsLanguageSelected(string language) => string.Equals(language, _selectedDictationLanguage ?? AutoDictationLanguageValue, StringComparison.Ordinal);

    private bool IsAudioInputSelected(string audioInputDeviceId) => string.Equals(audioInputDeviceId, _selectedDictationAudioInputDeviceId ?? DefaultDictationAudioInputDeviceValue, StringComparison.Ordinal);

    private static bool IsDictationAudioInputSection(string? value) => string.Equals(value, DictationAudioInputSectionValue, StringComparison.Ordinal);

    /// <summary>
    /// Strips the prefix on success. On failure the out value is empty, not null.
    /// </summary>
    private static bool TryGetDictationLanguageOption(string? value, [NotNullWhen(true)] out string? language)
    {
        if (value?.StartsWith(DictationLanguageOptionPrefix, StringComparison.Ordinal) == true)
        {
            language = value[DictationLanguageOptionPrefix.Length..];
            return true;
        }

        language = string.Empty;
        return false;
    }

    private static bool TryGetDictationAudioInputOption(string? value, [NotNullWhen(true)] out string? audioInputDeviceId)
    {
        if (value?.StartsWith(DictationAudioInputOptionPrefix, StringComparison.Ordinal) == true)
        {
            audioInputDeviceId = value[DictationAudioInputOptionPrefix.Length..];
            return true;
        }

        audioInputDeviceId = string.Empty;
        return false;
    }

    /// <summary>
    /// The default sentinel gets its own label. Known devices use the label selector, then the
    /// device Name; unknown ids fall back to the raw id.
    /// </summary>
    private string GetDictationAudioInputDeviceLabel(string? value)
    {
        if (string.Equals(value, DefaultDictationAudioInputDeviceValue, StringComparison.Ordinal))
        {
            return EffectiveDefaultDictationAudioInputDeviceLabel;
        }

        var device = EffectiveDictationAudioInputDevices.FirstOrDefault(candidate => string.Equals(candidate.Id, value, StringComparison.Ordinal));
        return device is not null ? DictationAudioInputDeviceLabelSelector?.Invoke(device) ?? device.Name : value!;
    }

    private DictationAudioInputDevice? GetDictationAudioInputDevice(string? value) =>
        EffectiveDictationAudioInputDevices.FirstOrDefault(candidate => string.Equals(candidate.Id, value, StringComparison.Ordinal));

    /// <summary>
    /// Cancels the running session. With showStatus false the shared state is cleared at once. With
    /// showStatus true, dictation stays marked active until StartDictationAsync's finally block,
    /// and a finishing status is shown meanwhile.
    /// </summary>
    private void StopDictation(bool showStatus)
    {
        var cancellation = _dictationCancellation;
        // Nothing is running, so the flag is just reset.
        if (cancellation is null)
        {
            _dictating = false;
            return;
        }

        if (!showStatus && ReferenceEquals(_dictationCancellation, cancellation))
        {
            _dictationCancellation = null;
            _dictating = false;
        }

        cancellation.Cancel();

        if (showStatus && !_disposed)
        {
            ShowStatus(L["AiMarkdownInput.Status.DictationFinishing"], "info", true);
        }
    }

    private string GetDictationMeterClass()
    {
        var className = "sx-ai-markdown-input__dictation-status";
        if (_dictating)
        {
            className += " sx-ai-markdown-input__dictation-status--listening";
        }

        if (HasDictationLevels)
        {
            className += " sx-ai-markdown-input__dictation-status--metered";
        }

        return className;
    }

    private string GetRewriteButtonClass() => CombineLocalClass(
        "sx-ai-markdown-input__rewrite",
        _rewriting ? "sx-ai-markdown-input__rewrite--active" : null);

    private static string CombineLocalClass(params string?[] classes) =>
        string.Join(" ", classes.Where(cls => !string.IsNullOrWhiteSpace(cls)));

    /// <summary>
    /// Picks the meter's accessible text in order: idle, progress with character count, mic
    /// detected, then plain active. Each includes the language label.
    /// </summary>
    private string GetDictationStatusLabel()
    {
        var language = GetDictationLanguageLabel(_selectedDictationLanguage ?? AutoDictationLanguageValue);
        if (!_dictating)
        {
            return L["AiMarkdownInput.AriaDictationIdle", language];
        }

        if (!string.IsNullOrWhiteSpace(_dictationPartialText))
        {
            return L["AiMarkdownInput.AriaDictationProgress", _dictationPartialText.Length, language];
        }

        if (HasAudibleDictationLevels)
        {
            return L["AiMarkdownInput.AriaDictationMicDetected", language];
        }

        return L["AiMarkdownInput.AriaDictationActive", language];
    }

    private IReadOnlyList<string> GetDictationLanguageOptions() => DictationLanguageOptions ?? [];

    /// <summary>
    /// The auto value matches case-insensitively and may still be relabelled by the selector. Other
    /// values use the selector, then the provider's native name, then the default list's, then the
    /// raw value.
    /// </summary>
    private string GetDictationLanguageLabel(string value)
    {
        if (string.Equals(value, AutoDictationLanguageValue, StringComparison.OrdinalIgnoreCase))
        {
            return DictationLanguageLabelSelector?.Invoke(value) ?? EffectiveDictationAutoLanguageLabel;
        }

        if (DictationLanguageLabelSelector is not null)
        {
            return DictationLanguageLabelSelector(value);
        }

        var currentLanguage = DictationLanguageProvider?.GetSupportedLanguages()
            .FirstOrDefault(candidate => string.Equals(candidate.CultureName, value, StringComparison.OrdinalIgnoreCase));
        currentLanguage ??= DefaultLanguageProvider.DefaultLanguages
            .FirstOrDefault(candidate => string.Equals(candidate.CultureName, value, StringComparison.OrdinalIgnoreCase));

        if (!string.IsNullOrWhiteSpace(currentLanguage?.NativeName))
        {
            return currentLanguage.NativeName;
        }

        return value;
    }

    /// <summary>
    /// Blank input selects the auto value. The change is reported to the parent and then stored.
    /// </summary>
    private async Task HandleDictationLanguageChanged(string? value)
    {
        _selectedDictationLanguage = string.IsNullOrWhiteSpace(value) ? AutoDictationLanguageValue : value;
        await DictationLanguageChanged.InvokeAsync(_selectedDictationLanguage);
        await PersistDictationLanguagePreferenceAsync();
    }

    /// <summary>
    /// Dispatches a flat option value to the language or device handler, ignoring blanks and the
    /// section marker.
    /// </summary>
    private async Task HandleDictationMenuChanged(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || IsDictationAudioInputSection(value))
        {
            return;
        }

        if (TryGetDictationLanguageOption(value, out var language))
        {
            await HandleDictationLanguageChanged(language);
            return;
        }

        if (TryGetDictationAudioInputOption(value, out var audioInputDeviceId))
        {
            await HandleDictationAudioInputDeviceChanged(audioInputDeviceId);
        }
    }

    /// <summary>
    /// Stores the sentinel internally but reports null to the parent for the default microphone.
    /// </summary>
    private async Task HandleDictationAudioInputDeviceChanged(string? value)
    {
        _selectedDictationAudioInputDeviceId = string.IsNullOrWhiteSpace(value) ? DefaultDictationAudioInputDeviceValue : value;
        await DictationAudioInputDeviceIdChanged.InvokeAsync(GetRequestedDictationAudioInputDeviceId());
    }

    /// <summary>
    /// Maps the auto value, or no selection, to null so sources can choose their own language.
    /// </summary>
    private string? GetRequestedDictationLanguage()
    {
        var language = _selectedDictationLanguage;
        if (string.IsNullOrWhiteSpace(language) || string.Equals(language, AutoDictationLanguageValue, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return language;
    }

    private string? GetRequestedDictationAudioInputDeviceId()
    {
        var deviceId = _selectedDictationAudioInputDeviceId;
        if (string.IsNullOrWhiteSpace(deviceId) || string.Equals(deviceId, DefaultDictationAudioInputDeviceValue, StringComparison.Ordinal))
        {
            return null;
        }

        return deviceId;
    }

    private static string? GetDefaultDictationLanguage()
    {
        var currentCulture = CultureInfo.CurrentUICulture.Name;
        return string.IsNullOrWhiteSpace(currentCulture) ? null : currentCulture;
    }

    /// <summary>
    /// Always yields exactly MaxDictationLevelBars values. For example, 10 levels give 86 leading
    /// zeros followed by those 10; 120 levels give their newest 96.
    /// </summary>
    private IEnumerable<double> GetWaveformLevels()
    {
        var levels = ActiveDictationLevels;
        if (levels is not { Count: > 0 })
        {
            foreach (var level in SilentDictationLevels)
            {
                yield return level;
            }

            yield break;
        }

        var liveCount = Math.Min(levels.Count, MaxDictationLevelBars);
        var start = Math.Max(0, levels.Count - liveCount);
        for (var index = liveCount; index < MaxDictationLevelBars; index++)
        {
            yield return 0d;
        }

        for (var index = start; index < start + liveCount; index++)
        {
            yield return NormalizeDictationLevel(levels[index]);
        }
    }

    /// <summary>
    /// For example, level 0.456 scales to 45.6, formatted as "46" with the invariant culture,
    /// giving "--sx-ai-markdown-input-dictation-level: 46%;".
    /// </summary>
    private static string GetWaveformBarStyle(double level)
    {
        var height = (NormalizeDictationLevel(level) * 100d).ToString("0", CultureInfo.InvariantCulture);
        return "--sx-ai-markdown-input-dictation-level: " + height + "%;";
    }

    /// <summary>
    /// Keeps at most the newest MaxDictationLevelBars values, each clamped to 0–1.
    /// </summary>
    private static IReadOnlyList<double> NormalizeDictationLevels(IReadOnlyList<double> levels)
    {
        if (levels.Count == 0)
        {
            return [];
        }

        var count = Math.Min(levels.Count, MaxDictationLevelBars);
        var normalized = new double[count];
        var start = Math.Max(0, levels.Count - count);

        for (var index = 0; index < count; index++)
        {
            normalized[index] = NormalizeDictationLevel(levels[start + index]);
        }

        return normalized;
    }

    /// <summary>
    /// A batch of several levels replaces the history. A single level is appended to the existing
    /// history, dropping the oldest entry at the cap; for example, with 96 stored, entries 1–95
    /// shift left and the new value becomes the last.
    /// </summary>
    private IReadOnlyList<double> MergeDictationLevels(IReadOnlyList<double> levels)
    {
        if (levels.Count == 0)
        {
            return [];
        }

        if (levels.Count != 1)
        {
            return NormalizeDictationLevels(levels);
        }

        var nextLevel = NormalizeDictationLevel(levels[0]);
        var currentLevels = _liveDictationLevels;
        if (currentLevels is not { Count: > 0 })
        {
            return [nextLevel];
        }

        var count = Math.Min(currentLevels.Count + 1, MaxDictationLevelBars);
        var merged = new double[count];
        var start = Math.Max(0, currentLevels.Count - (count - 1));

        for (var index = 0; index < count - 1; index++)
        {
            merged[index] = NormalizeDictationLevel(currentLevels[start + index]);
        }

        merged[^1] = nextLevel;
        return merged;
    }

    /// <summary>
    /// NaN and infinities become 0; other values are clamped to 0–1.
    /// </summary>
    private static double NormalizeDictationLevel(double level)
    {
        if (double.IsNaN(level) || double.IsInfinity(level))
        {
            return 0d;
        }

        return Math.Clamp(level, 0d, 1d);
    }

    /// <summary>
    /// Joins with a blank line. For example, "Note  " and " text" become "Note", two newlines,
    /// "text"; blank current text yields just the trimmed addition.
    /// </summary>
    private static string AppendText(string? current, string addition) =>
        string.IsNullOrWhiteSpace(current)
            ? addition.Trim()
            : current.TrimEnd() + Environment.NewLine + Environment.NewLine + addition.Trim();

    /// <summary>
    /// Marks the component disposed first so pending callbacks bail out, then stops dictation,
    /// releases the JS editor hooks, the object references and the module. Interop errors are
    /// swallowed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _disposed = true;
        StopDictation(showStatus: false);
        // Stops any browser session before the .NET references it calls back into are disposed.
        await StopPlatformDictationAsync();

        if (_platformDictationModule is not null)
        {
            try
            {
                await _platformDictationModule.InvokeVoidAsync("disposeEditorKeyboard", _rootElement);
                await _platformDictationModule.InvokeVoidAsync("disposeEditorResize", _rootElement);
            }
            catch (TaskCanceledException)
            {
            }
            catch (JSDisconnectedException)
            {
            }
            catch (JSException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        _platformDictationReference?.Dispose();
        _componentReference?.Dispose();

        if (_platformDictationModule is not null)
        {
            try
            {
                // The module is released last, after the editor hooks that use it have been
                // removed.
                await _platformDictationModule.DisposeAsync();
            }
            catch (TaskCanceledException)
            {
            }
            catch (JSDisconnectedException)
            {
            }
            catch (JSException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }
    }

    /// <summary>
    /// Serialized to the JS start call, with JS interop camel-casing the property names. Continuous
    /// and InterimResults are fixed at true.
    /// </summary>
    private sealed record PlatformDictationOptions(
        string? Language,
        string AutoLanguageValue,
        string? AudioInputDeviceId)
    {
        public bool Continuous { get; init; } = true;

        public bool InterimResults { get; init; } = true;
    }

    /// <summary>
    /// Enabled tells the JS handler whether Enter may submit; Disabled suppresses submission in
    /// disabled, read-only or preview states.
    /// </summary>
    private sealed record EditorKeyboardOptions(
        bool Enabled,
        bool MultilineText,
        bool Disabled);

    /// <summary>
    /// Enabled mirrors ResizableEditor; Disabled covers disabled or read-only.
    /// </summary>
    private sealed record EditorResizeOptions(
        bool Enabled,
        bool Disabled);
}
