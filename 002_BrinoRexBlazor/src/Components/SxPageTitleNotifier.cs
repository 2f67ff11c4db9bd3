/*
 * Holds the current page title, subtitle and icon, and reports each distinct combination through
 * the constructor callback. SetTitle keeps the subtitle and icon only after SetHeader has supplied
 * header metadata. SuppressSubtitle makes SetHeader drop any subtitle until ClearHeader resets
 * both flags.
 */
namespace BrinoRex.Blazor.Components;

public sealed class SxPageTitleNotifier
{
    private readonly Action<string, string?, string?> _onTitleChanged;
    private string? _title;
    private string? _subtitle;
    private string? _icon;
    private bool _hasHeaderMetadata;
    private bool _isSubtitleSuppressed;

    public SxPageTitleNotifier(Action<string, string?, string?> onTitleChanged)
    {
        _onTitleChanged = onTitleChanged;
    }

    public void SetTitle(string title)
    {
        // Without header metadata, a plain title also clears any subtitle and icon shown before.
        var subtitle = _hasHeaderMetadata ? _subtitle : null;
        var icon = _hasHeaderMetadata ? _icon : null;
        NotifyIfChanged(title, subtitle, icon);
    }

    public void SetHeader(string title, string? subtitle, string? icon)
    {
        _hasHeaderMetadata = true;
        NotifyIfChanged(title, _isSubtitleSuppressed ? null : subtitle, icon);
    }

    public void ClearSubtitle()
    {
        SuppressSubtitle();
    }

    public void SuppressSubtitle()
    {
        // The flag is still set here even though nothing is sent, so later SetHeader calls drop
        // the subtitle.
        if (!_hasHeaderMetadata || string.IsNullOrWhiteSpace(_title) || string.IsNullOrWhiteSpace(_subtitle))
        {
            _isSubtitleSuppressed = true;
            return;
        }

        _isSubtitleSuppressed = true;
        NotifyIfChanged(_title, subtitle: null, _icon);
    }

    /// <summary>
    /// Acts only when the title and icon match the current ones; the subtitle is not compared
    /// because it may have been suppressed. The title stays, and the subtitle and icon are cleared.
    /// </summary>
    public void ClearHeader(string title, string? subtitle, string? icon)
    {
        if (!_hasHeaderMetadata ||
            !string.Equals(_title, title, StringComparison.Ordinal) ||
            !string.Equals(_icon, icon, StringComparison.Ordinal))
        {
            return;
        }

        _hasHeaderMetadata = false;
        _isSubtitleSuppressed = false;
        NotifyIfChanged(title, subtitle: null, icon: null);
    }

    /// <summary>
    /// All three values are compared ordinally, and the callback fires only if at least one
    /// differs.
    /// </summary>
    private void NotifyIfChanged(string title, string? subtitle, string? icon)
    {
        if (string.Equals(_title, title, StringComparison.Ordinal) &&
            string.Equals(_subtitle, subtitle, StringComparison.Ordinal) &&
            string.Equals(_icon, icon, StringComparison.Ordinal))
        {
            return;
        }

        _title = title;
        _subtitle = subtitle;
        _icon = icon;
        _onTitleChanged(title, subtitle, icon);
    }
}
