/*
 * Immutable position and size of the assistant panel. WithPosition sets Positioned, while WithSize
 * leaves the flag unchanged.
 */
namespace BrinoRex.Blazor.Services;

public readonly record struct SxAssistantGeometry(double X, double Y, double Width, double Height, bool Positioned)
{
    public SxAssistantGeometry WithPosition(double x, double y) =>
        this with { X = x, Y = y, Positioned = true };

    public SxAssistantGeometry WithSize(double width, double height) =>
        this with { Width = width, Height = height };
}
