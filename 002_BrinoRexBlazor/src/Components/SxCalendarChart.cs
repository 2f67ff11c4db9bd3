/*
 * Renders a calendar heatmap host div and builds an option object with a calendar grid, a
 * piecewise visual map and one heatmap series placed on that calendar. ExtractCalendarData
 * produces [date, value] entries, either projected from Data through DateField and ValueField or
 * generated as a seeded sample for the current year. BuildSeriesOptions fills unset parameters
 * with defaults: the current year as the range, and 0 and 10 as the visual map's bounds.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;
public class SxCalendarChart : SxChartBase
{
    [Parameter]
    public object? Data { get; set; }

    [Parameter]
    public string? DateField { get; set; }

    [Parameter]
    public string? ValueField { get; set; }

    /// <summary>
    /// Passed through untyped; when it is null, BuildSeriesOptions uses the current year as a
    /// string.
    /// </summary>
    [Parameter]
    public object? Range { get; set; }

    [Parameter]
    public bool ShowYearLabel { get; set; } = true;

    [Parameter]
    public bool ShowMonthLabel { get; set; } = true;

    [Parameter]
    public bool ShowDayLabel { get; set; } = true;

    [Parameter]
    public double? Min { get; set; }

    [Parameter]
    public double? Max { get; set; }

    [Parameter]
    public object? CellSize { get; set; }

    [Parameter]
    public string? SeriesName { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "role", "img");
        builder.AddAttribute(2, "aria-label", AriaLabel ?? ChartTitle);
        builder.AddAttribute(3, "id", Id);
        builder.AddAttribute(4, "class", CombineClass(new[] { "sx-chart", GetChartCssClass(), IsDisabled ? "sx-is-disabled" : null }));
        builder.AddAttribute(5, "style", CombineStyle(Array.Empty<string>()));
        builder.AddAttribute(6, "title", Title);
        builder.AddMultipleAttributes(7, AdditionalAttributes);
        builder.AddElementReferenceCapture(8, element => ChartContainer = element);
        builder.CloseElement();
    }

    protected override string GetChartCssClass()
    {
        return "sx-calendar-chart";
    }

    protected override string GetTooltipTrigger()
    {
        return "item";
    }

    protected override object BuildSeriesOptions()
    {
        var calendarData = ExtractCalendarData();
        var range = Range ?? DateTime.Now.Year.ToString();

        var series = new Dictionary<string, object?>
        {
            ["type"] = "heatmap",
            ["coordinateSystem"] = "calendar",
            ["data"] = calendarData
        };

        if (!string.IsNullOrEmpty(SeriesName))
        {
            series["name"] = SeriesName;
        }

        // A given CellSize replaces the whole default pair. The year, month and day label
        // visibility comes straight from the Show* parameters.
        var calendar = new Dictionary<string, object?>
        {
            ["top"] = 80,
            ["left"] = 30,
            ["right"] = 30,
            ["cellSize"] = CellSize ?? new object[] { "auto", 13 },
            ["range"] = range,
            ["itemStyle"] = new { borderWidth = 0.5 },
            ["yearLabel"] = new { show = ShowYearLabel },
            ["monthLabel"] = new { show = ShowMonthLabel },
            ["dayLabel"] = new { show = ShowDayLabel, firstDay = 1 }
        };

        // Min and Max fall back to 0 and 10 independently. The sample values from Random.Next(0,
        // 10) range from 0 to 9, so they fall inside the default band.
        var visualMap = new Dictionary<string, object?>
        {
            ["min"] = Min ?? 0,
            ["max"] = Max ?? 10,
            ["type"] = "piecewise",
            ["orient"] = "horizontal",
            ["left"] = "center",
            ["top"] = 30
        };

        return new
        {
            calendar = calendar,
            visualMap = visualMap,
            series = new[] { series }
        };
    }

    private object?[] ExtractCalendarData()
    {
        // A fixed seed makes the sample the same on every render within a year. Days counts both
        // ends, giving 365 entries in a common year and 366 in a leap year.
        if (Data == null)
        {
            var random = new Random(42);
            var year = DateTime.Now.Year;
            var startDate = new DateTime(year, 1, 1);
            var endDate = new DateTime(year, 12, 31);
            var days = (endDate - startDate).Days + 1;
            return Enumerable.Range(0, days).Select(i =>
            {
                var date = startDate.AddDays(i);
                // Each entry is a "yyyy-MM-dd" string followed by an int.
                return new object?[] { date.ToString("yyyy-MM-dd"), random.Next(0, 10) };
            }).ToArray();
        }

        if (Data is System.Collections.Generic.IEnumerable<object?> enumerable)
        {
            var items = enumerable.ToArray();
            if (items.Length == 0)
            {
                return Array.Empty<object?>();
            }

            // Projection needs both field names. Property values are passed as read, so a DateTime
            // stays a DateTime and is not formatted. With only one field set, the items pass
            // through unchanged.
            if (!string.IsNullOrEmpty(DateField) && !string.IsNullOrEmpty(ValueField))
            {
                return items.Select(item =>
                {
                    var dateValue = GetPropertyValue(item, DateField);
                    var value = GetPropertyValue(item, ValueField);
                    return new object?[] { dateValue, value };
                }).ToArray();
            }

            return items.Cast<object?>().ToArray();
        }

        // Data that is not IEnumerable<object?>, such as a List<double> or a single object, gives
        // an empty series rather than the sample.
        return Array.Empty<object?>();
    }

    /// <summary>
    /// A public property is found by its exact name on the runtime type; a null item or an unknown
    /// name gives null.
    /// </summary>
    private static object? GetPropertyValue(object? obj, string propertyName)
    {
        if (obj == null)
        {
            return null;
        }

        var type = obj.GetType();
        var property = type.GetProperty(propertyName);
        return property?.GetValue(obj);
    }
}
