/*
 * Pairs a label, empty by default, with an optional rendered preview.
 */
namespace BrinoRex.Blazor.Models;

public class SxComponentPreset
{
    public string Label { get; set; } = "";
    public Microsoft.AspNetCore.Components.RenderFragment? Preview { get; set; }
}
