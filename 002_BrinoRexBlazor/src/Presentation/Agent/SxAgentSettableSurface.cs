/*
 * Keeps a lock-guarded list of settable entries, each pairing an id, label and risk level with a
 * setter and a getter delegate. Register adds an entry and returns a handle whose disposal removes
 * it. Both adding and removing raise Changed after the lock is released, so handlers can call
 * Current without deadlocking.
 */
using System.Threading;
using BrinoRex.AI.Abstractions;

namespace BrinoRex.Blazor.Presentation.Agent;

public sealed record SxAgentSettableEntry(
	string Id,
	string Label,
	string? Description,
	BrinoRexToolRiskLevel Risk,
	Func<string, ValueTask> SetValueAsync,
	Func<string?> GetValue);

public sealed class SxAgentSettableSurface : ISxAgentSettableSurface
{
	private readonly object _gate = new();
	private readonly List<SxAgentSettableEntry> _entries = new();

	public event Action? Changed;

	public IDisposable Register(SxAgentSettableEntry entry)
	{
		ArgumentNullException.ThrowIfNull(entry);

		lock (_gate)
		{
			_entries.Add(entry);
		}
		Changed?.Invoke();
		return new Registration(this, entry);
	}

	public IReadOnlyList<SxAgentSettableEntry> Current()
	{
		lock (_gate)
		{
			// Returns a copy made under the lock, so callers can enumerate it while other threads
			// register or remove entries.
			return [.. _entries];
		}
	}

	private void Remove(SxAgentSettableEntry entry)
	{
		var removed = false;
		lock (_gate)
		{
			removed = _entries.Remove(entry);
		}

		if (removed)
		{
			Changed?.Invoke();
		}
	}

	private sealed class Registration : IDisposable
	{
		private SxAgentSettableSurface? _surface;
		private readonly SxAgentSettableEntry _entry;

		public Registration(SxAgentSettableSurface surface, SxAgentSettableEntry entry)
		{
			_surface = surface;
			_entry = entry;
		}

		public void Dispose()
		{
			// Exchange clears the surface reference atomically, so a second Dispose does nothing.
			// Changed fires only if the entry was still in the list.
			Interlocked.Exchange(ref _surface, null)?.Remove(_entry);
		}
	}
}
