namespace BrinoRex.AI.Runtime.Tools;

/// <summary>One coreutils command line (e.g. <c>wc</c>, <c>sort</c>) with its arguments and standard input.</summary>
public sealed record BrinoRexCoreutilsRunRequest(string Command, IReadOnlyList<string> Arguments, string? Stdin = null);

/// <summary>What the command wrote and its exit code (0 success).</summary>
public sealed record BrinoRexCoreutilsRunResult
{
    public int ExitCode { get; init; }
    public string Stdout { get; init; } = string.Empty;
    public string Stderr { get; init; } = string.Empty;
    /// <summary>Which runner produced the result (e.g. <c>uutils-wasm</c>).</summary>
    public string? Engine { get; init; }
}

/// <summary>Runs coreutils commands in a sandbox (the browser's uutils build).</summary>
public interface IBrinoRexCoreutilsRunner
{
    ValueTask<BrinoRexCoreutilsRunResult> RunAsync(BrinoRexCoreutilsRunRequest request, CancellationToken cancellationToken = default);
}
