/*
 * Checks the chart components through the option JSON each one sends to the chart script.
 * ChartDraws gives one JSON text per draw in the order drawn, so Single, Last and Count show how
 * many redraws happened, and each test parses the texts and reads only the fields it needs. The
 * tests cover fields read from records, redrawing only when the options or theme change, the
 * series type of each chart kind, plain numeric lists, nested data and map GeoJSON; the sparkline
 * alone is checked through its SVG markup.
 */
using System.Text.Json;
using BrinoRex.Blazor.Components;
using Bunit;
using Xunit;

namespace BrinoRex.Blazor.Tests.ChartsMedia;

public class ChartTests : ChartsMediaContext
{
    /// <summary>
    /// Data rows read by property name: XField and YField pick Month and Amount.
    /// </summary>
    private sealed record Sale(string Month, double Amount);
    /// <summary>
    /// A tree node with a nullable size and children, read through NameField, ValueField and
    /// ChildrenField.
    /// </summary>
    private sealed record Node(string Title, int? Size, Node[]? Items);

    [Fact]
    public void Bar_chart_draws_its_data_and_redraws_when_the_data_changes()
    {
        // Passed as object[], so the chart reads the fields by name and not through a known type.
        var sales = new object[] { new Sale("Jan", 10), new Sale("Feb", 25), new Sale("Mar", 5) };
        var cut = Render<SxBarChart>(p => p.Add(c => c.Data, sales).Add(c => c.XField, "Month").Add(c => c.YField, "Amount").Add(c => c.ChartTitle, "Sales"));

        var first = JsonDocument.Parse(ChartDraws().Single()).RootElement;
        Assert.Equal("Sales", first.GetProperty("title").GetProperty("text").GetString());
        Assert.Equal("axis", first.GetProperty("tooltip").GetProperty("trigger").GetString());
        Assert.Equal(["Jan", "Feb", "Mar"], first.GetProperty("xAxis").GetProperty("data").EnumerateArray().Select(e => e.GetString()));
        // Amounts keep the order of the rows, matched to the months on the x axis.
        Assert.Equal([10.0, 25.0, 5.0], first.GetProperty("series")[0].GetProperty("data").EnumerateArray().Select(e => e.GetDouble()));
        Assert.Equal("Sales", cut.Find("div.sx-chart.sx-bar-chart").GetAttribute("aria-label"));

        // Different data makes a second draw.
        cut.Render(p => p.Add(c => c.Data, new object[] { new Sale("Apr", 40), new Sale("May", 50) }));
        var second = JsonDocument.Parse(ChartDraws().Last()).RootElement;
        Assert.Equal(2, ChartDraws().Count);
        Assert.Equal([40.0, 50.0], second.GetProperty("series")[0].GetProperty("data").EnumerateArray().Select(e => e.GetDouble()));

        // An empty data set draws an empty series rather than the sample values.
        cut.Render(p => p.Add(c => c.Data, Array.Empty<object>()));
        // No rows give an empty data array in the first series.
        Assert.Empty(JsonDocument.Parse(ChartDraws().Last()).RootElement.GetProperty("series")[0].GetProperty("data").EnumerateArray());
        Assert.Equal(3, ChartDraws().Count);

        // A render with unchanged options does not redraw.
        cut.Render(p => p.Add(c => c.Class, "x"));
        // A change of Class alone leaves the options as they were, so the count stays at 3.
        Assert.Equal(3, ChartDraws().Count);
    }

    [Fact]
    public void A_theme_change_alone_redraws_the_chart_in_the_new_theme()
    {
        var cut = Render<SxPieChart>(p => p.Add(c => c.Data, new[] { 3.0, 4.0 }).Add(c => c.Theme, "dark"));
        cut.Render(p => p.Add(c => c.Theme, ""));
        // The theme is the third renderChart argument; changing only the theme still makes a
        // second call, this time with an empty theme.
        Assert.Equal(["dark", ""], JSInterop.Invocations["renderChart"].Select(i => (string?)i.Arguments[2]));
    }

    [Fact]
    public void Each_chart_kind_sends_its_series_type_with_the_given_data()
    {
        Render<SxPieChart>(p => p.Add(c => c.Data, new[] { 3.0, 4.0 }).Add(c => c.Labels, new[] { "A", "B" }));
        Render<SxGaugeChart>(p => p.Add(c => c.Value, 72));
        Render<SxRadarChart>(p => p.Add(c => c.Indicators, new[] { new RadarIndicator { Name = "Speed", Max = 10 }, new RadarIndicator { Name = "Range", Max = 5 } }));
        Render<SxSankeyChart>(p => p
            .Add(c => c.Nodes, new[] { new SankeyNode { Name = "a" }, new SankeyNode { Name = "b" } })
            .Add(c => c.Links, new[] { new SankeyLink { Source = "a", Target = "b", Value = 7 } }));
        Render<SxGraphChart>(p => p
            .Add(c => c.Nodes, new[] { new GraphNode { Name = "x" }, new GraphNode { Name = "y", Size = 9 } })
            .Add(c => c.Links, new[] { new GraphLink { Source = "x", Target = "y" } }));
        Render<SxAreaChart>(p => p.Add(c => c.Data, new[] { 1.0, 2.0 }).Add(c => c.Labels, new[] { "p", "q" }));

        var draws = ChartDraws().Select(j => JsonDocument.Parse(j).RootElement).ToList();
        var series = draws.Select(d => d.GetProperty("series")[0]).ToList();
        // Area is sent as a line series; the areaStyle property checked last is what sets it
        // apart.
        Assert.Equal(["pie", "gauge", "radar", "sankey", "graph", "line"], series.Select(s => s.GetProperty("type").GetString()));
        Assert.Equal("B", series[0].GetProperty("data")[1].GetProperty("name").GetString());
        // A gauge value goes into the first data item as value.
        Assert.Equal(72, series[1].GetProperty("data")[0].GetProperty("value").GetDouble());
        // Radar indicators sit in a top-level radar object, not in the series.
        Assert.Equal("Range", draws[2].GetProperty("radar").GetProperty("indicator")[1].GetProperty("name").GetString());
        Assert.Equal(7, series[3].GetProperty("links")[0].GetProperty("value").GetDouble());
        // A node's Size arrives as symbolSize: 9 for node y.
        Assert.Equal(9, series[4].GetProperty("data")[1].GetProperty("symbolSize").GetInt32());
        Assert.True(series[5].TryGetProperty("areaStyle", out _));
    }

