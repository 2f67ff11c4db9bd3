using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;

namespace BrinoRex.AI.Runtime;

/// <summary>
/// Permission policy from the user's settings. Read-only tools always run. Critical tools that are
/// not read-only are refused. A tool that asks for permission, or whose risk reaches the user's
/// sensitive level, needs approval; with ConfirmWrites every writing tool does.
/// </summary>
public sealed class DefaultBrinoRexAgentPermissionPolicy : IBrinoRexAgentPermissionPolicy
{
    private readonly IBrinoRexAgentPermissionSettingsProvider? _settings;

    public DefaultBrinoRexAgentPermissionPolicy(IBrinoRexAgentPermissionSettingsProvider? settings = null)
    {
        _settings = settings;
    }

    public BrinoRexPermissionDecision Evaluate(BrinoRexToolDefinition tool, BrinoRexToolCall call)
    {
        ArgumentNullException.ThrowIfNull(tool);
        if (tool.IsReadOnly)
            return BrinoRexPermissionDecision.Allow;

        var rank = Rank(tool.RiskLevel);
        if (rank >= 3)
            return new BrinoRexPermissionDecision(BrinoRexPermissionDecisionKind.Deny, $"'{tool.Name}' is a critical action and agents may not run it.");

        var settings = _settings?.GetSettings() ?? BrinoRexAgentPermissionSettings.Default;
        if (tool.RequiresPermission)
            return new BrinoRexPermissionDecision(BrinoRexPermissionDecisionKind.RequireApproval, $"'{tool.Name}' asks for the user's permission.");

        var threshold = settings.SensitiveLevel switch
        {
            BrinoRexAgentSensitiveConfirmLevel.All => 0,
            BrinoRexAgentSensitiveConfirmLevel.MediumAndAbove => 1,
            BrinoRexAgentSensitiveConfirmLevel.HighAndAbove => 2,
            _ => int.MaxValue,
        };
        if (rank >= threshold)
            return new BrinoRexPermissionDecision(BrinoRexPermissionDecisionKind.RequireApproval, $"'{tool.Name}' is {tool.RiskLevel} risk.");

        if (settings.ConfirmWrites)
            return new BrinoRexPermissionDecision(BrinoRexPermissionDecisionKind.RequireApproval, $"'{tool.Name}' changes data.");

        return BrinoRexPermissionDecision.Allow;
    }

    /// <summary>0 low … 3 critical; the extra risk names fall on that scale.</summary>
    private static int Rank(BrinoRexToolRiskLevel risk) => risk switch
    {
        BrinoRexToolRiskLevel.Critical => 3,
        BrinoRexToolRiskLevel.High or BrinoRexToolRiskLevel.Sensitive => 2,
        BrinoRexToolRiskLevel.Medium or BrinoRexToolRiskLevel.Write => 1,
        _ => 0,
    };
}
