/*
 * Debug edit service that always reports support and passes terminal edit commands, optional text
 * and cancellation unchanged to the Mac Catalyst web view helper.
 */
using BrinoRex.Blazor.MacCatalyst;
using System.Threading;
using System.Threading.Tasks;

namespace BrinoRex.Blazor.Services;

public sealed class MacCatalystNativeEditDebugService : ISxNativeEditDebugService
{
    public bool IsSupported => true;

    public Task<string> PerformTerminalEditCommandAsync(string command, string? text = null, CancellationToken cancellationToken = default)
    {
        return MacCatalystWebViewHelper.PerformTerminalEditCommandForDebugAsync(command, text, cancellationToken);
    }
}
