namespace BrinoRex.Blazor.Components;

/// <summary>
/// Cascaded by an open SxMenu to the controls inside it, so a selection control can close the menu
/// when the already selected value is picked again.
/// </summary>
public sealed class SxMenuInteractionContext
{
    private readonly Func<Task> _close;

    public SxMenuInteractionContext(Func<Task> close, bool closeOnSelectionReselect)
    {
        _close = close ?? throw new ArgumentNullException(nameof(close));
        CloseOnSelectionReselect = closeOnSelectionReselect;
    }

    /// <summary>
    /// The menu's default for picking the current value again: true closes the menu.
    /// </summary>
    public bool CloseOnSelectionReselect { get; }

    public Task CloseAsync() => _close();
}
