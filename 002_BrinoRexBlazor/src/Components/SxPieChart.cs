/*
 * Renders a pie or ring chart container and builds a single pie series options object from loosely
 * typed Data. The render tree emits only an empty div whose reference is captured into
 * ChartContainer. BuildSeriesOptions turns the parameters into a series dictionary, and
 * ExtractPieData normalizes Data into name/value pairs. It accepts number arrays, object
 * collections with mapped or detected name and value properties, other enumerables and single
 * values; null Data yields five sample slices.
 */
using System;
using Microsoft.AspNetCore.Components;
using System.Collections.Generic;
using System.Linq;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components;

public class SxPieChart : SxChartBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "role", "img");
        // Uses ChartTitle as the accessible name when AriaLabel is null.
        __builder.AddAttribute(2, "aria-label", AriaLabel ?? ChartTitle);
        __builder.AddAttribute(3, "id", Id);
        __builder.AddAttribute(4, "class", this.CombineClass("sx-chart", GetChartCssClass(), this.IsDisabled ? "sx-is-disabled" : null));
        __builder.AddAttribute(5, "style", this.CombineStyle());
        __builder.AddAttribute(6, "title", Title);
        __builder.AddMultipleAttributes(7, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(this.AdditionalAttributes));
        __builder.AddAttribute(8, "brinorex-blazor");
        // The div gets no child content; its element reference is captured into ChartContainer
        // once Blazor has rendered it.
        __builder.AddElementReferenceCapture(9, __value => ChartContainer = __value);
        __builder.CloseElement();
    }

    /// <summary>
    /// 图表数据（支持多种格式）
    /// 可以是 double[]、int[] 或自定义对象集合
    /// </summary>
    [Parameter]
    public object? Data { get; set; }

    /// <summary>
    /// 名称字段（当Data是对象集合时使用）
    /// </summary>
    [Parameter]
    public string? NameField { get; set; }

    /// <summary>
    /// 值字段（当Data是对象集合时使用）
    /// </summary>
    [Parameter]
    public string? ValueField { get; set; }

    /// <summary>
    /// 内圆半径（用于环形图）
    /// 例如："50%" 或 50
    /// </summary>
    [Parameter]
    public string InnerRadius { get; set; } = null!;

    /// <summary>
    /// 外圆半径
    /// </summary>
    [Parameter]
    public string Radius { get; set; } = "75%";

    /// <summary>
    /// 是否显示标签
    /// </summary>
    [Parameter]
    public bool ShowLabel { get; set; } = true;

    /// <summary>
    /// 标签位置
    /// </summary>
    [Parameter]
    public string LabelPosition { get; set; } = "outside";

    /// <summary>
    /// 是否显示为玫瑰图（南丁格尔玫瑰图）
    /// </summary>
    [Parameter]
    public bool RoseType { get; set; } = false;

    /// <summary>
    /// 系列名称
    /// </summary>
    [Parameter]
    public string SeriesName { get; set; } = null!;

    /// <summary>
    /// 自定义标签名称列表
    /// </summary>
    [Parameter]
    public string[] Labels { get; set; } = null!;

    protected override string GetChartCssClass()
    {
        return "sx-pie-chart";
    }

    /// <summary>
    /// A pie has no axes, so tooltips are triggered per data item.
    /// </summary>
    protected override string? GetTooltipTrigger()
    {
        return "item";
    }

    /// <summary>
    /// Returns an object whose series property is a one-element array holding this chart's
    /// dictionary. The type, data, radius, label and emphasis keys are always present; name and
    /// roseType are added only when set.
    /// </summary>
    protected override object BuildSeriesOptions()
    {
        // 解析数据格式
        var pieData = ExtractPieData();

        var series = new Dictionary<string, object>
        {
            ["type"] = "pie",
            ["data"] = pieData
        };

        // 设置半径
        if (!string.IsNullOrEmpty(InnerRadius))
        {
            // A non-empty InnerRadius turns the pie into a ring by sending [inner, outer], for
            // example ["40%", "75%"]; otherwise only the outer radius is sent.
            series["radius"] = new[] { InnerRadius, Radius };
        }
        else
        {
            series["radius"] = Radius;
        }

        // 设置系列名称
        if (!string.IsNullOrEmpty(SeriesName))
        {
            series["name"] = SeriesName;
        }

        // 设置玫瑰图
        if (RoseType)
        {
            // Rose mode uses the area variant; when RoseType is false the key is left out
            // entirely.
            series["roseType"] = "area";
        }

        // 设置标签
        series["label"] = new
        {
            show = ShowLabel,
            position = LabelPosition
        };

        // 设置高亮效果
        series["emphasis"] = new
        {
            itemStyle = new
            {
                shadowBlur = 10,
                shadowOffsetX = 0,
                shadowColor = "rgba(0, 0, 0, 0.5)"
            }
        };

        return new { series = new[] { series } };
    }

    /// <summary>
    /// 从各种数据格式中提取饼图数据
    /// </summary>
    private object[] ExtractPieData()
    {
        // With no Data the chart still renders, using five fixed sample categories.
        if (this.Data == null)
        {
            // 示例数据
            return new object[]
            {
                new { name = "Category A", value = 1048 },
                new { name = "Category B", value = 735 },
                new { name = "Category C", value = 580 },
                new { name = "Category D", value = 484 },
                new { name = "Category E", value = 300 }
            };
        }

        // 处理 double[] 数组
        if (this.Data is double[] doubleData)
        {
            // Names come from Labels by index, falling back to one-based names: Data [3.5, 2.0]
            // with Labels ["X"] gives {X, 3.5} and {Item 2, 2.0}.
            return doubleData.Select((v, i) => new
                {
                    value = v,
                    name = (Labels?.Length > i ? Labels[i] : $"Item {i + 1}")
                })
                .Cast<object>()
                .ToArray();
        }

        // 处理 int[] 数组
        if (this.Data is int[] intData)
        {
            // Arrays of value types such as int[] and double[] are not IEnumerable<object>, so
            // these two branches catch them before the object-collection branch.
            return intData.Select((v, i) => new
                {
                    value = v,
                    name = (Labels?.Length > i ? Labels[i] : $"Item {i + 1}")
                })
                .Cast<object>()
                .ToArray();
        }

        // 处理 IEnumerable<object> 集合（使用字段映射）
        if (this.Data is System.Collections.Generic.IEnumerable<object> items)
        {
            var itemList = items.ToArray();
            // An empty collection gives no slices rather than the sample data.
            if (itemList.Length == 0)
                return Array.Empty<object>();

            // 如果指定了字段映射，使用映射
            if (!string.IsNullOrEmpty(NameField) && !string.IsNullOrEmpty(ValueField))
            {
                // Explicit mapping applies only when both NameField and ValueField are set; a
                // missing property yields an empty name or a null value.
                return itemList.Select(item => new
                    {
                        name = GetPropertyValue(item, NameField)?.ToString() ?? "",
                        value = GetPropertyValue(item, ValueField)
                    })
                    .Cast<object>()
                    .ToArray();
            }

            // 尝试自动检测 name 和 value 属性
            var firstItem = itemList.FirstOrDefault();
            // Detection inspects only the first item's type, and a null first item skips it. These
            // lookups are case-sensitive and accept either Name/name or Value/value.
            if (firstItem != null)
            {
                var type = firstItem.GetType();
                var hasName = type.GetProperty("Name") != null || type.GetProperty("name") != null;
                var hasValue = type.GetProperty("Value") != null || type.GetProperty("value") != null;

                if (hasName && hasValue)
                {
                    return itemList.Select(item =>
                        {
                            // Exact-case Name is tried first; since GetPropertyValue also retries
                            // ignoring case, the lowercase lookup only runs when the first one
                            // returns null.
                            var name = GetPropertyValue(item, "Name") ?? GetPropertyValue(item, "name");
                            var value = GetPropertyValue(item, "Value") ?? GetPropertyValue(item, "value");
                            return new
                            {
                                name = name?.ToString() ?? "",
                                value = value
                            };
                        })
                        .Cast<object>()
                        .ToArray();
                }
            }

            // 默认：使用索引作为名称，整个对象作为值
            return itemList.Select((v, i) => new
                {
                    value = v,
                    name = (Labels?.Length > i ? Labels[i] : $"Item {i + 1}")
                })
                .Cast<object>()
                .ToArray();
        }

        // Catches remaining collections such as long[] or List<int>. Strings are excluded because
        // they would enumerate as single characters.
        if (this.Data is System.Collections.IEnumerable values && this.Data is not string)
        {
            return values.Cast<object>().Select((v, i) => new
                {
                    value = v,
                    name = (Labels?.Length > i ? Labels[i] : $"Item {i + 1}")
                })
                .Cast<object>()
                .ToArray();
        }

        // 默认返回单个数据点
        return new object[] { new { name = "Item 1", value = this.Data } };
    }

    /// <summary>
    /// 通过反射获取对象属性值
    /// </summary>
    private static object? GetPropertyValue(object obj, string propertyName)
    {
        // Returns null when the object is null or has no matching public property.
        if (obj == null) return null;

        var type = obj.GetType();
        // The first lookup is case-sensitive; the retry below ignores case, so asking for "value"
        // still finds a property named Value.
        var property = type.GetProperty(propertyName);

        if (property != null)
        {
            return property.GetValue(obj);
        }

        // 尝试大小写不敏感的查找
        property = type.GetProperty(propertyName,
            System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);

        return property?.GetValue(obj);
    }
}
