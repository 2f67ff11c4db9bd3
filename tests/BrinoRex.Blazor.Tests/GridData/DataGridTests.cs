/*
 * Checks the data grid and the simple table with bunit over the four shared products: paging, CSV
 * export, filtering and sorting through SxDataGridModel, single-row detail, and dropping a column.
 * The Columns fragment gives each grid a Name column and then a Price column. RowNames reads the
 * first cell of each data row, so most assertions compare product names in displayed order. Model
 * calls run inside cut.InvokeAsync so that they execute on the renderer's dispatcher.
 */
using BrinoRex.Blazor.Components;
using Bunit;
using Microsoft.AspNetCore.Components;
using Xunit;

namespace BrinoRex.Blazor.Tests.GridData;

public class DataGridTests : GridDataTestContext
{
    /// <summary>
    /// Fixed sequence numbers 0 to 5 let Blazor's diffing match the same two column components on
    /// each render.
    /// </summary>
    private static RenderFragment Columns => b =>
    {
        b.OpenComponent<SxPropertyColumn<Product, string>>(0);
        b.AddComponentParameter(1, "Property", (System.Linq.Expressions.Expression<Func<Product, string>>)(p => p.Name));
        b.AddComponentParameter(2, "Title", "Name");
        b.CloseComponent();
        b.OpenComponent<SxPropertyColumn<Product, int>>(3);
        b.AddComponentParameter(4, "Property", (System.Linq.Expressions.Expression<Func<Product, int>>)(p => p.Price));
        b.AddComponentParameter(5, "Title", "Price");
        b.CloseComponent();
    };

    /// <summary>
    /// Skip(1) drops the header row, which also has role=row; a row with no grid cell yields an
    /// empty string.
    /// </summary>
    private static string[] RowNames(IRenderedComponent<SxDataGrid<Product>> cut) =>
        cut.FindAll("[role=row]").Skip(1).Select(r => r.QuerySelector("[role=gridcell]")?.TextContent.Trim() ?? "").ToArray();

    [Fact]
    public void Grid_pages_its_items_and_exports_csv()
    {
        // Two rows per page over four products gives Kettle and Kite, then Lamp and Ladder, in
        // item order.
        var pagination = new SxPaginationState(2);
        var cut = Render<SxDataGrid<Product>>(p => p
            .Add(x => x.Items, Products.AsQueryable())
            .Add(x => x.Pagination, pagination)
            .Add(x => x.ChildContent, Columns));

        Assert.Equal(new[] { "Kettle", "Kite" }, RowNames(cut));
        cut.InvokeAsync(() => pagination.GoToNextPageAsync());
        Assert.Equal(new[] { "Lamp", "Ladder" }, RowNames(cut));

        // Export works on the items passed in, not the visible page, so Kite is present even after
        // paging past it.
        var csv = cut.Instance.ExportCsvFile("products", Products);
        Assert.Equal("products.csv", csv.FileName);
        Assert.Contains("Kite,40", csv.Content);
    }

    [Fact]
    public async Task Grid_filters_through_its_model_and_rejects_bad_filter_text()
    {
        var model = new SxDataGridModel<Product>();
        var cut = Render<SxDataGrid<Product>>(p => p
            .Add(x => x.Items, Products.AsQueryable())
            .Add(x => x.Model, model)
            .Add(x => x.ChildContent, Columns));

        // Only Kettle (120) and Lamp (250) are above 100; Kite (40) and Ladder (90) drop out.
        await cut.InvokeAsync(() => model.ApplyFilterAsync("Price", ">100"));
        Assert.Equal(new[] { "Kettle", "Lamp" }, RowNames(cut));

        // Colour is not a column of the grid, so the filter is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => cut.InvokeAsync(() => model.ApplyFilterAsync("Colour", "red")));

        // Blank filter text clears the column's filter.
        await cut.InvokeAsync(() => model.ApplyFilterAsync("Price", " "));
        Assert.Equal(4, RowNames(cut).Length);
    }

    [Fact]
    public async Task Grid_sorts_rows_from_an_items_provider()
    {
        var model = new SxDataGridModel<Product>();
        var cut = Render<SxDataGrid<Product>>(p => p
            .Add(x => x.Model, model)
            .Add(x => x.ItemsProvider, request =>
            {
                // The provider applies the request's sort itself and returns all four rows with
                // their full count.
                var rows = request.ApplySorting(Products.AsQueryable()).ToArray();
                return ValueTask.FromResult(SxGridItemsProviderResult<Product>.From(rows, rows.Length));
            })
            .Add(x => x.ChildContent, Columns));

        cut.WaitForAssertion(() => Assert.Equal(4, RowNames(cut).Length));
        await cut.InvokeAsync(() => model.SortByColumnAsync("Price", "descending"));
        // Sorting descending by price puts Lamp (250) ahead of Kettle (120).
        Assert.Equal("Lamp", RowNames(cut)[0]);
    }

    [Fact]
    public void Single_detail_mode_shows_the_clicked_row_and_closes_the_other()
    {
        var changes = new List<string>();
        var cut = Render<SxDataGrid<Product>>(p => p
            .Add(x => x.Items, Products.AsQueryable())
            .Add(x => x.RowDetailMode, DataGridRowDetailMode.Single)
            .Add(x => x.ExpandRowDetailOnClick, true)
            .Add(x => x.OnRowDetailChanged, e => changes.Add($"{e.Item.Name}:{e.Expanded}"))
            .Add(x => x.RowDetailTemplate, d => b => b.AddMarkupContent(0, $"<p class=\"detail\">{d.Item.Name}</p>"))
            .Add(x => x.ChildContent, Columns));

        cut.FindAll("[role=gridcell]").First(c => c.TextContent.Trim() == "Kettle").Click();
        Assert.Equal(new[] { "Kettle" }, cut.FindAll(".detail").Select(d => d.TextContent));

        cut.FindAll("[role=gridcell]").First(c => c.TextContent.Trim() == "Lamp").Click();
        Assert.Equal(new[] { "Lamp" }, cut.FindAll(".detail").Select(d => d.TextContent));
        // Exactly two events are recorded: opening Lamp closes Kettle's detail without any
        // Kettle:False entry.
        Assert.Equal(new[] { "Kettle:True", "Lamp:True" }, changes);
    }

    [Fact]
    public void Table_drops_a_column_once_it_leaves_the_child_content()
    {
        // Both variants reuse the same sequence numbers, so the second render is diffed against
        // the first.
        RenderFragment TableColumns(bool withPrice) => b =>
        {
            b.OpenComponent<SxTableColumn<Product>>(0);
            b.AddComponentParameter(1, "Field", "Name");
            b.CloseComponent();
            if (withPrice)
            {
                b.OpenComponent<SxTableColumn<Product>>(2);
                b.AddComponentParameter(3, "Field", "Price");
                b.CloseComponent();
            }
        };
        var cut = Render<SxTable<Product>>(p => p.Add(x => x.Items, Products).Add(x => x.ChildContent, TableColumns(true)));
        Assert.Equal(new[] { "Kettle", "120" }, cut.FindAll("tbody tr:first-child td").Select(c => c.TextContent));

        // Re-rendering with only the Name column must remove Price from both the header and the
        // cells.
        cut.Render(p => p.Add(x => x.ChildContent, TableColumns(false)));

        Assert.Single(cut.FindAll("th"));
        Assert.Equal(new[] { "Kettle" }, cut.FindAll("tbody tr:first-child td").Select(c => c.TextContent));
    }
}
