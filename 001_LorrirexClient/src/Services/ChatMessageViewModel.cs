/*
 * Holds one chat message as a display snapshot. Identity, author and timing fields are fixed at
 * construction, while sequence, content, delivery status, deletion flag, edit time and reactions
 * can be changed in place afterwards.
 */
using System;
using System.Collections.Generic;

namespace Lorrirex.Client.Services;

/// <summary>
/// Display snapshot consumed by chat renderers.
/// </summary>
public sealed class ChatMessageViewModel
{
    public required string MessageId { get; init; }
    public long? Sequence { get; set; }
    public required string ConversationId { get; init; }
    public string? SenderUserId { get; init; }
    public required string AuthorName { get; init; }
    public required string AvatarClass { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public required string Timestamp { get; init; }
    public bool IsLocal { get; init; }
    public string? SourceTransport { get; init; }
    public string Content { get; set; } = string.Empty;
    public DeliveryStatus? Status { get; set; }
    public bool IsDeleted { get; set; }
    public DateTimeOffset? EditedAt { get; set; }
    public string? ReplyToMessageId { get; init; }
    public string? ReplyToPreview { get; init; }
    public FileAttachment? Attachment { get; init; }
    public CallEventInfo? CallEvent { get; init; }
    public MessageRoute Route { get; init; }
    /// <summary>
    /// IsMine only mirrors IsLocal, so the two always agree.
    /// </summary>
    public bool IsMine => IsLocal;

    /// <summary>
    /// Reaction keys compare ordinally, so keys that differ only in case stay separate, and an
    /// unset value is an empty dictionary rather than null.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Reactions { get; set; } =
        new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
}
