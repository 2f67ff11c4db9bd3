namespace BrinoRex.Blazor.Desktop;

public static class GridPlacement
{
    /// <summary>
    /// Places a list of widgets (already sized) onto the grid. Widgets
    /// with explicit Column/Row (>= 0) are placed where they are,
    /// provided there is no overlap; the rest are flowed into the first
    /// free slot scanning rows top-to-bottom, left-to-right.
    /// Returns the total row count used.
    /// </summary>
    public static int Pack(IReadOnlyList<WidgetInstance> widgets, int columns)
    {
        ArgumentNullException.ThrowIfNull(widgets);

        columns = Math.Max(1, columns);
        var occupied = new HashSet<(int col, int row)>();
        var maxRow = 0;

        bool Fits(int col, int row, int w, int h)
        {
            if (col < 0 || row < 0 || col + w > columns) return false;
            for (var y = row; y < row + h; y++)
                for (var x = col; x < col + w; x++)
                    if (occupied.Contains((x, y))) return false;
            return true;
        }

        void Occupy(int col, int row, int w, int h)
        {
            for (var y = row; y < row + h; y++)
                for (var x = col; x < col + w; x++)
                    occupied.Add((x, y));
            // maxRow is one past the lowest occupied row, e.g. a widget at row 2 with height 3
            // gives 5.
            maxRow = Math.Max(maxRow, row + h);
        }

        var unplaced = new List<WidgetInstance>();
        foreach (var w in widgets)
        {
            var span = w.Size.ClampTo(columns);
            // Pinned widgets are taken in list order, so when two pinned widgets overlap the
            // earlier one keeps its cell and the later one is flowed like an unpinned widget.
            if (w.Column >= 0 && w.Row >= 0 && Fits(w.Column, w.Row, span.Columns, span.Rows))
            {
                Occupy(w.Column, w.Row, span.Columns, span.Rows);
            }
            else
            {
                unplaced.Add(w);
            }
        }

        // Flowing runs only after every pinned widget is occupied, so a flowed widget can never
        // take a cell that a later pinned widget asked for.
        foreach (var w in unplaced)
        {
            var span = w.Size.ClampTo(columns);
            var (col, row) = FirstFit(occupied, columns, span.Columns, span.Rows);
            w.Column = col;
            w.Row = row;
            Occupy(col, row, span.Columns, span.Rows);
        }

        return maxRow;
    }

    /// <summary>
    /// Packs copies so that measuring never rewrites the caller's Column and Row values.
    /// </summary>
    public static int MeasureRows(IReadOnlyList<WidgetInstance> widgets, int columns) => 
        Pack(widgets.Select(w => new WidgetInstance
        {
            InstanceId = w.InstanceId,
            DefinitionId = w.DefinitionId,
            Size = w.Size,
            Column = w.Column,
            Row = w.Row
        }).ToList(), columns);

    private static (int col, int row) FirstFit(
        HashSet<(int,int)> occupied, int columns, int w, int h)
    {
        // Unbounded scan: the row index keeps growing until a free area is found, and one always
        // is because rows past maxRow are empty. This holds only when ClampTo keeps the width
        // within columns; a wider span would skip the column loop and never return.
        for (var row = 0; ; row++)
        for (var col = 0; col + w <= columns; col++)
        {
            var ok = true;
            for (var y = row; y < row + h && ok; y++)
            for (var x = col; x < col + w && ok; x++)
                if (occupied.Contains((x, y))) ok = false;
            if (ok) return (col, row);
        }
    }

