/*
 * Checks that SxPivotGrid groups Products by a row dimension, prints one measure total per group,
 * and shows "No data" for an empty list.
 */
using BrinoRex.Blazor.Components;
using Bunit;
using Microsoft.AspNetCore.Components;
using Xunit;

namespace BrinoRex.Blazor.Tests.GridData;

public class PivotGridTests : GridDataTestContext
{
    [Fact]
    public void PivotGrid_groups_rows_by_a_field_and_totals_them()
    {
        var cut = Render<SxPivotGrid<Product>>(p => p
            .Add(x => x.Items, Products)
            .Add(x => x.Rows, new[] { new SxPivotDimension<Product> { Header = "Stock", Value = i => i.InStock ? "in" : "out" } })
            .Add(x => x.Measures, new[] { new SxPivotMeasure<Product> { Header = "Price", Aggregate = items => items.Sum(i => i.Price) } }));

        // Each body row's text runs the group header and its total together, for example "out" +
        // 40.
        var rows = cut.FindAll("tbody tr").Select(r => r.TextContent.Trim()).ToArray();
        Assert.Equal(new[] { "in460", "out40" }, rows); // in stock: 120 + 250 + 90

        // An empty item list shows "No data" even with no rows or measures given.
        var empty = Render<SxPivotGrid<Product>>(p => p.Add(x => x.Items, Array.Empty<Product>()));
        Assert.Contains("No data", empty.Markup);
    }
}
