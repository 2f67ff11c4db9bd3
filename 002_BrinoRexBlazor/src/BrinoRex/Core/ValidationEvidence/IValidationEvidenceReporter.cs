namespace BrinoRex.Core.ValidationEvidence;

/// <summary>Whether evidence reporting is opted in and how many envelopes wait for delivery.</summary>
public sealed record ValidationEvidenceStatus(bool OptedIn, int QueueCount);

/// <summary>
/// Delivers validation-evidence envelopes; envelopes that could not be delivered stay queued until
/// the next <see cref="FlushAsync"/>.
/// </summary>
public interface IValidationEvidenceReporter
{
    Task<ValidationEvidenceStatus> GetStatusAsync(CancellationToken cancellationToken = default);

    /// <summary>Tries to deliver every queued envelope; returns how many were delivered.</summary>
    Task<int> FlushAsync(CancellationToken cancellationToken = default);
}
