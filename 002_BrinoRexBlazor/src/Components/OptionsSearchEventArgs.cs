/*
 * Pairs a text string with a settable sequence of typed items.
 */
namespace BrinoRex.Blazor.Components;

public class OptionsSearchEventArgs<TItem>
{
    public string Text { get; set; }

    public IEnumerable<TItem> Items
    {
        get; set;
    }
}
