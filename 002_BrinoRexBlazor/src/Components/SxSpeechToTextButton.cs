/*
 * Renders a dictation toggle button that runs speech recognition through an optionally registered
 * IDictationService and reports partial and final transcripts through callbacks. BuildRenderTree
 * wraps an SxButton whose icon, class, text, label and disabled state follow the _listening and
 * _starting flags. A click goes to ToggleDictation, which either starts a run or cancels the
 * current one. Each run owns a CancellationTokenSource that is disposed when the run ends.
 * Optional provider, privacy, permission and device status strings are joined into a summary that
 * is appended to the title and aria label, and can also be shown as a status span.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.Blazor.Components;
using BrinoRex.Core;
using BrinoRex.Core.Services;

namespace BrinoRex.Blazor.Components;

public class SxSpeechToTextButton : SxComponentBase, IDisposable
{
    /// <summary>
    /// Created per dictation run and cleared in that run's finally block, so it is null when idle
    /// and StopAsync and Dispose then have nothing to cancel.
    /// </summary>
    private CancellationTokenSource? _dictationCts;
    private bool _listening;
    /// <summary>
    /// Both flags are set together when a run starts and cleared together in its finally block, so
    /// Loading stays on for the whole run.
    /// </summary>
    private bool _starting;

    [Parameter]
    public string Icon { get; set; } = "microphone";

    [Parameter]
    public string StopIcon { get; set; } = "stop";

    [Parameter]
    public string? Language { get; set; }

    [Parameter]
    public string? AudioInputDeviceId { get; set; }

    [Parameter]
    public EventCallback<string> OnPartial { get; set; }

    [Parameter]
    public EventCallback<string> OnCompleted { get; set; }

    [Parameter]
    public EventCallback<bool> ListeningChanged { get; set; }

    [Parameter]
    public string? AriaLabel { get; set; }

    [Parameter]
    public string? StartText { get; set; }

    [Parameter]
    public string? StopText { get; set; }

    [Parameter]
    public bool ShowText { get; set; }

    [Parameter]
    public string? ProviderStatus { get; set; }

    [Parameter]
    public string? PrivacyStatus { get; set; }

    [Parameter]
    public string? PermissionStatus { get; set; }

    [Parameter]
    public string? DeviceStatus { get; set; }

    [Parameter]
    public bool ShowStatusText { get; set; }

    [Parameter]
    public ButtonAppearance Appearance { get; set; } = ButtonAppearance.Stealth;

    [Parameter]
    public ButtonShape Shape { get; set; } = ButtonShape.Circular;

    [Parameter]
    public ControlSize Size { get; set; } = ControlSize.Medium;

    [Inject]
    private IBrinoRexLocalizer L { get; set; } = default!;

    [Inject]
    private IServiceProvider Services { get; set; } = default!;

    /// <summary>
    /// Resolved on each access instead of injected, so a host without a registered dictation
    /// service gets null and the button renders disabled rather than failing.
    /// </summary>
    private IDictationService? DictationService => Services.GetService<IDictationService>();
    private bool CanUse => !IsDisabled && DictationService?.IsSupported == true;
    private string StartTextValue => StartText ?? L["SpeechToText.Start"];
    private string StopTextValue => StopText ?? L["SpeechToText.Stop"];
    /// <summary>
    /// An explicit AriaLabel replaces the generated label entirely, status summary included.
    /// </summary>
    private string EffectiveAriaLabel => AriaLabel ?? AppendStatus(_listening ? StopTextValue : StartTextValue);
    private bool HasStatusSummary => !string.IsNullOrWhiteSpace(ProviderStatus)
        || !string.IsNullOrWhiteSpace(PrivacyStatus)
        || !string.IsNullOrWhiteSpace(PermissionStatus)
        || !string.IsNullOrWhiteSpace(DeviceStatus);
    /// <summary>
    /// Blank statuses are dropped, so setting only ProviderStatus "cloud" and DeviceStatus "USB"
    /// gives the two localized "label: value" parts joined by "; ".
    /// </summary>
    private string StatusSummary => string.Join("; ", GetStatusParts().Where(part => !string.IsNullOrWhiteSpace(part)));
    private string EffectiveTitle => AppendStatus(Title);

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<SxButton>(0);
        __builder.AddComponentParameter(1, "Id", Id);
        __builder.AddComponentParameter(2, "Class", GetButtonClass());
        __builder.AddComponentParameter(3, "Style", Style);
        __builder.AddComponentParameter(4, "Title", EffectiveTitle);
        __builder.AddComponentParameter(5, "Appearance", Appearance);
        __builder.AddComponentParameter(6, "Shape", Shape);
        __builder.AddComponentParameter(7, "Size", Size);
        __builder.AddComponentParameter(8, "IconStart", _listening ? StopIcon : Icon);
        __builder.AddComponentParameter(9, "AriaLabel", EffectiveAriaLabel);
        // Disabled when the component is disabled or the service is missing or reports no support.
        __builder.AddComponentParameter(10, "Disabled", !CanUse);
        __builder.AddComponentParameter(11, "Loading", _starting);
        __builder.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleDictation));
        __builder.AddMultipleAttributes(13, AdditionalAttributes);
        __builder.AddAttribute(14, "ChildContent", (RenderFragment)(__builder2 =>
        {
            if (ShowText)
            {
                __builder2.AddContent(15, _listening ? StopTextValue : StartTextValue);
            }
        }));
        __builder.CloseComponent();

        // The span sits outside the button and appears only when requested and at least one status
        // is non-blank; role status lets assistive technology announce changes.
        if (ShowStatusText && HasStatusSummary)
        {
            __builder.OpenElement(16, "span");
            __builder.AddAttribute(17, "class", "sx-speech-to-text-button__status");
            __builder.AddAttribute(18, "role", "status");
            __builder.AddAttribute(19, "brinorex-blazor");
            __builder.AddContent(20, StatusSummary);
            __builder.CloseElement();
        }
    }

    private string GetButtonClass() => CombineClass([
        "sx-speech-to-text-button",
        _listening ? "sx-is-listening" : null]);

    private string AppendStatus(string? text)
    {
        var summary = StatusSummary;
        if (string.IsNullOrWhiteSpace(summary))
        {
            return text ?? string.Empty;
        }

        // Text "Start" with summary "A: x" gives "Start. A: x"; blank text gives the summary
        // alone.
        return string.IsNullOrWhiteSpace(text) ? summary : $"{text}. {summary}";
    }

    private IEnumerable<string> GetStatusParts()
    {
        if (!string.IsNullOrWhiteSpace(ProviderStatus))
        {
            yield return $"{L["SpeechToText.ProviderStatus"]}: {ProviderStatus}";
        }

        if (!string.IsNullOrWhiteSpace(PrivacyStatus))
        {
            yield return $"{L["SpeechToText.PrivacyStatus"]}: {PrivacyStatus}";
        }

        if (!string.IsNullOrWhiteSpace(PermissionStatus))
        {
            yield return $"{L["SpeechToText.PermissionStatus"]}: {PermissionStatus}";
        }

        if (!string.IsNullOrWhiteSpace(DeviceStatus))
        {
            yield return $"{L["SpeechToText.DeviceStatus"]}: {DeviceStatus}";
        }
    }

    /// <summary>
    /// A click while a run is pending takes the stop branch: cancelling the token ends the first
    /// call's await, whose finally then resets the flags and raises ListeningChanged(false).
    /// </summary>
    private async Task ToggleDictation(MouseEventArgs args)
    {
        var service = DictationService;
        if (service is null || !service.IsSupported)
        {
            return;
        }

        if (_listening)
        {
            await StopAsync(service);
            return;
        }

        // The flags are set before the first await so the render after the click already shows the
        // stop state and the next click stops instead of starting a second run.
        _starting = true;
        _listening = true;
        await ListeningChanged.InvokeAsync(true);
        _dictationCts = new CancellationTokenSource();
        try
        {
            var options = new DictationOptions(Language, true, true, (Func<IReadOnlyList<double>, Task>?)null, AudioInputDeviceId);
            // InvokeAsync dispatches each partial result onto the component's synchronization
            // context before OnPartial is raised.
            var final = await service.DictateAsync(options, partial => InvokeAsync(() => OnPartial.InvokeAsync(partial)), _dictationCts.Token);
            // Reached only when dictation returns normally; a cancelled run skips OnCompleted.
            await OnCompleted.InvokeAsync(final);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _starting = false;
            _listening = false;
            await ListeningChanged.InvokeAsync(false);
            _dictationCts?.Dispose();
            _dictationCts = null;
        }
    }

    private async Task StopAsync(IDictationService service)
    {
        // The token is cancelled before the service is asked to stop, so the pending DictateAsync
        // can end either way.
        _dictationCts?.Cancel();
        await service.StopAsync();
    }

    /// <summary>
    /// Cancels any pending run so its DictateAsync can end; the flags are left for that run's
    /// finally block.
    /// </summary>
    public void Dispose()
    {
        _dictationCts?.Cancel();
        _dictationCts?.Dispose();
    }
}