    /// <summary>
    /// Packs widgets into a viewport that is exactly <paramref name="maxRows"/>
    /// rows tall and <paramref name="columns"/> wide. Widgets that do not fit
    /// are returned untouched (so the caller can decide what to do with them).
    /// </summary>
    public static List<WidgetInstance> PackBounded(
        IReadOnlyList<WidgetInstance> widgets, int columns, int maxRows)
    {
        ArgumentNullException.ThrowIfNull(widgets);

        columns = Math.Max(1, columns);
        // Zero or negative maxRows means no height limit: everything is packed unbounded, Column
        // and Row are written, and no widget is reported as unplaced.
        if (maxRows <= 0)
        {
            Pack(widgets, columns);
            return new List<WidgetInstance>();
        }

        var occupied = new HashSet<(int col, int row)>();
        bool Fits(int col, int row, int w, int h)
        {
            if (col < 0 || row < 0 || col + w > columns || row + h > maxRows) return false;
            for (var y = row; y < row + h; y++)
                for (var x = col; x < col + w; x++)
                    if (occupied.Contains((x, y))) return false;
            return true;
        }
        void Occupy(int col, int row, int w, int h)
        {
            for (var y = row; y < row + h; y++)
                for (var x = col; x < col + w; x++)
                    occupied.Add((x, y));
        }

        var unplaced = new List<WidgetInstance>();
        var unpinned = new List<WidgetInstance>();
        foreach (var w in widgets)
        {
            var span = w.Size.ClampTo(columns);
            // Heights are cut to maxRows, so a widget taller than the viewport can still be
            // placed, using only maxRows rows.
            var h = Math.Min(span.Rows, maxRows);
            if (w.Column >= 0 && w.Row >= 0 && Fits(w.Column, w.Row, span.Columns, h))
            {
                Occupy(w.Column, w.Row, span.Columns, h);
            }
            else
            {
                unpinned.Add(w);
            }
        }

        foreach (var w in unpinned)
        {
            var span = w.Size.ClampTo(columns);
            var h = Math.Min(span.Rows, maxRows);
            var spot = FirstFitBounded(occupied, columns, maxRows, span.Columns, h);
            // A widget with no free spot keeps its earlier Column and Row, and its cells are not
            // reserved, so smaller widgets after it may still fit.
            if (spot is null)
            {
                unplaced.Add(w);
                continue;
            }
            w.Column = spot.Value.col;
            w.Row = spot.Value.row;
            Occupy(spot.Value.col, spot.Value.row, span.Columns, h);
        }

        return unplaced;
    }

    /// <summary>
    /// Packs widgets into a viewport that is exactly <paramref name="rows"/>
    /// rows tall and infinitely wide. Widgets are placed column-major: each
    /// widget prefers the first column with enough free rows in its desired
    /// span, and pushes outward if no column has room.
    ///
    /// Returns the maximum column used + 1 (i.e. the column count of the
    /// occupied rectangle starting at column 0).
    /// </summary>
    public static int PackHorizontal(
        IReadOnlyList<WidgetInstance> widgets, int rows)
    {
        ArgumentNullException.ThrowIfNull(widgets);

        rows = Math.Max(1, rows);

        // Transform the problem: swap columns and rows, pack, then swap back.
        // Each widget's size is rotated and its Row/Column are swapped.
        var transposed = widgets.Select(w => new WidgetInstance
        {
            InstanceId = w.InstanceId,
            DefinitionId = w.DefinitionId,
            Size = w.Size.Rotate(),
            Column = w.Row,
            Row = w.Column
        }).ToList();

        var used = Pack(transposed, rows);

        // Copy back
        for (var i = 0; i < widgets.Count; i++)
        {
            widgets[i].Column = transposed[i].Row;
            widgets[i].Row = transposed[i].Column;
        }

        return used;
    }

    private static (int col, int row)? FirstFitBounded(
        HashSet<(int, int)> occupied, int columns, int maxRows, int w, int h)
    {
        // Only starting rows that leave room for the full height h are tried, e.g. maxRows 4 and h
        // 3 allow rows 0 and 1.
        for (var row = 0; row + h <= maxRows; row++)
        {
            for (var col = 0; col + w <= columns; col++)
            {
                var ok = true;
                for (var y = row; y < row + h && ok; y++)
                    for (var x = col; x < col + w && ok; x++)
                        if (occupied.Contains((x, y))) ok = false;
                if (ok) return (col, row);
            }
        }
        return null;
    }
}
