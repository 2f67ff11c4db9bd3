/*
 * Formats a token count, shortened with k or M, and an optional dollar cost as one short label in
 * invariant culture.
 */
using System.Globalization;

namespace BrinoRex.Blazor.Presentation.Agent;

internal static class AgentUsageFormat
{
    public static string Compact(long tokens, decimal? costUsd)
    {
        // Keeps at most one decimal, so 1500 becomes "1.5k" and 2000000 becomes "2M".
        string core = tokens >= 1_000_000
            ? (tokens / 1_000_000d).ToString("0.#", CultureInfo.InvariantCulture) + "M"
            : tokens >= 1_000
                ? (tokens / 1_000d).ToString("0.#", CultureInfo.InvariantCulture) + "k"
                : tokens.ToString(CultureInfo.InvariantCulture);
        // Cost shows two to four decimals, so 0.5 becomes "$0.50".
        return costUsd is { } c
            ? $"{core} tok · ${c.ToString("0.00##", CultureInfo.InvariantCulture)}"
            : $"{core} tok";
    }
}
