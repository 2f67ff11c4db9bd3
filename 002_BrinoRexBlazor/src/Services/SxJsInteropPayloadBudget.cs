using Microsoft.JSInterop;

namespace BrinoRex.Blazor.Services;

/// <summary>Optional override for the inbound JS interop payload byte budget.</summary>
public sealed class SxJsInteropPayloadOptions
{
    /// <summary>Caps inbound hostâ†’JS invocation payload bytes; <c>null</c> uses runtime default; <c>0</c> or negative disables enforcement.</summary>
    public int? MaxPayloadBytes { get; set; }
}

/// <summary>
/// Resolves the inbound payload byte budget; a null result means no cap is enforced.
/// </summary>
internal static class SxJsInteropPayloadBudget
{
    /// <summary>
    /// 24 * 1024 = 24576 bytes.
    /// </summary>
    internal const int BlazorServerDefaultBudgetBytes = 24 * 1024;
    private const string RemoteJsRuntimeTypeName = "RemoteJSRuntime";

    /// <summary>
    /// Resolves the inbound invocation payload budget. Explicit sizing wins; hostless WASM gets no implicit cap; Blazor Server (circuit) defaults to 24 KB.
    /// </summary>
    internal static int? Resolve(IJSRuntime jsRuntime, SxJsInteropPayloadOptions options)
    {
        if (options?.MaxPayloadBytes is int explicitBudget)
        {
            // Zero or a negative value turns enforcement off entirely rather than falling through
            // to the runtime default.
            return explicitBudget <= 0 ? null : explicitBudget;
        }

        // The runtime is identified by its type name alone, so any runtime not named
        // RemoteJSRuntime gets no implicit cap.
        if (!string.Equals(jsRuntime.GetType().Name, RemoteJsRuntimeTypeName, StringComparison.Ordinal))
        {
            return null;
        }

        return BlazorServerDefaultBudgetBytes;
    }
}
