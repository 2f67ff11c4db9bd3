/*
 * Init-only mock settings; by default auto-login is off, the default user is empty and the shared
 * profile is on.
 */
namespace BrinoRex.Blazor.Components.Identity.Setup.Models;

/// <summary>Mock mode configuration.</summary>
public record MockConfig
{
    public bool AutoLogin { get; init; }
    public string DefaultUser { get; init; } = "";
    public bool EnableSharedProfile { get; init; } = true;
}
