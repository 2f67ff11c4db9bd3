/*
 * Supplies radar-chart options for SxChartBase. BuildSeriesOptions places the indicator list from
 * GetIndicators in the radar block with Shape and Radius, and pairs it with one radar series. That
 * series holds the entries from ExtractRadarData, each an object carrying value and name.
 * ExtractRadarData accepts double or int arrays, sequences of objects exposing Value and Name, or
 * plain sequences of values. When Data is null it returns one fixed six-value entry, matching the
 * six default indicators. BuildRenderTree only renders an empty div whose reference lands in
 * ChartContainer.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// 雷达图表组件
/// 用于多维度数据对比，每个维度轴均匀分布在圆周上
/// </summary>
public class SxRadarChart : SxChartBase
{
    /// <summary>
    /// 图表数据 - 数据数组或 { value: number[] } 对象数组
    /// </summary>
    [Parameter]
    public object? Data { get; set; }

    /// <summary>
    /// 雷达图形状 - 可选值: polygon(默认) | circle
    /// </summary>
    [Parameter]
    public string Shape { get; set; } = "polygon";

    /// <summary>
    /// 雷达图半径 - 如 "75%" 或 150
    /// </summary>
    [Parameter]
    public string Radius { get; set; } = "75%";

    /// <summary>
    /// 指示器配置列表
    /// </summary>
    [Parameter]
    public IEnumerable<RadarIndicator>? Indicators { get; set; }

    /// <summary>
    /// 是否启用区域面积填充
    /// </summary>
    [Parameter]
    public bool AreaStyle { get; set; }

    /// <summary>
    /// 系列名称
    /// </summary>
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

    protected override string GetChartCssClass() => "sx-radar-chart";

    protected override string GetTooltipTrigger() => "item";

    protected override object BuildSeriesOptions()
    {
        var data = ExtractRadarData();
        var indicators = GetIndicators();

        // 构建雷达系列数据 - 注意格式是 { value: [数组] }
        var radarData = new Dictionary<string, object?>
        {
            ["type"] = "radar",
            ["data"] = data
        };

        if (!string.IsNullOrEmpty(SeriesName))
        {
            radarData["name"] = SeriesName;
        }

        // An empty object is enough to turn on the area fill; leaving the key out draws lines
        // only.
        if (AreaStyle)
        {
            radarData["areaStyle"] = new { };
        }

        return new
        {
            radar = new
            {
                shape = Shape,
                radius = Radius,
                indicator = indicators
            },
            series = new[] { radarData }
        };
    }

    private object[] GetIndicators()
    {
        // A null or empty Indicators sequence falls back to the six fixed indicators below.
        if (Indicators != null && Indicators.Any())
        {
            return Indicators.Select(i => new
            {
                name = i.Name,
                max = i.Max
            }).Cast<object>().ToArray();
        }

        return new object[]
        {
            new { name = "Sales", max = 6500 },
            new { name = "Admin", max = 16000 },
            new { name = "Tech", max = 30000 },
            new { name = "Support", max = 38000 },
            new { name = "Dev", max = 52000 },
            new { name = "Marketing", max = 25000 }
        };
    }

    private object[] ExtractRadarData()
    {
        if (Data == null)
        {
            return new object[]
            {
                new { value = new[] { 4200, 3000, 20000, 35000, 50000, 18000 }, name = "Allocated Budget" }
            };
        }

        // Typed numeric arrays are tested first because value-type arrays never match
        // IEnumerable<object>. Either array becomes a single entry named after SeriesName, or Data
        // when SeriesName is null.
        if (Data is double[] doubleArray)
        {
            return new object[] { new { value = doubleArray, name = SeriesName ?? "Data" } };
        }

        if (Data is int[] intArray)
        {
            return new object[] { new { value = intArray, name = SeriesName ?? "Data" } };
        }

        if (Data is IEnumerable<object> enumerable)
        {
            var array = enumerable.ToArray();
            if (array.Length == 0)
            {
                return Array.Empty<object>();
            }

            // Only the first item's type decides the mapping. The check is exact-case, so an item
            // whose property is spelled any other way than Value or value takes the plain-values
            // path.
            var firstItem = array.FirstOrDefault();
            if (firstItem != null)
            {
                var itemType = firstItem.GetType();
                if (itemType.GetProperty("Value") != null || itemType.GetProperty("value") != null)
                {
                    return array.Select(item =>
                    {
                        // Each item keeps its own Value and Name, and the name defaults to Data.
                        // An item lacking Value gets a null value.
                        var value = GetPropertyValue(item, "Value") ?? GetPropertyValue(item, "value");
                        var name = GetPropertyValue(item, "Name") ?? GetPropertyValue(item, "name") ?? "Data";
                        return new { value, name = name?.ToString() };
                    }).Cast<object>().ToArray();
                }
            }

            // Plain values form one entry: a list of objects 10, 20 and 30 gives { value = [10,
            // 20, 30], name = SeriesName ?? Data }.
            return new object[] { new { value = array, name = SeriesName ?? "Data" } };
        }

        // Anything else, including a List<int> or List<double>, yields no series data.
        return Array.Empty<object>();
    }

    private static object? GetPropertyValue(object? obj, string propertyName)
    {
        if (obj == null)
        {
            return null;
        }

        var type = obj.GetType();
        var property = type.GetProperty(propertyName);
        if (property != null)
        {
            return property.GetValue(obj);
        }

        // The exact-case lookup runs first and the case-insensitive public instance search is the
        // fallback, so both name and Name resolve on an item that only has Name.
        property = type.GetProperty(propertyName, System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
        return property?.GetValue(obj);
    }
}
