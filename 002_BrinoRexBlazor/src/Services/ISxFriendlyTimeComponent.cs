/*
 * Exposes a single Refresh call on a friendly-time component.
 */
namespace BrinoRex.Blazor.Services;

public interface ISxFriendlyTimeComponent
{
    void Refresh();
}
