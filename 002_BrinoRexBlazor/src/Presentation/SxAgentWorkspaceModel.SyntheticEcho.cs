using System;
using System.Collections.Generic;
using System.Linq;
using BrinoRex.AI.Abstractions;

namespace BrinoRex.Blazor.Presentation;

public sealed partial class SxAgentWorkspaceModel : SxComponentModel
{
    /// <summary>If this user-message event is the visual harness's synthetic optimistic echo, consume
    /// its marker and return <c>true</c> so the caller flags it optimistic; else <c>false</c>.</summary>
    private bool RemovePendingSyntheticUserEcho(BrinoRexAgentMessageCompletedEvent agentEvent)
    {
        var key = UserMessageEchoKey(agentEvent);
        // Remove both tests for and consumes the marker, so each pending echo key flags at most
        // one incoming message as optimistic.
        if (_pendingSyntheticUserEchoKeys.Remove(key)) return true;
        // The keyed lookup can miss when the optimistic echo and the stored echo were keyed
        // differently, so fall back to a match on the trimmed message text as the key's suffix.
        var suffix = "\n" + agentEvent.Message.Content.Trim();
        // Ordinal, case-sensitive comparison; only the first matching key is taken, so duplicate
        // texts are consumed one per event.
        var match = _pendingSyntheticUserEchoKeys.FirstOrDefault(k => k.EndsWith(suffix, StringComparison.Ordinal));
        // FirstOrDefault yields null here when no pending key ends with the text.
        if (match is null) return false;
        _pendingSyntheticUserEchoKeys.Remove(match);
        return true;
    }
}
