using System.Text.Json.Nodes;
using BrinoRex.AI.Abstractions;

namespace BrinoRex.AI.Harnesses.Cli.Cursor;

/// <summary>Cursor's agent CLI in print mode (<c>cursor-agent -p --output-format stream-json</c>), whose lines follow Claude Code's stream-json.</summary>
public sealed class CursorStreamJsonHarness : StructuredCliHarness
{
    private readonly bool _forceWrites;

    public CursorStreamJsonHarness(string commandPath, string? workingDirectory, string? harnessId = null, bool forceWrites = false)
        : base(commandPath, workingDirectory, "cursor-agent", harnessId)
    {
        _forceWrites = forceWrites;
    }

    protected override IEnumerable<string> BuildArguments(BrinoRexPreparedAgentTurn turn)
    {
        yield return "-p";
        yield return "--output-format";
        yield return "stream-json";
        // Without --force the CLI only proposes file changes; with it, it writes them.
        if (_forceWrites)
            yield return "--force";
    }

    protected override IEnumerable<BrinoRexAgentEvent> Translate(JsonObject line, CliTurnState state) => TranslateClaudeStreamJson(line, state);
}
