/*
 * Drives a Blazor identity setup wizard. Opening the dialog runs environment detection through the
 * injected setup service, then moves to mode selection. From there one of three paths follows: an
 * OIDC connection with a validation step, a local deployment with progress reporting, or a mock
 * configuration. GoNext dispatches on CurrentStep to the handler for the active path; each handler
 * advances the step itself. The private fields hold the form data and in-flight flags that those
 * handlers and the navigation helpers share. HandleLogin builds the final configuration, raises
 * OnComplete and closes the dialog through IsOpenChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using BrinoRex.Blazor.Components.Identity.Setup.Models;

namespace BrinoRex.Blazor.Components.Identity.Setup;

/// <summary>
/// Main identity setup wizard component.
/// Guides users through detecting environment and configuring identity.
/// </summary>
public partial class SxIdentitySetupWizard : ComponentBase
{
    // Services

    [Inject] private IIdentitySetupService SetupService { get; set; } = default!;

    // Parameters

    [Parameter]
    public bool IsOpen { get; set; }

    [Parameter]
    public EventCallback<bool> IsOpenChanged { get; set; }

    [Parameter]
    public EventCallback<IdentityConfiguration> OnComplete { get; set; }

    [Parameter]
    public EventCallback OnCancel { get; set; }

    // State

    private WizardStep CurrentStep { get; set; } = WizardStep.Detection;
    /// <summary>
    /// Stays null until a detection call has returned; OnParametersSetAsync uses it as the gate for
    /// running detection.
    /// </summary>
    private DetectionResult? _detection;
    private bool _isDetecting;
    private bool IsProcessing { get; set; }

    // Form data

    private OidcConfig _oidcConfig = new();
    private MockConfig _mockConfig = new();
    private DeploymentOptions _deployOptions = new();
    private bool _isDeploying;
    private bool _deployFailed;
    private DeploymentProgress? _deployProgress;
    private List<DeploymentLogEntry> _deployLogs = new();
    private bool _isValidating;
    private ValidationResult? _validationResult;
    private string? _validationError;
    /// <summary>
    /// Remembered so that GoBack from Validation, GetVisibleSteps and HandleLogin know which path
    /// was chosen.
    /// </summary>
    private SetupMode _selectedMode;

    // Lifecycle

    protected override async Task OnParametersSetAsync()
    {
        // Detection runs only while the dialog is open and no result exists yet, so a successful
        // result is reused when the wizard is reopened. If the call throws, the field stays null
        // and the next parameter update tries again.
        if (IsOpen && _detection == null)
        {
            await StartDetectionAsync();
        }
    }

    // Detection

    private async Task StartDetectionAsync()
    {
        _isDetecting = true;
        // The render is requested before the await so the detecting state is shown while the
        // service call is pending.
        StateHasChanged();

        try
        {
            var result = await SetupService.DetectEnvironmentAsync();
            _detection = result;
            CurrentStep = WizardStep.ModeSelection;
        }
        finally
        {
            // Cleared even when detection throws, but in that case CurrentStep stays on Detection
            // because the step change is skipped.
            _isDetecting = false;
            StateHasChanged();
        }
    }

    private async Task RefreshDetectionAsync()
    {
        // Replaces the detection result without touching CurrentStep or the detecting flag.
        var result = await SetupService.DetectEnvironmentAsync();
        _detection = result;
        StateHasChanged();
    }

    // Mode Selection

    private void HandleModeSelected(SetupMode mode)
    {
        _selectedMode = mode;

        // A mode with no matching case leaves the wizard on mode selection.
        CurrentStep = mode switch
        {
            SetupMode.ConnectOIDC => WizardStep.ConnectOIDC,
            SetupMode.DeployLocal => WizardStep.DeployLocal,
            SetupMode.Mock => WizardStep.MockSetup,
            _ => WizardStep.ModeSelection
        };

        // Pre-populate OIDC config from detection (prefer current values, fall back to known service state)
        if (mode == SetupMode.ConnectOIDC)
        {
            // Current values are reused only when both authority and client id are non-empty;
            // otherwise Keycloak defaults apply, and only if Keycloak is reported running. The
            // `with` copies keep every other field already entered.
            if (!string.IsNullOrEmpty(_detection?.CurrentAuthority) &&
                !string.IsNullOrEmpty(_detection?.CurrentClientId))
            {
                // Already configured — pre-fill with current values
                _oidcConfig = _oidcConfig with
                {
                    Authority = _detection.CurrentAuthority,
                    ClientId = _detection.CurrentClientId
                };
            }
            else if (_detection?.Services.Keycloak == ServiceState.Running)
            {
                // Keycloak is running — construct defaults
                var keycloakBase = _detection.Services.KeycloakUrl ?? "http://localhost:5088";
                _oidcConfig = _oidcConfig with
                {
                    Authority = keycloakBase.TrimEnd('/') + "/realms/brinorex",
                    ClientId = "brinorex-workbench"
                };
            }

            // Also pre-fill API endpoints
            if (_detection?.Services.DataServer == ServiceState.Running)
            {
                var dataServerUrl = (_detection.Services.DataServerUrl ?? "http://localhost:5199").TrimEnd('/');
                _oidcConfig = _oidcConfig with
                {
                    DataServerApi = dataServerUrl,
                    SharedProfileApi = dataServerUrl + "/api/shared-profiles"
                };
            }
            else if (_detection?.Services.SharedProfile == ServiceState.Running)
            {
                var sharedUrl = _detection.Services.SharedProfileUrl ?? "http://localhost:5199/api/shared-profiles";
                _oidcConfig = _oidcConfig with { SharedProfileApi = sharedUrl };
            }
        }
    }

    // Step Navigation

    private async Task GoNext()
    {
        // IsProcessing covers the whole step action, and the finally block clears it even if the
        // action throws.
        IsProcessing = true;
        StateHasChanged();

        try
        {
            // Detection, ModeSelection and Complete have no case here, so GoNext only toggles the
            // processing flag on those steps.
            switch (CurrentStep)
            {
                case WizardStep.ConnectOIDC:
                    await ValidateAndProceedOidcAsync();
                    break;

                case WizardStep.DeployLocal:
                    await DeployAndProceedAsync();
                    break;

                case WizardStep.MockSetup:
                    await ApplyMockConfigAsync();
                    break;

                case WizardStep.Validation:
                    CurrentStep = WizardStep.Complete;
                    break;
            }
        }
        finally
        {
            IsProcessing = false;
            StateHasChanged();
        }
    }

    private async Task ValidateAndProceedOidcAsync()
    {
        // An error from an earlier attempt is cleared first. A missing authority or client id
        // keeps the wizard on ConnectOIDC with the message set.
        _validationError = null;

        if (string.IsNullOrWhiteSpace(_oidcConfig.Authority))
        {
            _validationError = "Authority URL is required";
            return;
        }

        if (string.IsNullOrWhiteSpace(_oidcConfig.ClientId))
        {
            _validationError = "Client ID is required";
            return;
        }

        _isValidating = true;
        // The step switches to Validation before awaiting, so the validating view shows during the
        // call. On failure the wizard stays here with the result, which feeds IsValidationFailed
        // and RetryValidation.
        CurrentStep = WizardStep.Validation;
        StateHasChanged();

        var result = await SetupService.ValidateOidcConfigAsync(_oidcConfig);
        _validationResult = result;
        _isValidating = false;

        if (_validationResult.Success)
        {
            // The configuration is applied only after validation succeeds.
            await SetupService.ApplyConfigurationAsync(_oidcConfig);
            CurrentStep = WizardStep.Complete;
        }
    }

    private async Task DeployAndProceedAsync()
    {
        _isDeploying = true;
        _deployFailed = false;
        // A new list is created rather than the old one being cleared, so earlier logs are dropped
        // from view.
        _deployLogs = new List<DeploymentLogEntry>();
        _deployProgress = new DeploymentProgress
        {
            Step = "Starting deployment...",
            PercentComplete = 0
        };
        StateHasChanged();

        // Each report replaces the progress. The log list is replaced only when the report carries
        // more entries than are currently shown. The render is queued through InvokeAsync without
        // awaiting it.
        var progress = new Progress<DeploymentProgress>(p =>
        {
            _deployProgress = p;
            if (p.LogEntries.Count > _deployLogs.Count)
            {
                _deployLogs = p.LogEntries.ToList();
            }
            InvokeAsync(StateHasChanged);
        });

        var deployResult = await SetupService.DeployLocalEnvironmentAsync(_deployOptions, progress);

        if (deployResult)
        {
            _isDeploying = false;

            // Re-detect to get actual URLs from the running environment
            _detection = await SetupService.DetectEnvironmentAsync();

            var keycloakUrl = _detection?.Services.KeycloakUrl
                ?? $"http://localhost:{_deployOptions.KeycloakPort}";
            var dataServerUrl = _detection?.Services.DataServerUrl
                ?? $"http://localhost:{_deployOptions.DataServerPort}";
            var sharedApiUrl = dataServerUrl.TrimEnd('/') + "/api/shared-profiles";

            // Builds a new config that discards any OIDC values filled in earlier.
            _oidcConfig = new OidcConfig
            {
                Provider = "Keycloak",
                Authority = keycloakUrl.TrimEnd('/') + "/realms/" + _deployOptions.RealmName,
                ClientId = "brinorex-workbench",
                SharedProfileApi = sharedApiUrl,
                DataServerApi = dataServerUrl.TrimEnd('/')
            };

            await SetupService.ApplyConfigurationAsync(_oidcConfig);
            CurrentStep = WizardStep.Complete;
        }
        else
        {
            // Deployment failed - stay on this step to show errors and Retry button
            _deployFailed = true;
            // The step stays DeployLocal. CanGoNext and CanGoBack both return false while
            // _deployFailed is set, until RetryDeploy clears it.
            _isDeploying = false;
        }
        StateHasChanged();
    }

    /// <summary>
    /// Only resets the deployment state so the form can be used again; the next GoNext starts the
    /// deployment.
    /// </summary>
    private void RetryDeploy()
    {
        _deployFailed = false;
        _deployLogs = new List<DeploymentLogEntry>();
        _deployProgress = null;
        StateHasChanged();
    }

    /// <summary>
    /// Re-validates the unchanged _oidcConfig. It does not set IsProcessing and renders only at the
    /// start and the end.
    /// </summary>
    private async Task RetryValidation()
    {
        _validationResult = null;
        _isValidating = true;
        StateHasChanged();

        var result = await SetupService.ValidateOidcConfigAsync(_oidcConfig);
        _validationResult = result;
        _isValidating = false;

        if (_validationResult.Success)
        {
            await SetupService.ApplyConfigurationAsync(_oidcConfig);
            CurrentStep = WizardStep.Complete;
        }

        StateHasChanged();
    }

    private async Task ApplyMockConfigAsync()
    {
        // Mock mode passes no OIDC config, only the mock settings.
        await SetupService.ApplyConfigurationAsync(null, _mockConfig);
        CurrentStep = WizardStep.Complete;
    }

    private void GoBack()
    {
        // Validation returns to the step of the chosen mode. Detection, ModeSelection and Complete
        // are left unchanged.
        CurrentStep = CurrentStep switch
        {
            WizardStep.ConnectOIDC or WizardStep.DeployLocal or WizardStep.MockSetup => WizardStep.ModeSelection,
            WizardStep.Validation => _selectedMode switch
            {
                SetupMode.ConnectOIDC => WizardStep.ConnectOIDC,
                SetupMode.DeployLocal => WizardStep.DeployLocal,
                _ => WizardStep.ModeSelection
            },
            _ => CurrentStep
        };
    }

    // Navigation Helpers

    private bool CanGoBack()
    {
        // Going back from DeployLocal is blocked while a deployment runs or after it fails.
        return CurrentStep switch
        {
            WizardStep.Detection or WizardStep.ModeSelection => false,
            WizardStep.Complete => false,
            WizardStep.DeployLocal => !_isDeploying && !_deployFailed,
            _ => true
        };
    }

    private bool CanGoNext()
    {
        // ConnectOIDC and MockSetup always allow Next. Validation allows it only once a successful
        // result is present.
        return CurrentStep switch
        {
            WizardStep.Detection or WizardStep.ModeSelection => false,
            WizardStep.Complete => false,
            WizardStep.DeployLocal => !_isDeploying && !_deployFailed,
            WizardStep.Validation => !_isValidating && _validationResult?.Success == true,
            _ => true
        };
    }

    /// <summary>
    /// True only after a validation call has returned and reported failure, not while one is in
    /// progress.
    /// </summary>
    private bool IsValidationFailed => CurrentStep == WizardStep.Validation &&
                                       !_isValidating &&
                                       _validationResult != null &&
                                       !_validationResult.Success;

    /// <summary>
    /// True when Keycloak is reported NotDeployed or Stopped; the DeployLocal button, title and
    /// label then read "Start" instead of "Deploy".
    /// </summary>
    private bool IsAlreadyDeployed => _detection?.Services.Keycloak is ServiceState.NotDeployed or ServiceState.Stopped;

    private string GetNextButtonText()
    {
        return CurrentStep switch
        {
            WizardStep.ConnectOIDC => "Validate & Apply",
            WizardStep.DeployLocal => IsAlreadyDeployed ? "Start" : "Deploy",
            WizardStep.MockSetup => "Apply",
            WizardStep.Validation => "Continue",
            _ => "Next"
        };
    }

    // Step Titles

    private string GetStepTitle()
    {
        return CurrentStep switch
        {
            WizardStep.Detection => "Detecting Environment",
            WizardStep.ModeSelection => "Choose Setup Mode",
            WizardStep.ConnectOIDC => "Connect to OIDC Server",
            WizardStep.DeployLocal => IsAlreadyDeployed ? "Start Local Environment" : "Deploy Local Environment",
            WizardStep.MockSetup => "Configure Mock Mode",
            WizardStep.Validation => "Validating Configuration",
            WizardStep.Complete => "Setup Complete",
            _ => "Identity Setup"
        };
    }

    // Step Navigation Helpers

    private IEnumerable<WizardStep> GetVisibleSteps()
    {
        // Steps are yielded in display order, and the mode step appears only once a mode other
        // than None is selected.
        yield return WizardStep.Detection;
        yield return WizardStep.ModeSelection;
        if (_selectedMode != SetupMode.None)
        {
            var modeStep = _selectedMode switch
            {
                SetupMode.ConnectOIDC => WizardStep.ConnectOIDC,
                SetupMode.DeployLocal => WizardStep.DeployLocal,
                SetupMode.Mock => WizardStep.MockSetup,
                _ => WizardStep.ModeSelection
            };
            yield return modeStep;
        }
        // Compares the enum's underlying values, so Validation is listed once the current step's
        // value is at or past it.
        if (CurrentStep >= WizardStep.Validation)
        {
            yield return WizardStep.Validation;
        }
        yield return WizardStep.Complete;
    }

    private int GetStepNumber(WizardStep step)
    {
        var steps = GetVisibleSteps().ToList();
        // A step not in the visible list gives IndexOf -1, so this returns 0.
        return steps.IndexOf(step) + 1;
    }

    private string GetStepLabel(WizardStep step)
    {
        return step switch
        {
            WizardStep.Detection => "Detect",
            WizardStep.ModeSelection => "Choose",
            WizardStep.ConnectOIDC => "Configure",
            WizardStep.DeployLocal => IsAlreadyDeployed ? "Start" : "Deploy",
            WizardStep.MockSetup => "Configure",
            WizardStep.Validation => "Validate",
            WizardStep.Complete => "Done",
            _ => ""
        };
    }

    private string GetStepClass(WizardStep step)
    {
        if (step == CurrentStep)
            return "active";
        // Also relies on the enum's underlying order: any step with a lower value than the current
        // one counts as completed.
        if (step < CurrentStep)
            return "completed";
        return "";
    }

    // Dialog Result Handler

    private async Task HandleDialogResult(DialogResult result)
    {
        // The dialog result is ignored; every result is handled as a cancel followed by closing.
        await OnCancel.InvokeAsync();
        await IsOpenChanged.InvokeAsync(false);
    }

    // Login

    private async Task HandleLogin()
    {
        // Mock mode carries only MockConfig. Every other mode carries only the OIDC config, with
        // MockConfig left null.
        var identityConfig = new IdentityConfiguration
        {
            Mode = _selectedMode,
            OidcConfig = _selectedMode == SetupMode.Mock ? null : _oidcConfig,
            MockConfig = _selectedMode == SetupMode.Mock ? _mockConfig : null
        };

        await OnComplete.InvokeAsync(identityConfig);
        await IsOpenChanged.InvokeAsync(false);
    }
}
