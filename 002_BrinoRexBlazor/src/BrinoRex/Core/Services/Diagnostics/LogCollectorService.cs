/*
 * Keeps a bounded, thread-safe log in memory. Log stamps each entry with the current UTC time,
 * fills in defaults for missing text and appends it under a lock, dropping the oldest entries once
 * capacity is exceeded. GetEntries copies matching entries under the same lock, oldest first.
 */
namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// In-memory <see cref="ILogCollectorService"/> that keeps the most recent entries up to a fixed capacity.
/// </summary>
public sealed class LogCollectorService : ILogCollectorService
{
    public const int DefaultCapacity = 500;

    private readonly Queue<LogEntry> _entries = new();
    private readonly object _gate = new();
    private readonly int _capacity;

    public LogCollectorService() : this(DefaultCapacity)
    {
    }

    public LogCollectorService(int capacity)
    {
        // Zero or a negative capacity throws, so at least one entry is always kept.
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        _capacity = capacity;
    }

    public void Log(LogSeverity severity, string message, string source, string? stackTrace = null)
    {
        var entry = new LogEntry(
            DateTimeOffset.UtcNow,
            severity,
            message ?? string.Empty,
            string.IsNullOrWhiteSpace(source) ? "Unknown" : source,
            string.IsNullOrWhiteSpace(stackTrace) ? null : stackTrace);

        lock (_gate)
        {
            _entries.Enqueue(entry);
            // With capacity 3, a fourth entry evicts the first, so three remain.
            while (_entries.Count > _capacity)
            {
                _entries.Dequeue();
            }
        }
    }

    public IReadOnlyList<LogEntry> GetEntries(LogSeverity minimumSeverity = LogSeverity.Debug)
    {
        lock (_gate)
        {
            return _entries.Where(entry => entry.Severity >= minimumSeverity).ToArray();
        }
    }
}
