namespace BrinoRex.Blazor.Desktop;

/// <summary>
/// Lightweight record of where a widget sits on the home screen.
/// </summary>
public sealed record DesktopWidgetPlacement(string InstanceId, int Column, int Row);
