using BrinoRex.AI.Abstractions;

namespace BrinoRex.Blazor.Presentation;

/// <summary>
/// UI-ready list entry for one conversation-oriented agent session.
/// </summary>
/// <param name="Key">Stable conversation identifier used for selection and row rendering.</param>
/// <param name="RunId">Stable run identifier the conversation resolves to when one exists.</param>
/// <param name="Title">Operator-facing conversation title.</param>
/// <param name="Status">Most meaningful lifecycle status rendered on the row.</param>
/// <param name="IsPinned">True when the conversation is retained by the user or policy.</param>
/// <param name="IsCurrent">True when the row corresponds to the selected conversation.</param>
/// <param name="IsArchived">True when the conversation is hidden from normal browsing.</param>
/// <param name="IsLocked">True when the conversation is protected from local deletion.</param>
/// <param name="HasPersistentRun">True when the local conversation resolves to a server-durable run.</param>
/// <param name="HasUnreadActivity">True when the conversation has activity the user has not yet seen.</param>
public sealed record SxAgentConversationListItem(
	string Key,
	string RunId,
	string Title,
	BrinoRexAgentRunStatus Status,
	bool IsPinned,
	bool IsCurrent,
	bool IsArchived,
	bool IsLocked,
	bool HasPersistentRun,
	bool HasUnreadActivity);
