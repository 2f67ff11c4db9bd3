/*
 * Shows a timestamp as relative text, such as seconds, minutes, hours or days ago or ahead, and
 * falls back to an absolute date once it is MaxRelativeDays or more away. ResolveTime normalizes
 * Value into a UTC instant for differences and a wall-clock time in the effective zone for
 * calendar checks and display. While the value is inside the relative window, the component stays
 * registered with SxFriendlyTimeService, which can call Refresh to re-render it; Refresh drops the
 * registration once the value ages out. The zone comes from the parameter first, then from the
 * user profile loaded at initialization, then from the server's local zone. Locale changes also
 * trigger a re-render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Services;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// SxFriendlyTime - 友好时间展示组件
/// </summary>
public class SxFriendlyTime : SxComponentBase, IDisposable, ISxFriendlyTimeComponent
{
    [Inject] private IServiceProvider ServiceProvider { get; set; } = default!;
    [Inject] private SxFriendlyTimeService FriendlyTimeService { get; set; } = default!;
    [Inject] private BrinoRex.Core.IBrinoRexLocalizer L { get; set; } = default!;

    /// <summary>
    /// Zone read from the user profile. It stays null when there is no profile service, no zone is
    /// set, or the zone id is unknown.
    /// </summary>
    private TimeZoneInfo? _profileTimeZone;
    /// <summary>
    /// Set before the profile is read, so even a failed lookup is not retried.
    /// </summary>
    private bool _profileLoaded;

    [Parameter] public object? Value { get; set; }
    [Parameter] public string? Format { get; set; }
    [Parameter] public int MaxRelativeDays { get; set; } = 7;
    [Parameter] public bool ShowWeekday { get; set; } = false;
    [Parameter] public bool ShowTime { get; set; } = true;
    [Parameter] public bool ShowTooltip { get; set; } = true;
    [Parameter] public TimeZoneInfo? TimeZone { get; set; }
    [Parameter] public EventCallback<MouseEventArgs> OnClick { get; set; }
    [Parameter] public bool RefreshAllOnClick { get; set; } = true;

    protected override async Task OnInitializedAsync()
    {
        // The profile zone is loaded first, so the first registration decision and the reading of
        // Unspecified values already use it.
        await LoadUserProfileTimeZoneAsync();
        L.Changed += HandleLocaleChanged;
        RegisterIfRelative();
    }

    protected override void OnParametersSet()
    {
        // Value or MaxRelativeDays may have changed, so registration is re-evaluated on every
        // parameter set.
        RegisterIfRelative();
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "span");
        __builder.AddAttribute(1, "id", Id);
        __builder.AddAttribute(2, "class", CombineClass("sx-friendly-time", GetInteractiveClass()));
        __builder.AddAttribute(3, "style", CombineStyle());
        // When tooltips are off, null leaves out the title attribute.
        __builder.AddAttribute(4, "title", ShowTooltip ? GetTooltipText() : null);
        __builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleClick));
        __builder.AddMultipleAttributes(6, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(AdditionalAttributes));
        __builder.AddAttribute(7, "brinorex-blazor");
        __builder.AddContent(8, GetDisplayText());
        __builder.CloseElement();
    }

    /// <summary>
    /// 加载当前用户的时区设置（来自 IUserProfileService）。
    /// 通过从 Scoped 服务容器解析以支持不同 Blazor Circuit 的独立用户上下文。
    /// </summary>
    private async Task LoadUserProfileTimeZoneAsync()
    {
        if (_profileLoaded)
            return;
        _profileLoaded = true;

        try
        {
            // GetService returns null when the profile service is not registered, which leaves the
            // default zone in place.
            var profileService = ServiceProvider.GetService(typeof(BrinoRex.Identity.IUserProfileService)) as BrinoRex.Identity.IUserProfileService;
            if (profileService is not null)
            {
                var profile = await profileService.GetCurrentProfileAsync();
                if (profile is not null && !string.IsNullOrWhiteSpace(profile.Timezone))
                {
                    // FindSystemTimeZoneById throws for an unknown id, and the catch below then
                    // leaves _profileTimeZone null.
                    _profileTimeZone = TimeZoneInfo.FindSystemTimeZoneById(profile.Timezone);
                    // A first render can happen during the awaited profile call, using the default
                    // zone, so a re-render is requested once the profile zone is known.
                    StateHasChanged();
                }
            }
        }
        catch
        {
            // 服务不可用、未登录或时区无效时忽略，保持使用默认时区
        }
    }

    /// <summary>
    /// 获取有效的显示时区（优先使用参数指定的，其次用户资料配置，最后用本地时区）。
    /// </summary>
    private TimeZoneInfo GetEffectiveTimeZone()
    {
        return TimeZone ?? _profileTimeZone ?? TimeZoneInfo.Local;
    }

    private void RegisterIfRelative()
    {
        if (IsRelativeTime())
        {
            FriendlyTimeService.RegisterComponent(this);
        }
        else
        {
            FriendlyTimeService.UnregisterComponent(this);
        }
    }

    private bool IsRelativeTime()
    {
        if (Value is null)
            return false;

        // A MinValue UTC result is the sentinel for values that ResolveTime cannot read, such as
        // strings.
        var (targetUtc, _) = ResolveTime();
        if (targetUtc == DateTime.MinValue)
            return false;

        // The window is symmetric. With the default of 7, a value 6.9 days in the past or future
        // stays registered, and one 7.0 days away does not.
        return Math.Abs((DateTime.UtcNow - targetUtc).TotalDays) < MaxRelativeDays;
    }

    /// <summary>
    /// 将 Value 解析为 UTC 时间（用于计算相对差值）和目标时区时间（用于显示文本），
    /// 语义是"现在"处于任意时区时显示结果都相同：
    /// - DateTimeOffset：直接取其 Offset 及时刻
    /// - DateTime.Utc：UTC 值
    /// - DateTime.Local：Local 值（按系统本地时区解释）
    /// - DateTime.Unspecified：视为目标时区的本地时间
    /// </summary>
    private (DateTime targetUtc, DateTime targetInTz) ResolveTime()
    {
        if (Value is null)
            return (DateTime.MinValue, DateTime.MinValue);

        DateTime utc;
        DateTimeOffset dto;

        switch (Value)
        {
            case DateTimeOffset dtoValue:
                dto = dtoValue;
                utc = dtoValue.UtcDateTime;
                break;
            case DateTime dtValue when dtValue.Kind == DateTimeKind.Utc:
                utc = dtValue;
                dto = new DateTimeOffset(dtValue);
                break;
            case DateTime dtValue when dtValue.Kind == DateTimeKind.Local:
                utc = dtValue.ToUniversalTime();
                dto = new DateTimeOffset(dtValue);
                break;
            case DateTime dtValue:
                var targetZone = GetEffectiveTimeZone();
                try
                {
                    // Unspecified values are read as wall time in the effective zone, so 09:00 in
                    // a UTC+8 zone becomes 01:00 UTC.
                    var offset = targetZone.GetUtcOffset(dtValue);
                    dto = new DateTimeOffset(dtValue, offset);
                    utc = dto.UtcDateTime;
                }
                catch
                {
                    // If the offset lookup throws, the value is treated as UTC instead.
                    utc = DateTime.SpecifyKind(dtValue, DateTimeKind.Utc);
                    dto = new DateTimeOffset(utc);
                }
                break;
            default:
                // Other types, including strings, resolve to the MinValue sentinel and render as
                // empty text.
                return (DateTime.MinValue, DateTime.MinValue);
        }

        var tz = GetEffectiveTimeZone();
        // The instant is converted to wall-clock time in the effective zone. The returned DateTime
        // carries no offset.
        var targetInTz = TimeZoneInfo.ConvertTime(dto, tz).DateTime;

        return (utc, targetInTz);
    }

    private string GetDisplayText()
    {
        if (Value is null)
            return "";

        var (targetUtc, targetInTz) = ResolveTime();
        if (targetUtc == DateTime.MinValue)
            return "";

        var tz = GetEffectiveTimeZone();
        var nowUtc = DateTime.UtcNow;
        // Now is converted into the same zone, so the yesterday and tomorrow checks compare
        // calendar dates in that zone.
        var nowInTz = TimeZoneInfo.ConvertTime(new DateTimeOffset(nowUtc), tz).DateTime;

        return GetFriendlyText(targetUtc, targetInTz, nowUtc, nowInTz);
    }

    private string GetFriendlyText(DateTime targetUtc, DateTime targetInTz, DateTime nowUtc, DateTime nowInTz)
    {
        var diff = nowUtc - targetUtc;
        var diffSeconds = diff.TotalSeconds;

        // Anything within 15 seconds either way counts as now, so below this point diffSeconds is
        // either at least 15 or at most -15.
        if (Math.Abs(diffSeconds) < 15)
            return L["Time.JustNow"];

        if (diffSeconds >= 15)
        {
            if (diff.TotalMinutes < 1)
                return string.Format(L["Time.SecondsAgo"], (int)Math.Round(diffSeconds));

            if (diff.TotalHours < 1)
                return string.Format(L["Time.MinutesAgo"], (int)Math.Round(diff.TotalMinutes));

            if (diff.TotalDays < 1)
                return string.Format(L["Time.HoursAgo"], (int)Math.Round(diff.TotalHours));

            // Once past a full day, a target on the previous calendar date in the zone reads as
            // yesterday, even if it is up to just under 48 hours back.
            if (targetInTz.Date == nowInTz.Date.AddDays(-1))
                return L["Time.Yesterday"];

            var daysAgo = (int)Math.Round(diff.TotalDays);
            // The text uses rounded days, while IsRelativeTime uses exact days. So 6.6 days with
            // the default window shows absolute text, yet the component stays registered.
            if (daysAgo < MaxRelativeDays)
                return string.Format(L["Time.DaysAgo"], daysAgo);
        }
        else
        {
            // Future values mirror the past steps, with thresholds on the absolute seconds,
            // minutes and hours.
            var absSeconds = Math.Abs(diffSeconds);
            if (absSeconds < 60)
                return string.Format(L["Time.InSeconds"], (int)Math.Round(absSeconds));

            var absMinutes = Math.Abs(diff.TotalMinutes);
            if (absMinutes < 60)
                return string.Format(L["Time.InMinutes"], (int)Math.Round(absMinutes));

            var absHours = Math.Abs(diff.TotalHours);
            if (absHours < 24)
                return string.Format(L["Time.InHours"], (int)Math.Round(absHours));

            if (targetInTz.Date == nowInTz.Date.AddDays(1))
                return L["Time.Tomorrow"];

            var daysIn = (int)Math.Round(Math.Abs(diff.TotalDays));
            if (daysIn < MaxRelativeDays)
                return string.Format(L["Time.InDays"], daysIn);
        }

        // Reached for anything outside the relative steps, for example 10 days ago with the
        // default window.
        return GetAbsoluteText(targetInTz);
    }

    private string GetAbsoluteText(DateTime targetInTz)
    {
        // A custom Format replaces the date, weekday and time pieces entirely. Formatting uses the
        // current culture.
        if (!string.IsNullOrWhiteSpace(Format))
            return targetInTz.ToString(Format);

        var dateText = targetInTz.ToString("yyyy-MM-dd");
        var weekdayText = ShowWeekday ? $" ({GetWeekdayName(targetInTz)})" : "";
        var timeText = ShowTime ? $" {targetInTz.ToString("HH:mm")}" : "";

        return $"{dateText}{weekdayText}{timeText}";
    }

    private string GetWeekdayName(DateTime dt)
    {
        // The "dddd" pattern yields the full weekday name in the current culture.
        return dt.ToString("dddd");
    }

    private string GetTooltipText()
    {
        var (_, targetInTz) = ResolveTime();
        if (targetInTz == DateTime.MinValue)
            return "";

        var tz = GetEffectiveTimeZone();
        // The tooltip always shows the absolute time to the second plus the zone's display name,
        // whatever the relative text says.
        return $"{targetInTz:yyyy-MM-dd HH:mm:ss} ({tz.DisplayName})";
    }

    private async Task HandleClick(MouseEventArgs e)
    {
        if (RefreshAllOnClick)
        {
            // RefreshAll runs before the caller's handler, so every registered instance is told to
            // update first.
            FriendlyTimeService.RefreshAll();
        }

        if (OnClick.HasDelegate)
        {
            await OnClick.InvokeAsync(e);
        }
    }

    public void Refresh()
    {
        // Refresh can be called from outside this component's renderer context, so InvokeAsync
        // moves the work onto it. The returned task is discarded.
        _ = InvokeAsync(() =>
        {
            // Once the value has left the window it is unregistered, but it is still re-rendered
            // this one time so it switches to absolute text.
            if (!IsRelativeTime())
            {
                FriendlyTimeService.UnregisterComponent(this);
            }
            StateHasChanged();
        });
    }

    private void HandleLocaleChanged()
    {
        // Locale changes can arrive outside the render context, so the re-render is dispatched the
        // same way as in Refresh.
        _ = InvokeAsync(StateHasChanged);
    }

    private string GetInteractiveClass()
    {
        // Marks the span as clickable whenever a click does something: refreshing all instances or
        // calling OnClick.
        return RefreshAllOnClick || OnClick.HasDelegate ? "is-interactive" : "";
    }

    public void Dispose()
    {
        // Detaching both hooks stops the localizer and the service from calling a disposed
        // component.
        L.Changed -= HandleLocaleChanged;
        FriendlyTimeService.UnregisterComponent(this);
    }
}
