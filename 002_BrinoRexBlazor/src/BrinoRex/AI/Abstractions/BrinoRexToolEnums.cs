namespace BrinoRex.AI.Abstractions;

/// <summary>
/// Risk of running a tool or capability. Medium, High and Critical carry the values 1, 2 and 3 that
/// the capability generator maps back to names; every other value is emitted as Low.
/// </summary>
public enum BrinoRexToolRiskLevel
{
    Low = 0,
    Medium = 1,
    High = 2,
    Critical = 3,
    None = -4,
    Safe = -3,
    Read = -2,
    ReadOnly = -1,
    Normal = 4,
    Reversible = 5,
    Write = 6,
    Sensitive = 7,
}

/// <summary>
/// How a planner should treat a tool; the generator emits WorkflowRecipe for 1 and Default otherwise.
/// </summary>
public enum BrinoRexToolPlanningRole
{
    Default = 0,
    WorkflowRecipe = 1,
    None = 2,
    Generic = 3,
    Candidate = 4,
    Preferred = 5,
    Action = 6,
    Discovery = 7,
    Utility = 8,
    ExecuteBySemantic = 9,
    ToolProposal = 10,
}

/// <summary>Who is shown a tool: the model's tool list, the assistant's surfaces, automation; Hidden is run only by code that names it.</summary>
[Flags]
public enum BrinoRexToolVisibility
{
    Hidden = 0,
    Model = 1,
    Assistant = 2,
    Automation = 4,
    Always = Model | Assistant | Automation,
}
