/*
 * Holds one optional string per breakpoint, xs through xl, under those lower-case JSON names;
 * unset breakpoints stay null.
 */
using System.Text.Json.Serialization;

namespace BrinoRex.Blazor.Models;

public class SxAppShellBreakpointConfig
{
    [JsonPropertyName("xs")]
    public string? Xs { get; set; }

    [JsonPropertyName("sm")]
    public string? Sm { get; set; }

    [JsonPropertyName("md")]
    public string? Md { get; set; }

    [JsonPropertyName("lg")]
    public string? Lg { get; set; }

    [JsonPropertyName("xl")]
    public string? Xl { get; set; }
}
