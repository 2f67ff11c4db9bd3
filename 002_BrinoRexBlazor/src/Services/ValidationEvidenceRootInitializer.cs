using BrinoRex.Core.ValidationEvidence;

namespace BrinoRex.Blazor.Services;

/// <summary>
/// Re-attempts delivery of any queued validation-evidence envelopes once the
/// root has built its service provider. Runs late-bound via the
/// <see cref="ISxAppRootInitializer"/> seam. A no-op while evidence is not
/// opted in.
/// </summary>
public sealed class ValidationEvidenceRootInitializer : ISxAppRootInitializer
{
    private readonly IValidationEvidenceReporter _reporter;

    public ValidationEvidenceRootInitializer(IValidationEvidenceReporter reporter)
    {
        _reporter = reporter;
    }

    /// <summary>
    /// Asks for the status first, so no flush is attempted when nothing is queued or reporting is
    /// off.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        var status = await _reporter.GetStatusAsync(cancellationToken).ConfigureAwait(false);
        if (status.OptedIn && status.QueueCount > 0)
        {
            // Retry queued envelopes once per app start; the gate skips the
            // flush entirely when nothing is queued or evidence is not opted in.
            await _reporter.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
