/*
 * Carries an id, a text and an untyped value for a menu change event.
 */
namespace BrinoRex.Blazor.Components;

public class MenuChangeEventArgs : EventArgs
{
    public string Id { get; set; }
    public string Text { get; set; }
    public object Value { get; set; }
}
