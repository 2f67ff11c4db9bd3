namespace BrinoRex.Blazor.Components.Identity.Setup;

/// <summary>
/// Setup mode selection
/// </summary>
public enum SetupMode
{
    /// <summary>
    /// None means no setup mode has been chosen yet.
    /// </summary>
    None,
    ConnectOIDC,
    DeployLocal,
    Mock
}

/// <summary>
/// Wizard step identifiers
/// </summary>
public enum WizardStep
{
    /// <summary>
    /// Wizard steps are listed in the order the flow normally follows.
    /// </summary>
    Detection,
    ModeSelection,
    ConnectOIDC,
    DeployLocal,
    MockSetup,
    Validation,
    Complete
}
