/*
 * Offers two colour choices for a checked switch, and Brand, at zero, is the default.
 */
namespace BrinoRex.Blazor.Components
{
    public enum SwitchCheckedColor
    {
        Brand,
        Success
    }
}
