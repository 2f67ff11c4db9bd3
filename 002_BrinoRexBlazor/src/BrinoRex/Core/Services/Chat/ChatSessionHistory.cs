using System.Collections.Concurrent;
using BrinoRex.AI.Abstractions;

namespace BrinoRex.Core.Services.Chat;

/// <summary>The messages of each conversation (session), so a new turn is sent with the earlier ones.</summary>
public sealed class ChatSessionHistory
{
    private readonly ConcurrentDictionary<string, List<BrinoRexAgentMessage>> _sessions = new(StringComparer.Ordinal);

    /// <summary>The last <paramref name="maxMessages"/> messages of the session, oldest first.</summary>
    public IReadOnlyList<BrinoRexAgentMessage> Recent(string sessionId, int maxMessages)
    {
        if (maxMessages <= 0 || !_sessions.TryGetValue(sessionId, out var messages))
            return Array.Empty<BrinoRexAgentMessage>();
        lock (messages)
            return messages.Skip(Math.Max(0, messages.Count - maxMessages)).ToArray();
    }

    public void Append(string sessionId, BrinoRexAgentMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        var messages = _sessions.GetOrAdd(sessionId, _ => new List<BrinoRexAgentMessage>());
        lock (messages)
            messages.Add(message);
    }

    public void Forget(string sessionId) => _sessions.TryRemove(sessionId, out _);
}
