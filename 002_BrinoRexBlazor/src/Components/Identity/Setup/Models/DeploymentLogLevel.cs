/*
 * Lists deployment log levels; Success is 3, above Error at 2, so numeric order is not severity
 * order.
 */
namespace BrinoRex.Blazor.Components.Identity.Setup.Models;

public enum DeploymentLogLevel
{
    Info,
    Warning,
    Error,
    Success
}
