using System;

namespace Lorrirex.Client.Services;

/// <summary>One full-text search match with its conversation context.</summary>
public sealed record MessageSearchHit(
    string MessageId,
    string ConversationId,
    string ConversationTitle,
    string AuthorName,
    string AuthorUserId,
    DateTimeOffset CreatedAt,
    string Text,
    long Sequence);

/// <summary>
/// Lightweight new-message notice. Mentions and direct messages carry flags
/// for the notification display.
/// </summary>
public sealed record MessageNotice(
    string ConversationId,
    string ConversationTitle,
    string MessageId,
    string SenderUserId,
    string SenderName,
    string Preview,
    bool IsMention,
    bool IsDirect);

/// <summary>
/// Incoming call invite.
/// </summary>
public sealed record CallNotice(string ConversationId, string CallerName, bool Video);
