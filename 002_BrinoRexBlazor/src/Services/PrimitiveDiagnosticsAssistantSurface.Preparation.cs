using System.Text.Json.Nodes;
using System.Threading;

namespace BrinoRex.Blazor.Services;

internal static partial class PrimitiveDiagnosticsAssistantSurface
{
    /// <summary>
    /// What was done to get the operable scope ready (refresh, waits) before a graph tool ran;
    /// graph results carry it once as "preparation".
    /// </summary>
    private sealed record PreparationAudit(string Step, long ElapsedMs, string? Detail = null)
    {
        public JsonObject ToJson() => new()
        {
            ["step"] = Step,
            ["elapsedMs"] = ElapsedMs,
            ["detail"] = Detail,
        };
    }

    private sealed partial class Surface
    {
        private PreparationAudit? _pendingPreparation;

        /// <summary>Hands out the pending preparation audit once; the next call sees none.</summary>
        private PreparationAudit? TakePreparation() => Interlocked.Exchange(ref _pendingPreparation, null);
    }
}
