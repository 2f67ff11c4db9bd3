/*
 * Renders a calendar whose header title button switches between a six-week day grid, a
 * twelve-month grid and a year list, with previous/next buttons that move the viewed month or
 * year. The private _viewDate holds the month or year being shown and _viewMode holds the current
 * view; both are changed only by clicks, keys and navigation handlers, and the render pass reads
 * them. Day selection writes Value and, when SelectedDates is supplied, toggles the date in that
 * list, raising the matching change callbacks. Keyboard moves record a pending focus date that
 * OnAfterRenderAsync applies through JS interop after the grid has re-rendered. Day and month
 * names come from the effective culture, with hand-written tables used when the runtime returns
 * the invariant English abbreviations.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace BrinoRex.Blazor.Components;

/// <summary>Calendar with day, month and year views, selection and keyboard navigation.</summary>
public class SxCalendar : SxComponentBase
{
    /// <summary>
    /// Produces the markup directly with numbered sequence slots; each slot number must stay fixed
    /// for its element or attribute so the renderer can diff successive renders.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", Id);
        __builder.AddAttribute(2, "class", CombineClass("sx-calendar", IsDisabled ? "sx-is-disabled" : null));
        __builder.AddAttribute(3, "style", Style);
        __builder.AddAttribute(4, "title", Title);
        __builder.AddMultipleAttributes(5, AdditionalAttributes);
        __builder.AddAttribute(6, "brinorex-blazor");
        __builder.OpenElement(7, "div");
        __builder.AddAttribute(8, "class", "sx-calendar-header");
        __builder.AddAttribute(9, "brinorex-blazor");
        // The previous and next buttons are left out in year view, which scrolls instead of
        // paging.
        if (_viewMode != CalendarViewMode.Year)
        {
            __builder.OpenComponent<BrinoRex.Blazor.Components.SxButton>(10);
            __builder.AddComponentParameter(11, "Appearance", (object)ButtonAppearance.Stealth);
            __builder.AddComponentParameter(12, "Shape", (object)ButtonShape.Circular);
            __builder.AddComponentParameter(13, "IconStart", (object)"chevron-left");
            __builder.AddComponentParameter(14, "Disabled", (object)IsDisabled);
            __builder.AddComponentParameter(15, "AriaLabel", (object)GetPreviousNavigationLabel());
            __builder.AddComponentParameter(16, "Action", (object)SxIconColorKey.From(Title, Id, "calendar.previous"));
            __builder.AddComponentParameter(17, "OnClick", (object)Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, NavPrev));
            __builder.AddComponentParameter(18, "Class", (object)"sx-calendar-nav-btn");
            __builder.CloseComponent();
        }
        __builder.OpenElement(19, "button");
        __builder.AddAttribute(20, "type", "button");
        __builder.AddAttribute(21, "class", "sx-calendar-title");
        // Clicking the title climbs from day view to month view to year view; in year view it has
        // no further effect.
        __builder.AddAttribute(22, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OnTitleClick));
        __builder.AddAttribute(23, "disabled", IsDisabled);
        __builder.AddAttribute(24, "brinorex-blazor");
        __builder.AddContent(25, GetTitle());
        __builder.CloseElement();
        if (_viewMode != CalendarViewMode.Year)
        {
            __builder.OpenComponent<BrinoRex.Blazor.Components.SxButton>(26);
            __builder.AddComponentParameter(27, "Appearance", (object)ButtonAppearance.Stealth);
            __builder.AddComponentParameter(28, "Shape", (object)ButtonShape.Circular);
            __builder.AddComponentParameter(29, "IconStart", (object)"chevron-right");
            __builder.AddComponentParameter(30, "Disabled", (object)IsDisabled);
            __builder.AddComponentParameter(31, "AriaLabel", (object)GetNextNavigationLabel());
            __builder.AddComponentParameter(32, "Action", (object)SxIconColorKey.From(Title, Id, "calendar.next"));
            __builder.AddComponentParameter(33, "OnClick", (object)Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, NavNext));
            __builder.AddComponentParameter(34, "Class", (object)"sx-calendar-nav-btn");
            __builder.CloseComponent();
        }
        __builder.CloseElement();
        if (_viewMode == CalendarViewMode.Day)
        {
            __builder.OpenElement(35, "div");
            __builder.AddAttribute(36, "class", "sx-calendar-grid");
            __builder.AddAttribute(37, "role", "grid");
            __builder.AddAttribute(38, "aria-label", GetGridAriaLabel());
            __builder.AddAttribute(39, "brinorex-blazor");
            __builder.OpenElement(40, "div");
            __builder.AddAttribute(41, "class", "sx-calendar-week-header");
            __builder.AddAttribute(42, "role", "row");
            __builder.AddAttribute(43, "brinorex-blazor");
            for (int i = 0; i < _dayNames.Length; i++)
            {
                __builder.OpenElement(44, "div");
                __builder.AddAttribute(45, "class", "sx-calendar-day-name");
                __builder.AddAttribute(46, "role", "columnheader");
                __builder.AddAttribute(47, "aria-label", GetDayFullName(i));
                __builder.AddAttribute(48, "brinorex-blazor");
                __builder.AddContent(49, _dayNames[i]);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            // GetDates always yields 42 days, so this produces exactly six rows of seven.
            var dates = GetDates().ToList();
            for (int week = 0; week < dates.Count / 7; week++)
            {
                __builder.OpenElement(50, "div");
                __builder.AddAttribute(51, "class", "sx-calendar-week");
                __builder.AddAttribute(52, "role", "row");
                __builder.AddAttribute(53, "brinorex-blazor");
                for (int i = 0; i < 7; i++)
                {
                    var date = dates[week * 7 + i];
                    bool isDisabled = !IsInRange(date);
                    __builder.OpenElement(54, "div");
                    __builder.AddAttribute(55, "class", GetDayClass(date));
                    __builder.AddAttribute(56, "role", "gridcell");
                    __builder.AddAttribute(57, "id", GetDayElementId(date));
                    __builder.AddAttribute(58, "tabindex", GetDayTabIndex(date));
                    __builder.AddAttribute(59, "aria-label", GetDayAriaLabel(date));
                    __builder.AddAttribute(60, "aria-selected", (IsSelected(date) ? "true" : "false"));
                    // A null value makes Blazor omit aria-disabled entirely, so enabled cells
                    // carry no such attribute.
                    __builder.AddAttribute(61, "aria-disabled", isDisabled ? "true" : null);
                    // The date variable is declared inside the loop body, so each cell's click and
                    // key handlers capture their own date.
                    __builder.AddAttribute(62, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SelectDate(date)));
                    __builder.AddAttribute(63, "onkeydown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, (Microsoft.AspNetCore.Components.Web.KeyboardEventArgs e) => HandleDayKeyDown(e, date)));
                    __builder.AddAttribute(64, "brinorex-blazor");
                    __builder.AddContent(65, date.Day);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        else if (_viewMode == CalendarViewMode.Month)
        {
            __builder.OpenElement(66, "div");
            __builder.AddAttribute(67, "class", "sx-calendar-month-grid");
            __builder.AddAttribute(68, "brinorex-blazor");
            for (int month = 1; month <= 12; month++)
            {
                // The for-loop variable is shared across iterations, so it is copied here; without
                // the copy every month button's handler would see the loop's final value of 13.
                int m = month;
                __builder.OpenElement(69, "button");
                __builder.AddAttribute(70, "type", "button");
                __builder.AddAttribute(71, "class", GetMonthCellClass(m));
                __builder.AddAttribute(72, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => {
                    SelectMonth(m);
                }));
                __builder.AddAttribute(73, "brinorex-blazor");
                __builder.AddContent(74, GetShortMonthName(m));
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        else // Year
        {
            __builder.OpenElement(75, "div");
            __builder.AddAttribute(76, "class", "sx-calendar-year-scroll");
            __builder.AddAttribute(77, "brinorex-blazor");
            __builder.OpenElement(78, "div");
            __builder.AddAttribute(79, "class", "sx-calendar-year-grid");
            __builder.AddAttribute(80, "brinorex-blazor");
            // The year list always covers the fixed YearRangeStart to YearRangeEnd span, whatever
            // the current view date.
            foreach (int year in GetYearRange())
            {
                int y = year;
                __builder.OpenElement(81, "button");
                __builder.AddAttribute(82, "type", "button");
                __builder.AddAttribute(83, "id", GetYearElementId(y));
                __builder.AddAttribute(84, "class", GetYearCellClass(y));
                __builder.AddAttribute(85, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => {
                    SelectYear(y);
                }));
                __builder.AddAttribute(86, "brinorex-blazor");
                __builder.AddContent(87, y);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }
    private enum CalendarViewMode { Day, Month, Year }
    private CalendarViewMode _viewMode = CalendarViewMode.Day;

    private string GetPreviousNavigationLabel()
    {
        // In day view the arrows page by month, and in month view they page by year; year view
        // never shows them.
        return _viewMode == CalendarViewMode.Month ? "Previous year" : "Previous month";
    }

    private string GetNextNavigationLabel()
    {
        return _viewMode == CalendarViewMode.Month ? "Next year" : "Next month";
    }

    [Parameter]
    public DateTime? Value { get; set; }

    [Parameter]
    public EventCallback<DateTime?> ValueChanged { get; set; }

    [Parameter]
    public IEnumerable<DateTime>? SelectedDates { get; set; }

    [Parameter]
    public EventCallback<IEnumerable<DateTime>> SelectedDatesChanged { get; set; }

    [Parameter]
    public DateTime? Min { get; set; }

    [Parameter]
    public DateTime? Max { get; set; }

    [Parameter]
    public bool ReadOnly { get; set; }

    [Parameter]
    public CultureInfo? Culture { get; set; }

    [Parameter]
    public DayOfWeek? FirstDayOfWeek { get; set; }

    [Inject]
    private IJSRuntime JSRuntime { get; set; } = null!;

    /// <summary>
    /// Starts at today and is replaced by Value only once, in OnInitialized, so later changes to
    /// Value do not move the visible month. It may keep a day other than the 1st until a navigation
    /// resets it.
    /// </summary>
    private DateTime _viewDate = DateTime.Today;
    /// <summary>
    /// Abbreviated and full day names, already rotated so index 0 is the effective first day of the
    /// week; rebuilt by BuildDayNames.
    /// </summary>
    private string[] _dayNames = Array.Empty<string>();
    private string[] _dayFullNames = Array.Empty<string>();

    /// <summary>
    /// Prefixes every day cell id, so that two calendars on one page showing the same dates still
    /// produce distinct element ids. The N format gives the GUID's hex digits without hyphens.
    /// </summary>
    private readonly string _gridInstanceId = $"sx-cal-{Guid.NewGuid():N}";

    // Year view configuration
    private const int YearRangeStart = 1970;
    /// <summary>
    /// Inclusive bounds, so the year view always renders 101 year buttons.
    /// </summary>
    private const int YearRangeEnd = 2070;

    // Fallback day names for cultures where .NET ICU data returns English
    private static readonly Dictionary<string, string[]> _dayNameFallbacks = new()
    {
        ["zh"] = new[] { "日", "一", "二", "三", "四", "五", "六" },
        ["ja"] = new[] { "日", "月", "火", "水", "木", "金", "土" },
        ["ko"] = new[] { "일", "월", "화", "수", "목", "금", "토" },
        ["ar"] = new[] { "ح", "ن", "ث", "ر", "خ", "ج", "س" },
        ["de"] = new[] { "So", "Mo", "Di", "Mi", "Do", "Fr", "Sa" },
        ["fr"] = new[] { "dim", "lun", "mar", "mer", "jeu", "ven", "sam" },
        ["es"] = new[] { "dom", "lun", "mar", "mié", "jue", "vie", "sáb" },
    };

    // Fallback month names for cultures where .NET ICU data returns English
    private static readonly Dictionary<string, string[]> _monthNameFallbacks = new()
    {
        ["zh"] = new[] { "1月", "2月", "3月", "4月", "5月", "6月", "7月", "8月", "9月", "10月", "11月", "12月" },
        ["ja"] = new[] { "1月", "2月", "3月", "4月", "5月", "6月", "7月", "8月", "9月", "10月", "11月", "12月" },
        ["ko"] = new[] { "1월", "2월", "3월", "4월", "5월", "6월", "7월", "8월", "9월", "10월", "11월", "12월" },
        ["ar"] = new[] { "يناير", "فبراير", "مارس", "أبريل", "مايو", "يونيو", "يوليو", "أغسطس", "سبتمبر", "أكتوبر", "نوفمبر", "ديسمبر" },
        ["de"] = new[] { "Jan", "Feb", "Mär", "Apr", "Mai", "Jun", "Jul", "Aug", "Sep", "Okt", "Nov", "Dez" },
        ["fr"] = new[] { "janv", "févr", "mars", "avr", "mai", "juin", "juil", "août", "sept", "oct", "nov", "déc" },
        ["es"] = new[] { "ene", "feb", "mar", "abr", "may", "jun", "jul", "ago", "sep", "oct", "nov", "dic" },
    };

    /// <summary>
    /// Culture and FirstDayOfWeek parameters override the current culture and that culture's own
    /// first day of the week.
    /// </summary>
    private CultureInfo EffectiveCulture => Culture ?? CultureInfo.CurrentCulture;
    private DayOfWeek EffectiveFirstDayOfWeek => FirstDayOfWeek ?? EffectiveCulture.DateTimeFormat.FirstDayOfWeek;

    protected override void OnInitialized()
    {
        if (Value.HasValue)
        {
            _viewDate = Value.Value;
        }
        BuildDayNames();
    }

    /// <summary>
    /// Day names are rebuilt only when the culture or first weekday differs from the pair that
    /// BuildDayNames cached in _lastCulture and _lastFirstDayOfWeek.
    /// </summary>
    protected override void OnParametersSet()
    {
        var culture = EffectiveCulture;
        var firstDay = EffectiveFirstDayOfWeek;
        
        if (culture != _lastCulture || firstDay != _lastFirstDayOfWeek)
        {
            BuildDayNames();
        }
    }

    /// <summary>
    /// Runs after each render, when the year buttons and day cells with the computed ids exist in
    /// the DOM. Each flag is cleared before its await, so a render triggered in the meantime does
    /// not repeat the scroll or focus.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_shouldScrollToYear)
        {
            _shouldScrollToYear = false;
            // Year elements render inside a scroll container; scroll it to center on the current year.
            var elId = GetYearElementId(_viewDate.Year);
            // The ?. in the script makes this a no-op when the viewed year lies outside the listed
            // range and no element has that id.
            await JSRuntime.InvokeVoidAsync("eval", $"document.getElementById('{elId}')?.scrollIntoView({{block:'center'}})");
        }

        // Restore keyboard focus to the target day cell after a grid transition
        // (month nav, home/end in other month, etc.).
        if (_pendingFocusDate.HasValue)
        {
            // The id is built by the same method that stamped the cells, so it finds the cell for
            // the date MoveFocus chose.
            var elId = GetDayElementId(_pendingFocusDate.Value);
            _pendingFocusDate = null;
            await JSRuntime.InvokeVoidAsync("eval", $"document.getElementById('{elId}')?.focus()");
        }
    }

    private CultureInfo? _lastCulture;
    private DayOfWeek? _lastFirstDayOfWeek;

    /// <summary>
    /// Caches the culture and first weekday it used, then rotates the Sunday-first .NET arrays.
    /// With Monday (1) as first day, i = 0 gives index 1 (Monday) and i = 6 gives (1 + 6) % 7 = 0
    /// (Sunday). Full names get their first character upper-cased with the culture's casing rules.
    /// </summary>
    private void BuildDayNames()
    {
        var culture = EffectiveCulture;
        var firstDay = EffectiveFirstDayOfWeek;
        _lastCulture = culture;
        _lastFirstDayOfWeek = firstDay;

        var localizedDayNames = GetLocalizedDayNames(culture);
        var cultureDayNames = culture.DateTimeFormat.DayNames;
        _dayNames = new string[7];
        _dayFullNames = new string[7];
        for (int i = 0; i < 7; i++)
        {
            int index = ((int)firstDay + i) % 7;
            _dayNames[i] = localizedDayNames[index];
            var fullDayName = cultureDayNames[index];
            if (fullDayName.Length > 0)
            {
                fullDayName = char.ToUpper(fullDayName[0], culture) + fullDayName[1..];
            }
            _dayFullNames[i] = fullDayName;
        }
    }

    /// <summary>
    /// Returns an empty string for an out-of-range index instead of throwing, for example before
    /// the name arrays have been built.
    /// </summary>
    private string GetDayFullName(int index)
    {
        if (index < 0 || index >= _dayFullNames.Length)
        {
            return string.Empty;
        }

        return _dayFullNames[index];
    }

    // .NET ICU localization data is fragmented across browser WebAssembly runtimes
    // and may silently fall back to English. This table provides known-good day names
    // for common non-English cultures as a client-side fallback.
    private string[] GetLocalizedDayNames(CultureInfo culture)
    {
        // AbbreviatedDayNames is Sunday-first, and the fallback tables use the same order so
        // BuildDayNames can index either one.
        var dotnetNames = culture.DateTimeFormat.AbbreviatedDayNames;

        // Whenever .NET returns English (same as invariant culture), prefer a handwritten
        // short-name table when we have one for this language.
        var languageCode = GetLanguageCode(culture);
        if (languageCode != "en")
        {
            var invariantNames = CultureInfo.InvariantCulture.DateTimeFormat.AbbreviatedDayNames;
            // A non-English culture whose abbreviations match the invariant ones exactly is
            // treated as having fallen back to English. Languages with no table keep the .NET
            // names.
            if (dotnetNames.SequenceEqual(invariantNames))
            {
                if (_dayNameFallbacks.TryGetValue(languageCode, out var fallback))
                {
                    return fallback;
                }
            }
        }

        return dotnetNames;
    }

    /// <summary>
    /// Applies the same invariant-comparison rule as the day names, but one month at a time; month
    /// is 1 to 12 and the fallback arrays are zero-based, hence month - 1.
    /// </summary>
    private string GetLocalizedMonthName(CultureInfo culture, int month)
    {
        var dotnetName = culture.DateTimeFormat.GetAbbreviatedMonthName(month);

        var languageCode = GetLanguageCode(culture);
        if (languageCode != "en")
        {
            var invariantName = CultureInfo.InvariantCulture.DateTimeFormat.GetAbbreviatedMonthName(month);
            if (dotnetName == invariantName && _monthNameFallbacks.TryGetValue(languageCode, out var fallback))
            {
                return fallback[month - 1];
            }
        }

        return dotnetName;
    }

    /// <summary>
    /// Takes the text before the first dash, so "zh-CN" gives "zh". A name without a dash,
    /// including the invariant culture's empty name, is returned whole.
    /// </summary>
    private static string GetLanguageCode(CultureInfo culture)
    {
        var name = culture.Name;
        var dashIndex = name.IndexOf('-');
        return dashIndex > 0 ? name[..dashIndex] : name;
    }

    /// <summary>
    /// Day view shows month and year, month view shows only the year number, and year view shows a
    /// fixed string.
    /// </summary>
    private string GetTitle()
    {
        return _viewMode switch
        {
            CalendarViewMode.Day => GetMonthYearTitle(),
            CalendarViewMode.Month => _viewDate.Year.ToString(),
            CalendarViewMode.Year => "选择年份",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Chinese, Japanese and Korean cultures get a numeric year-then-month form and ignore the
    /// month name computed above. Other cultures get the capitalised full month name followed by
    /// the year.
    /// </summary>
    private string GetMonthYearTitle()
    {
        var culture = EffectiveCulture;
        var monthName = culture.DateTimeFormat.GetMonthName(_viewDate.Month);
        if (monthName.Length > 0)
        {
            monthName = char.ToUpper(monthName[0], culture) + monthName[1..];
        }

        if (culture.Name.StartsWith("zh") || culture.Name.StartsWith("ja") || culture.Name.StartsWith("ko"))
        {
            return $"{_viewDate.Year}年{_viewDate.Month}月";
        }

        return $"{monthName} {_viewDate.Year}";
    }

    /// <summary>
    /// Backs up from the 1st of the viewed month to the nearest preceding first weekday. If the 1st
    /// is a Wednesday (3) and weeks start on Monday (1), the offset is (3 - 1 + 7) % 7 = 2, so the
    /// grid starts two days earlier. Adding 7 keeps the difference non-negative when the first
    /// weekday number is larger.
    /// </summary>
    private IEnumerable<DateTime> GetDates()
    {
        var firstDayOfView = new DateTime(_viewDate.Year, _viewDate.Month, 1);
        var firstDayOfWeek = EffectiveFirstDayOfWeek;
        
        // Calculate offset to align with firstDayOfWeek
        // (dayOfWeek - first + 7) % 7
        int offset = ((int)firstDayOfView.DayOfWeek - (int)firstDayOfWeek + 7) % 7;
        var startDay = firstDayOfView.AddDays(-offset);
        
        // Always show 6 weeks (42 days) to keep height consistent
        for (int i = 0; i < 42; i++)
        {
            yield return startDay.AddDays(i);
        }
    }

    /// <summary>
    /// Classes accumulate independently, so one cell can be other-month, selected, today and
    /// disabled at once.
    /// </summary>
    private string GetDayClass(DateTime date)
    {
        var classes = new List<string> { "sx-calendar-day" };

        if (date.Month != _viewDate.Month)
        {
            classes.Add("sx-is-other-month");
        }

        if (IsSelected(date))
        {
            classes.Add("sx-is-selected");
        }

        if (date.Date == DateTime.Today)
        {
            classes.Add("sx-is-today");
        }

        if (!IsInRange(date))
        {
            classes.Add("sx-is-disabled");
        }

        return string.Join(" ", classes);
    }

    /// <summary>
    /// Only the date part is compared, and both bounds are inclusive: a date equal to Min or Max
    /// counts as in range.
    /// </summary>
    private bool IsInRange(DateTime date)
    {
        if (Min.HasValue && date.Date < Min.Value.Date)
        {
            return false;
        }

        if (Max.HasValue && date.Date > Max.Value.Date)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Whenever SelectedDates is non-null it alone decides selection and Value is ignored;
    /// otherwise only Value's date is compared.
    /// </summary>
    private bool IsSelected(DateTime date)
    {
        if (SelectedDates != null)
        {
            return SelectedDates.Any(d => d.Date == date.Date);
        }

        return Value?.Date == date.Date;
    }

    /// <summary>
    /// Disabled, read-only and out-of-range dates are ignored. Otherwise Value is set and
    /// ValueChanged raised even in multi-select mode. Then the date is toggled in a copied
    /// SelectedDates list: any entries on the same day are all removed, or the date is appended if
    /// none exist.
    /// </summary>
    private async Task SelectDate(DateTime date)
    {
        if (IsDisabled || ReadOnly || !IsInRange(date))
        {
            return;
        }

        Value = date;
        await ValueChanged.InvokeAsync(Value);

        if (SelectedDates != null)
        {
            var newList = SelectedDates.ToList();
            if (newList.Any(d => d.Date == date.Date))
            {
                newList.RemoveAll(d => d.Date == date.Date);
            }
            else
            {
                newList.Add(date);
            }
            SelectedDates = newList;
            await SelectedDatesChanged.InvokeAsync(SelectedDates);
        }
    }

    // --- Grid accessibility ---

    private string GetGridAriaLabel()
    {
        return GetMonthYearTitle();
    }

    private string GetDayAriaLabel(DateTime date)
    {
        return date.ToString("D", EffectiveCulture);
    }

    /// <summary>
    /// Ties each cell to a date with the yyyyMMdd format, so OnAfterRenderAsync can find the cell
    /// after re-rendering.
    /// </summary>
    private string GetDayElementId(DateTime date) =>
        $"{_gridInstanceId}-{date:yyyyMMdd}";

    /// <summary>
    /// Implements a roving tab stop: exactly one in-range cell gets 0 and every other cell gets -1,
    /// so Tab enters the grid at one day and arrow keys move within it.
    /// </summary>
    private string? GetDayTabIndex(DateTime date)
    {
        if (!IsRovingTabStop(date))
        {
            return "-1";
        }
        return "0";
    }

    private bool IsRovingTabStop(DateTime date)
    {
        if (!IsInRange(date))
        {
            return false;
        }
        return date.Date == GetFocusableDate().Date;
    }

    /// <summary>
    /// Picks the tab-stop day in priority order: the last keyboard target, the selected date,
    /// today, then the first in-range day, each only if it is in the viewed month and within
    /// Min/Max. When no day of the month is in range, the 1st is returned, IsRovingTabStop rejects
    /// it, and no cell gets tabindex 0.
    /// </summary>
    private DateTime GetFocusableDate()
    {
        if (_focusOverrideDate.HasValue &&
            _focusOverrideDate.Value.Month == _viewDate.Month &&
            _focusOverrideDate.Value.Year == _viewDate.Year &&
            IsInRange(_focusOverrideDate.Value))
        {
            return _focusOverrideDate.Value;
        }

        var selected = GetCurrentSelectedDate();
        if (selected.HasValue &&
            selected.Value.Month == _viewDate.Month &&
            selected.Value.Year == _viewDate.Year &&
            IsInRange(selected.Value))
        {
            return selected.Value;
        }

        var today = DateTime.Today;
        if (today.Month == _viewDate.Month &&
            today.Year == _viewDate.Year &&
            IsInRange(today))
        {
            return today;
        }

        var firstDay = new DateTime(_viewDate.Year, _viewDate.Month, 1);
        var daysInMonth = DateTime.DaysInMonth(_viewDate.Year, _viewDate.Month);
        for (int i = 0; i < daysInMonth; i++)
        {
            var date = firstDay.AddDays(i);
            if (IsInRange(date))
            {
                return date;
            }
        }

        return firstDay;
    }

    /// <summary>
    /// In multi-select mode this returns the first listed date that falls in the viewed month, in
    /// the list's own order. Otherwise it returns Value's date, which may lie in another month and
    /// is then rejected by the caller.
    /// </summary>
    private DateTime? GetCurrentSelectedDate()
    {
        if (SelectedDates != null)
        {
            return SelectedDates
                .Select(d => (DateTime?)d.Date)
                .FirstOrDefault(d => d!.Value.Month == _viewDate.Month && d.Value.Year == _viewDate.Year);
        }
        return Value?.Date;
    }

    /// <summary>
    /// Keys not listed are ignored. Arrow, Home/End and Page keys only move focus and never select.
    /// AddMonths clamps the day to the target month's length, so PageDown from 31 January lands on
    /// the last day of February.
    /// </summary>
    private async Task HandleDayKeyDown(KeyboardEventArgs e, DateTime date)
    {
        if (IsDisabled || ReadOnly)
        {
            return;
        }

        switch (e.Key)
        {
            case "Enter":
            case " ":
            // Both the current space key value and the older "Spacebar" value select the date.
            case "Spacebar":
                await SelectDate(date);
                break;
            case "ArrowLeft":
                MoveFocus(date.AddDays(-1));
                break;
            case "ArrowRight":
                MoveFocus(date.AddDays(1));
                break;
            case "ArrowUp":
                MoveFocus(date.AddDays(-7));
                break;
            case "ArrowDown":
                MoveFocus(date.AddDays(7));
                break;
            case "Home":
                MoveFocus(new DateTime(date.Year, date.Month, 1));
                break;
            case "End":
                var lastDay = new DateTime(date.Year, date.Month, DateTime.DaysInMonth(date.Year, date.Month));
                MoveFocus(lastDay);
                break;
            case "PageUp":
                MoveFocus(date.AddMonths(-1));
                break;
            case "PageDown":
                MoveFocus(date.AddMonths(1));
                break;
        }
    }

    /// <summary>
    /// The target may lie outside Min/Max; it is not checked here. If it lies in another month, the
    /// view jumps to the 1st of that month. Setting both fields makes the target the tab stop on
    /// the next render and has OnAfterRenderAsync move focus to it.
    /// </summary>
    private void MoveFocus(DateTime target)
    {
        if (target.Month != _viewDate.Month || target.Year != _viewDate.Year)
        {
            _viewDate = new DateTime(target.Year, target.Month, 1);
        }
        _pendingFocusDate = target;
        _focusOverrideDate = target;
    }

    private string GetShortMonthName(int month) =>
        GetLocalizedMonthName(EffectiveCulture, month);

    /// <summary>
    /// Marks the viewed month, not Value's month, as selected; today's month is marked only when
    /// the viewed year is the current year.
    /// </summary>
    private string GetMonthCellClass(int month)
    {
        var classes = new List<string> { "sx-calendar-month-cell" };
        if (month == _viewDate.Month)
            classes.Add("sx-is-selected");
        if (_viewDate.Year == DateTime.Today.Year && month == DateTime.Today.Month)
            classes.Add("sx-is-today");
        return string.Join(" ", classes);
    }

    /// <summary>
    /// Clearing the override lets focus fall back to the selected date, today or the first in-range
    /// day of the chosen month.
    /// </summary>
    private void SelectMonth(int month)
    {
        _viewDate = new DateTime(_viewDate.Year, month, 1);
        _viewMode = CalendarViewMode.Day;
        _focusOverrideDate = null;
    }

    private IEnumerable<int> GetYearRange()
    {
        for (int y = YearRangeStart; y <= YearRangeEnd; y++)
            yield return y;
    }

    private string GetYearElementId(int year) => $"sx-cal-year-{year}";

    /// <summary>
    /// As in the month grid, the viewed year is marked selected, not Value's year.
    /// </summary>
    private string GetYearCellClass(int year)
    {
        var classes = new List<string> { "sx-calendar-year-cell" };
        if (year == _viewDate.Year)
            classes.Add("sx-is-selected");
        if (year == DateTime.Today.Year)
            classes.Add("sx-is-today");
        return string.Join(" ", classes);
    }

    /// <summary>
    /// Keeps the viewed month, resets the day to the 1st, and returns to month view rather than day
    /// view.
    /// </summary>
    private void SelectYear(int year)
    {
        _viewDate = new DateTime(year, _viewDate.Month, 1);
        _viewMode = CalendarViewMode.Month;
    }

    private void OnTitleClick()
    {
        if (IsDisabled)
        {
            return;
        }

        var newMode = _viewMode switch
        {
            CalendarViewMode.Day => CalendarViewMode.Month,
            CalendarViewMode.Month => CalendarViewMode.Year,
            _ => _viewMode
        };

        // Trigger scroll when navigating to year view
        if (newMode == CalendarViewMode.Year && _viewMode != CalendarViewMode.Year)
            _shouldScrollToYear = true;

        _viewMode = newMode;
    }

    private bool _shouldScrollToYear;
    /// <summary>
    /// Set by MoveFocus and read by GetFocusableDate on every render; cleared by month navigation
    /// and month selection.
    /// </summary>
    private DateTime? _focusOverrideDate;
    private DateTime? _pendingFocusDate;

    /// <summary>
    /// In year view neither method changes anything. In day view the keyboard focus override is
    /// dropped so the new month picks its own tab stop. In month view the override is kept, but
    /// GetFocusableDate ignores it unless it falls in the viewed month.
    /// </summary>
    private void NavPrev()
    {
        switch (_viewMode)
        {
            case CalendarViewMode.Day:
                _viewDate = _viewDate.AddMonths(-1);
                _focusOverrideDate = null;
                break;
            case CalendarViewMode.Month:
                _viewDate = _viewDate.AddYears(-1);
                break;
        }
    }

    private void NavNext()
    {
        switch (_viewMode)
        {
            case CalendarViewMode.Day:
                _viewDate = _viewDate.AddMonths(1);
                _focusOverrideDate = null;
                break;
            case CalendarViewMode.Month:
                _viewDate = _viewDate.AddYears(1);
                break;
        }
    }
}
