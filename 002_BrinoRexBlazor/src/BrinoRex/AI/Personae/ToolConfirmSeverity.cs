namespace BrinoRex.AI.Personae;

/// <summary>
/// From which tool risk on a persona's tool calls ask the user first. The names are those of
/// <see cref="BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentSensitiveConfirmLevel"/>, the
/// level an agent definition stores.
/// </summary>
public enum ToolConfirmSeverity
{
    Off,
    HighAndAbove,
    MediumAndAbove,
    All,
}
