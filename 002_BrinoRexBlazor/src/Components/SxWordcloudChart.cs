using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// ECharts-based word cloud chart component for rich text visualization.
/// </summary>
public class SxWordcloudChart : SxChartBase
{
    /// <summary>Gets or sets the NameField.</summary>
    [Parameter] public string NameField { get; set; } = "name";

    /// <summary>Gets or sets the ValueField.</summary>
    [Parameter] public string ValueField { get; set; } = "value";

    /// <summary>Gets or sets the chart data source.</summary>
    [Parameter] public object? Data { get; set; }

    /// <summary>Gets or sets the left position of the word cloud.</summary>
    [Parameter] public object? Left { get; set; }

    /// <summary>Gets or sets the top position of the word cloud.</summary>
    [Parameter] public object? Top { get; set; }

    /// <summary>Gets or sets the width of the word cloud.</summary>
    [Parameter] public object? Width { get; set; }

    /// <summary>Gets or sets the height of the word cloud.</summary>
    [Parameter] public object? Height { get; set; }

    /// <summary>Gets or sets the word cloud shape.</summary>
    [Parameter] public string Shape { get; set; } = "circle";

    /// <summary>Gets or sets the font size range minimum.</summary>
    [Parameter] public int SizeRangeMin { get; set; } = 12;

    /// <summary>Gets or sets the font size range maximum.</summary>
    [Parameter] public int SizeRangeMax { get; set; } = 60;

    /// <summary>Gets or sets the word cloud rotation range [min, max] in degrees.</summary>
    [Parameter] public object? RotationRange { get; set; }

    /// <summary>Gets or sets the rotation step in degrees.</summary>
    [Parameter] public int RotationStep { get; set; } = 45;

    /// <summary>Gets or sets the grid size for word placement.</summary>
    [Parameter] public int GridSize { get; set; } = 8;

    /// <summary>Gets or sets whether words may be drawn outside the bounds.</summary>
    [Parameter] public bool DrawOutOfBound { get; set; }

    /// <summary>Gets or sets the text style configuration.</summary>
    [Parameter] public object? TextStyle { get; set; }

    /// <summary>Gets or sets the series name for multi-series charts.</summary>
    [Parameter] public string? SeriesName { get; set; }

    /// <summary>
    /// The div has no child content. Its reference is captured into ChartContainer, and the chart
    /// is drawn into that container.
    /// </summary>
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
        builder.AddElementReferenceCapture(8, reference => ChartContainer = reference);
        builder.CloseElement();
    }

    protected override string GetChartCssClass() => "sx-wordcloud-chart";
    protected override string GetTooltipTrigger() => $"item";

    /// <summary>
    /// Each optional layout parameter falls back to a default when null. The defaults are centered,
    /// 70% wide by 80% high, rotation from -90 to 90, and bold sans-serif text.
    /// </summary>
    protected override object BuildSeriesOptions()
    {
        var wordData = ExtractWordData();

        // sizeRange maps word weights onto font sizes. With the defaults, the lightest word gets
        // 12 and the heaviest gets 60.
        var series = new Dictionary<string, object?>
        {
            ["type"] = "wordCloud",
            ["shape"] = Shape,
            ["sizeRange"] = new[] { SizeRangeMin, SizeRangeMax },
            ["rotationStep"] = RotationStep,
            ["gridSize"] = GridSize,
            ["drawOutOfBound"] = DrawOutOfBound,
            ["data"] = wordData
        };

        if (!string.IsNullOrEmpty(SeriesName))
        {
            series["name"] = SeriesName;
        }

        if (Left is not null)
        {
            series["left"] = Left;
        }
        else
        {
            series["left"] = "center";
        }

        if (Top is not null)
        {
            series["top"] = Top;
        }
        else
        {
            series["top"] = "center";
        }

        if (Width is not null)
        {
            series["width"] = Width;
        }
        else
        {
            series["width"] = "70%";
        }

        if (Height is not null)
        {
            series["height"] = Height;
        }
        else
        {
            series["height"] = "80%";
        }

        if (RotationRange is not null)
        {
            series["rotationRange"] = RotationRange;
        }
        else
        {
            // With the default step of 45, this range allows five angles: -90, -45, 0, 45 and 90.
            series["rotationRange"] = new[] { -90, 90 };
        }

        if (TextStyle is not null)
        {
            series["textStyle"] = TextStyle;
        }
        else
        {
            series["textStyle"] = new { fontFamily = "sans-serif", fontWeight = "bold" };
        }

        return new { series = new[] { series } };
    }

    /// <summary>
    /// Demo data is returned when Data is null, empty, or not an IEnumerable&lt;object&gt;. A
    /// value-type array such as int[] counts as not an IEnumerable&lt;object&gt;, so it also falls
    /// back to demo data.
    /// </summary>
    private object[] ExtractWordData()
    {
        if (Data is null)
        {
            return GenerateDemoData();
        }

        if (Data is IEnumerable<object> items)
        {
            // The source is materialized once, so the empty check and the projection do not
            // enumerate it twice.
            var itemArray = items.ToArray();
            if (itemArray.Length == 0)
                return GenerateDemoData();

            // Fields are read by public property name through reflection, and the match is
            // case-sensitive. Dictionary items or differently cased names therefore give null.
            return itemArray.Select(item =>
            {
                // A missing or null name becomes an empty string. A missing value stays null.
                var name = GetPropertyValue(item, NameField)?.ToString() ?? "";
                var value = GetPropertyValue(item, ValueField);
                return new { name, value };
            }).Cast<object>().ToArray();
        }

        return GenerateDemoData();
    }

    private static object[] GenerateDemoData()
    {
        return new[]
        {
            new { name = "数据可视化", value = 1000 },
            new { name = "ECharts", value = 900 },
            new { name = "Blazor", value = 850 },
            new { name = "词云", value = 800 },
            new { name = "组件", value = 750 },
            new { name = "图表", value = 700 },
            new { name = "前端", value = 650 },
            new { name = "可视化", value = 600 },
            new { name = "交互", value = 550 },
            new { name = "设计", value = 500 },
            new { name = "开发", value = 480 },
            new { name = "API", value = 450 },
            new { name = "框架", value = 420 },
            new { name = "库", value = 400 },
            new { name = "JavaScript", value = 380 },
            new { name = "TypeScript", value = 360 },
            new { name = "CSS", value = 340 },
            new { name = "HTML", value = 320 },
            new { name = "WebAssembly", value = 300 },
            new { name = ".NET", value = 280 },
            new { name = "C#", value = 260 },
            new { name = "性能", value = 240 },
            new { name = "响应式", value = 220 },
            new { name = "动画", value = 200 },
            new { name = "主题", value = 180 },
            new { name = "样式", value = 160 },
            new { name = "布局", value = 140 },
            new { name = "组合", value = 120 },
            new { name = "模块", value = 100 },
            new { name = "扩展", value = 80 }
        }.Cast<object>().ToArray();
    }

    private static object? GetPropertyValue(object obj, string propertyName)
    {
        if (obj is null)
        {
            return null;
        }

        var type = obj.GetType();
        var prop = type.GetProperty(propertyName);
        return prop?.GetValue(obj);
    }
}
