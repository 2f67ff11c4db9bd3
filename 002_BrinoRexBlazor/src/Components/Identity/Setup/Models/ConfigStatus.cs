/*
 * Lists three outcomes of looking for a configuration: found, not found or error.
 */
namespace BrinoRex.Blazor.Components.Identity.Setup.Models;

public enum ConfigStatus
{
    Found,
    NotFound,
    Error
}
