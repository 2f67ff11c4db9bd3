using System.Globalization;
using Microsoft.AspNetCore.Components;

namespace BrinoRex.Blazor.Components;

public partial class SxDeviceChrome
{
    [Parameter] public string? NotchEdge { get; set; }
    [Parameter] public string? Notch { get; set; }
    [Parameter] public string? HomeEdge { get; set; }
    [Parameter] public double NotchBand { get; set; }

    // The notch / status-bar band. Only its thickness is set inline.
    private string BandStyle()
    {
        // A side notch band runs vertically, so its thickness is a width; any other edge,
        // including an unknown one, sets height.
        return NotchEdge is "left" or "right"
            ? "width:" + Px(NotchBand) + "px;"
            : "height:" + Px(NotchBand) + "px;";
    }

    // Compact CSS pixel value — no trailing zeros, invariant culture.
    private static string Px(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
}
