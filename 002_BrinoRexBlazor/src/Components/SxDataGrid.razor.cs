using Microsoft.AspNetCore.Components;
using BrinoRex.AI.Abstractions.Capabilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using static System.Net.Mime.MediaTypeNames;

namespace BrinoRex.Blazor.Components;

public partial class SxDataGrid<TGridItem> : SxComponentBase, IAsyncDisposable
{
#nullable disable
    private bool GetColumnMenuIsOpen(int columnIndex)
    {
        // A column with no entry yet counts as closed.
        return _columnMenuStates.GetValueOrDefault(columnIndex, false);
    }

    private void SetColumnMenuIsOpen(int columnIndex, bool value)
    {
        // Close all other menus when opening a new one
        if (value)
        {
            // The keys are copied to a list first because assigning through the indexer while
            // enumerating the live Keys collection can throw; this also leaves every known column
            // tracked as closed rather than removed.
            foreach (var key in _columnMenuStates.Keys.ToList())
            {
                _columnMenuStates[key] = false;
            }
        }

        _columnMenuStates[columnIndex] = value;
        StateHasChanged();
    }

    private void ToggleColumnMenu(int columnIndex)
    {
        // Skip toggle if we just finished resizing to prevent unwanted menu open
        if (_isResizing)
        {
            // The flag is cleared here so only the single click that ends a resize is swallowed;
            // the next click toggles normally.
            _isResizing = false;
            return;
        }

        var currentState = GetColumnMenuIsOpen(columnIndex);
        SetColumnMenuIsOpen(columnIndex, !currentState);
    }
#nullable restore
}
