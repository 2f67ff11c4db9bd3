/*
 * Queues evidence envelopes on disk and sends them out in batches. GetStatusAsync reports the
 * opt-in flag and how many queued files exist. FlushAsync walks the queue from oldest write time,
 * reads each file and passes its text to the injected delivery function. It deletes the file only
 * when delivery returns true. A one-slot semaphore lets only one flush run at a time on an
 * instance, and a delivery function that throws ends the flush with the current file still on
 * disk.
 */
namespace BrinoRex.Core.ValidationEvidence;

/// <summary>
/// Keeps envelopes as <c>*.json</c> files in a queue directory, oldest first, and hands each to a
/// delivery function; a delivered envelope's file is deleted, a failed one stays for the next flush.
/// Nothing is delivered while <see cref="ValidationEvidenceStatus.OptedIn"/> is false.
/// </summary>
public sealed class ValidationEvidenceReporter : IValidationEvidenceReporter
{
    private readonly string _queueDirectory;
    private readonly bool _optedIn;
    private readonly Func<string, CancellationToken, Task<bool>> _deliver;
    /// <summary>
    /// The single permit means a second FlushAsync waits until the first one releases it in the
    /// finally block.
    /// </summary>
    private readonly SemaphoreSlim _flushGate = new(1, 1);

    public ValidationEvidenceReporter(string queueDirectory, bool optedIn, Func<string, CancellationToken, Task<bool>> deliver)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(queueDirectory);
        ArgumentNullException.ThrowIfNull(deliver);
        _queueDirectory = queueDirectory;
        _optedIn = optedIn;
        _deliver = deliver;
    }

    public Task<ValidationEvidenceStatus> GetStatusAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(new ValidationEvidenceStatus(_optedIn, QueuedFiles().Count));

    public async Task<int> FlushAsync(CancellationToken cancellationToken = default)
    {
        // The opt-out check comes before the gate, so a reporter that is not opted in never waits
        // on or holds the semaphore. It still counts queued files in GetStatusAsync.
        if (!_optedIn)
        {
            return 0;
        }

        await _flushGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var delivered = 0;
            // The file list is taken once, when the loop starts. Envelopes written during a flush
            // wait for the next one.
            foreach (var file in QueuedFiles())
            {
                cancellationToken.ThrowIfCancellationRequested();
                string envelope;
                try
                {
                    envelope = await File.ReadAllTextAsync(file, cancellationToken).ConfigureAwait(false);
                }
                catch (IOException)
                {
                    // A file that was removed or locked after the listing raises an IOException.
                    // It is skipped and left in place for a later flush.
                    continue;
                }

                if (await _deliver(envelope, cancellationToken).ConfigureAwait(false))
                {
                    File.Delete(file);
                    delivered++;
                }
            }

            return delivered;
        }
        finally
        {
            _flushGate.Release();
        }
    }

    /// <summary>
    /// Ties on write time are broken by ordinal path, so files with equal timestamps always come
    /// out in the same order. A missing directory yields an empty list.
    /// </summary>
    private IReadOnlyList<string> QueuedFiles()
        => Directory.Exists(_queueDirectory)
            ? Directory.GetFiles(_queueDirectory, "*.json")
                .OrderBy(File.GetLastWriteTimeUtc)
                .ThenBy(path => path, StringComparer.Ordinal)
                .ToArray()
            : [];
}
