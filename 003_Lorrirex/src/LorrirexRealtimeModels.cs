/*
 * Immutable records carry realtime notices: presence, read position, typing, call events, send
 * failures, and conversation or contact changes. Because they are records, each is compared by
 * value.
 */
using System;

namespace Lorrirex;

/// <summary>
/// LastSeenAt defaults to null when omitted, and nothing ties it to IsOnline.
/// </summary>
public sealed record PresenceUpdate(string UserId, bool IsOnline, DateTimeOffset At, DateTimeOffset? LastSeenAt = null);
public sealed record ReadNotice(string ConversationId, string UserId, long LastReadSequence, DateTimeOffset At);
public sealed record CallEventNotice(string Kind, bool Video, string InitiatorId, int? DurationSeconds = null);
public sealed record SendFailureNotice(string MessageId, string Error);
public sealed record TypingNotice(string ConversationId, string UserId, DateTimeOffset At);
public sealed record ConversationChangeNotice(string ChangeType, Conversation Conversation, string AffectedUserId, DateTimeOffset At);
public sealed record ContactChangeNotice(string UserId, LorrirexContactEntry Contact, DateTimeOffset At);