    [Fact]
    public void Charts_plot_each_number_of_a_numeric_list_or_array_over_numbered_categories()
    {
        Render<SxLineChart>(p => p.Add(c => c.Data, new List<double> { 1, 3, 2 }));
        Render<SxAreaChart>(p => p.Add(c => c.Data, new List<int> { 4, 5, 6 }));
        Render<SxBarChart>(p => p.Add(c => c.Data, new decimal[] { 1.5m, 2.5m, 4m }));
        Render<SxPictorialBarChart>(p => p.Add(c => c.Data, new double[] { 7, 8, 9 }));
        Render<SxPieChart>(p => p.Add(c => c.Data, new List<double> { 3, 4, 5 }));
        Render<SxFunnelChart>(p => p.Add(c => c.Data, new float[] { 9, 6, 3 }));

        var draws = ChartDraws().Select(j => JsonDocument.Parse(j).RootElement).ToList();
        // Each list of three numbers becomes a series of three points, whatever the element type.
        Assert.All(draws, d => Assert.Equal(3, d.GetProperty("series")[0].GetProperty("data").GetArrayLength()));
        // Only the first four charts are read for an x axis, whose categories are numbered from 1:
        // "1", "2", "3".
        Assert.All(draws.Take(4), d => Assert.Equal(["1", "2", "3"], d.GetProperty("xAxis").GetProperty("data").EnumerateArray().Select(e => e.GetString())));
        // The decimal 2.5m arrives as the JSON number 2.5.
        Assert.Equal(2.5, draws[2].GetProperty("series")[0].GetProperty("data")[1].GetDouble());
    }

    [Fact]
    public void Hierarchical_charts_read_names_values_and_children_from_the_given_fields()
    {
        var tree = new[] { new Node("Fruit", null, [new Node("Apple", 4, null), new Node("Pear", 6, null)]) };
        Render<SxSunburstChart>(p => p.Add(c => c.Data, tree).Add(c => c.NameField, "Title").Add(c => c.ValueField, "Size").Add(c => c.ChildrenField, "Items"));
        Render<SxTreeMapChart>(p => p.Add(c => c.Data, tree).Add(c => c.NameField, "Title").Add(c => c.ValueField, "Size").Add(c => c.ChildrenField, "Items"));
        // The tree chart is given the single root, not an array, yet it still shows up as data[0].
        Render<SxTreeChart>(p => p.Add(c => c.Data, tree[0]).Add(c => c.NameField, "Title").Add(c => c.ChildrenField, "Items"));

        foreach (var draw in ChartDraws().Select(j => JsonDocument.Parse(j).RootElement))
        {
            var root = draw.GetProperty("series")[0].GetProperty("data")[0];
            Assert.Equal("Fruit", root.GetProperty("name").GetString());
            Assert.Equal(["Apple", "Pear"], root.GetProperty("children").EnumerateArray().Select(c => c.GetProperty("name").GetString()));
        }
        // The first draw is the sunburst, where Pear's Size of 6 comes through as its value.
        Assert.Equal(6, JsonDocument.Parse(ChartDraws()[0]).RootElement.GetProperty("series")[0].GetProperty("data")[0].GetProperty("children")[1].GetProperty("value").GetInt32());
    }

    [Fact]
    public void Map_chart_sends_its_geojson_for_the_script_to_register_under_the_map_name()
    {
        Render<SxMapChart>(p => p.Add(c => c.MapName, "islands").Add(c => c.GeoJson, new { type = "FeatureCollection", features = Array.Empty<object>() }));
        var options = JsonDocument.Parse(ChartDraws().Single()).RootElement;
        Assert.Equal("islands", options.GetProperty("series")[0].GetProperty("map").GetString());
        // The GeoJSON travels at the top level of the options, beside the series that names the
        // map.
        Assert.Equal("FeatureCollection", options.GetProperty("geoJson").GetProperty("type").GetString());
    }

    [Fact]
    public void Sparkline_draws_a_line_through_its_points()
    {
        var cut = Render<SxSparkline>(p => p.Add(c => c.Points, new[] { new SxSparklinePoint { Value = 1 }, new SxSparklinePoint { Value = 5 }, new SxSparklinePoint { Value = 3 } }));
        // The points attribute holds one space-separated entry per point: three values, three
        // entries.
        Assert.Equal(3, cut.Find("polyline").GetAttribute("points")!.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length);

        cut.Render(p => p.Add(c => c.Points, new[] { new SxSparklinePoint { Value = 2 }, new SxSparklinePoint { Value = 4 } }));
        Assert.Equal(2, cut.Find("polyline").GetAttribute("points")!.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length);
    }
}
